using System.IO.Compression;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using Xunit;

namespace JalneLor.Tests.Core;

public class ValueTypesTests
{
    static void Near(Vec3 a, Vec3 b, double tol = 1e-9) => Assert.True((a - b).Length < tol, $"{a} ≠ {b}");

    [Fact]
    public void Frame_is_right_handed_and_local_world_round_trip()
    {
        var f = new Frame(new Vec3(1, 2, 3), new Vec3(0, 0, 5), spin: 0.3);
        Near(Vec3.Cross(f.U, f.V), f.N);
        Near(f.N, Vec3.UnitZ);
        var p = f.ToWorld(0.5, -2, 4);
        var (x, y, z) = f.ToLocal(p);
        Assert.Equal((0.5, -2.0, 4.0), (Math.Round(x, 9), Math.Round(y, 9), Math.Round(z, 9)));
        Assert.Equal(Math.Cos(0.3), Vec3.Dot(f.U, new Frame(Vec3.Zero, Vec3.UnitZ).U), 9);   // spin turns U about N

        var g = Frame.FromAxes(Vec3.Zero, new Vec3(0, 0, 2), new Vec3(1, 0, 1));
        Near(g.U, Vec3.UnitX);
        Near(g.V, Vec3.UnitY);
    }

    [Fact]
    public void Plane_distance_is_positive_on_the_normal_side()
    {
        var p = Plane.FromPointNormal(new Vec3(0, 0, 5), new Vec3(0, 0, 3));
        Assert.Equal(2, p.Distance(new Vec3(7, 1, 7)), 9);
        Assert.Equal(-5, p.Distance(Vec3.Zero), 9);
        Assert.Equal(5, p.Flipped.Distance(Vec3.Zero), 9);
    }

    [Fact]
    public void Pose_applies_scale_then_rotation_then_translation_and_composes_right_first()
    {
        // Magnet.Seat's example: anchor at the origin, n = +Z, local contact (0,0,-1), scale 2, sink 0.15.
        var n = Vec3.UnitZ; var contact = new Vec3(0, 0, -1); double sink = 0.15;
        var pose = new Pose(Quat.Identity, 2, Vec3.Zero);
        var centre = Vec3.Zero - pose.Rotation.Rotate(contact * pose.Scale) - n * sink;
        Near(centre, new Vec3(0, 0, 1.85));
        Near(pose.WithTranslation(centre).Apply(contact), new Vec3(0, 0, -0.15));

        var turn = new Pose(Quat.FromAxisAngle(Vec3.UnitZ, Math.PI / 2), 1, new Vec3(10, 0, 0));
        var grow = new Pose(Quat.Identity, 3, new Vec3(0, 1, 0));
        var p = new Vec3(1, 0, 0);
        Near((turn * grow).Apply(p), turn.Apply(grow.Apply(p)));
        Near(turn.Apply(p), new Vec3(10, 1, 0));
        Near((turn * grow).Inverted().Apply((turn * grow).Apply(p)), p);

        var q = Quat.Between(Vec3.UnitX, new Vec3(0, -1, 0));
        Near(q.Rotate(Vec3.UnitX), new Vec3(0, -1, 0));
        Near(Quat.Between(Vec3.UnitZ, -Vec3.UnitZ).Rotate(Vec3.UnitZ), -Vec3.UnitZ);
        var r = Quat.FromAxes(Vec3.UnitY, -Vec3.UnitX, Vec3.UnitZ);
        Near(r.Rotate(Vec3.UnitX), Vec3.UnitY);

        var m = turn.RowMatrix();                             // p' = p·M, translation in the last row
        Near(new Vec3(p.X * m[0] + p.Y * m[4] + p.Z * m[8] + m[12], p.X * m[1] + p.Y * m[5] + p.Z * m[9] + m[13],
            p.X * m[2] + p.Y * m[6] + p.Z * m[10] + m[14]), turn.Apply(p));
    }

    [Fact]
    public void Bounds_grow_from_empty_and_touching_boxes_intersect()
    {
        var b = Bounds.Empty;
        Assert.True(b.IsEmpty);
        b.Include(new Vec3(0, 0, 0)); b.Include(new Vec3(2, 4, 6));
        Assert.False(b.IsEmpty);
        Near(b.Center, new Vec3(1, 2, 3));
        Assert.True(b.Intersects(new Bounds(new Vec3(2, 4, 6), new Vec3(3, 5, 7))));
        Assert.False(b.Intersects(new Bounds(new Vec3(2.1, 0, 0), new Vec3(3, 5, 7))));
        Assert.True(Bounds.Empty.IsEmpty);                    // Empty is a fresh value, never mutated
    }

    [Fact]
    public void Png_encode_gives_a_png_whose_rows_inflate_back_to_the_pixels()
    {
        var rgb = new byte[3 * 2 * 3];
        for (int i = 0; i < rgb.Length; i++) rgb[i] = (byte)(i * 13);
        var png = Png.Encode(3, 2, rgb);
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
        Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
        Assert.Equal(3, png[19]); Assert.Equal(2, png[23]); Assert.Equal(8, png[24]); Assert.Equal(2, png[25]);
        int at = 8 + 12 + 13;
        int len = png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
        Assert.Equal("IDAT", System.Text.Encoding.ASCII.GetString(png, at + 4, 4));
        using var z = new ZLibStream(new MemoryStream(png, at + 8, len), CompressionMode.Decompress);
        var rows = new MemoryStream(); z.CopyTo(rows);
        var raw = rows.ToArray();
        Assert.Equal(2 * (1 + 9), raw.Length);
        Assert.Equal(0, raw[0]);
        Assert.Equal(rgb[..9], raw[1..10]);
        Assert.Equal(rgb[9..], raw[11..]);
    }

    [Fact]
    public void Loc_formats_the_french_text_with_its_arguments_in_french()
    {
        Assert.Equal("Pièce pleine", Loc.T("Pièce pleine"));
        Assert.Equal("3 tiges · 2,5 mm", Loc.T("{0} tige{1} · {2} mm", 3, Loc.Pl(3), 2.5));
        Assert.Equal("1 tige", Loc.T("{0} tige{1}", 1, Loc.Pl(1)));
        Assert.Equal("fr", Loc.Parse("FR-ca"));
        Assert.Null(Loc.Parse("xx"));
    }
}
