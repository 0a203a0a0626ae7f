using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>One casting: a piece cast separately, which a whole model need not be. Its volume is the amount of metal
/// that goes into it, the gating among it — as distinct from its <see cref="Part.Mesh"/>, which is only its
/// cavity.</summary>
public sealed class Part
{
    private sealed record MergedBodies(Mesh[] From, Mesh Merged);
    private MergedBodies? _merged;

    public required string Name { get; set; }
    public required List<Mesh> Bodies { get; init; }
    /// <summary>The piece's cavity as a single mesh. Cached: <see cref="Bodies"/> is replaced (not mutated) on every
    /// rebuild, so the cache is invalidated by reference.</summary>
    public Mesh Mesh
    {
        get
        {
            if (Bodies.Count == 1) return Bodies[0];
            // The cache holds only while every body is the same object, in the same order, as at
            // the last merge. Changing a mesh's content in place is not detected.
            if (_merged is { From.Length: var n } m && n == Bodies.Count
                && m.From.Select((b, i) => ReferenceEquals(b, Bodies[i])).All(x => x))
                return m.Merged;
            // Copied so later edits to Bodies cannot change what the cache compares against.
            var from = Bodies.ToArray();
            _merged = new MergedBodies(from, MeshTools.Merge(from));
            return _merged.Merged;
        }
    }
    public double Volume { get; set; }
    public List<Sprue> Sprues { get; } = new();
    public List<Branch> Branches { get; } = new();
    /// <summary>
    /// Counted per body, not on the merged mesh.
    /// </summary>
    public int OpenEdges => Bodies.Sum(MeshTools.CountOpenEdges);

}

/// <summary>The model cast in pieces: one mould per piece rather than one with the model in the middle of it.</summary>
public sealed class BuildResult
{
    public required List<Part> Parts { get; init; }
    /// <summary>How much metal goes in to fill it: the sum of every part's volume.</summary>
    public double Volume => Parts.Sum(p => p.Volume);
    /// <summary>Every part's cavity in a single displayable mesh.</summary>
    public Mesh All => MeshTools.Merge(Parts.Select(p => p.Mesh));
    public List<string> Notes { get; } = new();
}
