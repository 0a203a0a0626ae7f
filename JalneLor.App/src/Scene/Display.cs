using System;
using System.Collections.Generic;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace JalneLor.App.Scene;

/// <summary>
/// Conversions entre le monde noyau et le monde WPF, plus quelques
/// constructeurs de géométries d'affichage (gemmes, anneau du cerclage,
/// flèche, tubes). La géométrie de fabrication ne passe jamais par ici.
/// </summary>
public static class Display
{
    public static Point3D P(Vec3 v) => new Point3D(v.X, v.Y, v.Z);
    public static Vector3D V(Vec3 v) => new Vector3D(v.X, v.Y, v.Z);
    public static Vec3 ToVec(Point3D p) => new Vec3(p.X, p.Y, p.Z);

    /// <summary>
    /// Ombrage à arêtes vives : chaque coin prend la moyenne, pondérée par
    /// l'aire, des normales des faces voisines dont l'angle avec sa face
    /// reste sous creaseDegrees. Les coins qui retiennent le même groupe
    /// de faces partagent un sommet ; sur une arête vive, le sommet est
    /// dédoublé et chaque côté garde sa normale.
    /// </summary>
    public static MeshGeometry3D Smooth(Mesh m, double creaseDegrees = 38)
    {
        int n = m.TriangleCount;
        var normals = new Vec3[n];
        var areas = new double[n];
        for (int t = 0; t < n; t++)
        {
            var (a, b, c) = m.Triangle(t);
            var cross = Vec3.Cross(b - a, c - a);
            // The cross length is twice the triangle area; the constant factor does not change the
            // weighting.
            areas[t] = cross.Length;
            normals[t] = cross.Normalized();
        }

        // triangles par sommet, en tableaux CSR
        var start = new int[m.VertexCount + 1];
        // In this counting pass, start[i + 1] receives how many index slots name vertex i, and the
        // prefix sum below turns counts into offsets. Example: counts 2 and 3 for vertices 0 and 1
        // give start = 0, 2, 5.
        foreach (int i in m.Indices)
            start[i + 1]++;
        for (int i = 0; i < m.VertexCount; i++)
            start[i + 1] += start[i];
        // This is a copy, so start keeps the list bounds while fill advances as each slot is
        // written.
        var fill = (int[])start.Clone();
        var tris = new int[m.Indices.Count];
        for (int k = 0; k < m.Indices.Count; k++)
            tris[fill[m.Indices[k]]++] = k / 3;

        // With the default 38 degrees the threshold cosine is about 0.788. Neighbours whose
        // normals agree less than that lie across a crease.
        var creaseCos = Math.Cos(creaseDegrees * Math.PI / 180);
        var positions = new Point3DCollection(n * 3);
        var normalColl = new Vector3DCollection(n * 3);
        var indices = new Int32Collection(n * 3);
        // un sommet par couple (sommet d'origine, plus petite face retenue)
        var shared = new Dictionary<(int, int), int>();
        for (int t = 0; t < n; t++)
        {
            for (int k = 0; k < 3; k++)
            {
                int vertex = m.Indices[3 * t + k];
                var smooth = Vec3.Zero;
                int group = int.MaxValue;
                for (int s = start[vertex]; s < start[vertex + 1]; s++)
                {
                    int f = tris[s];
                    // Face t always passes its own test, so group never exceeds t. The negated
                    // test keeps faces at exactly the crease angle, and it also keeps a face whose
                    // dot product is NaN.
                    if (!(Vec3.Dot(normals[f], normals[t]) < creaseCos))
                    {
                        smooth += normals[f] * areas[f];
                        group = Math.Min(group, f);
                    }
                }
                // Only the first corner with a given (vertex, group) key computes the normal.
                // Later corners with the same key reuse that normal even if the faces they kept
                // differ.
                var key = (vertex, group);
                if (!shared.TryGetValue(key, out int at))
                {
                    at = positions.Count;
                    positions.Add(P(m.Vertices[vertex]));
                    // When the weighted normals cancel to zero length, the corner falls back to
                    // its own face normal.
                    normalColl.Add(V(smooth.LengthSquared > 0 ? smooth.Normalized() : normals[t]));
                    shared[key] = at;
                }
                indices.Add(at);
            }
        }
        var g = new MeshGeometry3D { Positions = positions, Normals = normalColl, TriangleIndices = indices };
        // Frozen geometry is read-only and can be handed to another thread, which the background
        // smoothing relies on.
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Ombrage à plat, une normale par triangle, chaque triangle avec ses
    /// propres sommets.
    /// </summary>
    public static MeshGeometry3D Flat(Mesh m)
    {
        var positions = new Point3DCollection(m.TriangleCount * 3);
        var normals = new Vector3DCollection(m.TriangleCount * 3);
        var indices = new Int32Collection(m.TriangleCount * 3);
        for (int t = 0; t < m.TriangleCount; t++)
        {
            var (a, b, c) = m.Triangle(t);
            // Vertices are never shared between triangles, so every edge stays sharp.
            var nV = V(Vec3.Cross(b - a, c - a).Normalized());
            int at = positions.Count;
            positions.Add(P(a));
            positions.Add(P(b));
            positions.Add(P(c));
            normals.Add(nV);
            normals.Add(nV);
            normals.Add(nV);
            indices.Add(at);
            indices.Add(at + 1);
            indices.Add(at + 2);
        }
        var g = new MeshGeometry3D { Positions = positions, Normals = normals, TriangleIndices = indices };
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Matériau métal : diffus, spéculaire et, au besoin, émissif, tous à
    /// la même opacité. Le matériau rendu est figé.
    /// </summary>
    public static Material Metal(Color diffuse, Color specular, double power = 45, double opacity = 1, Color? emissive = null)
    {
        // Every brush gets the same opacity, so all layers fade together. Each brush is frozen
        // before the group is.
        var g = new MaterialGroup();
        var d = new SolidColorBrush(diffuse) { Opacity = opacity };
        d.Freeze();
        g.Children.Add(new DiffuseMaterial(d));
        var s = new SolidColorBrush(specular) { Opacity = opacity };
        s.Freeze();
        g.Children.Add(new SpecularMaterial(s, power));
        if (emissive is { } e)
        {
            var em = new SolidColorBrush(e) { Opacity = opacity };
            em.Freeze();
            g.Children.Add(new EmissiveMaterial(em));
        }
        g.Freeze();
        return g;
    }

    public static Material Gold(double opacity = 1)
        => Metal(Color.FromRgb(208, 164, 72), Color.FromRgb(255, 239, 194), 38, opacity, Color.FromRgb(48, 34, 8));

    /// <summary>
    /// Matériau cuivré rosé, sans émissif.
    /// </summary>
    public static Material Inner(double opacity = 1)
        => Metal(Color.FromRgb(199, 91, 74), Color.FromRgb(255, 208, 192), 20, opacity);

    /// <summary>
    /// Matériau clair, légèrement émissif, à opacité réglable.
    /// </summary>
    public static Material Hollow(double opacity) => Metal(
        Color.FromRgb(246, 217, 196),
        Color.FromRgb(255, 255, 255),
        30, opacity,
        Color.FromRgb(42, 28, 20));

    /// <summary>
    /// Multiplie les composantes d'une couleur, bornées à 255.
    /// </summary>
    private static Color Scale(Color c, double k) => Color.FromRgb(
        (byte)Math.Min(255, c.R * k), (byte)Math.Min(255, c.G * k), (byte)Math.Min(255, c.B * k));

    /// <summary>
    /// Matériaux de gemme déjà construits, vidés au-delà de 300 entrées.
    /// </summary>
    private static readonly Dictionary<(Color, bool, bool), Material> _gems = new();

    public static readonly Color DiamondWhite = Color.FromRgb(244, 248, 255);
    public static Material GemMaterial(Color c, bool selected, bool table = false)
    {
        if (_gems.TryGetValue((c, selected, table), out var cached))
            return cached;
        // Table faces get a darker diffuse and a weaker glow. Example: a selected non-table colour
        // (208, 164, 72) gets diffuse (170, 134, 59) at 0.82, the cast truncating, and an emissive
        // factor of 0.18 × 1.8 = 0.324.
        double k = table ? 0.58 : 0.82;
        double e = (table ? 0.10 : 0.18) * (selected ? 1.8 : 1);
        cached = Metal(Scale(c, k), Colors.White, table ? 160 : 120, 0.96, Scale(c, e));
        // The whole cache is dropped once it holds more than 300 entries, then the new entry is
        // stored; no single entry is evicted.
        if (_gems.Count > 300)
            _gems.Clear();
        return _gems[(c, selected, table)] = cached;
    }

    /// <summary>
    /// Les six couleurs de pièce de la disposition, dans l'ordre.
    /// </summary>
    public static readonly Color[] PartColors =
    {
        Color.FromRgb(208, 164, 72), Color.FromRgb(201, 139, 122), Color.FromRgb(201, 205, 214),
        Color.FromRgb(159, 192, 110), Color.FromRgb(127, 168, 216), Color.FromRgb(184, 147, 214),
    };

    /// <summary>
    /// Modèle d'une gemme en deux maillages ombrés à plat, chacun avec son
    /// matériau : la table d'une part, le reste de la pierre d'autre part.
    /// </summary>
    public static Model3DGroup GemModel(Frame girdle, double diameter, Color c, bool selected)
    {
        var (upper, table) = GemParts(girdle, diameter);
        var group = new Model3DGroup();
        group.Children.Add(new GeometryModel3D(Flat(table), GemMaterial(c, selected, false)));
        group.Children.Add(new GeometryModel3D(Flat(upper), GemMaterial(c, selected, true)));
        return group;
    }

    /// <summary>
    /// Couleur lue depuis une chaîne ; vide ou illisible, la couleur de
    /// repli.
    /// </summary>
    public static Color ParseColor(string? hex, Color fallback)
    {
        // Null, empty and whitespace-only strings return the fallback without parsing.
        if (string.IsNullOrWhiteSpace(hex))
            return fallback;
        try
        {
            // Any parse failure, whatever its exception type, also yields the fallback.
            return (Color)ColorConverter.ConvertFromString(hex.Trim());
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Matériau mat, au reflet gris discret.
    /// </summary>
    public static Material Matte(Color c, double opacity = 1)
        => Metal(c, Color.FromRgb(96, 96, 96), 12, opacity);

    /// <summary>
    /// Gemme ronde à seize divisions : table, couronne, rondiste et
    /// pavillon, retournée au besoin pour que ses faces regardent vers
    /// l'extérieur.
    /// </summary>
    public static Mesh Gem(Frame f, double diameter)
    {
        var r = diameter / 2;
        int n = 16;
        var mesh = new Mesh();
        var upper = new List<int>();
        var middle = new List<int>();
        var lower = new List<int>();
        var culasse = new List<int>();
        for (int i = 0; i < n; i++)
        {
            // The upper, lower and culasse rings use aR, half a division past the middle ring's
            // aM, so adjacent rings are staggered.
            double aM = Math.Tau * i / n, aR = aM + Math.PI / n;
            upper.Add(mesh.AddVertex(f.ToWorld(0.55 * r * Math.Cos(aR), 0.55 * r * Math.Sin(aR), 0.32 * r)));
            middle.Add(mesh.AddVertex(f.ToWorld(0.83 * r * Math.Cos(aM), 0.83 * r * Math.Sin(aM), 0.17 * r)));
            lower.Add(mesh.AddVertex(f.ToWorld(r * Math.Cos(aR), r * Math.Sin(aR), 0.03 * r)));
            culasse.Add(mesh.AddVertex(f.ToWorld(r * Math.Cos(aR), r * Math.Sin(aR), -0.03 * r)));
        }
        int tableTop = mesh.AddVertex(f.ToWorld(0, 0, 0.32 * r));
        // tableBottom is the bottom point, 0.86 r below the frame plane.
        int tableBottom = mesh.AddVertex(f.ToWorld(0, 0, -0.86 * r));
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            mesh.AddTriangle(tableTop, upper[i], upper[j]);
            mesh.AddTriangle(upper[i], middle[j], upper[j]);
            mesh.AddTriangle(upper[i], middle[i], middle[j]);
            mesh.AddTriangle(middle[i], lower[i], middle[j]);
            mesh.AddTriangle(lower[i], lower[j], middle[j]);
            mesh.AddTriangle(lower[i], culasse[i], culasse[j]);
            mesh.AddTriangle(lower[i], culasse[j], lower[j]);
            mesh.AddTriangle(culasse[i], tableBottom, culasse[j]);
        }
        // A mirrored frame would leave the winding inward. Flipping on negative signed volume
        // makes the faces point outward either way.
        if (mesh.SignedVolume() < 0)
            mesh.FlipAll();
        return mesh;
    }

    /// <summary>
    /// Gemme à huit divisions en deux maillages : la table d'une part, le
    /// reste de la pierre d'autre part. Chaque triangle est tourné vers
    /// l'extérieur par rapport à un point intérieur, la pierre étant
    /// convexe.
    /// </summary>
    public static (Mesh Upper, Mesh Table) GemParts(Frame f, double diameter)
    {
        var r = diameter / 2;
        // This point sits on the axis between the top at 0.32 r and the bottom at -0.86 r, so it
        // lies inside the stone.
        var inside = f.ToWorld(0, 0, -0.2 * r);
        Vec3 At(double radius, double angleDeg, double z)
        {
            double a = angleDeg * Math.PI / 180;
            return f.ToWorld(radius * r * Math.Cos(a), radius * r * Math.Sin(a), z * r);
        }
        void Tri(Mesh m, Vec3 a, Vec3 b, Vec3 c)
        {
            // If the normal points toward inside, swapping b and c reverses it. This holds only
            // because the stone is convex.
            if (Vec3.Dot(Vec3.Cross(b - a, c - a), (a + b + c) / 3 - inside) < 0)
                (b, c) = (c, b);
            // Each triangle adds its own three vertices, so no vertex is shared and flat shading
            // stays per face.
            int ia = m.AddVertex(a), ib = m.AddVertex(b), ic = m.AddVertex(c);
            m.AddTriangle(ia, ib, ic);
        }
        var upper = new Mesh();
        var table = new Mesh();
        var tableTop = f.ToWorld(0, 0, 0.32 * r);
        var culasse = f.ToWorld(0, 0, -0.86 * r);
        for (int i = 0; i < 8; i++)
        {
            // There are eight divisions of 45 degrees, and m is the angle midway, 22.5 degrees
            // past a.
            double a = i * 45, b = a + 45, m = a + 22.5;
            var upperFar = At(0.53, a, 0.32);
            var upperNear = At(0.53, b, 0.32);
            var middleFar = At(0.8, m, 0.2);
            var middleNear = At(0.8, m - 45, 0.2);
            var lower = At(1, a, 0.03);
            var lowerMid = At(1, m, 0.03);
            var lowerEnd = At(1, b, 0.03);
            var culasseFar = At(1, a, -0.03);
            var culasseMid = At(1, m, -0.03);
            var culasseEnd = At(1, b, -0.03);
            var bottomFar = At(0.47, a, -0.47);
            var bottomEnd = At(0.47, b, -0.47);
            Tri(upper, tableTop, upperFar, upperNear);
            Tri(table, upperFar, upperNear, middleFar);
            Tri(table, upperFar, middleNear, lower);
            Tri(table, upperFar, lower, middleFar);
            Tri(table, middleFar, lower, lowerMid);
            Tri(table, middleFar, lowerMid, lowerEnd);
            Tri(table, lower, culasseFar, culasseMid);
            Tri(table, lower, culasseMid, lowerMid);
            Tri(table, lowerMid, culasseMid, culasseEnd);
            Tri(table, lowerMid, culasseEnd, lowerEnd);
            Tri(table, bottomFar, culasseFar, culasseMid);
            Tri(table, bottomFar, culasseMid, bottomEnd);
            Tri(table, bottomEnd, culasseMid, culasseEnd);
            Tri(table, culasse, bottomFar, bottomEnd);
        }
        return (upper, table);
    }

    /// <summary>
    /// Petit carré plan centré, perpendiculaire à la normale donnée,
    /// visible des deux côtés.
    /// </summary>
    public static Mesh PlaneQuad(Vec3 center, Vec3 normal, double size)
    {
        var fr = new Frame(center, normal, 0);
        var mesh = new Mesh();
        double h = size / 2;
        int p00 = mesh.AddVertex(fr.ToWorld(-h, -h, 0));
        int p10 = mesh.AddVertex(fr.ToWorld(h, -h, 0));
        int p11 = mesh.AddVertex(fr.ToWorld(h, h, 0));
        int p01 = mesh.AddVertex(fr.ToWorld(-h, h, 0));
        mesh.AddTriangle(p00, p10, p11);
        mesh.AddTriangle(p00, p11, p01);
        // The same two triangles are repeated with reversed winding, so the square shows from both
        // sides.
        mesh.AddTriangle(p00, p11, p10);
        mesh.AddTriangle(p00, p01, p11);
        return mesh;
    }

    /// <summary>
    /// Tube de section carrée, de demi-côté half, suivant une boucle
    /// fermée ; la normale de référence n fixe l'orientation des quatre
    /// faces.
    /// </summary>
    public static Mesh LoopTube(IReadOnlyList<Vec3> loop, Vec3 n, double half)
    {
        var mesh = new Mesh();
        int k = loop.Count;
        // Fewer than three points give an empty mesh.
        if (k < 3)
            return mesh;
        for (int i = 0; i < k; i++)
        {
            // This is a central difference over both neighbours, wrapping at the ends because the
            // loop is closed.
            var tan = loop[(i + 1) % k] - loop[(i + k - 1) % k];
            var side = Vec3.Cross(n, tan);
            // When the tangent is parallel to n, side is zero and the four corners collapse onto
            // two points along n.
            side = side.Length < 1e-12 ? Vec3.Zero : side.Normalized();
            // Corners go round the square in order, so corners e and (e + 1) % 4 are adjacent.
            // Vertex 4 * i + e is corner e of point i.
            foreach (var (a, b) in new[] { (1, 1), (1, -1), (-1, -1), (-1, 1) })
                mesh.AddVertex(loop[i] + side * (a * half) + n * (b * half));
        }
        for (int i = 0; i < k; i++)
        {
            int j = (i + 1) % k;
            for (int e = 0; e < 4; e++)
            {
                int f = (e + 1) % 4;
                int p0 = 4 * i + e, p1 = 4 * i + f, q0 = 4 * j + e, q1 = 4 * j + f;
                // Each side face gets two triangles between sections i and j, and j wraps to 0 to
                // close the loop.
                mesh.AddTriangle(p0, q0, q1);
                mesh.AddTriangle(p0, q1, p1);
            }
        }
        return mesh;
    }

    public static Mesh Ring(Frame f, double radius, double width, int seg = 48, double lift = 0.03)
    {
        var m = new Mesh();
        for (int i = 0; i < seg; i++)
        {
            double a = Math.Tau * i / seg;
            // Even vertices lie on the inner edge and odd vertices on the outer edge.
            m.AddVertex(f.ToWorld((radius - width / 2) * Math.Cos(a), (radius - width / 2) * Math.Sin(a), lift));
            m.AddVertex(f.ToWorld((radius + width / 2) * Math.Cos(a), (radius + width / 2) * Math.Sin(a), lift));
        }
        for (int i = 0; i < seg; i++)
        {
            int j = (i + 1) % seg;
            int a0 = 2 * i, b0 = 2 * i + 1, a1 = 2 * j, b1 = 2 * j + 1;
            m.AddTriangle(a0, b0, b1);
            m.AddTriangle(a0, b1, a1);
            // The band is repeated with reversed winding so it shows from both sides.
            m.AddTriangle(a0, b1, b0);
            m.AddTriangle(a0, a1, b1);
        }
        return m;
    }

    /// <summary>
    /// Anneau du cerclage posé sur la surface sondée, un peu au-dessus.
    /// Sans point d'ancrage, anneau plan ; les segments dont un bord n'a
    /// pas été trouvé sont omis.
    /// </summary>
    public static Mesh DrapedRing(SurfaceProbe probe, Frame f, double radius, double width, int seg = 72, double lift = 0.04)
    {
        var m = new Mesh();
        var anchor = probe.Anchor(f);
        if (anchor is not { } a)
            return Ring(f, radius, width, seg, lift);
        var up = new bool[seg];
        for (int i = 0; i < seg; i++)
        {
            double ang = Math.Tau * i / seg;
            double dx = Math.Cos(ang), dy = Math.Sin(ang);
            var inner = probe.Walk(a, (radius - width / 2) * dx, (radius - width / 2) * dy, 32);
            var outer = probe.Walk(a, (radius + width / 2) * dx, (radius + width / 2) * dy, 32);
            up[i] = inner is not null && outer is not null;
            // A missed point still gets a placeholder vertex, so vertices 2 * i and 2 * i + 1 stay
            // tied to division i. Segments touching a placeholder are skipped below, so no
            // triangle uses it. Lift follows the surface normal at each probed point, not the
            // frame axis.
            m.AddVertex(inner is null ? Vec3.Zero : inner.Value.Point + inner.Value.Normal * lift);
            m.AddVertex(outer is null ? Vec3.Zero : outer.Value.Point + outer.Value.Normal * lift);
        }
        for (int i = 0; i < seg; i++)
        {
            int j = (i + 1) % seg;
            if (!up[i] || !up[j])
                continue;
            int a0 = 2 * i, b0 = 2 * i + 1, a1 = 2 * j, b1 = 2 * j + 1;
            m.AddTriangle(a0, b0, b1);
            m.AddTriangle(a0, b1, a1);
            m.AddTriangle(a0, b1, b0);
            m.AddTriangle(a0, a1, b1);
        }
        return m;
    }

    /// <summary>
    /// Flèche : tige cylindrique sur les trois quarts de la longueur, puis
    /// pointe conique.
    /// </summary>
    public static Mesh Arrow(Vec3 from, Vec3 dir, double length, double radius)
    {
        var f = new Frame(from, dir, 0);
        // Example: length 10 gives a shaft from 0 to 7.5, then a head from 7.5 to 10 whose base is
        // 2.4 times the shaft radius.
        var shaft = ConvexSolid.Cylinder(f, radius, 0, length * 0.75, 12).ToMesh();
        var head = ConvexSolid.Lathe(f, new[] { (radius * 2.4, length * 0.75), (0.0, length) }, 12).ToMesh();
        shaft.Append(head);
        return shaft;
    }
}
