// Stand-in for HelixToolkit.Wpf (not served here): a plain control hosting WPF's own Viewport3D and a perspective camera; it draws nothing itself.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf;

/// <summary>A 3D view: WPF's <see cref="Viewport3D"/> with a camera the user turns (right drag).</summary>
public class HelixViewport3D : Border
{
    private readonly TextBlock _info = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };
    private Point _turnFrom;
    private bool _turning;

    public HelixViewport3D()
    {
        Viewport = new Viewport3D { Camera = new PerspectiveCamera(new Point3D(0, -100, 0), new Vector3D(0, 100, 0), new Vector3D(0, 0, 1), 45) };
        var grid = new Grid();
        grid.Children.Add(Viewport);
        grid.Children.Add(_info);
        Child = grid;
        CameraController = new CameraController(this);
        MouseRightButtonDown += (_, e) => { _turnFrom = e.GetPosition(this); _turning = true; };
        MouseRightButtonUp += (_, _) => _turning = false;
        MouseMove += (_, e) =>
        {
            if (!_turning || e.RightButton != MouseButtonState.Pressed) return;
            var at = e.GetPosition(this);
            CameraController.Turn(at - _turnFrom);
            _turnFrom = at;
        };
    }

    public Viewport3D Viewport { get; }
    public ProjectionCamera? Camera => Viewport.Camera as ProjectionCamera;
    public Visual3DCollection Children => Viewport.Children;
    public CameraController CameraController { get; }

    /// <summary>The direction kept upward while the camera turns.</summary>
    public Vector3D ModelUpDirection { get; set; } = new(0, 0, 1);

    private bool _showFrameRate, _showTriangles;
    public bool ShowFrameRate { get => _showFrameRate; set { _showFrameRate = value; UpdateInfo(); } }
    public bool ShowTriangleCountInfo { get => _showTriangles; set { _showTriangles = value; UpdateInfo(); } }

    private void UpdateInfo()
    {
        _info.Visibility = _showFrameRate || _showTriangles ? Visibility.Visible : Visibility.Collapsed;
        _info.Text = _showTriangles ? "Triangles : " + Count(Children) : "";
    }

    private static int Count(Visual3DCollection children)
    {
        int n = 0;
        foreach (var v in children)
            if (v is ModelVisual3D mv)
            {
                if (mv.Content is GeometryModel3D { Geometry: MeshGeometry3D g }) n += g.TriangleIndices.Count / 3;
                n += Count(mv.Children);
            }
        return n;
    }

    public event RoutedEventHandler? CameraChanged;
    internal void RaiseCameraChanged() => CameraChanged?.Invoke(this, new RoutedEventArgs());

    /// <summary>Places the camera; the stand-in does not animate, so <paramref name="animationTime"/> is not used.</summary>
    public void SetView(Point3D position, Vector3D lookDirection, Vector3D upDirection, double animationTime)
    {
        if (Camera is not { } c) return;
        c.Position = position;
        c.LookDirection = lookDirection;
        c.UpDirection = upDirection;
        RaiseCameraChanged();
    }

    /// <summary>Moves the camera back along its look direction until the box fills the view.</summary>
    public void ZoomExtents(Rect3D bounds, double animationTime)
    {
        if (Camera is not { } c || bounds.IsEmpty) return;
        var centre = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
        double radius = Math.Sqrt(bounds.SizeX * bounds.SizeX + bounds.SizeY * bounds.SizeY + bounds.SizeZ * bounds.SizeZ) / 2;
        var look = c.LookDirection;
        look.Normalize();
        double fov = c is PerspectiveCamera p ? p.FieldOfView : 45;
        double distance = radius / Math.Sin(fov * Math.PI / 360);
        if (c is OrthographicCamera o) o.Width = radius * 2;
        SetView(centre - look * distance, look * distance, c.UpDirection, animationTime);
    }
}

/// <summary>Zoom and turn of the viewport's camera about its target (position + look direction).</summary>
public class CameraController
{
    private readonly HelixViewport3D _view;
    internal CameraController(HelixViewport3D view) => _view = view;

    public bool IsZoomEnabled { get; set; } = true;

    /// <summary>Moves the camera toward (negative) or away from (positive) its target by the fraction <paramref name="delta"/>.</summary>
    public void AddZoomForce(double delta)
    {
        if (_view.Camera is not { } c) return;
        AddZoomForce(delta, c.Position + c.LookDirection);
    }

    /// <summary>Moves the camera toward or away from <paramref name="zoomAround"/>, keeping that point under the pointer.</summary>
    public void AddZoomForce(double delta, Point3D zoomAround)
    {
        if (_view.Camera is not { } c || !IsZoomEnabled) return;
        double k = 1 + delta;
        if (k <= 0.01) k = 0.01;
        var target = c.Position + c.LookDirection;
        c.Position = zoomAround + (c.Position - zoomAround) * k;
        c.LookDirection = zoomAround + (target - zoomAround) * k - c.Position;
        _view.RaiseCameraChanged();
    }

    /// <summary>Turns the camera about its target: horizontal pixels about the model's up direction, vertical ones about the camera's right.</summary>
    internal void Turn(Vector pixels)
    {
        if (_view.Camera is not { } c) return;
        var target = c.Position + c.LookDirection;
        var right = Vector3D.CrossProduct(c.LookDirection, c.UpDirection);
        if (right.LengthSquared < 1e-12) return;
        right.Normalize();
        var m = new Matrix3D();
        m.RotateAt(new Quaternion(_view.ModelUpDirection, -pixels.X * 0.4), target);
        m.RotateAt(new Quaternion(right, -pixels.Y * 0.4), target);
        c.Position = m.Transform(c.Position);
        c.LookDirection = m.Transform(c.LookDirection);
        c.UpDirection = m.Transform(c.UpDirection);
        _view.RaiseCameraChanged();
    }
}
