// Stand-in for HelixToolkit.Wpf (not served here): the rays through the camera that the app picks points with, computed from WPF's camera.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

/// <summary>A ray in world space.</summary>
public sealed class Ray3D(Point3D origin, Vector3D direction)
{
    public Point3D Origin { get; } = origin;
    public Vector3D Direction { get; } = direction;
}

public static class Viewport3DHelper
{
    /// <summary>The world ray through a point of the viewport (pixels from its top left); null without a projection camera or a size.</summary>
    public static Ray3D? Point2DtoRay3D(Viewport3D viewport, Point point)
    {
        if (viewport.Camera is not ProjectionCamera c || viewport.ActualWidth <= 0 || viewport.ActualHeight <= 0) return null;
        double w = viewport.ActualWidth, h = viewport.ActualHeight, aspect = w / h;
        var look = c.LookDirection; look.Normalize();
        var right = Vector3D.CrossProduct(look, c.UpDirection);
        if (right.LengthSquared < 1e-18) return null;
        right.Normalize();
        var up = Vector3D.CrossProduct(right, look);
        // Normalised device coordinates: -1..1 across, -1..1 up.
        double x = 2 * point.X / w - 1, y = 1 - 2 * point.Y / h;
        switch (c)
        {
            case PerspectiveCamera p:
                double t = Math.Tan(p.FieldOfView * Math.PI / 360);   // WPF's field of view is horizontal
                var dir = look + right * (x * t) + up * (y * t / aspect);
                dir.Normalize();
                return new Ray3D(p.Position, dir);
            case OrthographicCamera o:
                double half = o.Width / 2;
                return new Ray3D(o.Position + right * (x * half) + up * (y * half / aspect), look);
            default:
                return null;
        }
    }

    /// <summary>Where the ray through a viewport point meets the plane through the camera's target that faces the camera.</summary>
    public static Point3D? UnProject(Viewport3D viewport, Point point)
    {
        if (viewport.Camera is not ProjectionCamera c || Point2DtoRay3D(viewport, point) is not { } ray) return null;
        var target = c.Position + c.LookDirection;
        var n = c.LookDirection;
        double denom = Vector3D.DotProduct(ray.Direction, n);
        if (Math.Abs(denom) < 1e-12) return null;
        double s = Vector3D.DotProduct(target - ray.Origin, n) / denom;
        return s < 0 ? null : ray.Origin + ray.Direction * s;
    }
}
