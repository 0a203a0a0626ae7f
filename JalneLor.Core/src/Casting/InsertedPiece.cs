using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

// One insertion. A member of a sprue.
//
// The mesh is stored once in the *import frame* and posed by `Pose`. The pose is decomposed
// (rotation, scale, translation) rather than being a matrix.
public sealed record InsertedPiece
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string SourcePath { get; init; } = "";

    // The triangles, in the import frame.
    public required Mesh Local { get; init; }

    // Diagonal of the import cube at import time.
    public double ImportDiagonal { get; init; }

    // Local -> World. Identity means "still in its import cube".
    public Pose Pose { get; init; } = Pose.Identity;

    // Where the user aimed the drag.
    public bool Attached { get; init; }
    public Vec3 Anchor { get; init; }
    public Vec3 AnchorNormal { get; init; } = Vec3.UnitZ;

    // Where the piece actually stands: point and normal.
    public Vec3 ContactPoint { get; init; }
    public Vec3 ContactNormal { get; init; } = -Vec3.UnitZ;

    // World length sunk below the contact point before printing.
    public double Sink { get; init; } = 0.15;

    // Whether the piece drapes over the placed boundary body-cast.
    public bool Conform { get; init; }

    // Each member owns its world mesh for the rest of its life. `Local` never changes, and
    // `Transformed` creates a new member rather than editing this one, so the cache needs no
    // invalidation and dies with the member.
    private static readonly ConditionalWeakTable<InsertedPiece, Mesh> _worlds = [];
    public Mesh World() => _worlds.GetValue(this, static (InsertedPiece p) => p.Pose.Transform(p.Local));

    public bool Draped => Attached && Conform;

    public Vec3 Center => Pose.Translation;

    public Bounds WorldBounds
    {
        get
        {
            var local = PieceShape.Of(Local).Bounds;
            var bounds = Bounds.Empty;
            // Bits 0, 1 and 2 of `corner` pick the maximum on X, Y and Z, so corner 5 is (Max.X,
            // Min.Y, Max.Z). The box around the posed corners can be larger than the tight bounds
            // of the world mesh.
            for (int corner = 0; corner < 8; corner++)
            {
                var pose = Pose;
                bounds.Include(pose.Apply(new Vec3(
                    (corner & 1) == 0 ? local.Min.X : local.Max.X,
                    (corner & 2) == 0 ? local.Min.Y : local.Max.Y,
                    (corner & 4) == 0 ? local.Min.Z : local.Max.Z)));
            }
            return bounds;
        }
    }

    public double ScaleFactor => Pose.Scale;

    // Shape, keeping place. A uniform similarity is exact - rotation and translation carry over
    // and the scale joins the one already posed. Anything else - mirroring, skewing - is applied
    // to the world triangles and the piece relocked about its re-measured centre.
    public InsertedPiece Transformed(Func<Vec3, Vec3> point, Func<Vec3, Vec3> direction)
    {
        // The contact point and normal are kept in the local frame, so a pose change carries them
        // unchanged, while the anchor is a world point and is mapped. Sink is a world length, so a
        // scale of 2 turns 0.15 into 0.3.
        if (Similarity(point) is { } similarity)
            return this with
            {
                Pose = similarity * Pose,
                Anchor = point(Anchor),
                AnchorNormal = direction(AnchorNormal).Normalized(),
                Sink = Sink * similarity.Scale,
            };

        // The bound is *re-centred*: the new local mesh sits at the origin and the pose carries
        // only the translation, with scale 1.
        var mesh = World().Clone();
        mesh.Transform(point);
        // Bounds spanning 0..4 by 0..2 by 0..2 give a centre of (2, 1, 1), which becomes the pose
        // translation and so `Center`.
        var center = mesh.GetBounds().Center;
        mesh.Transform(v => v - center);
        return this with
        {
            Local = mesh,
            Pose = new Pose(Quat.Identity, 1.0, center),
            ImportDiagonal = mesh.GetBounds().Size.Length,
            // Relocated about the same re-measured centre, so the contact keeps its meaning in
            // the new frame. The directions are the post-`point` world images of their vectors,
            // renormalised.
            ContactPoint = point(Pose.Apply(ContactPoint)) - center,
            ContactNormal = direction(Pose.ApplyDirection(ContactNormal)).Normalized(),
            Anchor = point(Anchor),
            AnchorNormal = direction(AnchorNormal).Normalized(),
        };
    }

    // The affine map fitted on three independent points, or null when `point` is not one - a
    // mirroring or a shear, whose three images do not keep their lengths and right angles.
    //
    // The agreement is a relative 1e-9 rather than an exact equality.
    public static Pose? Similarity(Func<Vec3, Vec3> point)
    {
        // For v => 2v + (1, 0, 0), o is (1, 0, 0), every axis image has length 2, and the pose is
        // scale 2 with no rotation.
        var o = point(Vec3.Zero);
        var a = point(Vec3.UnitX) - o;
        var b = point(Vec3.UnitY) - o;
        var c = point(Vec3.UnitZ) - o;

        var scale = a.Length;
        // A collapsed X image has no rotation to fit and would divide by zero below.
        if (scale < 1e-12) return null;

        var tol = 1e-9 * scale;
        if (Math.Abs(b.Length - scale) > tol || Math.Abs(c.Length - scale) > tol) return null;
        // Dot products of two images grow with the square of the scale, so their allowance is tol
        // times scale, a cosine within 1e-9.
        if (Math.Abs(Vec3.Dot(a, b)) > tol * scale
            || Math.Abs(Vec3.Dot(b, c)) > tol * scale
            || Math.Abs(Vec3.Dot(a, c)) > tol * scale)
            return null;
        // A non-positive triple product means the images are left-handed or flat, which no
        // rotation reaches.
        if (Vec3.Dot(Vec3.Cross(a, b), c) <= 0) return null; // mirrored

        // The similarity is confirmed away from the points the images were fitted on: a map
        // may agree with its fit at those points and part anywhere else.
        Vec3 probe = new(0.37, -1.21, 2.03);
        var pose = new Pose(Quat.FromAxes(a / scale, b / scale, c / scale), scale, o);
        // The allowance grows with 1 + scale so that tiny scales are not held to a near-zero
        // absolute error.
        if ((pose.Apply(probe) - point(probe)).Length > 1e-7 * (1 + scale)) return null;
        return pose;
    }
}
