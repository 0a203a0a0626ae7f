namespace JalneLor.App.ViewModels;

/// <summary>Body count, open edge count and volume of a model.</summary>
internal sealed record ModelStats(int Bodies, int OpenEdges, double Volume);

/// <summary>A label/value line.</summary>
public sealed record UsageLine(string Label, string Value);
