namespace JalneLor.Core.Casting;

/// <summary>A feature laid out flat: its anchor on the surface and its position on a sheet.</summary>
internal readonly record struct Place<T>(T Item, SurfacePoint Start, double X, double Y, int Sheet);
