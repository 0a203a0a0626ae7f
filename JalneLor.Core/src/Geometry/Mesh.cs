/*
 * Stores a triangle mesh as a vertex list and a flat index list where each three consecutive
 * indices form one triangle. Builders add vertices, triangles or a whole other mesh. Queries read
 * triangles through the indices to get normals, bounds, area and signed volume, whose signs follow
 * each triangle's index order.
 */
using System;
using System.Collections.Generic;

namespace JalneLor.Core.Geometry;

// Indexed triangle mesh. Convention: outward-facing normals, vertices CCW seen from outside.
public sealed class Mesh
{
    public List<Vec3> Vertices { get; }
    public List<int> Indices { get; } // 3 per triangle

    public Mesh()
    {
        Vertices = new List<Vec3>();
        Indices = new List<int>();
    }

    /// <summary>
    /// Keeps the given lists themselves, so changes made through the caller's references also show
    /// up here; Clone copies them instead.
    /// </summary>
    public Mesh(List<Vec3> vertices, List<int> indices)
    {
        Vertices = vertices;
        Indices = indices;
    }

    /// <summary>
    /// Integer division ignores one or two trailing indices that do not make a full triangle.
    /// </summary>
    public int TriangleCount => Indices.Count / 3;
    public int VertexCount => Vertices.Count;

    public Mesh Clone() => new(new List<Vec3>(Vertices), new List<int>(Indices));

    public int AddVertex(Vec3 v)
    {
        Vertices.Add(v);
        return Vertices.Count - 1;
    }

    public void AddTriangle(int a, int b, int c)
    {
        Indices.Add(a);
        Indices.Add(b);
        Indices.Add(c);
    }

    /// <summary>
    /// Always appends three new vertices, so this triangle shares no vertex with any existing one.
    /// </summary>
    public void AddTriangle(Vec3 a, Vec3 b, Vec3 c)
    {
        int i = Vertices.Count;
        Vertices.Add(a);
        Vertices.Add(b);
        Vertices.Add(c);
        Indices.Add(i);
        Indices.Add(i + 1);
        Indices.Add(i + 2);
    }

    public (Vec3 A, Vec3 B, Vec3 C) Triangle(int t)
    {
        return (Vertices[Indices[t * 3]], Vertices[Indices[t * 3 + 1]], Vertices[Indices[t * 3 + 2]]);
    }

    public Vec3 FaceNormal(int t)
    {
        var (a, b, c) = Triangle(t);
        return Vec3.Cross(b - a, c - a).Normalized();
    }

    public void Append(Mesh other)
    {
        // Shifts the other mesh's indices past the existing vertices: with 4 vertices here, its
        // index 0 becomes 4.
        int offset = Vertices.Count;
        Vertices.AddRange(other.Vertices);
        foreach (int idx in other.Indices)
            Indices.Add(idx + offset);
    }

    public Bounds GetBounds()
    {
        var b = Bounds.Empty;
        foreach (var v in Vertices) b.Include(v);
        return b;
    }

    // Positive signed volume here means the normals point outward.
    public double SignedVolume()
    {
        double sum = 0;
        for (int t = 0; t < Indices.Count; t += 3)
        {
            var a = Vertices[Indices[t]];
            var b = Vertices[Indices[t + 1]];
            var c = Vertices[Indices[t + 2]];
            // Each term is six times the signed volume of the tetrahedron from the origin to the
            // triangle.
            sum += Vec3.Dot(a, Vec3.Cross(b, c));
        }
        return sum / 6.0;
    }

    public double SurfaceArea()
    {
        double sum = 0;
        for (int t = 0; t < TriangleCount; t++)
        {
            var (a, b, c) = Triangle(t);
            sum += Vec3.Cross(b - a, c - a).Length * 0.5;
        }
        return sum;
    }

    // Reverse the winding of every triangle (used when the supplied mesh is inward-facing).
    public void FlipAll()
    {
        for (int t = 0; t < Indices.Count; t += 3)
            (Indices[t + 1], Indices[t + 2]) = (Indices[t + 2], Indices[t + 1]);
    }

    public void Transform(Func<Vec3, Vec3> f)
    {
        for (int i = 0; i < Vertices.Count; i++)
            Vertices[i] = f(Vertices[i]);
    }
}
