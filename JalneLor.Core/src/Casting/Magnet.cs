using System.Runtime.CompilerServices;
using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>
/// Le câblage : l'aimant. L'utilisateur tire une pièce vers la surface sur laquelle on la
/// pose ; plus il est près, plus il colle, et les deux côtés épousent la même courbe.
///
/// <para>Le principe tient en peu de mots : on ne s'intéresse JAMAIS à l'intérieur de la
/// grappe, seulement à sa PEAU. C'est ce qui rend l'opération indépendante du nombre de
/// pièces : on interroge l'arbre du récepteur, pas le contenu déjà posé.</para>
/// </summary>
public static class Magnet
{
    public const double DefaultSink = 0.15; // part de profondeur enfoncée dans la peau
    public const double MinSink = 0.02; // moins, les deux pièces ne se touchent plus : rien à fondre
    public const double MaxSink = 3.0; // au-delà, la pièce perd sa forme sous le récepteur
    public const double DefaultAttraction = 1.5; // en diagonale de pièce : jeu de l'aimant

    /// <summary>
    /// Keyed weakly on the mesh, so a tree lives only as long as its receiver mesh. The Lazy
    /// wrapper with ExecutionAndPublication means concurrent callers on one receiver build the BVH
    /// once.
    /// </summary>
    private static readonly ConditionalWeakTable<Mesh, Lazy<Bvh>> _trees = new();

    public static Bvh Tree(Mesh receiver) =>
        _trees.GetValue(receiver, static m => new Lazy<Bvh>(() => new Bvh(m), LazyThreadSafetyMode.ExecutionAndPublication)).Value;

    /// <summary>
    /// Only reports a tree that is already built; it never starts a build.
    /// </summary>
    public static bool HasTree(Mesh receiver) => _trees.TryGetValue(receiver, out var l) && l.IsValueCreated;

    private sealed class ShapedEntry(Bvh tree, Lazy<Mesh> mesh)
    {
        public Bvh Tree { get; } = tree;
        public Lazy<Mesh> Mesh { get; } = mesh;
    }

    private static readonly ConditionalWeakTable<InsertedPiece, ShapedEntry> _shaped = new();

    /// <summary>
    /// La pièce dans le monde ; drapée, sa forme qui épouse la peau est calculée une seule
    /// fois par arbre de récepteur.
    /// </summary>
    public static Mesh Shaped(InsertedPiece piece, Bvh tree)
    {
        if (!piece.Draped) return piece.World();
        // A cached shape is valid only for the exact tree instance it was draped on. Any other
        // tree, even for the same receiver, forces a new shape.
        if (_shaped.TryGetValue(piece, out var entry) && ReferenceEquals(entry.Tree, tree)) return entry.Mesh.Value;
        entry = new ShapedEntry(tree, new Lazy<Mesh>(() => Drape.Shape(piece, tree), LazyThreadSafetyMode.ExecutionAndPublication));
        // AddOrUpdate replaces the stale entry left by an earlier tree.
        _shaped.AddOrUpdate(piece, entry);
        return entry.Mesh.Value;
    }

    /// <summary>Vrai quand [Shaped] n'a plus rien à calculer pour cet arbre.</summary>
    public static bool HasShape(InsertedPiece piece, Bvh tree) =>
        !piece.Draped || _shaped.TryGetValue(piece, out var entry) && ReferenceEquals(entry.Tree, tree) && entry.Mesh.IsValueCreated;

    /// <summary>Seuil d'angle pour qu'une face porteuse de la pièce serve de prise.</summary>
    private const double FaceCos = 0.64; // ~50 degrés

    /// <summary>
    /// Seuil bien plus lâche pour la normale lissée : une face de la peau plus inclinée que
    /// lui par rapport à la normale touchée (un mur) n'entre pas dans la moyenne.
    /// </summary>
    private const double NormalCos = 0.34; // ~70 degrés

    /// <summary>
    /// La normale de la pièce au point d'accroche, LISSÉE sur les faces de la peau où elle
    /// se pose.
    ///
    /// <para>On moyenne les faces de la peau dans le rayon, pondérées par leur aire et
    /// atténuées avec la distance au point ; une face trop inclinée par rapport à la normale
    /// touchée n'y entre pas. Sans face retenue, on garde la normale touchée.</para>
    /// </summary>
    public static Vec3 SurfaceNormal(Bvh tree, Vec3 p, Vec3 hitNormal, double radius)
    {
        var mesh = tree.Mesh;
        hitNormal = hitNormal.Normalized();
        // The floor keeps the distance weight below from dividing by zero.
        radius = Math.Max(radius, 0.001);
        var r2 = radius * radius;
        var sum = Vec3.Zero;
        foreach (var i in tree.Query(new Bounds(p, p).Inflate(radius)))
        {
            var (a, b, c) = mesh.Triangle(i);
            var cross = Vec3.Cross(b - a, c - a);
            // The cross product's length is twice the triangle area. Dividing by it gives the unit
            // face normal, and near-zero slivers are skipped first.
            var area2 = cross.Length;
            if (area2 < 1e-18) continue;
            var face = cross / area2;
            if (Vec3.Dot(face, hitNormal) < NormalCos) continue;
            var d2 = (Bvh.ClosestOnTriangle(p, a, b, c) - p).LengthSquared;
            // Inside the radius the factor 1.25 - d/radius runs from 1.25 at the point to 0.25 at
            // the edge, so it stays positive; at d = radius/2 it is 0.75.
            if (d2 > r2) continue;
            // le poids s'atténue du centre vers l'anneau : on ne bascule pas brusquement
            // la normale dès que trois miettes supplémentaires entrent dans le rayon
            sum += face * (area2 * (1.25 - Math.Sqrt(d2) / radius));
        }
        // Falls back to the hit normal when no face qualifies or the retained faces cancel out.
        return sum.LengthSquared > 1e-30 ? sum.Normalized() : hitNormal;
    }

    /// <summary>
    /// Rayon des regards sur la peau pour accrocher et déplacer : le rayon de la face
    /// d'appui (à défaut une part de la diagonale), à l'échelle de la pièce, borné.
    /// </summary>
    public static double ContactRadius(InsertedPiece piece)
    {
        var shape = PieceShape.Of(piece.Local);
        // With 0.999 only a face almost exactly along the current contact normal counts.
        var support = BestFace(shape, piece.ContactNormal, 0.999);
        // For a support face of radius 2 at scale 1.5, this gives 2 × 1.5 × 0.8 = 2.4, then
        // clamped to [0.1, 3].
        return Math.Clamp((support?.Radius ?? shape.Diagonal * DefaultSink) * piece.Pose.Scale * 0.8, 0.1, 3.0);
    }

    /// <summary>
    /// Le point de la peau le plus proche de la pièce, cherché depuis ses échantillons à
    /// moins de [maxDist] : point, normale et distance, ou rien.
    /// </summary>
    public static (Vec3 point, Vec3 normal, double dist)? Nearest(InsertedPiece piece, Bvh tree, double maxDist)
    {
        var shape = PieceShape.Of(piece.Local);
        var pieceBounds = piece.WorldBounds;
        // Cheap rejection: if the piece's inflated bounds miss the tree, no sample can be within
        // range.
        if (!pieceBounds.Inflate(maxDist).Intersects(tree.Bounds)) return null;

        (Vec3 point, Vec3 normal, double dist)? best = null;
        var maxD = maxDist;
        foreach (var s in shape.Samples)
        {
            var p = piece.Pose.Apply(s);
            var hit = tree.Nearest(p, maxD);
            if (hit is not { } h) continue;
            if (best is { } b && h.Item3 >= b.dist) continue;
            best = (h.Item1, h.Item2, h.Item3);
            // Each hit narrows the search to the best distance so far. The 1e-9 floor keeps the
            // window positive after an exact contact.
            maxD = Math.Max(h.Item3, 1e-9); // la fenêtre de recherche se resserre
        }
        return best;
    }

    /// <summary>Enfonce la pièce dans la surface visée : sa face de prise y entre de [sink].</summary>
    public static InsertedPiece Attach(InsertedPiece piece, Vec3 p, Vec3 n, double? sink = null)
    {
        n = n.Normalized();
        var shape = PieceShape.Of(piece.Local);
        var r = piece.Pose.Rotation;
        // The direction toward the skin, expressed in the piece's local frame so it can be
        // compared with the local face normals.
        var dirLocal = r.Conjugate.Rotate(-n);
        var face = BestFace(shape, dirLocal, FaceCos, supportOnly: true);
        Vec3 contact, contactP;
        if (face is not null)
        {
            contact = face.Normal;
            contactP = face.Center;
        }
        else
        {
            // Pas de face porteuse assez alignée : la prise se fait au point extrême de la
            // pièce dans la direction de la peau.
            contact = dirLocal;
            contactP = contact * PieceShape.Extent(piece.Local, contact);
        }
        // Multiplied on the left, the correction acts in world space: it turns the chosen contact
        // direction onto -n on top of the current rotation.
        var rot = Quat.Between(r.Rotate(contact), -n) * r;
        var attached = piece with { Attached = true, Anchor = p, AnchorNormal = n, ContactNormal = contact, ContactPoint = contactP,
            Sink = Math.Clamp(sink ?? piece.Sink, MinSink, MaxSink),
            Pose = new Pose(rot, piece.Pose.Scale, piece.Pose.Translation) };
        // Seat has to run last, because the centre it computes depends on the new rotation and
        // sink.
        return Seat(attached);
    }

    /// <summary>La plus grande face dont le centre regarde la bonne direction : de l'aire comptée.</summary>
    private static PieceShape.Face? BestFace(PieceShape shape, Vec3 dir, double minCos, bool supportOnly = false)
    {
        if (shape.Faces.Count == 0) return null;
        var biggest = shape.Faces[0].Area;
        var best = (PieceShape.Face?)null;
        var score = double.MinValue;
        foreach (var f in shape.Faces)
        {
            if (supportOnly && !f.Support) continue;
            var c = Vec3.Dot(f.Normal, dir);
            if (c < minCos) continue;
            // Example: an exactly aligned face with a tiny area scores about 0.85, while a face at
            // cos 0.8 with the same area as Faces[0] scores 0.8. The aligned face still wins.
            var s = c * (0.85 + DefaultSink * f.Area / biggest); // l'angle domine : on n'échange pas droit contre une grande face de biais
            // On equal scores the earlier face is kept.
            if (s <= score) continue;
            score = s;
            best = f;
        }
        return best;
    }

    /// <summary>
    /// Repositionne une pièce attachée sur son accroche : celle reste l'ancre stable
    /// au monde (sous le doigt), la pièce s'enfonce de [Sink] le long de la normale.
    /// </summary>
    public static InsertedPiece Seat(InsertedPiece piece)
    {
        if (!piece.Attached) return piece;
        var p = piece.Pose;
        // The contact point is placed on the anchor, then pushed Sink deeper along -n. With anchor
        // at the origin, n = +Z, local contact (0,0,-1), scale 2 and sink 0.15, the centre is
        // (0,0,1.85). The contact point then sits 0.15 under the skin. Sink is not scaled by the
        // piece.
        var center = piece.Anchor - p.Rotation.Rotate(piece.ContactPoint * p.Scale) - piece.AnchorNormal * piece.Sink;
        return piece with { Pose = p.WithTranslation(center) };
    }

    /// <summary>Glisse l'accroche le long de la surface (déplacement du doigt) et oriente la pièce.</summary>
    public static InsertedPiece Slide(InsertedPiece piece, Vec3 p, Vec3 n)
    {
        if (!piece.Attached) return piece;
        n = n.Normalized();
        // Carrying the rotation from the old normal to the new keeps the piece's tilt relative to
        // the surface while it slides.
        var delta = Quat.Between(piece.AnchorNormal, n);
        var rotated = piece with { Anchor = p, AnchorNormal = n, Pose = new Pose(delta * piece.Pose.Rotation, piece.Pose.Scale, piece.Pose.Translation) };
        return Seat(rotated);
    }

    public static InsertedPiece ScaleTo(InsertedPiece piece, double scale)
    {
        scale = Math.Clamp(scale, 0.01, 100.0);
        var scaled = piece with { Pose = new Pose(piece.Pose.Rotation, scale, piece.Pose.Translation) };
        return piece.Attached ? Seat(scaled) : scaled;
    }

    /// <summary>
    /// Retourne la pièce en construction, ou la bascule sur sa face de prise serrée : on veut
    /// l'inverser tout en restant collée au mur.
    /// </summary>
    public static InsertedPiece Flip(InsertedPiece piece)
    {
        var rot = piece.Pose.Rotation;
        var axisWorld = piece.Attached ? piece.AnchorNormal : Vec3.UnitZ;
        // The flip axis is the piece's X axis projected onto the plane normal to axisWorld. If X
        // is almost parallel to that axis, Y is used instead.
        var tangent = Tangent(rot.Rotate(Vec3.UnitX), axisWorld);
        if (tangent.LengthSquared < 1e-6) tangent = Tangent(rot.Rotate(Vec3.UnitY), axisWorld);
        var flip = Quat.FromAxisAngle(tangent.Normalized(), Math.PI);
        if (!piece.Attached) return piece with { Pose = piece.Pose.RotatedAbout(piece.Center, flip) };

        // Attachée : retournée, elle est reposée sur la même accroche avec la même normale.
        return Attach(piece with { Pose = new Pose(flip * rot, piece.Pose.Scale, piece.Pose.Translation) }, piece.Anchor, piece.AnchorNormal);
    }

    private static Vec3 Tangent(Vec3 v, Vec3 n) => v - n * Vec3.Dot(v, n);

    /// <summary>Redresse la pièce : sa face d'appui revient face à la normale.</summary>
    public static InsertedPiece ResetOrientation(InsertedPiece piece)
    {
        if (!piece.Attached) return piece with { Pose = new Pose(Quat.Identity, piece.Pose.Scale, piece.Pose.Translation) };
        var r = piece.Pose.Rotation;
        var delta = Quat.Between(r.Rotate(piece.ContactNormal), -piece.AnchorNormal);
        return Seat(piece with { Pose = new Pose(delta * r, piece.Pose.Scale, piece.Pose.Translation) });
    }

    /// <summary>
    /// Incliner une pièce attachée : l'accroche ET l'enfoncement restent — elle s'incline
    /// dans le mur au lieu d'en sortir.
    /// </summary>
    public static InsertedPiece Rotate(InsertedPiece piece, Vec3 axis, double angle)
    {
        var delta = Quat.FromAxisAngle(axis, angle);
        if (!piece.Attached) return piece with { Pose = piece.Pose.RotatedAbout(piece.Center, delta) };
        return Seat(piece with { Pose = new Pose(delta * piece.Pose.Rotation, piece.Pose.Scale, piece.Pose.Translation) });
    }

    /// <summary>
    /// L'inclinaison de la face d'appui par rapport à la normale d'accroche, en degrés.
    /// </summary>
    public static double Tilt(InsertedPiece piece)
    {
        if (!piece.Attached) return 0;
        var r = piece.Pose.Rotation;
        // Clamping guards Acos against a dot product that rounding pushes just past ±1.
        return Math.Acos(Math.Clamp(Vec3.Dot(r.Rotate(piece.ContactNormal), -piece.AnchorNormal), -1, 1)) * 180 / Math.PI;
    }

    public static InsertedPiece WithSink(InsertedPiece piece, double sink) =>
        Seat(piece with { Sink = Math.Clamp(sink, MinSink, MaxSink) });

    /// <summary>La retire de sa place : elle sort de la peau le long de la normale, écartée de [gap].</summary>
    public static InsertedPiece Detach(InsertedPiece piece, double gap) =>
        piece.Attached ? piece with { Attached = false, Pose = piece.Pose.Translated(piece.AnchorNormal * (piece.Sink + Math.Max(0, gap))) } : piece;

    /// <summary>
    /// An attached piece is left unchanged here; it moves with Slide.
    /// </summary>
    public static InsertedPiece MoveFree(InsertedPiece piece, Vec3 center) =>
        piece.Attached ? piece : piece with { Pose = piece.Pose.WithTranslation(center) };

    /// <summary>
    /// Pose à côté de l'élément, à plat : on compte la demi-largeur que la pièce a VRAIMENT
    /// à l'échelle courante — une pièce plus large est dégagée à proportion, pas seulement
    /// la plus petite.
    /// </summary>
    public static InsertedPiece PlaceBeside(InsertedPiece piece, Bounds receiver, double attraction)
    {
        var size = PieceShape.Of(piece.Local).Bounds;
        var half = (size.Max.X - size.Min.X) * piece.Pose.Scale / 2;
        // With attraction 1.5 and a receiver diagonal of 20, the gap is 1.5 + max(1, 1.6) = 3.1.
        var gap = Math.Max(attraction, 0) + Math.Max(1.0, receiver.Size.Length * 0.08);
        var center = receiver.IsEmpty ? Vec3.Zero : new Vec3(receiver.Max.X + gap + half, receiver.Center.Y, receiver.Center.Z);
        return piece with { Attached = false, Pose = new Pose(piece.Pose.Rotation, piece.Pose.Scale, center) };
    }

    /// <summary>
    /// Angle, autour d'un axe, du rayon qui passe par la cible : le disque d'inclinaison traîne
    /// alors sous le doigt, la pièce tourne du même angle que si elle lui appartenait.
    /// </summary>
    public static double? RingAngle(Vec3 center, Vec3 axis, Vec3 origin, Vec3 dir)
    {
        axis = axis.Normalized();
        var denom = Vec3.Dot(dir, axis);
        // When the ray is nearly parallel to the ring plane (|cos| < 0.05, about 87°), the
        // intersection is too unstable, so no angle is returned.
        if (Math.Abs(denom) < 0.05) return null;
        // Ray parameter of the crossing with the plane through centre normal to axis. It can be
        // negative, meaning the crossing lies behind the origin.
        var t = Vec3.Dot(center - origin, axis) / denom;
        var to = origin + dir * t - center;
        var u = axis.AnyPerpendicular();
        var v = Vec3.Cross(axis, u);
        // The angle is measured from u toward v, both perpendicular to the axis.
        return Math.Atan2(Vec3.Dot(to, v), Vec3.Dot(to, u));
    }

    public static InsertedPiece FromMesh(Mesh mesh, string name, string path)
    {
        var b = mesh.GetBounds();
        var centeredAt = b.Center;
        var local = mesh.Clone();
        local.Transform(v => v - centeredAt); // origine au centre : rotations autour de la pièce
        return new InsertedPiece
        {
            Name = name, SourcePath = path, Local = local, ImportDiagonal = b.Size.Length,
            Pose = new Pose(Quat.Identity, 1, centeredAt),
        };
    }
}
