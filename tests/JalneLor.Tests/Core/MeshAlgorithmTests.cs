/*
 * Checks the mesh algorithms on small closed shapes whose volumes are known in advance: welding a
 * soup and orienting its shells, refining long edges, cutting with a plane, and laying out vent
 * cells over a cavity. Most checks pair a closure test, no open edges, with a signed volume, so a
 * gap or a wrong winding shows up as a volume error.
 */
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using Xunit;

namespace JalneLor.Tests.Core;

public class MeshAlgorithmTests
{
    [Fact]
    public void Weld_and_orient_make_a_cube_with_a_flipped_face_closed_and_outward()
    {
        var soup = Shapes.Soup(Shapes.Cube());
        (soup.Indices[1], soup.Indices[2]) = (soup.Indices[2], soup.Indices[1]);   // one triangle flipped
        // The soup repeats each corner for every triangle that uses it; welding at 1e-5 must fold
        // them back to the cube's 8 corners and reconnect every edge, even around the flipped
        // triangle.
        var welded = MeshTools.Weld(soup, 1e-5);
        Assert.Equal(8, welded.VertexCount);
        Assert.Equal(0, MeshTools.CountOpenEdges(welded));
        MeshTools.OrientShells(welded);
        Assert.Equal(1000, welded.SignedVolume(), 6);
        // Each of the 12 normals must point away from the centre (5, 5, 5), so its dot product
        // with any corner minus the centre is positive.
        Assert.True(Enumerable.Range(0, 12).All(t => Vec3.Dot(welded.FaceNormal(t), welded.Triangle(t).A - new Vec3(5, 5, 5)) > 0));

        // A cavity shell inside turns inward.
        var hollow = MeshTools.Merge(new[] { Shapes.Cube(), Shapes.Box(new Vec3(3, 3, 3), new Vec3(7, 7, 7)) });
        MeshTools.OrientShells(hollow);
        // The inner 4 mm box is outward wound when merged and must be turned inward, so its 64 mm³
        // is subtracted: 1000 − 64 = 936.
        Assert.Equal(1000 - 64, hollow.SignedVolume(), 6);
    }

    [Fact]
    public void Edge_split_refines_long_edges_and_stays_closed()
    {
        var cube = Shapes.Cube();
        var fine = EdgeSplit.Refined(cube, 3);
        // More than 12 × 4 triangles shows the cube was refined beyond a single split of each face
        // triangle, while the volume stays 1000.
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
    public void Plane_cut_gives_two_closed_halves_negative_side_first()
    {
        var (below, above) = PlaneCut.Split(Shapes.Cube(), Plane.FromPointNormal(new Vec3(0, 0, 5), Vec3.UnitZ), keepBoth: true);
        Assert.Equal(0, MeshTools.CountOpenEdges(below));
        Assert.Equal(0, MeshTools.CountOpenEdges(above));
        Assert.Equal(500, below.SignedVolume(), 6);
        Assert.Equal(500, above.SignedVolume(), 6);
        // The first result is the side opposite the plane normal, here everything at or below z =
        // 5.
        Assert.True(below.GetBounds().Max.Z <= 5 + 1e-9);

        var tilted = PlaneCut.Split(Shapes.Cube(), Plane.FromPointNormal(new Vec3(5, 5, 5), new Vec3(1, 2, 3)));
        Assert.Equal(1000, tilted.outside.SignedVolume() + tilted.inside.SignedVolume(), 6);
        Assert.Equal(0, MeshTools.CountOpenEdges(tilted.outside) + MeshTools.CountOpenEdges(tilted.inside));

        var miss = PlaneCut.Split(Shapes.Cube(), Plane.FromPointNormal(new Vec3(0, 0, 20), Vec3.UnitZ));
        // A plane at z = 20 misses the cube: all 12 triangles come back in the first result and
        // the second is empty.
        Assert.Equal(12, miss.outside.TriangleCount);
        Assert.Equal(0, miss.inside.TriangleCount);
    }

    [Fact]
    public void Vent_patch_cells_lie_on_a_flat_face_and_open_into_the_cavity_behind()
    {
        var outer = Shapes.Box(new Vec3(-10, -10, -4), new Vec3(10, 10, 0));
        var core = Shapes.Box(new Vec3(-8, -8, -3), new Vec3(8, 8, -1));
        // The top face is z = 0 and the core reaches z = −1, which leaves the 1 mm wall checked
        // below; flipping the core makes it face inward as a cavity.
        core.FlipAll();
        var probe = new SurfaceProbe(outer, core);
        var patch = new VentPatch { Position = new Vec3(0, 0, 0), Normal = Vec3.UnitZ };
        var cells = VentNetwork.Layout(patch, probe, 0.8).ToList();
        Assert.Equal(patch.CellCenters().Count, cells.Count);
        // A patch many pitches wide has cells out to its rim.
        var wide = new VentPatch { Radius = 30, CellSize = 0.2, BarWidth = 0.15 };
        Assert.Contains(wide.CellCenters(), c => c.Y > 29.5);
        Assert.All(cells, c =>
        {
            Assert.Equal(0, c.Frame.Origin.Z, 6);
            Assert.True(c.ReachesCavity);
            Assert.Equal(1, c.Wall, 3);
            Assert.False(c.Partial);
            Assert.Equal(6, c.Polygon.Count);
        });
        var solid = VentNetwork.Layout(patch, new SurfaceProbe(outer), 0.8).ToList();
        // With no cavity behind, each cell's Bottom equals the 0.8 depth passed to Layout.
        Assert.All(solid, c => { Assert.False(c.ReachesCavity); Assert.Equal(0.8, c.Bottom); });

        var near = new VentPatch { Position = new Vec3(4, 0, 0), Normal = Vec3.UnitZ };
        var far = new VentPatch { Position = new Vec3(-9, 9, 0), Normal = Vec3.UnitZ, Radius = 0.5 };
        var groups = VentNetwork.Groups(new() { patch, far, near }, probe).ToList();
        // Three patches give two groups: the origin patch and the one 4 mm along x share the
        // first, in the order given, and the small patch near the (−9, 9) corner ends up in the
        // other.
        Assert.Equal(2, groups.Count);
        Assert.Same(patch, groups[0][0]);
        Assert.Equal(new[] { patch, near }, groups[0]);
    }
}
