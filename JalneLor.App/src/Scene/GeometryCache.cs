using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using JalneLor.Core;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using System.Windows.Media.Media3D;

namespace JalneLor.App.Scene;

/// <summary>
/// Géométries lissées, une par maillage. Les petits maillages se calculent
/// sur place, les gros en tâche de fond, ready étant appelé une fois le
/// calcul fini. Les très gros maillages peuvent aussi recevoir une version
/// allégée.
/// </summary>
public sealed class GeometryCache
{
    const int InlineTriangles = 30_000;
    public const int LightAbove = 200_000;

    /// <summary>
    /// Part maximale de triangles restants pour qu'une version allégée
    /// vaille la peine.
    /// </summary>
    const double LightWorth = 0.6;
    readonly double _crease;
    /// <summary>
    /// These are weak tables keyed by reference. A cached geometry does not keep its mesh alive,
    /// and distinct meshes with equal content get separate entries.
    /// </summary>
    readonly ConditionalWeakTable<Mesh, MeshGeometry3D> _done = new();
    readonly HashSet<Mesh> _pending = new(ReferenceEqualityComparer.Instance);
    readonly ConditionalWeakTable<Mesh, MeshGeometry3D> _light = new();
    readonly HashSet<Mesh> _lightPending = new(ReferenceEqualityComparer.Instance);
    readonly Func<string, IDisposable>? _activity;

    public GeometryCache(double crease, Func<string, IDisposable>? activity = null) { _crease = crease; _activity = activity; }

    static MeshGeometry3D Frozen(MeshGeometry3D g)
    {
        // Display.Smooth already returns frozen geometry, so this normally just passes it through.
        if (!g.IsFrozen)
            g.Freeze();
        return g;
    }

    /// <summary>
    /// Géométrie lissée du maillage : depuis le cache, calculée sur place
    /// pour un petit maillage, ou null tant que le calcul en tâche de fond
    /// d'un gros maillage n'est pas fini.
    /// </summary>
    public MeshGeometry3D? Get(Mesh m, Action ready)
    {
        // Meshes without triangles share the one Empty geometry and are never cached.
        if (m.TriangleCount == 0)
            return Empty;
        if (_done.TryGetValue(m, out var cached))
            return cached;
        if (m.TriangleCount <= InlineTriangles)
        {
            cached = Frozen(Display.Smooth(m, _crease));
            _done.AddOrUpdate(m, cached);
            return cached;
        }
        // Add fails while this mesh is already pending, so only one computation runs per mesh at a
        // time.
        if (_pending.Add(m))
            _ = Compute(m, ready);
        return null;
    }

    /// <summary>
    /// Version simplifiée d'un maillage de plus de LightAbove triangles.
    /// Null tant qu'elle n'est pas prête, ou si la simplification ne gagne
    /// pas assez ; l'appelant se rabat alors sur Get.
    /// </summary>
    public MeshGeometry3D? Light(Mesh m, Action? ready)
    {
        if (m.TriangleCount <= LightAbove)
            return null;
        if (_light.TryGetValue(m, out var cached))
            return cached == Empty ? null : cached;
        // With no callback, only an already computed result is returned and no work starts.
        if (ready != null && _lightPending.Add(m))
            _ = ComputeLight(m, ready);
        return null;
    }

    async Task ComputeLight(Mesh m, Action ready)
    {
        bool ok = false;
        try
        {
            var g = await Work.Run(() =>
            {
                var mesh = Simplify.Collapse(m, 4, Simplify.DisplayError(m));
                // Example: from 500,000 triangles, the light version is kept only at 300,000
                // triangles or fewer.
                return mesh.TriangleCount > m.TriangleCount * LightWorth
                    ? Empty
                    : Frozen(Display.Smooth(mesh, _crease));
            });
            // un gain insuffisant se note aussi, en Empty, pour ne pas recommencer
            _light.AddOrUpdate(m, g);
            ok = g != Empty;
        }
        catch (Exception e) { App.Log(e); } // Get reste le repli
        finally { _lightPending.Remove(m); }
        // ready runs only when a usable light version was stored, not after a failure or an
        // insufficient gain.
        if (ok)
            ready();
    }

    async Task Compute(Mesh m, Action ready)
    {
        // The activity stays open until the method returns, which is after ready has run.
        using var _ = _activity?.Invoke(Loc.T("Préparation de l'affichage"));
        try
        {
            var g = await Work.Run(() =>
            {
                return Frozen(Display.Smooth(m, _crease));
            });
            _done.AddOrUpdate(m, g);
        }
        catch (Exception e) { App.Log(e); }
        finally { _pending.Remove(m); }
        // ready runs even after a failure. Nothing is stored in that case, so the next Get starts
        // the computation again.
        ready();
    }

    // géométrie vide partagée ; marque aussi l'absence de version allégée
    static readonly MeshGeometry3D Empty = Frozen(new MeshGeometry3D());
}
