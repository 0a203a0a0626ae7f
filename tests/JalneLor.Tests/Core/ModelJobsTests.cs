/*
 * Runs the model jobs the way the app calls them, on small known shapes, and checks each result by
 * closure and signed volume: STL loading, transforms, attaching and fusing a piece, hollowing,
 * part cuts, drilling, section capping, software rendering and project files. The two project-file
 * tests share one workspace built by TwoTabs and one check, SameProjects, so a single saved file
 * and a written, read and packed session folder are held to the same result.
 */
using System.Globalization;
using System.Text;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using Xunit;

namespace JalneLor.Tests.Core;

/// <summary>The model jobs (opening, transforming, inserting, hollowing, cutting, drilling, section, render, project files) through the core's entry points, as the app calls them.</summary>
public class ModelJobsTests
{
    /// <summary>
    /// Each call makes its own temporary directory, so files written by different tests never meet.
    /// </summary>
    static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);

    /// <summary>
    /// Writes an ASCII STL with zero facet normals; invariant culture keeps a dot as the decimal
    /// separator whatever the machine's locale.
    /// </summary>
    static string Ascii(Mesh m)
    {
        var sb = new StringBuilder("solid cube\n");
        for (int t = 0; t < m.TriangleCount; t++)
        {
            var (a, b, c) = m.Triangle(t);
            sb.Append("facet normal 0 0 0\nouter loop\n");
            foreach (var v in new[] { a, b, c }) sb.Append(string.Create(CultureInfo.InvariantCulture, $"vertex {v.X} {v.Y} {v.Z}\n"));
            sb.Append("endloop\nendfacet\n");
        }
        return sb.Append("endsolid cube\n").ToString();
    }

    [Fact]
    public void open_binary_and_ascii_stl_weld_orient_and_measure()
    {
        var cube = Shapes.Cube();
        cube.FlipAll();                                       // written inside out
        var bin = Temp("cube.stl");
        StlIO.SaveBinary(cube, bin);
        // A binary STL is an 80-byte header and a 4-byte triangle count, then 50 bytes per
        // triangle (12 floats and a 2-byte attribute): 84 + 600 = 684 bytes for the cube.
        Assert.Equal(84 + 50 * 12, new FileInfo(bin).Length);
        var ascii = Temp("cube-ascii.stl");
        File.WriteAllText(ascii, Ascii(Shapes.Cube()));

        foreach (var path in new[] { bin, ascii })
        {
            var m = StlIO.Load(path);
            Assert.Equal(8, m.VertexCount);
            Assert.Equal(0, MeshTools.CountOpenEdges(m));
            var bodies = Builder.GroupShells(MeshTools.SplitComponents(m));
            Assert.Single(bodies);
            // The binary file was saved inside out, yet both loads measure +1000, so loading
            // orients the shells.
            Assert.Equal(1000, Builder.MeasureVolume(bodies), 6);
        }
        // Two separate bodies are measured on voxels, about their total; a cavity stays empty.
        var cavity = Shapes.Box(new Vec3(22, 2, 2), new Vec3(28, 8, 8));
        cavity.FlipAll();
        var two = new List<Mesh> { Shapes.Cube(), MeshTools.Merge([Shapes.Box(new Vec3(20, 0, 0), new Vec3(30, 10, 10)), cavity]) };
        // Expected total: 1000 for the cube plus 1000 − 6³ = 784 for the box with its cavity,
        // 1784; the ±50 range leaves room for voxel error.
        Assert.InRange(Builder.MeasureVolume(two), 1734, 1834);
    }

    [Fact]
    public void transform_all_moves_the_model_and_its_features_and_scale_keeps_the_base()
    {
        var p = new CastingProject { Source = Shapes.Cube() };
        var hole = new DrillHole { Position = new Vec3(5, 5, 10), Normal = Vec3.UnitZ };
        p.Holes.Add(hole);
        p.AppliedCuts.Add((new Vec3(5, 5, 5), Vec3.UnitX));
        var turn = Quat.FromAxisAngle(Vec3.UnitX, Math.PI / 2);
        p.TransformAll(turn.Rotate, turn.Rotate);
        // A quarter turn about x sends (x, y, z) to (x, −z, y): the hole at (5, 5, 10) goes to y =
        // −10 and its +z normal to −y, so points and directions both pass through the rotation.
        Assert.Equal(-10, hole.Position.Y, 9);
        Assert.Equal(-1, hole.Normal.Y, 9);
        Assert.Equal(1000, p.Source.SignedVolume(), 6);

        p.Scale(new Vec3(2, 2, 2));
        // Doubling every size gives 8 × 1000 = 8000.
        Assert.Equal(8000, p.Source.SignedVolume(), 6);
        Assert.Equal(0, p.Source.GetBounds().Min.Z, 9);       // the base stays down
        // The cut normal lies on the turning axis and keeps unit length through the scale.
        Assert.Equal(1, p.AppliedCuts[0].normal.X, 9);
    }

    [Fact]
    public void an_attached_piece_fuses_with_the_model_into_one_clean_body()
    {
        var receiver = Shapes.Cube();
        var piece = Magnet.FromMesh(Shapes.Box(new Vec3(0, 0, 0), new Vec3(2, 2, 2)), "aimant", "");
        piece = Magnet.Attach(piece, new Vec3(5, 5, 10), Vec3.UnitZ, 0.5);
        Assert.True(piece.Attached);
        Assert.Equal(10 + 1 - 0.5, piece.Center.Z, 6);       // the contact face sunk 0.5 under the skin

        var report = new FusionReport();
        var fused = InsertFusion.Compose(receiver, new[] { piece }, report);
        Assert.True(report.Exact);
        Assert.Equal(0, report.Defects);
        Assert.Single(MeshTools.SplitComponents(fused));
        Assert.Equal(0, MeshTools.CountOpenEdges(fused));
        // The 2 mm cube stands 2 − 0.5 = 1.5 mm above the top face over a 2 × 2 footprint, so
        // fusion adds 4 × 1.5 = 6 mm³.
        Assert.Equal(1000 + 4 * 1.5, fused.SignedVolume(), 4);
    }

    [Fact]
    public void hollow_keeps_the_wall_and_clears_the_outdated_flag()
    {
        var p = new CastingProject { Source = Shapes.Cube() };
        p.Hollow.Enabled = true;
        p.Hollow.WallThickness = 1;
        p.Hollow.VoxelSize = 0.2;
        var hr = Builder.EnsureHollow(p, null);
        Assert.Equal(1, hr.CavityCount);
        Assert.False(p.HollowOutdated);
        // A 1 mm wall leaves an inner cube about 8 mm wide, 512 mm³; the range, from 7.6³ × 0.8 ≈
        // 351 to 8.4³ × 1.1 ≈ 652, allows for the 0.2 mm voxels.
        Assert.InRange(hr.CavityVolume, 7.6 * 7.6 * 7.6 * 0.8, 8.4 * 8.4 * 8.4 * 1.1);
        var shell = Assert.Single(hr.BodyShells);
        Assert.Equal(0, MeshTools.CountOpenEdges(shell));
        Assert.True(shell.SignedVolume() < 0);                // faces into the cavity
        var sb = shell.GetBounds();
        Assert.InRange(sb.Min.Z, 0.8, 1.4);                   // the wall is kept

        p.Holes.Add(new DrillHole { Position = new Vec3(5, 5, 10), Normal = Vec3.UnitZ, Sleeve = true });
        // Adding a feature marks the hollow stale; the next EnsureHollow returns a new result
        // instead of the old one and clears the mark.
        Assert.True(p.HollowOutdated);
        Assert.NotSame(hr, Builder.EnsureHollow(p, null));
        Assert.False(p.HollowOutdated);
        // A new model drops the hollow, and says so to whoever shows it.
        var raised = new List<string?>();
        p.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        p.Source = Shapes.Cube();
        Assert.Null(p.HollowData);
        Assert.Contains(nameof(CastingProject.HollowData), raised);

        // Too thin for the wall: no cavity, and the build says so.
        var thin = new CastingProject { Source = Shapes.Box(Vec3.Zero, new Vec3(10, 10, 1.5)) };
        thin.Hollow.Enabled = true;
        thin.Hollow.VoxelSize = 0.2;
        Assert.Equal(0, Builder.EnsureHollow(thin, null).CavityCount);
        Assert.Contains("La pièce est trop fine pour être évidée avec cette épaisseur de paroi.", Builder.Build(thin).Notes);
    }

    [Fact]
    public void cut_planes_found_on_a_dumbbell_split_it_into_parts_and_a_part_is_removed()
    {
        var p = new CastingProject { Source = Shapes.Dumbbell() };
        var cuts = PartDetector.Detect(p);
        Assert.NotEmpty(cuts);
        var neck = cuts[0];
        // The dumbbell's cubes end at x = 6 and x = 10, so the first cut found must fall on the
        // bar between them, roughly across x.
        Assert.InRange(neck.Position.X, 6, 10);
        Assert.True(Math.Abs(neck.Normal.X) > 0.9);
        p.Cuts.Add(neck);
        var right = new CutPlane { Position = new Vec3(13, 3, 3), Normal = Vec3.UnitX };
        p.Cuts.Add(right);

        var parts = PartSplitter.Parts(p);
        // The neck cut and the cut at x = 13 through the right cube give three parts.
        Assert.Equal(3, parts.Count);
        Assert.All(parts, part => Assert.All(part, b => Assert.Equal(0, MeshTools.CountOpenEdges(b))));

        // The left part goes; the cut between the other two stays applied and keeps them apart.
        int left = parts.FindIndex(part => part[0].GetBounds().Min.X < 1);
        var removal = PartSplitter.Remove(parts, left, new[] { (neck.Position, neck.Normal), (right.Position, right.Normal) },
            new[] { new Vec3(15, 3, 6), new Vec3(1, 3, 6) });
        // The second point, at x = 1, lies in the left part being removed and is the one flagged
        // true.
        Assert.Equal(new[] { false, true }, removal.OnRemoved);
        // With the left part gone, the neck cut no longer separates two kept parts, so only the x
        // = 13 cut stays.
        Assert.Equal((right.Position, right.Normal), removal.KeptCuts.Single());
        p.Cuts.Clear();
        p.AppliedCuts.AddRange(removal.KeptCuts);
        p.Source = removal.Kept;
        // Applying the kept cut to the remaining model splits it into two parts again, both in
        // PartSplitter and in the build.
        Assert.Equal(2, PartSplitter.Parts(p).Count);
        Assert.Equal(2, Builder.Build(p).Parts.Count);
    }

    [Fact]
    public void a_through_hole_is_as_deep_as_the_model_and_carves_it()
    {
        var cube = Shapes.Cube();
        var probe = new SurfaceProbe(cube);
        var h = new DrillHole { Position = new Vec3(5, 5, 10), Normal = Vec3.UnitZ, Diameter = 2 };
        // A through hole runs the cube's full 10 mm height plus 0.3 beyond it.
        Assert.Equal(10.3, ToolFactory.DrillDepth(h, probe), 6);
        h.Through = false; h.Depth = 4;
        Assert.Equal(4, ToolFactory.DrillDepth(h, probe));
        Assert.False(ToolFactory.DrillOpensVoid(h, probe));
        var drilled = Builder.SubtractAll(cube, new[] { ToolFactory.Drill(h, probe) });
        Assert.Equal(0, MeshTools.CountOpenEdges(drilled));
        // A 2 mm hole 4 deep removes π × 1² × 4 ≈ 12.57 mm³; the range lets the faceted cylinder
        // remove from 95 % to 101 % of that.
        Assert.InRange(drilled.SignedVolume(), 1000 - Math.PI * 4 * 1.01, 1000 - Math.PI * 4 * 0.95);
    }

    [Fact]
    public void section_view_keeps_the_negative_side_and_caps_it()
    {
        var (side, cut) = SectionView.Clip(Shapes.Cube(), Plane.FromPointNormal(new Vec3(0, 0, 4), Vec3.UnitZ));
        Assert.True(side.GetBounds().Max.Z <= 4 + 1e-9);
        var capArea = Enumerable.Range(0, cut.TriangleCount).Sum(t =>
        {
            var (a, b, c) = cut.Triangle(t);
            // Half the cross product dotted with +z is each cap triangle's area seen from above,
            // positive when it faces +z; the 10 × 10 section sums to 100.
            return Vec3.Dot(Vec3.Cross(b - a, c - a), Vec3.UnitZ) / 2;
        });
        Assert.Equal(100, capArea, 9);                        // the cap faces out of the kept side
        var closed = MeshTools.Weld(MeshTools.Merge(new[] { side, cut }), 1e-6);
        Assert.Equal(0, MeshTools.CountOpenEdges(closed));
        // Welding the clipped side to its cap closes the lower 10 × 10 × 4 block, 400 mm³.
        Assert.Equal(400, closed.SignedVolume(), 6);
    }

    [Fact]
    public void studio_render_draws_the_cube_and_encodes_a_png()
    {
        var cube = Shapes.Cube();
        var r = new SoftRender(64, 48, Studio.Backdrop(0.5, 0.5, 64 / 48.0)) { Ambient = new Vec3(0.2, 0.2, 0.2) };
        r.Perspective(new Vec3(25, -25, 25), new Vec3(-1, 1, -1), Vec3.UnitZ, 40, 0.1);
        r.AddLight(new Vec3(-1, 1, -2), new Vec3(1, 1, 1));
        var normals = Enumerable.Range(0, cube.VertexCount).Select(i => (cube.Vertices[i] - new Vec3(5, 5, 5)).Normalized()).ToArray();
        var gold = new Shade(new Vec3(0.9, 0.7, 0.2), new Vec3(1, 1, 1), 40, Vec3.Zero, 1);
        var before = r.Pixels();
        r.Draw(cube.Vertices.ToArray(), normals, cube.Indices.ToArray(), gold);
        var after = r.Pixels();
        // Pixels are 3 bytes each, row by row: the centre of the 64 × 48 image is row 24, column
        // 32.
        var centre = (24 * 64 + 32) * 3;
        Assert.NotEqual(before[centre..(centre + 3)], after[centre..(centre + 3)]);
        Assert.True(after[centre] > after[centre + 2]);       // golden: more red than blue
        var png = r.Png();
        Assert.Equal(0x89, png[0]);
        // A PNG opens with the byte 0x89; bytes 16 to 19 hold the big-endian width, so byte 19 is
        // 64.
        Assert.Equal(64, png[19]);
    }

    static SavedWorkspace TwoTabs()
    {
        var a = new CastingProject { Source = Shapes.Cube(), Name = "Bague" };
        a.Hollow.Enabled = true; a.Hollow.VoxelSize = 0.25;
        a.Stones.Add(new StoneSeat { Position = new Vec3(5, 5, 10), Normal = Vec3.UnitZ, Diameter = 2 });
        a.AppliedCuts.Add((new Vec3(0, 0, 3), Vec3.UnitZ));
        var sprue = new Sprue { Position = new Vec3(5, 5, 0), Normal = -Vec3.UnitZ };
        a.Sprues.Add(sprue);
        // The child branch refers to the trunk as its Parent and both refer to the one sprue, so
        // loading must restore shared references, not copies.
        var trunk = new Branch { Position = new Vec3(0, 5, 5), Normal = -Vec3.UnitX, Sprue = sprue };
        a.Branches.Add(new Branch { Position = new Vec3(0, 2, 5), Normal = -Vec3.UnitX, Sprue = sprue, Parent = trunk });
        a.Branches.Add(trunk);                                // listed after its child
        Builder.EnsureHollow(a, null);                        // after the features: a stale hollow is not saved
        var b = new CastingProject { Source = Shapes.Box(Vec3.Zero, new Vec3(4, 4, 4)), Name = "Pendentif" };
        return new SavedWorkspace
        {
            Name = "Atelier", Active = 1, Thumbnail = Png.Encode(1, 1, new byte[] { 1, 2, 3 }),
            Tabs = new() { new SavedTab { Project = a }, new SavedTab { Project = b } },
        };
    }

    /// <summary>
    /// Compares a loaded workspace with TwoTabs: values come back, the hollow is still current, and
    /// Assert.Same shows the sprue and the trunk are single shared objects, the trunk now second in
    /// the list.
    /// </summary>
    static void SameProjects(SavedWorkspace back)
    {
        Assert.Equal(2, back.Tabs.Count);
        Assert.Equal(1, back.Active);
        var a = back.Tabs[0].Project;
        Assert.Equal("Bague", a.Name);
        Assert.Equal(1000, a.Source.SignedVolume(), 6);
        Assert.NotNull(a.HollowData);
        Assert.False(a.HollowOutdated);
        Assert.Equal(2, a.Stones.Single().Diameter);
        Assert.Equal((new Vec3(0, 0, 3), Vec3.UnitZ), a.AppliedCuts.Single());
        Assert.All(a.Branches, b => Assert.Same(a.Sprues.Single(), b.Sprue));
        Assert.Same(a.Branches[1], a.Branches[0].Parent);
        // The second tab's 4 mm box: 4³ = 64.
        Assert.Equal(64, back.Tabs[1].Project.Source.SignedVolume(), 6);
    }

    [Fact]
    public void save_load_and_peek_a_two_tab_project()
    {
        var path = Temp("atelier" + ProjectFile.Extension);
        ProjectFile.Save(ProjectFile.Prepare(TwoTabs()), path);
        SameProjects(ProjectFile.Load(path));
        // Peek reads the workspace name, the tab names and the thumbnail from the file.
        var peek = ProjectFile.Peek(path);
        Assert.Equal("Atelier", peek.Name);
        Assert.Equal(new[] { "Bague", "Pendentif" }, peek.Tabs);
        Assert.NotNull(peek.Thumbnail);
    }

    [Fact]
    public void session_folder_written_then_packed_and_a_project_without_manifest_refused()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var store = new FolderStore(folder);
        // The session folder is written with stable names, read back, then packed into one file
        // that Load must read to the same result.
        var prepared = ProjectFile.Prepare(TwoTabs(), stableNames: true);
        ProjectFile.Write(prepared, store);
        SameProjects(ProjectFile.Read(store));
        var packed = Temp("session" + ProjectFile.Extension);
        ProjectFile.Pack(store, packed);
        SameProjects(ProjectFile.Load(packed));

        var empty = Temp("vide" + ProjectFile.Extension);
        using (var zip = System.IO.Compression.ZipFile.Open(empty, System.IO.Compression.ZipArchiveMode.Create)) zip.CreateEntry("autre.txt");
        // A zip archive with no manifest entry is refused with an InvalidDataException.
        var e = Assert.Throws<InvalidDataException>(() => ProjectFile.Load(empty));
        Assert.StartsWith("Ce fichier n'est pas un projet", e.Message);

        // A project from a newer format is refused rather than half read.
        var newer = new FolderStore(Directory.CreateTempSubdirectory().FullName);
        newer.Write(ProjectFile.ManifestName, s => s.Write(System.Text.Encoding.UTF8.GetBytes("{\"format\": 99, \"tabs\": []}")));
        e = Assert.Throws<InvalidDataException>(() => ProjectFile.Read(newer));
        Assert.Contains("version plus récente", e.Message);
    }
}
