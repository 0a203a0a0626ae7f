using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using JalneLor.Core.Geometry;
using HelixToolkit.Wpf;

namespace JalneLor.App.Scene;

/// <summary>
/// The scene's actual camera, lights and meshes, captured on the UI thread and rendered
/// by the software rasteriser, so a preview image can be drawn without freezing the app.
/// <para>
/// Two phases, because the UI thread belongs to the viewport alone: <see cref="Capture"/>
/// walks the scene graph and camera and freezes them (no GPU resources, so they cross
/// threads); the returned <see cref="Shot"/> then renders off-thread at exactly the
/// viewport's projection.
/// </para>
/// </summary>
public static class ThumbnailShot
{
    /// <summary>Thumbnail width in pixels — enough to read a colour family, small enough to draw instantly.</summary>
    public const int Width = 360;

    /// <summary>
    /// Freezes the scene for off-thread rendering, or null when there is nothing honest to
    /// draw (no camera, no geometry, an unsupported camera).
    /// </summary>
    /// <returns>
    /// A function returning PNG bytes, meant to run on a thread-pool thread: rasterising
    /// the image fits no message pump.
    /// </returns>
    public static Func<byte[]>? Take(HelixViewport3D view, Brush background) =>
        Capture(view, background) is { } shot ? () => Png.Encode(Width, Math.Max(1, (int)Math.Round(Width / shot.Aspect)), shot.Render(Width, Math.Max(1, (int)Math.Round(Width / shot.Aspect)), 2)) : null;

    /// <summary>
    /// Freezes the scene into a <see cref="Shot"/> on the viewport's thread, or null.
    /// <see cref="Take"/> is this plus the PNG encode; the turntable and the studio
    /// backdrop render from the returned shot.
    /// </summary>
    public static Shot? Capture(HelixViewport3D view, Brush background)
    {
        // Capture reads live WPF objects, so it must run on the viewport's thread. A viewport
        // under 20 px in either direction yields no shot.
        var vw = view.ActualWidth;
        var vh = view.ActualHeight;
        if (vw < 20 || vh < 20 || view.Camera is not { } camera)
            return null;

        var items = new List<Item>();
        var ambient = Vec3.Zero;
        var keys = new List<(Vec3 Dir, Vec3 Color)>();
        foreach (var child in view.Children)
            Visit(child, Matrix3D.Identity, items, ref ambient, keys);

        // The brush is read here, on the viewport's thread. The returned evaluator holds only
        // plain numbers and colours, so the render thread never touches the brush.
        var background3 = Background(background);
        Camera cam;
        if (camera is PerspectiveCamera perspective)
        {
            // Perspective keeps field of view and near plane. Width stays 0 because only the
            // orthographic path reads it.
            cam = new Camera(
                true,
                V(perspective.Position),
                V(perspective.LookDirection),
                V(perspective.UpDirection),
                perspective.FieldOfView,
                perspective.NearPlaneDistance,
                0);
        }
        else if (camera is OrthographicCamera ortho)
        {
            // Orthographic uses only the view width. Fov and Near are 0 and never read on this
            // path.
            cam = new Camera(
                false,
                V(ortho.Position),
                V(ortho.LookDirection),
                V(ortho.UpDirection),
                0,
                0,
                ortho.Width);
        }
        else
        {
            return null;
        }

        // The viewport's width-to-height ratio is kept so the thumbnail height follows the
        // viewport's proportions.
        return new Shot(items, ambient, keys, background3, cam, vw / vh);
    }

    private static Vec3 V(Point3D p) => new(p.X, p.Y, p.Z);
    private static Vec3 V(Vector3D v) => new(v.X, v.Y, v.Z);
    private static Vec3 C(System.Windows.Media.Color c) => new(c.R / 255.0, c.G / 255.0, c.B / 255.0);

    private static void Visit(Visual3D visual, Matrix3D parent, List<Item> items, ref Vec3 ambient,
        List<(Vec3 Dir, Vec3 Color)> lights)
    {
        // WPF matrices use row vectors, so the child transform comes first and the parent second.
        // Identity transforms are skipped to save a multiply.
        var m = visual.Transform is { } t && !t.Value.IsIdentity ? t.Value * parent : parent;
        if (visual is ModelVisual3D mv)
        {
            if (mv.Content is { } content)
                Visit(content, m, items, ref ambient, lights);
            // Content and children share this visual's accumulated transform.
            foreach (var child in mv.Children)
                Visit(child, m, items, ref ambient, lights);
        }
        else if (visual is ModelUIElement3D mu && mu.Model is { } model)
            Visit(model, m, items, ref ambient, lights);
        else if (visual is ContainerUIElement3D cu)
            foreach (var child in cu.Children)
                Visit(child, m, items, ref ambient, lights);
    }

    private static void Visit(Model3D model, Matrix3D parent, List<Item> items, ref Vec3 ambient,
        List<(Vec3 Dir, Vec3 Color)> lights)
    {
        var m = model.Transform is { } t && !t.Value.IsIdentity ? t.Value * parent : parent;
        switch (model)
        {
            case Model3DGroup group:
                foreach (var child in group.Children)
                    Visit(child, m, items, ref ambient, lights);
                return;

            case AmbientLight ambientLight:
                // Ambient lights add up, so the sum can exceed 1 per channel.
                ambient += C(ambientLight.Color);
                return;

            case DirectionalLight dirLight:
                // Transforming a Vector3D ignores translation, so the light direction only rotates
                // and scales with its group.
                lights.Add((V(m.Transform(dirLight.Direction)), C(dirLight.Color)));
                return;

            case GeometryModel3D gm when gm.Geometry is MeshGeometry3D g && g.Positions is { Count: > 0 }:
                var front = Surface(gm.Material);
                var back = gm.BackMaterial is { } bm ? (Shade?)Surface(bm) : null;

                // A mesh invisible from both sides is never captured.
                if (front.Visible || back is { Visible: true })
                {
                    // Only frozen geometry may cross to the render thread. A mesh that cannot
                    // freeze is left out of the shot.
                    if (!g.IsFrozen && !g.CanFreeze)
                        return;
                    // GetAsFrozen copies the mesh, so the live scene stays editable.
                    items.Add(new Item(g.IsFrozen ? g : (MeshGeometry3D)g.GetAsFrozen(), m, front, back));
                }
                return;
        }
    }

    /// <summary>
    /// The WPF material reduced to the fields the rasteriser uses, with the recursion
    /// (<see cref="MaterialGroup"/>'s children) folded into one set.
    /// </summary>
    private static Shade Surface(Material material)
    {
        Vec3 diffuse = Vec3.Zero, specular = Vec3.Zero, emissive = Vec3.Zero;
        double power = 0, opacity = 0;
        var hasDiffuse = false;

        void walk(Material mat)
        {
            switch (mat)
            {
                case MaterialGroup group:
                    foreach (var child in group.Children)
                        walk(child);
                    break;

                case DiffuseMaterial d:
                    var (dc, da) = BrushColor(d.Brush);
                    var tint = C(d.Color);
                    // The brush colour is tinted per channel by the material colour, and diffuse
                    // layers add.
                    diffuse += new Vec3(dc.X * tint.X, dc.Y * tint.Y, dc.Z * tint.Z);
                    // Coverage is the strongest diffuse layer, not a sum of layers.
                    opacity = Math.Max(opacity, da * d.Color.A / 255);
                    hasDiffuse = true;
                    break;

                case SpecularMaterial s:
                    var (sc, sa) = BrushColor(s.Brush);
                    specular += sc * sa;
                    // With several specular layers, the last one walked sets the power.
                    power = s.SpecularPower;
                    break;

                case EmissiveMaterial e:
                    var (ec, ea) = BrushColor(e.Brush);
                    emissive += ec * ea;
                    // Emissive alpha counts as coverage only while no diffuse layer has been
                    // walked yet, so an emissive-only material still shows.
                    if (!hasDiffuse)
                        opacity = Math.Max(opacity, ea);
                    break;
            }
        }

        walk(material);
        // The clamp keeps opacity in 0..1 even when a brush opacity above 1 pushed it higher.
        return new Shade(diffuse, specular, power, emissive, Math.Clamp(opacity, 0, 1));
    }

    /// <summary>A brush's average colour and effective alpha; textured and unknown brushes fall back to a neutral grey.</summary>
    private static (Vec3 Color, double Alpha) BrushColor(Brush b)
    {
        switch (b)
        {
            case SolidColorBrush s:
                // Brush opacity and colour alpha multiply. For example, Opacity 0.5 with A = 128
                // gives about 0.25.
                return (C(s.Color), s.Opacity * s.Color.A / 255);

            case GradientBrush g when g.GradientStops.Count > 0:
                var sum = Vec3.Zero;
                double alpha = 0;
                foreach (var stop in g.GradientStops)
                {
                    sum += C(stop.Color);
                    alpha += stop.Color.A / 255.0;
                }
                // Stops are averaged equally, regardless of offset. Stops of red and blue give
                // (0.5, 0, 0.5).
                return (sum / g.GradientStops.Count, g.Opacity * alpha / g.GradientStops.Count);

            // A missing brush contributes no colour and no coverage.
            case null:
                return (Vec3.Zero, 0);
        }

        // ImageBrush/VisualBrush: the rasteriser has no texture to sample; a neutral
        // stand-in keeps the mesh's coverage and light response.
        return (new Vec3(0.7, 0.7, 0.7), b.Opacity);
    }

    /// <summary>
    /// The background brush as a (u, v) → colour evaluator: radial and linear gradients
    /// relative to the bounding box are sampled exactly, anything else as one colour.
    /// </summary>
    private static Func<double, double, Vec3> Background(Brush brush)
    {
        switch (brush)
        {
            case SolidColorBrush solid:
                {
                    var c = C(solid.Color);
                    return (_, _) => c;
                }

            case RadialGradientBrush { GradientStops.Count: > 0 } radial when radial.MappingMode == BrushMappingMode.RelativeToBoundingBox:
                {
                    var s = Sorted(radial);
                    double cx = radial.Center.X, cy = radial.Center.Y;
                    // The tiny floor keeps a zero radius from dividing by zero.
                    double rx = Math.Max(radial.RadiusX, 1e-6), ry = Math.Max(radial.RadiusY, 1e-6);
                    return (u, v) =>
                    {
                        var x = (u - cx) / rx;
                        var y = (v - cy) / ry;
                        // The distance is in ellipse units, so t reaches 1 at the gradient's
                        // radius.
                        return Sample(s, Math.Sqrt((x * x) + (y * y)));
                    };
                }

            case LinearGradientBrush { GradientStops.Count: > 0 } linear when linear.MappingMode == BrushMappingMode.RelativeToBoundingBox:
                {
                    var s = Sorted(linear);
                    double sx = linear.StartPoint.X, sy = linear.StartPoint.Y;
                    double ex = linear.EndPoint.X - sx, ey = linear.EndPoint.Y - sy;
                    // The length floor keeps a zero-length gradient from dividing by zero.
                    var len2 = Math.Max((ex * ex) + (ey * ey), 1e-12);
                    // This projects onto the start-to-end line. With start (0,0) and end (1,0), u
                    // = 0.25 gives t = 0.25.
                    return (u, v) => Sample(s, ((u - sx) * ex + (v - sy) * ey) / len2);
                }

            default:
                {
                    var c = BrushColor(brush).Color;
                    return (_, _) => c;
                }
        }
    }

    /// <summary>Premultiplies a mesh into world space and resolves its triangle list to indices.</summary>
    private static (Vec3[] Pos, Vec3[]? Nrm, int[] Idx) Arrays(MeshGeometry3D g, Matrix3D m)
    {
        var ps = g.Positions;
        var count = ps.Count;
        var pos = new Vec3[count];
        var identity = m.IsIdentity;

        for (var i = 0; i < count; i++)
        {
            var p = ps[i];
            pos[i] = V(identity ? p : m.Transform(p));
        }

        Vec3[]? nrm = null;
        var ns = g.Normals;
        // Normals are used only when there is one per position. Otherwise null is passed on.
        if (ns is not null && ns.Count == count)
        {
            nrm = new Vec3[count];
            for (var i = 0; i < count; i++)
            {
                var n = ns[i];
                nrm[i] = V(identity ? n : m.Transform(n));
            }
        }

        var ti = g.TriangleIndices;
        int[] idx;
        if (ti is not null && ti.Count > 0)
        {
            // Trailing indices that do not complete a triangle are dropped, so 7 indices become 6.
            idx = new int[ti.Count - ti.Count % 3];
            for (var i = 0; i < idx.Length; i++)
                idx[i] = ti[i];
        }
        else                           // no indices: the positions are the triangles, in order
        {
            idx = new int[count - count % 3];
            for (var i = 0; i < idx.Length; i++)
                idx[i] = i;
        }

        return (pos, nrm, idx);
    }

    /// <summary>A gradient's stops as (offset, color), ascending.</summary>
    internal static (double, Vec3)[] Sorted(GradientBrush g) =>
        g.GradientStops.OrderBy(s => s.Offset).Select(s => (s.Offset, C(s.Color))).ToArray();

    /// <summary>Piecewise-linear lookup, clamped to the ends.</summary>
    internal static Vec3 Sample((double Offset, Vec3 Color)[] stops, double t)
    {
        // The stops must be non-empty and ascending, as Sorted returns them. Both callers check
        // Count > 0.
        if (t <= stops[0].Offset) return stops[0].Color;
        for (var i = 1; i < stops.Length; i++)
            if (t <= stops[i].Offset)
            {
                var span = stops[i].Offset - stops[i - 1].Offset;
                // When two stops share an offset, the later stop's colour is taken, which makes a
                // hard edge.
                return Vec3.Lerp(stops[i - 1].Color, stops[i].Color,
                    span > 1e-9 ? (t - stops[i - 1].Offset) / span : 1);
            }
        return stops[^1].Color;
    }

    /// <summary>
    /// The viewport's camera, read off when a shot was captured; a record so a turned
    /// render can replay the same scene at another angle.
    /// </summary>
    internal record struct Camera(
        bool Perspective, Vec3 Eye, Vec3 Look, Vec3 Up, double Fov, double Near, double Width);

    /// <summary>
    /// One mesh of the scene as the viewport rendered it: the frozen
    /// <c>GeometryModel3D.Geometry</c> with the accumulated transform chain. Front and
    /// back materials stay apart so the rasteriser can shade faces by winding.
    /// </summary>
    internal sealed record Item(MeshGeometry3D Geometry, Matrix3D Transform, Shade Front, Shade? Back);

    /// <summary>A captured scene: immutable snapshots plus the background, rendered as many times as asked.</summary>
    public sealed class Shot
    {
        private readonly List<Item> _items;
        private readonly Vec3 _ambient;
        private readonly List<(Vec3 Dir, Vec3 Color)> _lights;
        private readonly Func<double, double, Vec3> _background;
        private readonly Camera _camera;
        /// <summary>
        /// This is null until the first render or studio pass needs world-space arrays.
        /// </summary>
        private (Vec3[] Pos, Vec3[]? Nrm, int[] Idx)[]? _arrays;

        internal Shot(List<Item> items, Vec3 ambient, List<(Vec3, Vec3)> lights,
            Func<double, double, Vec3> background, Camera camera, double aspect)
        {
            _items = items;
            _ambient = ambient;
            _lights = lights;
            _background = background;
            _camera = camera;
            Aspect = aspect;
        }

        /// <summary>The viewport's width over its height.</summary>
        public double Aspect { get; }

        /// <summary>Renders the scene at the given size and supersample and returns its pixels.</summary>
        /// <param name="turnDegrees">
        /// The subject's turn about <paramref name="axis"/> through
        /// <paramref name="center"/>; camera and lights turn with it.
        /// </param>
        /// <param name="studio">Draws over the studio backdrop with a ground shadow instead of the scene's background.</param>
        public byte[] Render(int width, int height, int supersample,
            double turnDegrees = 0, Vec3 center = default, Vec3 axis = default, bool studio = false)
        {
            var image = Prepare(width, height, supersample, turnDegrees, center, axis, studio);
            var arrays = Arrays();
            for (var i = 0; i < _items.Count; i++)
            {
                var (pos, nrm, idx) = arrays[i];
                // A mesh with fewer than three indices has no triangle to draw.
                if (idx.Length >= 3)
                    image.Draw(pos, nrm, idx, _items[i].Front, _items[i].Back);
            }

            return image.Pixels();
        }

        /// <summary>The studio backdrop with the subject's ground shadow, without the subject itself.</summary>
        public byte[] StudioBackdrop(int width, int height, Vec3 center, Vec3 axis) =>
            Prepare(width, height, 1, 0, center, axis, true).Pixels();

        private SoftRender Prepare(int width, int height, int supersample, double turnDegrees,
            Vec3 center, Vec3 axis, bool studio)
        {
            var camera = _camera;
            var keys = _lights;
            // A zero axis means no turn, whatever the angle.
            if (turnDegrees != 0 && axis.LengthSquared > 0)
            {
                // Turning the camera and lights by the negative angle looks the same as turning
                // the subject by the positive angle.
                var a = -turnDegrees * Math.PI / 180;
                var k = axis.Normalized();
                camera = camera with
                {
                    Eye = center + Rotate(camera.Eye - center),
                    Look = Rotate(camera.Look),
                    Up = Rotate(camera.Up),
                };
                keys = [.. keys.Select(l => (Rotate(l.Dir), l.Color))];
                // This is Rodrigues' rotation about unit axis k. Eye turns about center, while
                // Look, Up and light directions are directions and turn about the origin.
                Vec3 Rotate(Vec3 v) =>
                    v * Math.Cos(a) + Vec3.Cross(k, v) * Math.Sin(a) + k * Vec3.Dot(k, v) * (1 - Math.Cos(a));
            }

            // In studio mode the black fill is only a placeholder until the backdrop is painted.
            var image = new SoftRender(width, height, studio ? (_, _) => Vec3.Zero : _background, supersample)
            {
                Ambient = _ambient,
            };

            // A vertical camera FOV must widen the render to the viewport's
            // aspect, not clip the sides.
            var viewAspect = Math.Max(1, (double)width / height / Aspect);
            if (camera.Perspective)
                image.Perspective(camera.Eye, camera.Look, camera.Up,
                    2 * Math.Atan(Math.Tan(camera.Fov * Math.PI / 360) * viewAspect) * 180 / Math.PI,
                    camera.Near);
            else
                image.Orthographic(camera.Eye, camera.Look, camera.Up, camera.Width * viewAspect);

            foreach (var (dir, color) in keys)
                image.AddLight(dir, color);

            if (studio)
            {
                // If the centre does not project into the image, the backdrop is centred.
                var (cx, cy) = image.ToImage(center) ?? (0.5, 0.5);
                image.Repaint(Studio.Backdrop(cx, cy, (double)width / height));

                // The shadow's up direction is the turn axis when one is given, otherwise the
                // camera's up.
                var up = axis.LengthSquared > 0 ? axis.Normalized() : camera.Up.Normalized();
                var arrays = Arrays();
                var casters = new List<(Vec3[], int[])>();
                var floor = double.PositiveInfinity;
                for (var i = 0; i < _items.Count; i++)
                {
                    var item = _items[i];
                    // Meshes more than half transparent on both sides cast no shadow.
                    if (Math.Max(item.Front.Opacity, item.Back?.Opacity ?? 0) < 0.5 || arrays[i].Idx.Length < 3)
                        continue;
                    casters.Add((arrays[i].Pos, arrays[i].Idx));
                    foreach (var p in arrays[i].Pos)
                        floor = Math.Min(floor, Vec3.Dot(p, up));
                }

                // With no caster, the backdrop is drawn without a shadow.
                if (casters.Count > 0)
                    image.GroundShadow(casters, up * floor, up, Studio.ShadowLight(up, camera.Look), 0.05, 0.6);
            }

            return image;
        }

        private (Vec3[] Pos, Vec3[]? Nrm, int[] Idx)[] Arrays()
        {
            // This is built once and then shared by every render, including concurrent ones. The
            // lock stops two threads from building it at the same time.
            if (_arrays is not null)
                return _arrays;
            lock (_items)
                return _arrays ??= [.. _items.Select(it => ThumbnailShot.Arrays(it.Geometry, it.Transform))];
        }
    }
}
