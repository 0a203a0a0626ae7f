/*
 * Runs the casting core through the same entry points the app uses, one xunit fact per job: each
 * builds a fresh CastingProject from a shape, adds vents, lids, stones, pavé zones or sprues,
 * calls a layout, planning, simulation or build method, and checks counts, ranges, volumes and
 * open edges. Most facts start from Hollowed, which runs the hollow step before handing the
 * project back. Later calls such as Builder.Probe and VentPlanner.Propose are therefore made on
 * the hollowed state. No state is shared between facts; the last one writes an STL file into a new
 * temporary subdirectory.
 */
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using Xunit;

namespace JalneLor.Tests.Core;

/// <summary>The casting jobs (vents, lids, stones, pavé, sprues, simulations, the final piece) through the core's entry points, as the app calls them.</summary>
public class CastingJobsTests
{
    /// <summary>A 10 mm cube hollowed with a 1 mm wall on a coarse grid.</summary>
    static CastingProject Hollowed(Mesh? source = null)
    {
        var p = new CastingProject { Source = source ?? Shapes.Cube() };
        p.Hollow.Enabled = true;
        p.Hollow.WallThickness = 1;
        p.Hollow.VoxelSize = 0.25;
        // Runs the hollow step before returning, so facts can probe and plan against the cavity
        // without building it themselves.
        Builder.EnsureHollow(p, null);
        return p;
    }

    [Fact]
    public void vent_cells_on_the_hollowed_cube_reach_the_cavity_and_touching_patches_group()
    {
        var p = Hollowed();
        var master = new VentPatch { Position = new Vec3(5, 5, 10), Normal = Vec3.UnitZ, Name = "Nid 1" };
        // This patch lies 3 mm along X from the first one and has a radius of 1.5, close enough to
        // join it. The fact expects Groups to return one group that starts with the vent added
        // first.
        var other = new VentPatch { Position = new Vec3(8, 5, 10), Normal = Vec3.UnitZ, Name = "Nid 2", Radius = 1.5 };
        p.Vents.Add(master);
        p.Vents.Add(other);
        var cells = VentNetwork.Layout(p, Builder.Probe(p));
        Assert.Contains(cells, c => c.Owner == master);
        Assert.All(cells, c => Assert.True(c.ReachesCavity));
        // Each cell's wall reading must stay between 0.8 and 1.5, around the 1 mm wall set in
        // Hollowed.
        Assert.All(cells, c => Assert.InRange(c.Wall, 0.8, 1.5));
        var group = Assert.Single(VentNetwork.Groups(p.Vents.ToList(), Builder.Probe(p)));
        Assert.Same(master, group[0]);
        // No cell is laid twice where the discs overlap.
        Assert.All(cells, c => Assert.DoesNotContain(cells, o => o != c && (o.Frame.Origin - c.Frame.Origin).Length < 0.5));
    }

    [Fact]
    public void vent_proposal_puts_patches_over_the_cavity()
    {
        var p = Hollowed();
        var proposed = VentPlanner.Propose(p);
        Assert.NotEmpty(proposed);
        var probe = Builder.Probe(p);
        // Each proposal is laid out on its own with the hollow's wall thickness and must give at
        // least one cell that reaches the cavity. A project that was never hollowed gets no
        // proposals.
        Assert.All(proposed, v => Assert.Contains(VentNetwork.Layout(v, probe, p.Hollow.WallThickness), c => c.ReachesCavity));
        Assert.Empty(VentPlanner.Propose(new CastingProject { Source = Shapes.Cube() }));   // nothing hollowed
    }

    [Fact]
    public void lid_layout_and_the_lid_separated_from_the_body()
    {
        var p = Hollowed();
        var vent = new VentPatch { Position = new Vec3(5, 5, 10), Normal = Vec3.UnitZ, Lid = true, Name = "Nid" };
        p.Vents.Add(vent);
        var lids = LidCutter.Layout(p, Builder.Probe(p));
        var lid = Assert.Single(lids);
        Assert.Same(vent, lid.Owner);
        // A body clear of the lid's tool has nothing inside it.
        Assert.Equal(0, ConvexBoolean.Intersect(Shapes.Box(new Vec3(20, 20, 0), new Vec3(30, 30, 10)), lid.Tool(5)).TriangleCount);
        // SeparateLid returns a nullable tuple of body meshes, cover meshes and the lid cut. It
        // returns null for a vent that is not in the project, as the last check of this fact
        // shows.
        var split = Builder.SeparateLid(p, vent);
        Assert.NotNull(split);
        var (body, cover, cut) = split.Value;
        Assert.NotEmpty(body);
        Assert.NotEmpty(cover);
        Assert.Same(lid.Owner, cut.Owner);
        // The cover's average lowest Z must lie above the body's lowest Z, so the cover is the
        // part taken from the top face at Z 10.
        Assert.True(cover.Sum(m => m.GetBounds().Min.Z) / cover.Count > body.Min(m => m.GetBounds().Min.Z));
        Assert.Null(Builder.SeparateLid(p, new VentPatch()));
    }

    [Fact]
    public void stone_style_presets_and_the_stone_tools()
    {
        var s = new StoneSeat { Position = new Vec3(5, 5, 10), Normal = Vec3.UnitZ, Diameter = 1.5 };
        // A preset sets several dimensions at once. For a 1.5 stone, Grains gives 4 prongs with a
        // diameter of 0.45 and a seat depth of 0.24.
        s.ApplyStylePreset(SettingStyle.Grains);
        Assert.Equal(4, s.ProngCount);
        Assert.Equal(0.45, s.ProngDiameter, 9);
        Assert.Equal(0.24, s.SeatDepth, 9);
        s.ApplyStylePreset(SettingStyle.FilBlanc);
        Assert.Equal(0, s.SeatDepth);
        Assert.Equal(SettingStyle.FilBlanc, s.Style);
        Assert.Equal(0.82, s.ProngHeight, 9);
        // Doubling the diameter from 1.5 to 3 doubles the FilBlanc prong height from 0.82 to 1.64,
        // so the height scales with the stone's diameter.
        s.Diameter = 3;                                       // prongs follow the stone
        Assert.Equal(1.64, s.ProngHeight, 9);

        var probe = new SurfaceProbe(Shapes.Cube());
        var tools = ToolFactory.Stone(s, probe);
        Assert.Equal(s.ProngCount, tools.Prongs.Count);
        // A point 0.05 below the top face must fall inside the seat tool, so the seat cuts into
        // the surface.
        Assert.True(tools.Seat.Contains(new Vec3(5, 5, 9.95)));
        var carved = Builder.SubtractAll(Shapes.Cube(), new[] { tools.Seat });
        // Carving must remove volume from the 1000 mm³ cube and still leave a closed mesh.
        Assert.True(carved.SignedVolume() < 1000);
        Assert.Equal(0, MeshTools.CountOpenEdges(carved));
    }

    [Fact]
    public void pave_zone_lays_stones_on_the_top_face_and_the_carving_preview_cuts_them()
    {
        var p = new CastingProject { Source = Shapes.Cube() };
        var zone = new PaveZone { Position = new Vec3(5, 5, 10), Normal = Vec3.UnitZ, Radius = 2.5, StoneDiameter = 1, Name = "Pavé" };
        p.Paves.Add(zone);
        var probe = Builder.Probe(p);
        var layout = PaveNetwork.Layout(p, probe);
        Assert.True(layout.Stones.Count >= 3);
        // Every stone must sit on the top face at Z 10, to six decimal places.
        Assert.All(layout.Stones, st => Assert.Equal(10, st.Frame.Origin.Z, 6));
        // A zone many pitches wide is seated out to its rim.
        var wide = new PaveZone { Position = new Vec3(18, 18, 2), Normal = Vec3.UnitZ, Radius = 17, StoneDiameter = 0.5, Gap = 0.05, Name = "Pavé" };
        // The slab is 36 by 36 and the zone is centred on it with a radius of 17. A stone more
        // than 16 from the centre in X therefore lies within 1 of the rim.
        var top = PaveNetwork.Layout(new[] { wide }, new SurfaceProbe(Shapes.Box(Vec3.Zero, new Vec3(36, 36, 2))));
        Assert.Contains(top.Stones, st => Math.Abs(st.Frame.Origin.X - 18) > 16);
        var (stones, grains, frames) = layout.Tools(zone);
        Assert.Equal(layout.Stones.Count, stones.Count);
        Assert.Equal(frames.Count, stones.Count);

        var items = CarvedPiece.Items(p.Stones, layout, p.Holes, probe);
        // With no previous piece, Update carves everything; the bodies are handed over through a
        // delegate.
        var piece = CarvedPiece.Update(null, p.Source, () => p.Bodies, items);
        Assert.Equal(items.Count, piece.Applied.Count);
        Assert.True(piece.Mesh.SignedVolume() < 1000 - 0.1);
        // Removing the last stone goes back to the bodies before it without carving anew.
        var fewer = CarvedPiece.Update(piece, p.Source, () => throw new InvalidOperationException(), items.Take(items.Count - 1).ToList());
        Assert.Equal(items.Count - 1, fewer.Applied.Count);
    }

    [Fact]
    public void sprue_planner_and_a_branch_with_waypoints()
    {
        var p = new CastingProject { Source = Shapes.Dumbbell() };
        var sprues = SpruePlanner.Propose(p);
        // The dumbbell gives two sprues, one on each side of X 8, and both must face against Up.
        Assert.Equal(2, sprues.Count);                                           // one per lump, across the narrow bar
        Assert.Single(sprues, s => s.Position.X < 8);
        Assert.All(sprues, s => Assert.True(Vec3.Dot(s.Normal, -p.Up) > 0));   // toward the hidden side below
        Assert.Single(SpruePlanner.Propose(new CastingProject { Source = Shapes.Cube() }));   // a uniform block: one

        var sprue = new Sprue { Position = new Vec3(3, 3, 0), Normal = -Vec3.UnitZ };
        var branch = new Branch { Sprue = sprue, Position = new Vec3(13, 3, 0), Normal = -Vec3.UnitZ, Diameter = 1 };
        // The waypoints take the branch down and back toward the sprue, so the curve has more than
        // four points and is longer than 10.
        branch.SetWaypoints(new[] { new Vec3(13, 3, -3), new Vec3(8, 3, -5) });
        var curve = BranchGeometry.Curve(branch);
        Assert.True(curve.Count > 4);
        Assert.True(BranchGeometry.Length(branch) > 10);
        var tube = BranchGeometry.Tube(branch);
        // The tube must be closed, with positive signed volume.
        Assert.Equal(0, MeshTools.CountOpenEdges(tube));
        Assert.True(tube.SignedVolume() > 0);
    }

    [Fact]
    public void plaster_simulation_with_and_without_vacuum_and_vents_over_its_pockets()
    {
        // No vent: the cavity is closed to the plaster, and a vent is proposed over it.
        var p = Hollowed();
        var closed = PlasterSimulator.Run(p, vacuum: false);
        Assert.True(closed.ClosedVolume > 100);
        Assert.NotEmpty(closed.ClosedCavities);
        var proposed = VentPlanner.ForPockets(p, closed);
        Assert.NotEmpty(proposed);
        Assert.All(proposed, v => Assert.Equal(10, v.Position.Z, 3));   // on the top face, above the cavity

        // A vent on top with the tree upside down: air stays under it unless the vacuum draws it out.
        p.Vents.Add(new VentPatch { Position = new Vec3(5, 5, 10), Normal = Vec3.UnitZ, Name = "Nid" });
        // Flipping Up turns the tree over, so the top vent now faces down and more than 100 mm³ of
        // air stays trapped without vacuum.
        p.Up = -Vec3.UnitZ;
        var open = PlasterSimulator.Run(p, vacuum: false);
        Assert.True(open.VentOpenings > 0);
        Assert.True(open.TrappedVolume > 100);
        var vacuum = PlasterSimulator.Run(p, vacuum: true);
        Assert.True(vacuum.FillPercent > open.FillPercent);
        p.Up = Vec3.UnitZ;
        // With Up restored, the trapped volume must drop below a tenth of the flipped run.
        Assert.True(PlasterSimulator.Run(p, vacuum: false).TrappedVolume < open.TrappedVolume / 10);
    }

    [Fact]
    public void metal_pour_fed_from_one_end_reports_the_far_side_past_the_neck()
    {
        var p = new CastingProject { Source = Shapes.Dumbbell() };
        // A single sprue at one end of the dumbbell must leave at least one reported zone past X
        // 10. A project with no sprue must make Run throw.
        p.Sprues.Add(new Sprue { Position = new Vec3(3, 3, 6), Normal = Vec3.UnitZ, Diameter = 2 });
        var r = MetalSimulator.Run(p);
        Assert.True(r.PieceVolume > 0);
        Assert.NotEmpty(r.Zones);
        Assert.Contains(r.Zones, z => z.Point.X > 10);        // past the neck
        Assert.NotEqual(0, r.UnfedVolume + r.Zones.Sum(z => z.Volume));
        Assert.Throws<InvalidOperationException>(() => MetalSimulator.Run(new CastingProject { Source = Shapes.Cube() }));
    }

    [Fact]
    public void final_piece_is_one_closed_mesh_saved_as_stl_with_the_same_volume()
    {
        var p = new CastingProject { Source = Shapes.Cube() };
        p.Hollow.Enabled = true; p.Hollow.WallThickness = 1; p.Hollow.VoxelSize = 0.25;
        p.Stones.Add(new StoneSeat { Position = new Vec3(3, 3, 10), Normal = Vec3.UnitZ, Diameter = 1.5 });
        p.Vents.Add(new VentPatch { Position = new Vec3(7, 7, 10), Normal = Vec3.UnitZ, Radius = 1.5, Name = "Nid" });
        p.Sprues.Add(new Sprue { Position = new Vec3(5, 5, 0), Normal = -Vec3.UnitZ });
        var r = Builder.Build(p);
        var part = Assert.Single(r.Parts);
        Assert.Equal(0, part.OpenEdges);
        // The built part must be lighter than the solid 1000 mm³ cube because of the hollow and
        // the carving, yet above 100.
        Assert.True(part.Volume > 100 && part.Volume < 1000);

        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "piece.stl");
        StlIO.SaveBinary(r.All, path);
        var back = StlIO.Load(path);
        // The saved and reloaded volumes must match to one decimal place, so the binary STL round
        // trip keeps the geometry.
        Assert.Equal(r.All.SignedVolume(), back.SignedVolume(), 1);
    }
}
