using JalneLor.Core.I18n;

namespace JalneLor.App;

/// <summary>What changed in the tab, for the scene to redraw only that.</summary>
[Flags]
public enum SceneChange
{
    None = 0,
    Model = 1,
    Inner = 2,
    Features = 4,
    Simulation = 8,
    Result = 16,
    CutPreview = 32,
    Selection = 64,
    View = 128,
    Inserts = 256,
    ZoomExtents = 512,
    All = Model | Inner | Features | Simulation | Result | CutPreview | Selection | View | Inserts | ZoomExtents,
}

/// <summary>Where a background calculation stands.</summary>
public enum CalcState { Pending, Running, Restarting, Done, Failed, Cancelled }

/// <summary>The gesture applied to the selected inserted piece.</summary>
public enum InsertTool { None, Carry, Scale, Rotate }

/// <summary>A casting alloy: its name and its density in g/cm³.</summary>
public sealed record Alloy(string Name, double Density)
{
    /// <summary>The name with its density, as the lists show it.</summary>
    public string Label => Loc.T("{0} ({1} g/cm³)", Name, Fr.N(Density, 2));

    /// <summary>The weight in grams of a volume in mm³.</summary>
    public double Grams(double mm3) => mm3 / 1000.0 * Density;
}

/// <summary>The alloys the program offers; names of golds start with « Or ».</summary>
public static class Alloys
{
    public static IReadOnlyList<Alloy> All { get; } = new[]
    {
        new Alloy("Or jaune 18 carats", 15.5),
        new Alloy("Or blanc 18 carats", 15.9),
        new Alloy("Or rose 18 carats", 15.2),
        new Alloy("Or 14 carats", 13.1),
        new Alloy("Or 9 carats", 11.2),
        new Alloy("Argent 925", 10.36),
        new Alloy("Platine 950", 20.7),
        new Alloy("Palladium 950", 12.0),
        new Alloy("Laiton", 8.5),
    };

    public static Alloy Default => All[0];
}

/// <summary>Numbers written the French way.</summary>
public static class Fr
{
    /// <summary>A number with at most <paramref name="decimals"/> decimals, in the interface culture (« 1 234,5 »).</summary>
    public static string N(double value, int decimals = 1) =>
        value.ToString("#,##0." + new string('#', Math.Max(0, decimals)), Loc.Culture);
}

/// <summary>Background work: a task on the thread pool, so the interface thread stays free.</summary>
public static class Work
{
    public static Task<T> Run<T>(Func<T> work, CancellationToken ct = default) => Task.Run(work, ct);
    public static Task Run(Action work, CancellationToken ct = default) => Task.Run(work, ct);
}
