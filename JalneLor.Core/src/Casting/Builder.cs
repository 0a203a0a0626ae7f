using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using JalneLor.Core.Voxels;

namespace JalneLor.Core.Casting;

/// <summary>
/// Assemblage des outils et opérations booléennes qui mènent de la pièce source aux parties à imprimer.
/// </summary>
public static class Builder
{
    /// <summary>
    /// Sonde de surface : la pièce source et, si elle est évidée, sa coque intérieure.
    /// </summary>
    public static SurfaceProbe Probe(CastingProject p)
        => new(p.Source, p.Hollow.Enabled ? p.HollowData?.InnerShell : null);

    /// <summary>
    /// Calcule l'évidement s'il manque ou n'est plus à jour, puis le garde dans le projet.
    /// </summary>
    public static HollowResult EnsureHollow(CastingProject p, IProgress<(string Label, double Fraction)>? progress)
    {
        // The key is taken from the project state before computing and stored with the result.
        if (p.HollowData is null || p.HollowOutdated)
        {
            var key = Hollower.ProtectionKey(p);
            var hr = Hollower.Compute(p.Bodies, p.Hollow, Hollower.Protections(p), progress);
            hr.ProtectionKey = key;
            p.HollowData = hr;
        }
        return p.HollowData;
    }

    /// <summary>
    /// Enveloppe perforée : alvéoles, logements et trous soustraits de chaque corps.
    /// </summary>
    public static Mesh Perforated(IReadOnlyList<Mesh> sourceBodies, HollowResult? hollow,
        IReadOnlyList<ConvexSolid> cells,
        IReadOnlyList<ConvexSolid>? seats = null, IReadOnlyList<ConvexSolid>? holes = null)
    {
        // The bodies are cloned because Append changes the mesh, and the source bodies must stay
        // untouched.
        var bodies = sourceBodies.Select(b => b.Clone()).ToList();
        if (hollow is not null)
        {
            // Bounded by both counts: extra bodies stay solid and extra shells are ignored.
            for (var i = 0; i < bodies.Count && i < hollow.BodyShells.Count; i++)
                bodies[i].Append(hollow.BodyShells[i]);
        }

        // AsOrdered keeps the merged output in body order, although bodies are carved in parallel.
        return MeshTools.Merge(bodies.AsParallel().AsOrdered().Select(b =>
            SubtractAll(SubtractAll(SubtractAll(b, cells),
                seats ?? Array.Empty<ConvexSolid>()), holes ?? Array.Empty<ConvexSolid>())).ToList());
    }

    /// <summary>
    /// Outils des pierres et des pavages : logements d'un côté, trous de l'autre.
    /// </summary>
    public static (List<ConvexSolid> Seats, List<ConvexSolid> Holes) StoneCarving(
        IEnumerable<StoneSeat> stones, IEnumerable<PaveZone> paves, SurfaceProbe probe)
    {
        var seats = new List<ConvexSolid>();
        var holes = new List<ConvexSolid>();
        foreach (var s in stones)
        {
            var t = ToolFactory.Stone(s, probe);
            seats.Add(t.Seat);
            if (t.Hole is not null) holes.Add(t.Hole);
        }
        var layout = PaveNetwork.Layout(paves.ToList(), probe);
        // Only the tools are used here. The links in the second item are not carved or welded.
        foreach (var t in layout.Tools(null).Item1)
        {
            seats.Add(t.Seat);
            if (t.Hole is not null) holes.Add(t.Hole);
        }
        return (seats, holes);
    }

    private static List<Mesh> Carve(CastingProject p, List<string> notes, IProgress<(string Label, double Fraction)>? progress,
        out SurfaceProbe probe, out List<VentCell> network)
    {
        var bodies = p.Bodies.Select(b => b.Clone()).ToList();

        if (p.Hollow.Enabled)
        {
            // Hollowing fills the first quarter of the progress range. An inner fraction of 0.5
            // reports 0.125.
            var hr = EnsureHollow(p, Scale(progress, 0, 0.25));
            for (var i = 0; i < bodies.Count && i < hr.BodyShells.Count; i++)
                bodies[i].Append(hr.BodyShells[i]);
            // An empty inner shell means no cavity was left.
            if (hr.InnerShell.TriangleCount == 0)
                notes.Add(Loc.T("La pièce est trop fine pour être évidée avec cette épaisseur de paroi."));
        }
        // The probe is built after EnsureHollow because Probe reads p.HollowData for the inner
        // shell.
        var pr = probe = Probe(p);

        if (progress is not null) progress.Report((Loc.T("Perçage des nids d'abeille"), 0.30));
        network = VentNetwork.Layout(p, pr);
        foreach (var g in p.Vents)
        {
            var owned = network.Where(x => x.Owner == g).ToList();
            if (owned.Count == 0)
                notes.Add(Loc.T("{0} : aucune alvéole ne touche la pièce.", g.Name));
            else if (p.Hollow.Enabled && owned.All(x => !x.ReachesCavity))
                notes.Add(Loc.T("{0} : pas de cavité derrière, alvéoles borgnes (allègement).", g.Name));
        }

        var cells = network.Select(x => x.Tool()).ToList();
        // Vent cells are carved before seats and holes.
        bodies = bodies.Select(b => SubtractAll(b, cells)).ToList();

        // Les logements des pierres ; les griffes et les liens des pavages sont gardés pour être
        // soudés ensuite.
        if (progress is not null) progress.Report((Loc.T("Logements des pierres"), 0.45));
        var seats = new List<ConvexSolid>();
        var holes = new List<ConvexSolid>();
        var prongs = new List<ConvexSolid>();
        foreach (var s in p.Stones)
        {
            var t = ToolFactory.Stone(s, probe);
            seats.Add(t.Seat);
            if (t.Hole is not null) holes.Add(t.Hole);
            prongs.AddRange(t.Prongs);
        }
        var layout = PaveNetwork.Layout(p, probe);
        foreach (var zone in p.Paves)
        {
            var (tools, links, _) = layout.Tools(zone);
            if (tools.Count == 0)
                notes.Add(Loc.T("{0} : aucune pierre ne tient à cet endroit.", zone.Name));
            foreach (var t in tools)
            {
                seats.Add(t.Seat);
                if (t.Hole is not null) holes.Add(t.Hole);
            }
            prongs.AddRange(links);
        }
        bodies = bodies.Select(b => SubtractAll(SubtractAll(b, seats), holes)).ToList();

        // Les griffes et les grains sont soudés au corps qui les porte, avant le perçage des trous.
        if (progress is not null) progress.Report((Loc.T("Griffes et grains"), 0.60));
        bodies = UnionByOwner(bodies, prongs);
        if (p.Holes.Count > 0)
        {
            if (progress is not null) progress.Report((Loc.T("Perçage des trous"), 0.65));
            foreach (var h in p.Holes)
            {
                // The search radius is never below 0.5, so a 0.3 mm hole is searched within 0.5.
                if (probe.ClosestOuter(h.Position, Math.Max(0.5, h.Diameter)) is null)
                    notes.Add(Loc.T("{0} : le trou ne touche pas la pièce.", h.Name));
            }
            var drills = p.Holes.Select(h => ToolFactory.Drill(h, pr)).ToList();
            bodies = bodies.Select(b => SubtractAll(b, drills)).ToList();
        }

        return bodies;
    }

    /// <summary>
    /// Le boîtier ouvert et le couvercle, séparés, pour le gîte qui contient <paramref name="member"/>.
    /// <c>null</c> si aucun couvercle ne concerne ce membre.
    /// </summary>
    public static (List<Mesh> Body, List<Mesh> Lid, LidCut Lid_Cut)?
        SeparateLid(CastingProject p, VentPatch member, IProgress<(string Label, double Fraction)>? progress = null)
    {
        // Notes from this carving are discarded, and progress is mapped to 0–0.7.
        var bodies = Carve(p, [], Scale(progress, 0, 0.7), out var probe, out var network);
        var lid = LidCutter.Layout(p, probe, network)
            .FirstOrDefault(l => l.Group.Contains(member));
        if (lid is null) return null;

        if (progress is not null) progress.Report((Loc.T("Découpe du couvercle"), 0.75));
        // The lid comes from the carved bodies, while the body side comes from the uncarved shells
        // built below. The two halves come from different inputs.
        var openLid = LidCutter.Split(bodies, lid, true).Item2;

        if (progress is not null) progress.Report((Loc.T("Ouverture de la pièce"), 0.85));
        // This uses only the source bodies plus the hollow shells, with no vents, seats, prongs or
        // drills.
        var open = p.Bodies.Select(b => b.Clone()).ToList();
        if (p.Hollow.Enabled && p.HollowData is not null)
        {
            for (var i = 0; i < open.Count && i < p.HollowData.BodyShells.Count; i++)
                open[i].Append(p.HollowData.BodyShells[i]);
        }

        var body = LidCutter.Split(open, lid, false).Item1;
        if (progress is not null) progress.Report((Loc.T("Terminé"), 1.0));
        return (body, openLid, lid);
    }

    public static BuildResult Build(CastingProject p, IProgress<(string Label, double Fraction)>? progress = null)
    {
        var notes = new List<string>();

        // Tout est creusé avant la découpe du couvercle : la ligne suit la géométrie finale.
        var bodies = Carve(p, notes, progress, out var probe, out var network);

        var lidPieces = new List<Mesh>();
        var layout = LidCutter.Layout(p, probe, network);
        if (layout.Count > 0)
        {
            if (progress is not null) progress.Report((Loc.T("Découpe du couvercle"), 0.68));
            foreach (var lid in layout)
            {
                // Each lid cuts the body left by the previous lid. Lids marked Elsewhere never
                // produce the "does not touch" note.
                var (body, openLid) = LidCutter.Split(bodies, lid, !lid.Elsewhere);
                bodies = body;
                lidPieces.AddRange(openLid);
                if (openLid.Count == 0 && !lid.Elsewhere)
                    notes.Add(Loc.T("{0} : le couvercle ne touche pas la pièce.", lid.Owner.Name));
                if (lid.RimLimited)
                    notes.Add(Loc.T("{0} : rebord du couvercle ramené à {1:0.0#} mm, le creux n'est pas plus profond.",
                        lid.Owner.Name, lid.Rim));
            }
        }

        if (progress is not null) progress.Report((Loc.T("Découpe en parties"), 0.70));
        // The planes are applied after the lid cut, so lids are split too.
        bodies = CutByPlanes(bodies);
        lidPieces = CutByPlanes(lidPieces);

        // Les copeaux laissés par les coupes, mesurés en proportion du volume de l'objet, sont retirés.
        var totalVolume = bodies.Concat(lidPieces).Sum(b => Math.Max(0, b.SignedVolume()));
        // The floor is 0.05 or 0.5 % of the total, whichever is larger. At 2000 mm³ the limit is
        // 10. At 4 mm³ the product is 0.02, so the floor of 0.05 applies. Pieces with negative
        // signed volume always fall under it.
        var sliver = Math.Max(0.05, totalVolume * 0.005);
        // The removed pieces are counted before the lists are filtered.
        var swept = bodies.Concat(lidPieces).Count(b => b.SignedVolume() <= sliver);
        bodies = bodies.Where(b => b.SignedVolume() > sliver).ToList();
        lidPieces = lidPieces.Where(b => b.SignedVolume() > sliver).ToList();
        if (swept > 0)
            notes.Add(swept > 1 ? Loc.T("{0} copeaux de coupe négligeables retirés.", swept) : Loc.T("Un copeau de coupe négligeable retiré."));

        // Les coupes actives et les plans déjà appliqués sont des joints : ils ne relient pas deux pièces.
        var planes = p.Cuts.Where(c => c.Enabled).Select(c => c.Plane).Concat(p.AppliedPlanes).ToList();

        // Parts come out sorted by volume, so "Partie 1" is the largest.
        var parts = GroupIntoParts(bodies, planes);

        if (lidPieces.Count > 0)
        {
            // Lid pieces are grouped on their own and never join a body part.
            var lp = GroupIntoParts(lidPieces, planes);
            for (var i = 0; i < lp.Count; i++)
                lp[i].Name = lp.Count == 1 ? Loc.T("Couvercle") : Loc.T("Couvercle {0}", i + 1);
            parts.AddRange(lp);
        }

        // Chaque tige appartient à la pièce dont la surface est la plus proche de sa position ;
        // ses outils sont soudés à cette pièce.
        if (progress is not null) progress.Report((Loc.T("Tiges de coulée"), 0.85));
        if (parts.Count > 0 && p.Sprues.Count > 0)
        {
            // These trees are built before sprues and bezels are welded. Branch distances below
            // are therefore measured to the bodies without sprues.
            var trees = parts.Select(pt => pt.Bodies.Select(b => new Bvh(b)).ToList()).ToList();
            foreach (var s in p.Sprues)
            {
                // When no body returns a hit, the sprue falls to part 0, which is the most
                // voluminous part.
                var best = 0;
                var bd = double.MaxValue;
                for (var i = 0; i < parts.Count; i++)
                    foreach (var b in trees[i])
                    {
                        var h = b.Closest(s.Position, 40);
                        if (h is not null && h.Value.Distance < bd) { bd = h.Value.Distance; best = i; }
                    }
                parts[best].Sprues.Add(s);
            }

            foreach (var part in parts)
            {
                if (part.Sprues.Count == 0) continue;
                var tools = part.Sprues.Select(ToolFactory.SprueTools).ToList();
                // Sprues are welded first, and bezels are then united with bodies that already
                // carry them.
                var joined = UnionByOwner(part.Bodies, tools.Select(t => t.Sprue).ToList());
                joined = UnionByOwner(joined, tools.Where(t => t.Bezel is not null).Select(t => t.Bezel!).ToList());
                part.Bodies.Clear();
                part.Bodies.AddRange(joined);
            }

            // Les branches : chacune est exportée avec la pièce de sa tige, et son évasement est
            // soudé à la pièce qu'elle atteint.
            var branches = p.LiveBranches();
            if (branches.Count > 0)
            {
                if (progress is not null) progress.Report((Loc.T("Branches de liaison"), 0.90));
                var boxTools = new List<ConvexSolid>[parts.Count];
                var pined = new List<(int Part, Mesh Region)>();
                foreach (var b in branches)
                {
                    // A branch is exported with the part holding its sprue. If no part holds that
                    // sprue, the index is -1 and the branch falls back to the closest part.
                    var part = parts.FindIndex(pt => pt.Sprues.Contains(b.Sprue));
                    var closest = 0;
                    var cd = double.MaxValue;
                    for (var i = 0; i < parts.Count; i++)
                        foreach (var bvh in trees[i])
                        {
                            var h = bvh.Closest(b.Position, 40);
                            if (h is not null && h.Value.Distance < cd) { cd = h.Value.Distance; closest = i; }
                        }
                    if (part < 0) part = closest;

                    if (BranchGeometry.Flare(b) is { } flare)
                        (boxTools[closest] ??= []).Add(flare);
                    parts[part].Branches.Add(b);
                    pined.Add((part, BranchGeometry.Tube(b, 24)));

                    // Only the first matching note is given, in this order: distance over 0.3 mm,
                    // crossing the piece, then joining two parts.
                    if (cd > 0.3) notes.Add(Loc.T("{0} n'arrive pas sur la pièce (à {1:0.0} mm) : déplacez son point d'arrivée.",
                        b.Name, cd));
                    else if (trees.Any(l => l.Any(bv => BranchGeometry.CrossesPiece(b, bv))))
                        notes.Add(Loc.T("{0} traverse la pièce : tirez ses points de passage pour qu'elle passe à l'extérieur.", b.Name));
                    else if (closest != part)
                        notes.Add(Loc.T("{0} relie {1} et {2} : elle est exportée avec {3}.",
                            b.Name, parts[part].Name, parts[closest].Name, parts[part].Name));
                }

                // Les évasements sont soudés à la pièce atteinte ; les tubes sont ajoutés tels quels
                // à la pièce qui les exporte.
                for (var i = 0; i < parts.Count; i++)
                {
                    // Flares are welded before the tubes are added, so tubes never take part in
                    // this union.
                    if (boxTools[i] is null) continue;
                    var welded = UnionByOwner(parts[i].Bodies, boxTools[i]!);
                    parts[i].Bodies.Clear();
                    parts[i].Bodies.AddRange(welded);
                }
                foreach (var (i, region) in pined)
                    parts[i].Bodies.Add(region);
            }

            // This note is reached only when the project has at least one sprue.
            foreach (var p2 in parts.Where(x => x.Sprues.Count == 0))
                notes.Add(Loc.T("{0} n'a pas de tige de coulée.", p2.Name));
        }

        if (progress is not null) progress.Report((Loc.T("Calcul des volumes"), 0.95));
        foreach (var pt in parts) pt.Volume = MeasureVolume(pt.Bodies);
        if (progress is not null) progress.Report((Loc.T("Terminé"), 1.0));
        var result = new BuildResult { Parts = parts };
        result.Notes.AddRange(notes);
        var open = parts.Sum(x => x.OpenEdges);
        if (open > 0)
            result.Notes.Add(Loc.T("{0} arêtes ouvertes subsistent (souvent déjà présentes dans le fichier d'origine).", open));
        return result;

        // Coupe chaque morceau par les plans actifs ; les moitiés sont séparées en composantes,
        // chaque coque intérieure rattachée à son enveloppe.
        List<Mesh> CutByPlanes(List<Mesh> list)
        {
            foreach (var cut in p.Cuts.Where(c => c.Enabled))
            {
                var next = new List<Mesh>();
                foreach (var mesh in list)
                {
                    // A mesh whose box the plane misses is kept as it is.
                    if (!PlaneCrossesBox(cut.Plane, mesh.GetBounds()))
                    {
                        next.Add(mesh);
                        continue;
                    }
                    // Empty halves are dropped. Each half is split into components, and cavities
                    // are then reattached to their shells.
                    var (below, above) = PlaneCut.Split(mesh, cut.Plane, true);
                    foreach (var half in new[] { below, above })
                        if (half.TriangleCount > 0)
                            next.AddRange(GroupShells(MeshTools.SplitComponents(half)));
                }
                // Each plane cuts the output of the previous one, so pieces multiply with every
                // plane.
                list = next;
            }
            return list;
        }
    }

    /// <summary>Ramène la progression d'une étape dans l'intervalle [a, b].</summary>
    private static IProgress<(string Label, double Fraction)>? Scale(
        IProgress<(string Label, double Fraction)>? p, double a, double b)
        => p is null ? null : new SyncProgress<(string Label, double Fraction)>(
            x => p.Report((x.Label, a + (b - a) * x.Fraction)));

    /// <summary>
    /// Volume intérieur mesuré par voxèles quand la pièce a plusieurs corps : une coque intérieure
    /// ne doit pas se compter pleine. Un corps seul reste mesuré en exact.
    /// </summary>
    public static double MeasureVolume(IReadOnlyList<Mesh> bodies)
    {
        // A single body is measured exactly by signed volume, which may be negative if its winding
        // is reversed.
        if (bodies.Count == 1) return bodies[0].SignedVolume();

        var bounds = Bounds.Empty;
        foreach (var b in bodies) bounds.Include(b.GetBounds());
        var size = VoxelGrid.SuggestSize(bounds, 300);
        var g = VoxelGrid.Around(bounds, size, 0.1, 30_000_000L);
        // Voxelize fills every closed component whatever its winding, so the inward-facing shells
        // are filled apart and taken out as cavities.
        var comps = bodies.SelectMany(b => MeshTools.SplitComponents(b)).ToList();
        var mask = g.Voxelize(MeshTools.Merge(comps.Where(s => s.SignedVolume() > 0)));
        var cavities = g.Voxelize(MeshTools.Merge(comps.Where(s => s.SignedVolume() < 0)));
        // The result is the count of filled voxels times the voxel volume, so it is approximate at
        // the grid resolution.
        return Enumerable.Range(0, mask.Length).LongCount(q => mask[q] && !cavities[q]) * g.VoxelVolume;
    }

    /// <summary>Soustrait les outils qui touchent la pièce, par lots deux à deux disjoints.</summary>
    public static Mesh SubtractAll(Mesh s, IEnumerable<ConvexSolid> tools)
    {
        // The 1e-3 margin keeps tools that touch the bounds exactly.
        var bb = s.GetBounds().Inflate(1e-3);
        foreach (var batch in ToolFactory.DisjointBatches(tools.Where(t => t.Bounds.Intersects(bb))))
            s = Robust(s, batch, ConvexBoolean.Subtract);
        return s;
    }

    public static Mesh UnionAll(Mesh s, IEnumerable<ConvexSolid> tools)
    {
        // Unlike SubtractAll, there is no bounds filter, since tools welded this way may lie
        // outside the body.
        foreach (var batch in ToolFactory.DisjointBatches(tools))
            s = Robust(s, batch, ConvexBoolean.Union);
        return s;
    }

    /// <summary>
    /// Une opération qui ouvre des arêtes est retentée avec des outils légèrement décalés, jusqu'à
    /// trois graines ; le résultat qui en laisse le moins est gardé.
    /// </summary>
    private static Mesh Robust(Mesh s, List<ConvexSolid> batch, Func<Mesh, IReadOnlyList<ConvexSolid>, Mesh> op)
    {
        var before = MeshTools.CountOpenEdges(s);
        var best = op(s, batch);
        var fewest = MeshTools.CountOpenEdges(best);
        // Retries run only while the result has more open edges than the input, with seeds 1 to 3.
        // On a tie, the earlier result is kept.
        for (var seed = 1; seed <= 3 && fewest > before; seed++)
        {
            var retry = op(s, batch.Select(t => t.Jittered(seed)).ToList());
            var open = MeshTools.CountOpenEdges(retry);
            if (open < fewest)
            {
                best = retry;
                fewest = open;
            }
        }
        return best;
    }

    /// <summary>
    /// Soude chaque outil au corps qui contient son centre, ou à défaut au corps le plus proche.
    /// </summary>
    public static List<Mesh> UnionByOwner(List<Mesh> bodies, IReadOnlyList<ConvexSolid> tools)
    {
        // When there is nothing to weld, the same list instance is returned.
        if (tools.Count == 0 || bodies.Count == 0) return bodies;
        var bvh = bodies.Select(b => new Bvh(b)).ToList();
        var groups = new List<ConvexSolid>[bodies.Count];
        foreach (var t in tools)
        {
            var c = t.Bounds.Center;
            var owner = -1;
            // The first body that contains the centre wins.
            for (var i = 0; i < bodies.Count && owner < 0; i++)
                if (IsInside(bvh[i], c)) owner = i;
            if (owner < 0)
            {
                // centre dans le vide (griffe qui dépasse, gros grain) : surface la plus proche.
                var bd = double.MaxValue;
                for (var i = 0; i < bodies.Count; i++)
                {
                    var h = bvh[i].Closest(c, 30);
                    if (h is not null && h.Value.Distance < bd) { bd = h.Value.Distance; owner = i; }
                }
            }
            // With no body in reach, the tool goes to body 0.
            if (owner < 0) owner = 0;
            (groups[owner] ??= []).Add(t);
        }
        // Bodies without tools are passed through as the same instances.
        return bodies.Select((b, i) => groups[i] is null ? b : UnionAll(b, groups[i]!)).ToList();
    }

    /// <summary>Rayon tiré depuis le point : à l'intérieur si les faces franchies, orientées, donnent une somme positive.</summary>
    public static bool IsInside(Bvh bvh, Vec3 p)
    {
        // The direction is off every axis, so rays from axis-aligned geometry do not run along
        // faces.
        var dir = new Vec3(0.3127, 0.1931, 0.9298).Normalized();
        var score = 0;
        foreach (var h in bvh.RayAll(p, dir, 1e-9))
            score += Vec3.Dot(h.Normal, dir) > 0 ? 1 : -1;
        return score > 0;
    }

    /// <summary>
    /// Regroupe les morceaux qui se recouvrent en pièces, de la plus volumineuse à la plus petite.
    /// Deux morceaux qui ne se touchent que le long d'un plan de coupe restent deux pièces.
    /// </summary>
    public static List<Part> GroupIntoParts(List<Mesh> pieces, IReadOnlyList<Plane> cuts)
    {
        var n = pieces.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        // Find halves the path as it walks up the tree.
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }

        var bounds = pieces.Select(x => x.GetBounds()).ToList();
        var shells = pieces.Select(x => new Bvh(x)).ToList();
        for (var i = 0; i < n; i++)
            for (var j = i + 1; j < n; j++)
            {
                if (!bounds[i].Intersects(bounds[j])) continue;
                // The test runs both ways, since probes of one piece may miss the other in only
                // one direction.
                if (Overlaps(pieces[i], shells[j], cuts) || Overlaps(pieces[j], shells[i], cuts))
                    parent[Find(i)] = Find(j);
            }

        var groups = Enumerable.Range(0, n).GroupBy(Find)
            .Select(g => g.Select(i => pieces[i]).ToList())
            .OrderByDescending(g => g.Sum(m => m.SignedVolume())).ToList();
        return groups.Select((g, i) => new Part
        {
            Name = groups.Count == 1 ? Loc.T("Pièce") : Loc.T("Partie {0}", i + 1),
            Bodies = g,
        }).ToList();
    }

    /// <summary>
    /// Deux morceaux se recouvrent si au moins trois sondes, posées juste sous les triangles de l'un,
    /// tombent dans l'autre. Les sondes proches d'un plan de coupe ne comptent pas.
    /// </summary>
    public static bool Overlaps(Mesh a, Bvh b, IReadOnlyList<Plane>? cuts = null)
    {
        var bb = b.Bounds;
        // About 600 triangles are sampled. 1500 triangles give step 2 and 750 probes. Below 1200
        // triangles, every triangle is used.
        var step = Math.Max(1, a.TriangleCount / 600);
        var hits = 0;
        for (var t = 0; t < a.TriangleCount; t += step)
        {
            var (p, q, r) = a.Triangle(t);
            var sn = Vec3.Cross(q - p, r - p);
            if (sn.LengthSquared < 1e-16) continue;
            // The probe sits 0.04 behind the face, against its normal, so it lies just inside
            // piece a.
            var probe = (p + q + r) / 3 - sn.Normalized() * 0.04;
            if (!bb.Contains(probe)) continue;
            // Probes within 0.2 of a cut plane are ignored, a margin wider than the 0.04 inset.
            // This keeps two halves that share a cut face from being joined.
            if (cuts is not null && cuts.Any(pl => Math.Abs(pl.Distance(probe)) < 0.2)) continue;
            // Three hits are needed, so one stray probe does not join two pieces.
            if (IsInside(b, probe) && ++hits >= 3) return true;
        }
        return false;
    }

    /// <summary>Le plan passe-t-il à travers la boîte ?</summary>
    internal static bool PlaneCrossesBox(Plane pl, Bounds b)
    {
        var c = b.Center;
        var h = b.Size * 0.5;
        // This is the box half-extent projected on the normal. A plane that only touches the box
        // counts as crossing.
        var r = Math.Abs(pl.N.X) * h.X + Math.Abs(pl.N.Y) * h.Y + Math.Abs(pl.N.Z) * h.Z;
        return Math.Abs(pl.Distance(c)) <= r;
    }

    /// <summary>
    /// Rattache chaque coque intérieure à la plus petite coque extérieure dont la boîte la contient.
    /// </summary>
    public static List<Mesh> GroupShells(List<Mesh> shells)
    {
        // Outer shells are cloned because inner shells get appended to them.
        var outers = shells.Where(s => s.SignedVolume() >= 0).Select(s => s.Clone()).ToList();
        var inners = shells.Where(s => s.SignedVolume() < 0).ToList();
        // With no outer shell, the input is returned unchanged and inner shells stay separate.
        if (outers.Count == 0) return shells;
        var outerBounds = outers.Select(o => o.GetBounds()).ToList();
        foreach (var inner in inners)
        {
            var ib = inner.GetBounds();
            var best = -1;
            var bestVol = double.MaxValue;
            for (var i = 0; i < outers.Count; i++)
            {
                var ob = outerBounds[i];
                var contained = ib.Min.X >= ob.Min.X - 1e-6 && ib.Min.Y >= ob.Min.Y - 1e-6 && ib.Min.Z >= ob.Min.Z - 1e-6
                    && ib.Max.X <= ob.Max.X + 1e-6 && ib.Max.Y <= ob.Max.Y + 1e-6 && ib.Max.Z <= ob.Max.Z + 1e-6;
                // The smallest box volume wins, so a cavity goes to the innermost enclosing shell.
                var v = ob.Size.X * ob.Size.Y * ob.Size.Z;
                if (contained && v < bestVol) { bestVol = v; best = i; }
            }
            // An inner shell whose box fits in no outer box is left out of the result.
            if (best >= 0) outers[best].Append(inner);
        }
        return outers;
    }
}
