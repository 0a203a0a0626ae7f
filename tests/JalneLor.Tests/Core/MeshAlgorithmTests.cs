using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.Voxels;
using LibTessDotNet.Double;
using Xunit;

namespace JalneLor.Tests.Core;

public class MeshAlgorithmTests
{
    static double Area(IEnumerable<(Vec3 A, Vec3 B, Vec3 C)> tris, Vec3 n) =>
        tris.Sum(t => Vec3.Dot(Vec3.Cross(t.B - t.A, t.C - t.A), n) / 2);

    static List<Vec3> Square(double x0, double y0, double s) =>
        new() { new(x0, y0, 0), new(x0 + s, y0, 0), new(x0 + s, y0 + s, 0), new(x0, y0 + s, 0) };

    [Fact]
    public void Weld_and_orient_make_a_cube_with_a_flipped_face_closed_and_outward()
    {
        var soup = Shapes.Soup(Shapes.Cube());
        (soup.Indices[1], soup.Indices[2]) = (soup.Indices[2], soup.Indices[1]);   // one triangle flipped
        var welded = MeshTools.Weld(soup, 1e-5);
        Assert.Equal(8, welded.VertexCount);
        Assert.Equal(0, MeshTools.CountOpenEdges(welded));
        MeshTools.OrientShells(welded);
        Assert.Equal(1000, welded.SignedVolume(), 6);
        Assert.True(Enumerable.Range(0, 12).All(t => Vec3.Dot(welded.FaceNormal(t), welded.Triangle(t).A - new Vec3(5, 5, 5)) > 0));

        // A cavity shell inside turns inward.
        var hollow = MeshTools.Merge(new[] { Shapes.Cube(), Shapes.Box(new Vec3(3, 3, 3), new Vec3(7, 7, 7)) });
        MeshTools.OrientShells(hollow);
        Assert.Equal(1000 - 64, hollow.SignedVolume(), 6);
    }

    [Fact]
    public void Edge_split_refines_long_edges_and_stays_closed()
    {
        var cube = Shapes.Cube();
        var fine = EdgeSplit.Refined(cube, 3);
        Assert.True(fine.TriangleCount > 12 * 4);
        Assert.Equal(0, MeshTools.CountOpenEdges(fine));
        Assert.Equal(1000, fine.SignedVolume(), 6);
        Assert.All(Enumerable.Range(0, fine.TriangleCount), t =>
        {
            var (a, b, c) = fine.Triangle(t);
            Assert.True(Math.Max((b - a).Length, Math.Max((c - b).Length, (a - c).Length)) <= 2 + 1e-9);   // level floor(log2 3) = 1: edges ≤ 2
        });
        Assert.Same(fine, EdgeSplit.Refined(cube, 3));        // cached per mesh and level
        // Across the z axis only the x and y extent counts: vertical sides are not cut along z.
        var across = EdgeSplit.Refined(Shapes.Box(Vec3.Zero, new Vec3(1, 1, 10)), 2, Vec3.UnitZ);
        Assert.Equal(12, across.TriangleCount);
    }

    [Fact]
    public void Split_components_and_count_open_edges()
    {
        var two = MeshTools.Merge(new[] { Shapes.Cube(), Shapes.Box(new Vec3(20, 0, 0), new Vec3(21, 1, 1)) });
        var parts = MeshTools.SplitComponents(two);
        Assert.Equal(2, parts.Count);
        Assert.Equal(1000, parts[0].SignedVolume(), 6);
        Assert.Equal(1, parts[1].SignedVolume(), 6);

        var open = Shapes.Cube();
        open.Indices.RemoveRange(6, 6);                       // the top face's two triangles
        Assert.Equal(4, MeshTools.CountOpenEdges(open));
        Assert.Equal(0, MeshTools.CountOpenEdges(Shapes.Soup(Shapes.Cube())));   // joined by position
    }

    [Fact]
    public void Plane_cut_gives_two_closed_halves_negative_side_first()
    {
        var (below, above) = PlaneCut.Split(Shapes.Cube(), Plane.FromPointNormal(new Vec3(0, 0, 5), Vec3.UnitZ), keepBoth: true);
        Assert.Equal(0, MeshTools.CountOpenEdges(below));
        Assert.Equal(0, MeshTools.CountOpenEdges(above));
        Assert.Equal(500, below.SignedVolume(), 6);
        Assert.Equal(500, above.SignedVolume(), 6);
        Assert.True(below.GetBounds().Max.Z <= 5 + 1e-9);

        var tilted = PlaneCut.Split(Shapes.Cube(), Plane.FromPointNormal(new Vec3(5, 5, 5), new Vec3(1, 2, 3)));
        Assert.Equal(1000, tilted.outside.SignedVolume() + tilted.inside.SignedVolume(), 6);
        Assert.Equal(0, MeshTools.CountOpenEdges(tilted.outside) + MeshTools.CountOpenEdges(tilted.inside));

        var miss = PlaneCut.Split(Shapes.Cube(), Plane.FromPointNormal(new Vec3(0, 0, 20), Vec3.UnitZ));
        Assert.Equal(12, miss.outside.TriangleCount);
        Assert.Equal(0, miss.inside.TriangleCount);
    }

    [Fact]
    public void Tessellation_keeps_holes_and_the_overlap_of_two_squares()
    {
        var ring = Square(0, 0, 10);
        var hole = Square(3, 3, 4); hole.Reverse();
        var holed = Section.Triangulate(new IReadOnlyList<Vec3>[] { ring, hole }, Vec3.UnitZ, WindingRule.Positive).ToList();
        Assert.Equal(100 - 16, Area(holed, Vec3.UnitZ), 9);
        Assert.All(holed, t => Assert.True(Vec3.Dot(Vec3.Cross(t.Item2 - t.Item1, t.Item3 - t.Item1), Vec3.UnitZ) > 0));

        var a = Square(0, 0, 4); var b = Square(2, 1, 4);
        var both = new IReadOnlyList<Vec3>[] { a, b };
        Assert.Equal(2 * 3, Area(Section.Triangulate(both, Vec3.UnitZ, WindingRule.AbsGeqTwo), Vec3.UnitZ), 9);
        Assert.Equal(16 + 16 - 6, Area(Section.Triangulate(both, Vec3.UnitZ, WindingRule.Positive), Vec3.UnitZ), 9);
        var outline = Section.Boundaries(both, Vec3.UnitZ, WindingRule.Positive).Single();
        Assert.Equal(8, outline.Count);                       // the union's outline, with its two crossings
    }

    [Fact]
    public void Section_loops_of_a_cube_wind_round_the_material()
    {
        var cube = Shapes.Cube();
        var loops = Section.Loops(cube, Enumerable.Range(0, 12), Plane.FromPointNormal(new Vec3(0, 0, 4), Vec3.UnitZ));
        var loop = Assert.Single(loops);
        Assert.All(loop, p => Assert.Equal(4, p.Z, 9));
        var area = Vec3.Zero;
        for (int i = 0; i < loop.Count; i++) area += Vec3.Cross(loop[i], loop[(i + 1) % loop.Count]);
        Assert.Equal(200, area.Z, 6);                         // twice +100: counter-clockwise about +Z
    }

    [Fact]
    public void Voxelized_cube_and_its_distance_transform()
    {
        var cube = Shapes.Cube();
        var g = VoxelGrid.Around(cube.GetBounds(), 0.5, 1);
        var inside = g.Voxelize(cube);
        Assert.Equal(1000, inside.Count(x => x) * g.VoxelVolume, 6);
        var dist = g.DistanceTransform(inside);
        var (i, j, k) = g.Cell(new Vec3(4.9, 4.9, 4.9));
        Assert.Equal(5.0, dist[g.Index(i, j, k)], 3);         // centre 4.75: nearest outside centre at -0.25
        Assert.Equal(0, dist[g.Index(0, 0, 0)]);
        Assert.Equal(1, g.Index(1, 0, 0) - g.Index(0, 0, 0));                 // x fastest
        Assert.Equal((3, 2, 1), g.Coords(g.Index(3, 2, 1)));

        var two = MeshTools.Merge(new[] { Shapes.Box(new Vec3(0, 0, 0), new Vec3(3, 3, 3)), Shapes.Box(new Vec3(5, 0, 0), new Vec3(8, 3, 3)) });
        var g2 = VoxelGrid.Around(two.GetBounds(), 0.5, 1);
        Assert.Equal(2, g2.Label(g2.Voxelize(two)).count);
    }

    [Fact]
    public void Surface_nets_close_a_sphere_field_outward()
    {
        var g = VoxelGrid.Around(new Bounds(new Vec3(-5, -5, -5), new Vec3(5, 5, 5)), 0.25, 1);
        var sphere = SurfaceNets.Extract(g, idx =>
        {
            var (i, j, k) = g.Coords(idx);
            return (float)(4 - g.Center(i, j, k).Length);
        });
        Assert.Equal(0, MeshTools.CountOpenEdges(sphere));
        Assert.InRange(sphere.SignedVolume() / (4.0 / 3 * Math.PI * 64), 0.98, 1.02);
    }

    [Fact]
    public void Vent_patch_cells_lie_on_a_flat_face_and_open_into_the_cavity_behind()
    {
        var outer = Shapes.Box(new Vec3(-10, -10, -4), new Vec3(10, 10, 0));
        var core = Shapes.Box(new Vec3(-8, -8, -3), new Vec3(8, 8, -1));
        core.FlipAll();
        var probe = new SurfaceProbe(outer, core);
        var patch = new VentPatch { Position = new Vec3(0, 0, 0), Normal = Vec3.UnitZ };
        var cells = VentNetwork.Layout(patch, probe, 0.8).ToList();
        Assert.Equal(patch.CellCenters().Count, cells.Count);
        Assert.All(cells, c =>
        {
            Assert.Equal(0, c.Frame.Origin.Z, 6);
            Assert.True(c.ReachesCavity);
            Assert.Equal(1, c.Wall, 3);
            Assert.False(c.Partial);
            Assert.Equal(6, c.Polygon.Count);
        });
        var solid = VentNetwork.Layout(patch, new SurfaceProbe(outer), 0.8).ToList();
        Assert.All(solid, c => { Assert.False(c.ReachesCavity); Assert.Equal(0.8, c.Bottom); });

        var near = new VentPatch { Position = new Vec3(4, 0, 0), Normal = Vec3.UnitZ };
        var far = new VentPatch { Position = new Vec3(-9, 9, 0), Normal = Vec3.UnitZ, Radius = 0.5 };
        var groups = VentNetwork.Groups(new() { patch, far, near }, probe).ToList();
        Assert.Equal(2, groups.Count);
        Assert.Same(patch, groups[0][0]);
        Assert.Equal(new[] { patch, near }, groups[0]);
    }
}
