namespace JalneLor.Core.Geometry;

/// <summary>What a mesh union did: pairs of shells tested, triangles cut and removed, non-manifold edges left.</summary>
public sealed class UnionReport
{
    public int Pairs { get; set; }
    public int CutTriangles { get; set; }
    public int RemovedTriangles { get; set; }
    /// <summary>Non-manifold edges left in the result.</summary>
    public int Defects { get; set; }
    public string Timings { get; set; } = "";
    public bool Clean => Defects == 0;
}
