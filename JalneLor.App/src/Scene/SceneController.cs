/*
 * Keeps a Helix 3D viewport in step with the view model's project, drawing the model, hollowing
 * shell, placed features, gems, inserted pieces, section cuts and simulation results into layers
 * whose draw order changes with transparency. View-model events mark what changed. Cheap changes
 * redraw at once. Costly ones go through short dispatcher timers and worker-thread jobs whose
 * results come back as frozen geometry. A per-job token, or a signature or key, lets a result that
 * arrives after a newer request be dropped. While the camera moves, heavy meshes swap to a lighter
 * copy. The public hit tests and ray helpers turn screen points into features, handles, rings,
 * inserts or world positions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using JalneLor.App.ViewModels;
using JalneLor.Core;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using HelixToolkit.Wpf;

namespace JalneLor.App.Scene
{
    /// <summary>
    /// Synchronizes the 3D view with the project.
    /// </summary>
    public sealed class SceneController
    {
        /// <summary>
        /// Helix viewport whose Children collection receives every layer and the lights; its camera
        /// is read by the hit tests and moved by the turntable.
        /// </summary>
        private readonly HelixViewport3D _view;
        private MainViewModel _vm;

        // Layers:
        //   model      the mesh rendered (raw, drilled, section, parts)
        //   inner      inner shell and simulation
        //   features   every feature, with its own visual
        //   overlay    cutting planes
        //   cursor     disc under the mouse
        private readonly ModelVisual3D _modelLayer = new ModelVisual3D();
        private readonly ModelVisual3D _innerLayer = new ModelVisual3D();
        private readonly ModelVisual3D _featureLayer = new ModelVisual3D();
        private readonly ModelVisual3D _overlayLayer = new ModelVisual3D();
        private readonly ModelVisual3D _cursorLayer = new ModelVisual3D();
        private readonly ModelVisual3D _gemLayer = new ModelVisual3D();
        private readonly ModelVisual3D _handleLayer = new ModelVisual3D();
        private readonly ModelVisual3D _modelVisual = new ModelVisual3D();

        /// <summary>
        /// Drawn visual of each feature. It is paired with _owners, which maps a visual back to its
        /// feature, so a hit test can resolve a pick and a redraw can remove the old visual. Both
        /// are cleared together in RebuildFeatures and kept in step in RedrawDirty.
        /// </summary>
        private readonly Dictionary<PlacedFeature, ModelVisual3D> _features = new Dictionary<PlacedFeature, ModelVisual3D>();
        private readonly Dictionary<Visual3D, PlacedFeature> _owners = new Dictionary<Visual3D, PlacedFeature>();

        // Edit handles of the selected channel.
        private readonly Dictionary<PlacedFeature, List<Visual3D>> _featureHandles = new Dictionary<PlacedFeature, List<Visual3D>>();
        /// <summary>
        /// Maps each pickable handle visual to its channel and handle id: a waypoint index, or one
        /// of the MainViewModel handle constants for the start, tip or end.
        /// </summary>
        private readonly Dictionary<Visual3D, (PlacedFeature Owner, int Handle)> _handleOwners = new Dictionary<Visual3D, (PlacedFeature Owner, int Handle)>();
        /// <summary>
        /// Features queued for redraw by the dirty timer. A set, so an edit that touches the same
        /// feature many times between ticks redraws it once.
        /// </summary>
        private readonly HashSet<PlacedFeature> _dirty = new HashSet<PlacedFeature>();
        /// <summary>
        /// Built once by Lights() and added first in the constructor, so layer reordering in Order
        /// never moves it; Turn rotates it with the turntable.
        /// </summary>
        private readonly ModelVisual3D _lights = Lights();
        /// <summary>
        /// Holds the plaster or metal result; it lives inside _innerLayer while _simLayerShown is
        /// true and is re-added whenever the inner layer is rebuilt.
        /// </summary>
        private readonly ModelVisual3D _simLayer = new ModelVisual3D();

        // Inserted pieces, their rotation rings and contact marker.
        private readonly ModelVisual3D _insertLayer = new ModelVisual3D();
        /// <summary>
        /// Visual of each insert by id, with the reverse map in _insertOwners for picking; both are
        /// rebuilt together in RefreshInserts.
        /// </summary>
        private readonly Dictionary<Guid, ModelVisual3D> _insertVisuals = new Dictionary<Guid, ModelVisual3D>();
        private readonly Dictionary<Visual3D, Guid> _insertOwners = new Dictionary<Visual3D, Guid>();
        private readonly ModelVisual3D _ringLayer = new ModelVisual3D();
        /// <summary>
        /// Maps drawn and invisible pick rings to their axis index 0, 1 or 2, for HitRing.
        /// </summary>
        private readonly Dictionary<Visual3D, int> _ringOwners = new Dictionary<Visual3D, int>();
        /// <summary>
        /// A single reused visual for the contact ring of the selected attached insert; only its
        /// content is replaced.
        /// </summary>
        private readonly ModelVisual3D _contactVisual = new ModelVisual3D();

        // The real wrapped shape of each insert and the request computing it.
        private readonly Dictionary<Guid, (InsertedPiece Shape, MeshGeometry3D Geometry)> _shapes = new Dictionary<Guid, (InsertedPiece Shape, MeshGeometry3D Geometry)>();
        /// <summary>
        /// Latest shape wanted per insert while a RequestShape loop runs for it. Presence of the
        /// key means a loop is already running, so a new request only updates the target.
        /// </summary>
        private readonly Dictionary<Guid, InsertedPiece> _shapeWanted = new Dictionary<Guid, InsertedPiece>();
        private readonly ModelVisual3D _ringsVisual = new ModelVisual3D();
        private static readonly Material SectionCap = Display.Metal(
            System.Windows.Media.Color.FromRgb(156, 168, 184),
            System.Windows.Media.Color.FromRgb(80, 88, 100), 20);
        private static readonly Color Amber = Color.FromRgb(245, 158, 11);
        private static readonly Color Selected = Color.FromRgb(255, 216, 77);
        /// <summary>
        /// Alpha 1 of 255 leaves the surface all but invisible, yet it is still a drawn surface, so
        /// hit tests can land on it. Used where a gem or peg must stay pickable without being seen.
        /// </summary>
        private static readonly Material Pickable = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(1, 255, 255, 255)));
        private static readonly Material ProngMaterial = Display.Metal(
            Color.FromRgb(230, 192, 106),
            Color.FromRgb(255, 246, 221), 60);
        private static readonly Color HoleRing = Color.FromRgb(56, 139, 242);
        private static readonly Color Wax = Color.FromRgb(62, 180, 137);
        private static readonly Color WaxSelected = Color.FromRgb(125, 242, 196);
        private static readonly Color HandleTip = Color.FromRgb(245, 158, 11);
        private static readonly Color HandleStart = Color.FromRgb(56, 189, 248);
        private static readonly Color HandlePoint = Color.FromRgb(251, 146, 60);
        private static readonly Color HandleEnd = Color.FromRgb(244, 63, 94);
        private static readonly Color HandleActive = Color.FromRgb(255, 241, 118);

        // Inserted pieces: gold when attached, silver when free, teal while
        // the magnet would attach them.
        private static readonly Color GoldColor = Color.FromRgb(208, 164, 72);
        private static readonly Color GoldSpec = Color.FromRgb(255, 239, 194);
        private static readonly Color Silver = Color.FromRgb(180, 190, 204);
        private static readonly Color Teal = Color.FromRgb(45, 212, 191);
        private static readonly Material AttachedMat = Display.Gold(1);
        private static readonly Material AttachedSelectedMat = Display.Metal(GoldColor, GoldSpec, 38, 1, Color.FromRgb(102, 72, 14));
        private static readonly Material FreeMat = Display.Metal(Silver, Colors.White, 50, 1, Color.FromRgb(20, 24, 32));
        private static readonly Material FreeSelectedMat = Display.Metal(Silver, Colors.White, 50, 1, Color.FromRgb(58, 70, 92));
        private static readonly Material MagnetMat = Display.Metal(Teal, Colors.White, 40, 1, Color.FromRgb(12, 90, 82));
        private static readonly Material ContactMat = Display.Metal(Teal, Colors.White, 30, 1, Color.FromRgb(16, 106, 96));
        private static readonly Color[] RingColors = { Color.FromRgb(239, 68, 68),
                                                       Color.FromRgb(34, 197, 94),
                                                       Color.FromRgb(59, 130, 246) };
        private static readonly Color RingActive = Color.FromRgb(255, 225, 77);
        /// <summary>
        /// One material per axis colour, with an emissive tint at 45 % of the colour; for example
        /// (239, 68, 68) becomes (107, 30, 30) through Scale.
        /// </summary>
        private static readonly Material[] RingMats = RingColors
            .Select(c => Display.Metal(c, Colors.White, 30, 1, Scale(c, 0.45))).ToArray();
        private static readonly Material RingActiveMat =
            Display.Metal(RingActive, Colors.White, 30, 1, Scale(RingActive, 0.5));
        // The pick rings are thicker than the drawn ones, so a ring is easy to grab.
        private static readonly Material RingPickMat = MakePickMaterial();
        /// <summary>
        /// Drawn ring meshes with a thin tube, and below them the pick meshes with a tube more than
        /// three times thicker. Both are unit radius and are scaled per insert by a shared
        /// transform.
        /// </summary>
        private static readonly MeshGeometry3D[] RingGeos = Enumerable.Range(0, 3)
            .Select(a => RingGeometry(a, 0.022)).ToArray();
        private static readonly MeshGeometry3D[] RingPickGeos = Enumerable.Range(0, 3)
            .Select(a => RingGeometry(a, 0.075)).ToArray();
        /// <summary>
        /// Smooths a core mesh on the calling thread and freezes it, so a worker can hand it to the
        /// UI thread. An empty mesh gives null, which callers take as nothing to draw.
        /// </summary>
        internal static MeshGeometry3D Smoothed(JalneLor.Core.Geometry.Mesh m)
        {
            if (m.TriangleCount == 0) return null;
            var g = Display.Smooth(m, 70);
            g.Freeze();
            return g;
        }
        /// <summary>
        /// Parses a colour string through the WPF converter; it throws on text the converter cannot
        /// read.
        /// </summary>
        internal static System.Windows.Media.Color Hex(string hex) =>
            (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// Record equality compares all four members, so a cached section is reused only for the
        /// same source objects, plane normal and rounded offset.
        /// </summary>
        sealed record SectionKey(object Source, object Extra, JalneLor.Core.Geometry.Vec3 Normal, double D);
        readonly DispatcherTimer _dirtyTimer;
        readonly DispatcherTimer _simTimer;
        MeshGeometry3D _modelGeometry;
        JalneLor.Core.Geometry.Mesh _shownModel;
        /// <summary>
        /// Bumped by each simulation refresh and by Attach; a job whose token no longer matches
        /// after its await discards its meshes.
        /// </summary>
        int _simToken;
        readonly DispatcherTimer _perfTimer;
        MeshGeometry3D _perfGeometry;
        /// <summary>
        /// VentSignature at the time _perfGeometry was built; a mismatch with the current signature
        /// means the drilled model is out of date.
        /// </summary>
        string _perfSignature;
        int _perfToken;
        bool _perfShown;
        JalneLor.Core.Geometry.Mesh _perfMesh;
        JalneLor.Core.Casting.CarvedPiece _carved;
        bool _perfRunning;
        readonly DispatcherTimer _sectionTimer;
        SectionKey _sectionKey;
        List<Visual3D> _sectionVisuals;
        int _sectionToken;
        readonly GeometryCache _smooth;
        readonly GeometryCache _innerSmooth;
        /// <summary>
        /// Null until the first Order call, so that call always adds the layers; afterwards it
        /// stores the order in place to skip needless reordering.
        /// </summary>
        bool? _transparentOrder;
        bool _perfWaiting;
        bool _innerShown;
        bool _castView;
        bool _metalFeatures;
        PlacedFeature _selectedShown;
        bool _simLayerShown;
        bool _simBusy;
        bool _simAgain;
        /// <summary>
        /// Triangle count above which a model gets a light copy for camera motion. Smaller meshes
        /// are drawn as a single body.
        /// </summary>
        const int MotionAbove = 50000;
        DispatcherTimer _stillTimer, _settledTimer;
        bool _moving;
        /// <summary>
        /// Keyed weakly by the model handed to the scene, so the motion data of a discarded model
        /// can go with it; Visit looks models up here to switch materials.
        /// </summary>
        readonly ConditionalWeakTable<Model3D, Motion> _motion = new ConditionalWeakTable<Model3D, Motion>();
        /// <summary>
        /// Everything Apply and PrepareLight need to swap between full and light copies: both
        /// geometry models, the front and back materials, whether the back face must stay while
        /// moving, the source mesh, its cache and the redraw callback.
        /// </summary>
        sealed record Motion(GeometryModel3D Full, GeometryModel3D Light, Material Material, Material Back, bool KeepBack,
            JalneLor.Core.Geometry.Mesh Source, GeometryCache Cache, Action Ready);

        // Turntable speed, applied on each rendered frame while spinning.
        public const double SpinDegreesPerSecond = 30.0;
        /// <summary>
        /// True while OnSpinFrame is hooked to CompositionTarget.Rendering; Spin is the only place
        /// that changes it.
        /// </summary>
        bool _spinning;
        TimeSpan _spinLast;
        public bool Spinning => _spinning;
        public event Action SpinStopped;

        /// <summary>
        /// Wires the controller to the viewport and the view model. The timers are created stopped
        /// on the view's dispatcher, so their handlers run on the UI thread; the scheduling methods
        /// start them.
        /// </summary>
        public SceneController(HelixViewport3D view, MainViewModel vm)
        {
            _view = view;
            _vm = vm;
            // Two caches, one for the model and parts and one for the inner shell. Both run their
            // work through the view model's Background call.
            _smooth = new GeometryCache(38, _ => _vm.Background(_));
            _innerSmooth = new GeometryCache(60, _ => _vm.Background(_));
            view.Children.Add(_lights);
            _modelLayer.Children.Add(_modelVisual);
            // Adds every layer in the opaque order, which is the starting state.
            Order(false);

            // Dirty-feature redraw at render priority. Its interval starts at 45 ms and is retuned
            // by FlushDirty after each pass.
            _dirtyTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(45), DispatcherPriority.Render,
                (s, e) => FlushDirty(), view.Dispatcher);
            // The simulation timer stops itself before starting the refresh, so one tick gives
            // exactly one refresh request.
            _simTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(90), DispatcherPriority.Background,
                (s, e) => { _simTimer.Stop(); _ = RefreshSimulation(); }, view.Dispatcher);

            // Drilled-model rebuild after 450 ms of quiet; ComputePerforated stops the timer first
            // thing, so it also fires once per schedule.
            _perfTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(450), DispatcherPriority.Background,
                (s, e) => _ = ComputePerforated(), view.Dispatcher);
            // Section cut after 90 ms, restarted by every ScheduleSection, so a plane being
            // dragged cuts only once it pauses.
            _sectionTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(90), DispatcherPriority.Background,
                (s, e) => _ = ComputeSection(), view.Dispatcher);
            vm.SceneChanged += OnSceneChanged;
            vm.FeatureEdited += OnFeatureEdited;
            vm.InsertsMoved += OnInsertsMoved;
            vm.InsertsChanged += OnInsertsChanged;
            vm.ProbeArrived += OnProbeArrived;

            // Any camera change counts as motion and switches heavy models to their light copies
            // until the camera is still.
            view.CameraChanged += (_, _) => Moved();
        }

        public ModelVisual3D ModelVisual => _modelVisual;

        // When the surface probe arrives, everything that waited for it is
        // redrawn: the placed features, the pave gems and the drilled model.
        void OnProbeArrived()
        {
            // Features held back by WaitsForSurface are moved into the dirty set and the timer is
            // started. Anything that gave up on the probe, gems and the drilled model, is retried.
            if (_waiting.Count > 0)
            {
                foreach (PlacedFeature f in _waiting) _dirty.Add(f);
                _waiting.Clear();
                if (!_dirtyTimer.IsEnabled) _dirtyTimer.Start();
            }
            if (_vm.Project.Paves.Count > 0) RefreshGems();
            if (_perfWaiting) { _perfWaiting = false; SchedulePerforated(); }
        }

        // A surface feature is held back while the probe is still being
        // built, and drawn when it lands.
        readonly HashSet<PlacedFeature> _waiting = new HashSet<PlacedFeature>();
        /// <summary>
        /// Only vents, stones, paves and holes depend on the surface probe. While the probe is not
        /// ready, such a feature is parked in _waiting and a probe build is asked for;
        /// OnProbeArrived redraws it later.
        /// </summary>
        bool WaitsForSurface(PlacedFeature f)
        {
            // Any other feature type returns false at once and is drawn straight away.
            if (!(f is VentPatch or StoneSeat or PaveZone or DrillHole)) return false;
            if (_vm.ReadyProbe != null) return false;
            _waiting.Add(f);
            _vm.WarmProbeSoon();
            return true;
        }
        /// <summary>
        /// Queues a redraw for the edited feature and for everything whose shape depends on it. The
        /// dirty timer then draws them in one batch instead of per event.
        /// </summary>
        void OnFeatureEdited(PlacedFeature f)
        {
            if (f == null) return;
            // An edit during a gesture counts as motion, so the view stays
            // on its light geometry until the gesture settles.
            if (_vm.InGesture) Moved();

            // Vents and paves are laid out as groups, so one edit can move every member. All of
            // the project's vents, or all its paves, are queued.
            if (f is VentPatch) foreach (var v in _vm.Project.Vents) _dirty.Add(v);
            else if (f is PaveZone) foreach (var z in _vm.Project.Paves) _dirty.Add(z);
            else _dirty.Add(f);

            // Moving a body drags every channel attached to it with it, even
            // though none of them was picked.
            if (f is Sprue s0)
                foreach (var b in _vm.Project.Branches) if (b.Sprue == s0) _dirty.Add(b);
            if (f is Branch bb)
                foreach (var d in BranchGeometry.Descendants(bb, _vm.Project.Branches)) _dirty.Add(d);

            if (!_dirtyTimer.IsEnabled) _dirtyTimer.Start();

            // These three carve the model, so the drilled model is scheduled again; VentSignature
            // then tells whether anything really changed.
            if (f is StoneSeat or PaveZone or DrillHole) SchedulePerforated();
            // Stones and paves also redraw their gems.
            if (f is StoneSeat or PaveZone) RefreshGems();
        }

        /// <summary>Pick up on a loaded project.</summary>
        public void Attach(MainViewModel vm)
        {
            // Moves the event subscriptions from the old view model to the new one. The same view
            // model is ignored, which avoids subscribing twice.
            if (vm == _vm) return;
            _vm.SceneChanged -= OnSceneChanged;
            _vm.FeatureEdited -= OnFeatureEdited;
            _vm.InsertsMoved -= OnInsertsMoved;
            _vm.InsertsChanged -= OnInsertsChanged;
            _vm.ProbeArrived -= OnProbeArrived;
            _vm = vm;
            vm.SceneChanged += OnSceneChanged;
            vm.FeatureEdited += OnFeatureEdited;
            vm.InsertsMoved += OnInsertsMoved;
            vm.InsertsChanged += OnInsertsChanged;
            vm.ProbeArrived += OnProbeArrived;

            // Everything cached belonged to the previous project.
            _dirtyTimer.Stop(); _simTimer.Stop(); _perfTimer.Stop();
            _dirty.Clear(); _waiting.Clear(); _perfWaiting = false;
            // Bumping the tokens makes any drilled-model or simulation job still running for the
            // old project drop its result when it lands.
            _perfToken++; _simToken++;
            _perfGeometry = null; _perfSignature = null; _perfMesh = null; _carved = null;
            _modelGeometry = null; _shownModel = null;
            _sectionTimer.Stop(); _sectionToken++; _sectionKey = null; _sectionVisuals = null;
            _cursorLayer.Children.Clear();
            // The simulation layer lives inside _innerLayer, so it is taken out here. The next
            // refresh adds it again when it applies.
            if (_simLayerShown) { _innerLayer.Children.Remove(_simLayer); _simLayerShown = false; }

            // A full refresh of every part of the scene for the new project.
            OnSceneChanged(SceneChange.Model | SceneChange.Inner | SceneChange.Features
                | SceneChange.Simulation | SceneChange.Result | SceneChange.CutPreview);
        }
        /// <summary>
        /// Re-adds every layer in a new sequence, since WPF draws a viewport's children in
        /// collection order. An opaque model goes first. A transparent model is added after the
        /// features, gems, handles, inserts and inner shell, so the blend draws over what is
        /// already there.
        /// </summary>
        void Order(bool transparentModel)
        {
            // A repeat call with the same order does nothing, so callers can call it freely on
            // each redraw.
            if (_transparentOrder == transparentModel) return;
            _transparentOrder = transparentModel;
            // The layers are re-added in draw order. A transparent model is
            // drawn after the opaque features, so they show through it.
            foreach (var layer in new Visual3D[] { _modelLayer, _insertLayer, _innerLayer,
                                                   _featureLayer,
                                                   _gemLayer, _overlayLayer, _ringLayer, _cursorLayer, _handleLayer })
                _view.Children.Remove(layer);
            // Overlay, rings and cursor end the list in both orders, so planes, rotation rings and
            // the cursor disc are drawn last.
            foreach (var layer in transparentModel
                ? new Visual3D[] { _featureLayer, _gemLayer, _handleLayer, _insertLayer,
                                   _innerLayer, _modelLayer, _overlayLayer, _ringLayer, _cursorLayer }
                : new Visual3D[] { _modelLayer, _insertLayer, _featureLayer, _gemLayer, _handleLayer,
                                   _innerLayer, _overlayLayer, _ringLayer, _cursorLayer })
                _view.Children.Add(layer);
        }

        /// <summary>
        /// One ambient light and four directional lights from different sides, built once and
        /// shared by the viewport.
        /// </summary>
        static ModelVisual3D Lights()
        {
            var g = new Model3DGroup();
            g.Children.Add(new AmbientLight(Color.FromRgb(70, 70, 76)));
            g.Children.Add(new DirectionalLight(Color.FromRgb(242, 238, 230), new System.Windows.Media.Media3D.Vector3D(-0.6, -0.8, -1)));
            g.Children.Add(new DirectionalLight(Color.FromRgb(138, 146, 166), new System.Windows.Media.Media3D.Vector3D(0.9, 0.4, -0.2)));
            g.Children.Add(new DirectionalLight(Color.FromRgb(110, 98, 80), new System.Windows.Media.Media3D.Vector3D(0.1, 0.9, 0.8)));
            g.Children.Add(new DirectionalLight(Color.FromRgb(64, 64, 72), new System.Windows.Media.Media3D.Vector3D(0, 0, 1)));
            return new ModelVisual3D { Content = g };
        }

        /// <summary>
        /// Dispatches a set of change flags to the refresh methods in a fixed order: model, inner
        /// shell, features, simulation, inserts, zoom, drilled model. Each stage is timed and a
        /// slow update is logged.
        /// </summary>
        void OnSceneChanged(SceneChange c)
        {
            var clock = Stopwatch.StartNew();
            long total = 0; string slow = null;
            // Mark closes the current stage: it adds the elapsed time to the total and records the
            // stage in the slow list if it took 40 ms or more. For example, stages of 30, 120 and
            // 150 ms give a total of 300 ms, which is logged, naming the last two.
            void Mark(string what)
            {
                long d = clock.ElapsedMilliseconds; clock.Restart(); total += d;
                if (d >= 40) slow = (slow == null ? "" : slow + ", ") + $"{what} {d} ms";
            }
            // The model depends on nearly every kind of change, since the result, cut preview,
            // step and simulation each pick a different mesh or material for it.
            if (c.HasFlag(SceneChange.Model) || c.HasFlag(SceneChange.Result) || c.HasFlag(SceneChange.CutPreview)
                || c.HasFlag(SceneChange.View) || c.HasFlag(SceneChange.Simulation))
                RefreshModel();
            Mark("pièce");
            // A simulation change only matters to the inner shell when the shell's visibility no
            // longer matches the flow state, since the shell is hidden while a flow is shown.
            if (c.HasFlag(SceneChange.Inner) || c.HasFlag(SceneChange.View)
                || c.HasFlag(SceneChange.Result)
                || (c.HasFlag(SceneChange.Simulation) && _innerShown == ShowingFlow))
                RefreshInner();
            Mark("paroi");
            // Features are rebuilt when metal display toggles, since Visible hides them then. A
            // bare selection change takes the cheaper RefreshSelection path.
            if (c.HasFlag(SceneChange.Features) || c.HasFlag(SceneChange.CutPreview) || c.HasFlag(SceneChange.Result)
                || (c.HasFlag(SceneChange.Simulation) && _metalFeatures != ShowingMetal))
                RebuildFeatures();
            else if (c.HasFlag(SceneChange.Selection)) RefreshSelection();
            Mark("éléments");
            if (c.HasFlag(SceneChange.Simulation) || c.HasFlag(SceneChange.View)) ScheduleSimulation();
            // The cast view is toggled only when entering or leaving the Coulee step, because
            // ToggleCastView resets the camera.
            if (c.HasFlag(SceneChange.View) && _castView != (_vm.CurrentStep == Step.Coulee)) ToggleCastView();
            Mark("simulation");
            if ((c & (SceneChange.Model | SceneChange.Result | SceneChange.View)) != 0) RefreshInserts();
            Mark("pièces insérées");
            if (c.HasFlag(SceneChange.ZoomExtents)) ZoomExtents();
            if ((c & (SceneChange.Model | SceneChange.Inner | SceneChange.Features | SceneChange.View)) != 0)
            {
                // The drilled model became valid or stale since the last draw. The model is
                // redrawn from the geometry already held, and the features are rebuilt, since hole
                // pegs depend on whether they are drilled.
                if (_perfShown != ShowingPerforated)
                {
                    RefreshModel();      // only swaps the mesh, never recomputes it
                    RebuildFeatures();
                }
                SchedulePerforated();
            }
            Mark("logements");
            // Only an update of 250 ms or more in all is logged, naming the stages that took 40 ms
            // or more.
            if (total >= 250) App.LogPerf($"Vue 3D mise à jour en {total} ms ({c}) : {slow}");
        }
        /// <summary>
        /// Builds a string that changes whenever anything the drilled model depends on changes. It
        /// records the identity hashes of the source and hollowing data, the hollowing settings,
        /// and every parameter of each stone, pave and hole, in list order. An equal string means
        /// the carved result can be reused.
        /// </summary>
        string VentSignature()
        {
            var p = _vm.Project;
            var sb = new System.Text.StringBuilder();
            // Identity hashes, not content, are used, so a replaced source or hollowing object
            // changes the signature even if its content is equal.
            sb.Append(RuntimeHelpers.GetHashCode(p.Source)).Append('|')
              .Append(p.HollowData == null ? 0 : RuntimeHelpers.GetHashCode(p.HollowData)).Append('|')
              .Append(_vm.Hollow.Enabled).Append(_vm.Hollow.WallThickness);
            foreach (var s in p.Stones)
                sb.Append("|s").Append(s.Position).Append(s.Normal).Append(s.Diameter).Append(s.SeatDepth)
                  .Append(s.HoleRatio).Append(s.ThroughHole).Append(s.Clearance);
            foreach (var z in p.Paves)
                sb.Append("|p").Append(z.Position).Append(z.Normal).Append(z.Radius).Append(z.StoneDiameter)
                  .Append(z.Gap).Append(z.GrainDiameter).Append(z.SeatDepth).Append(z.Rotation);
            foreach (var h in p.Holes)
                sb.Append("|h").Append(h.Position).Append(h.Normal).Append(h.Diameter).Append(h.Depth).Append(h.Through);
            return sb.ToString();
        }
        /// <summary>
        /// The steps on which the drilled model is wanted: Sertis and Decoupe.
        /// </summary>
        bool WorkStep => _vm.CurrentStep is Step.Sertis or Step.Decoupe;

        // Whether anything is drilled at all. With nothing it asks for
        // nothing, so it neither builds nor waits on the probe.
        bool HasWork =>
            _vm.Project.Stones.Count + _vm.Project.Paves.Count + _vm.Project.Holes.Count > 0;
        // The drilled model replaces the plain one on the work steps, outside
        // X-ray, once it was carved from the current base.
        bool ShowingPerforated => WorkStep
            && !_vm.XRay && HasWork
            && _perfGeometry != null && _carved != null
            && Equals(_carved.Base, CarveBase());
        /// <summary>
        /// The base a carve started from: the source, together with the hollowing data only when
        /// hollowing is enabled. Tuple equality compares both members, so either one being replaced
        /// makes an earlier carve stale.
        /// </summary>
        object CarveBase()
        {
            var p = _vm.Project;
            return (p.Source, p.Hollow.Enabled ? p.HollowData : null);
        }
        // Whether the shown model already has this hole bored through it.
        bool Drilled(DrillHole h) => ShowingPerforated && _carved.Contains(CarvedPiece.Key(h));
        /// <summary>
        /// The signature check is what makes the drilled model current. ShowingPerforated checks
        /// only the base, so after an edit the previous drilled model stays on screen until the new
        /// one lands.
        /// </summary>
        bool PerforatedReady => _perfGeometry != null && _perfSignature == VentSignature();

        string PerforatedStatus() => _vm.CurrentStep == Step.Decoupe
            ? Loc.T("Trous percés dans la pièce (et logements des pierres).")
            : Loc.T("Logements creusés : la pierre se pose dans son trou (rondiste, pavillon et jour).");
        string PendingStatus() => _vm.CurrentStep == Step.Decoupe
            ? Loc.T("Perçage des trous en cours…")
            : Loc.T("Creusement des logements en cours…");
        /// <summary>
        /// Sets the status text and starts the debounce timer only when a rebuild is needed. An
        /// up-to-date result just reports itself as ready, and a step with no work clears the
        /// status.
        /// </summary>
        void SchedulePerforated()
        {
            _perfTimer.Stop();
            if (!WorkStep || !HasWork) { _vm.VentPreviewStatus = ""; return; }
            if (PerforatedReady) { _vm.VentPreviewStatus = PerforatedStatus(); return; }
            _vm.VentPreviewStatus = PendingStatus();
            _perfTimer.Start();
        }
        /// <summary>
        /// Rebuilds the drilled model off the UI thread. It returns early if the result is current,
        /// a build is running, the hollowing shell is being recomputed, or the probe is not ready;
        /// the last two set _perfWaiting so OnProbeArrived retries. The result is kept only if no
        /// newer build started and the project is the same one.
        /// </summary>
        async Task ComputePerforated()
        {
            _perfTimer.Stop();
            if (!WorkStep || !HasWork) return;
            string sig = VentSignature();
            if (sig == _perfSignature && _perfGeometry != null)
            { _vm.VentPreviewStatus = PerforatedStatus(); return; }
            if (_perfRunning) return;    // the running one reschedules if the signature moved on
            // While the hollowing is being computed the inner shell is one
            // turn behind, or is missing altogether if an edit has asked for a
            // rebuild. Wait for it rather than drilling a stale shell.
            if (_vm.Project.Hollow.Enabled && _vm.Project.HollowData == null && _vm.HollowUpdating)
            { _perfWaiting = true; return; }
            if (_vm.ReadyProbe == null) // still being built; rerun once it is
            {
                _perfWaiting = true;
                _vm.WarmProbeSoon();
                return;
            }

            var p = _vm.Project;
            // Taken before the await; any later call, or Attach, bumps _perfToken, and then this
            // build's result is thrown away.
            int token = ++_perfToken;
            var hollow = p.Hollow.Enabled ? p.HollowData : null;
            var baseKey = CarveBase();
            // The items are gathered on the UI thread from copies of the project lists, so the
            // worker does not read collections that edits may change meanwhile.
            var items = CarvedPiece.Items(p.Stones.ToList(),
                p.Paves.Count > 0 ? _vm.PaveLayout : null, p.Holes.ToList(), _vm.Probe);
            var prev = _carved;
            _perfRunning = true;
            MeshGeometry3D geo = null;
            CarvedPiece carved = null;
            try
            {
                using var busy = _vm.Background(_vm.CurrentStep == Step.Decoupe ? Loc.T("Perçage des trous") : Loc.T("Creusement des logements"));
                (geo, carved) = await Work.Run(() =>
                {
                    var c = CarvedPiece.Update(prev, baseKey,
                        () => CarvedPiece.StartBodies(p.Bodies, hollow), items);
                    var g = Display.Smooth(c.Mesh, 38);
                    g.Freeze();                // worker thread: cross-thread use needs a frozen geometry
                    return (g, c);
                });
            }
            catch (Exception e) { App.Log(e); }
            finally { _perfRunning = false; }

            // A newer build started or another project was attached during the await, so this
            // result belongs to a state no longer shown.
            if (token != _perfToken || !ReferenceEquals(p, _vm.Project)) return;
            if (geo == null || carved == null)
            {
                // Nothing would have to come off at all, or it failed.
                _vm.VentPreviewStatus = "";
                return;
            }
            // The mesh, its smoothed geometry, the carved piece and the signature are stored
            // together, so the checks that read them agree.
            _perfGeometry = geo; _perfMesh = carved.Mesh; _carved = carved;
            _perfSignature = sig;
            // An edit made while this build ran changed the signature, so another rebuild is
            // scheduled. The result just stored is still shown meanwhile.
            if (sig != VentSignature()) SchedulePerforated();
            else _vm.VentPreviewStatus = PerforatedStatus();
            RefreshModel();            // swap in
            RebuildFeatures();
        }

        // What the section cuts: the parts of the result or final preview,
        // the drilled model when it is current, or the bodies with their
        // hollowing shells.
        (object Source, object Extra, Func<List<(JalneLor.Core.Geometry.Mesh Mesh, int Part)>> Meshes) SectionSource()
        {
            // Picks what the section cuts, in priority order: the shown result or final parts,
            // then a current drilled model, then the plain bodies. The identity returned becomes
            // part of the section key. The meshes come as a function so the merging runs on the
            // worker.
            var parts = ShownParts;
            if (parts != null)
            {
                var ps = parts.ToList();
                return (ShowingResult ? (object)_vm.Result : _vm.FinalPreview, null,
                    () => ps.Select((p, i) => (p.Mesh, i)).ToList());
            }
            // The drilled model is used only while its signature is current. Otherwise the cut
            // would show holes that are no longer in the project.
            if (WorkStep && _perfMesh != null && _perfSignature == VentSignature() && HasWork)
            {
                var pm = _perfMesh;
                return (pm, null, () => new List<(JalneLor.Core.Geometry.Mesh, int)> { (pm, 0) });
            }
            var proj = _vm.Project;
            var hollow = proj.Hollow.Enabled ? proj.HollowData : null;
            return (proj.Source, hollow, () =>
            {
                // Bodies are cloned before their shells are appended, so the project's own meshes
                // are left unchanged. A body is paired with the shell of the same index, up to the
                // shorter of the two lists.
                var bodies = proj.Bodies.Select(b => b.Clone()).ToList();
                if (hollow != null) for (int i = 0; i < bodies.Count && i < hollow.BodyShells.Count; i++)
                        bodies[i].Append(hollow.BodyShells[i]);
                return new List<(JalneLor.Core.Geometry.Mesh, int)> { (JalneLor.Core.Geometry.MeshTools.Merge(bodies), 0) };
            });
        }

        /// <summary>
        /// The key names what is cut and where. The offset is rounded to four decimals, so an
        /// offset of 1.23456 and one of 1.23459 both become 1.2346 and reuse the same cut.
        /// </summary>
        SectionKey CurrentSectionKey()
        {
            var s = SectionSource();
            var c = _vm.SectionPlane;
            return new SectionKey(s.Source, s.Extra, c.N, Math.Round(c.D, 4));
        }

        /// <summary>
        /// Stop then Start restarts the 90 ms wait, so only the last of a burst of calls computes.
        /// </summary>
        void ScheduleSection()
        {
            _sectionTimer.Stop();
            _sectionTimer.Start();
        }

        /// <summary>
        /// Computes the clipped solid and its cap for each part on the worker. It then builds the
        /// visuals and swaps them in through RefreshModel if the plane has not moved meanwhile;
        /// otherwise it schedules another cut.
        /// </summary>
        async Task ComputeSection()
        {
            _sectionTimer.Stop();
            if (!ShowingSection) return;

            var key = CurrentSectionKey();
            // An unchanged key with visuals already built needs no work.
            if (_sectionKey == key && _sectionVisuals != null) return;

            // A newer call bumps the token, so this one's meshes are dropped after the await.
            int token = ++_sectionToken;
            using var busy = _vm.Background(Loc.T("Vue en coupe"));
            // One cut for the whole model, not one per body: bounding each
            // body by itself let the same plane land in a different place on
            // every one of them on an assembly, which is what tore the cap apart.
            var src = SectionSource();
            var meshes = src.Meshes;
            var plane = _vm.SectionPlane;

            List<(MeshGeometry3D Solid, MeshGeometry3D Hollow, int Part)> geos = null;
            try
            {
                geos = await Work.Run(() =>
                {
                    var list = new List<(MeshGeometry3D, MeshGeometry3D, int)>();
                    foreach (var (m, part) in meshes())
                    {
                        var (solid0, hollowSolid0) = SectionView.Clip(m, plane);
                        var solid = solid0.TriangleCount > 0 ? Display.Smooth(solid0, 38) : new MeshGeometry3D();
                        var hollowSolid = Display.Flat(hollowSolid0);    // worker thread: needs to cross to the UI
                        // Both cross back to the UI thread, so both are frozen.
                        if (!solid.IsFrozen) solid.Freeze();
                        if (!hollowSolid.IsFrozen) hollowSolid.Freeze();
                        list.Add((solid, hollowSolid, part));
                    }
                    return list;
                });
            }
            catch (Exception e) { App.Log(e); }      // keeps the whole-model geometry in that case

            // A newer cut started, or this one failed. On failure RefreshModel keeps the plain
            // model, since the key never matches.
            if (token != _sectionToken || geos == null) return;

            var built = new List<Visual3D>();
            foreach (var (solid, hollowSolid, part) in geos)
            {
                // Part colours repeat when there are more parts than colours: with five colours,
                // part 6 gets the colour of part 1.
                var col = Display.PartColors[part % Display.PartColors.Length];
                // The first part takes the casting gold, every other part
                // keeps its own part colour.
                var mat = part == 0 ? Display.Gold(1)
                    : Display.Metal(col, System.Windows.Media.Color.FromRgb(255, 244, 220), 40);
                built.Add(new ModelVisual3D
                {
                    Content = new GeometryModel3D(solid, mat)
                    {BackMaterial = Display.Metal(Color.FromRgb(138, 106, 44), Color.FromRgb(96, 80, 48), 20)}
                });
                built.Add(new ModelVisual3D { Content = new GeometryModel3D(hollowSolid, SectionCap) { BackMaterial = SectionCap } });
            }
            // Stored even if the plane has moved meanwhile, so a later call with the same key can
            // reuse them.
            _sectionVisuals = built;
            _sectionKey = key;
            // The plane or the view may have changed while this ran: swap in
            // only if the cut is still current, otherwise compute again.
            if (ShowingSection && CurrentSectionKey() == key)
                RefreshModel();    // swap in
            else if (ShowingSection) ScheduleSection();
        }

        // Whether the camera is on the side the normal points to.
        public bool CameraOnPositiveSide(JalneLor.Core.Geometry.Vec3 normal)
        {
            // Compares the camera's offset from the model's bounding-box centre with the normal;
            // an empty model or no camera counts as the positive side.
            var b = _vm.Project.Source.GetBounds();
            var cam = _view.Camera;
            if (b.IsEmpty || cam == null) return true;
            // The sign of the dot product decides the side. A camera exactly in the plane through
            // the centre counts as positive.
            return JalneLor.Core.Geometry.Vec3.Dot(Display.ToVec(cam.Position) - b.Center, normal) >= 0;
        }

        /// <summary>
        /// The result is shown only on the Export step and only while ShowResult is on; the final
        /// preview yields to it.
        /// </summary>
        bool ShowingResult => _vm.Result != null && _vm.ShowResult && _vm.CurrentStep == Step.Export;
        bool ShowingFinal => _vm.FinalOn && _vm.FinalReady && !ShowingResult;

        /// <summary>
        /// Null when neither the result nor the final preview is shown. RefreshModel and
        /// SectionSource then fall back to the working model.
        /// </summary>
        IReadOnlyList<Part> ShownParts => ShowingResult ? _vm.Result.Parts
            : ShowingFinal ? _vm.FinalPreview.Parts : null;
        bool ShowingSection => _vm.SectionOn && _vm.HasModel;
        bool ShowingCutPreview => _vm.CutPreview != null && _vm.CurrentStep == Step.Decoupe;
        bool ShowingSim => _vm.Simulation != null && _vm.CurrentStep == Step.Simulation;
        bool ShowingMetal => _vm.MetalSim != null && _vm.CurrentStep == Step.Coulee;
        bool ShowingFlow => ShowingSim || ShowingMetal;

        /// <summary>
        /// Fills the model layer from the first case that applies: a computed section, the result
        /// or final parts, the cut preview parts, then the working model, drilled or plain. Each
        /// branch returns once drawn. A branch whose geometry is not ready yet falls through to the
        /// next, so something stays visible.
        /// </summary>
        void RefreshModel()
        {
            // Cleared up front, so any branch that returns before the working model leaves it
            // false.
            _perfShown = false;
            _modelLayer.Children.Clear();
            _modelLayer.Children.Add(_modelVisual);
            Order(false);

            // The section replaces the model once it is computed for the
            // current plane; until then the model stays and the cut is queued.
            if (ShowingSection)
            {
                if (_sectionVisuals != null && _sectionKey == CurrentSectionKey())
                {
                    _modelVisual.Content = null;
                    foreach (var v in _sectionVisuals) _modelLayer.Children.Add(v);
                    return;
                }
                ScheduleSection();
            }

            // A result or final preview holds its own parts, each drawn in
            // its part colour.
            var parts = ShownParts;
            // Each cache lookup gets RefreshModel as its callback. A part whose smoothed geometry
            // is not ready yields null, and the result-parts branch is then skipped.
            var meshes = parts?.Select(p => _smooth.Get(p.Mesh, () => RefreshModel())).ToList();
            // With X-ray on, the parts are drawn at 0.32 opacity with the same material on their
            // back faces. The transparent layer order puts them after the features.
            if (parts != null && meshes.All(g => g != null))
            {
                _modelVisual.Content = null;
                bool faded = _vm.XRay;
                Order(faded);
                int i = 0;
                foreach (var g in meshes)
                {
                    var mat = Display.Metal(Display.PartColors[i % Display.PartColors.Length],
                        Color.FromRgb(255, 244, 220), 40, faded ? 0.32 : 1);
                    _modelLayer.Children.Add(new ModelVisual3D { Content = Shown(parts[i++].Mesh, g, mat, faded ? mat : null, _smooth, () => RefreshModel()) });
                }
                return;
            }

            // While a plane is being previewed the body is parted through it,
            // and each part drawn with its own material.
            var cut = ShowingCutPreview ? _vm.CutPreview.Select(part => part.Select(m => _smooth.Get(m, () => RefreshModel())).ToList()).ToList() : null;
            // Every piece of every cut part must be ready; otherwise the plain model is drawn.
            if (cut != null && cut.All(l => l.All(g => g != null)))
            {
                _modelVisual.Content = null;
                int i = 0;
                foreach (var part in cut)
                {
                    var mat = Display.Metal(Display.PartColors[i % Display.PartColors.Length],
                        Color.FromRgb(255, 244, 220), 40);
                    var src = _vm.CutPreview[i++];
                    for (int k = 0; k < part.Count; k++)
                        _modelLayer.Children.Add(new ModelVisual3D { Content = Shown(src[k], part[k], mat, null, _smooth, () => RefreshModel()) });
                }
                return;
            }

            // The receiver when inserts are shown, otherwise the project source.
            var full = WorkModel;
            // The smoothed geometry is fetched again only when the mesh object changed or nothing
            // is held. A null result leaves the model blank until the cache calls back.
            if (!ReferenceEquals(_shownModel, full) || _modelGeometry == null)
            {
                var g = _smooth.Get(full, () => RefreshModel());
                _shownModel = g == null ? null : full;
                _modelGeometry = g;
                if (g == null) { _modelVisual.Content = null; return; }
            }
            // Flow views are forced transparent, like X-ray, so the simulated plaster or metal
            // shows through the model.
            bool xray = _vm.XRay || ShowingFlow;
            Order(xray);
            Material mat2 = ShowingMetal ? Display.Matte(Color.FromRgb(203, 213, 225), 0.16)
                : Display.Gold(xray ? 0.28 : 1);
            // The drilled geometry replaces the plain one only when ShowingPerforated holds.
            // Otherwise the plain geometry is kept in hand for the next swap.
            _perfShown = ShowingPerforated;
            var mesh = _perfShown ? _perfMesh : _shownModel;
            var geo = _perfShown ? _perfGeometry : _modelGeometry;
            // Back faces show as darker gold wherever the model is opened.
            Material back = xray ? null : Display.Gold(0.6);
            // Without a source mesh the geometry is drawn directly. With one, Shown may pair it
            // with a light copy for motion.
            _modelVisual.Content = mesh == null || geo == null
                ? new GeometryModel3D(geo, mat2) { BackMaterial = back }
                : Shown(mesh, geo, mat2, back, _smooth, () => RefreshModel());
        }

        // Draws the hollowing's inner shell, on the plain model only.
        void RefreshInner()
        {
            // Rebuilds the inner layer. The simulation layer is re-added first, since it shares
            // this layer, and the hollowing shell is added after it when allowed.
            _innerLayer.Children.Clear();
            _innerShown = false;
            // _innerShown records whether the shell is drawn; OnSceneChanged compares it with
            // ShowingFlow to decide when to refresh here.
            if (_simLayerShown) _innerLayer.Children.Add(_simLayer);
            var h = _vm.Project.HollowData;
            if (h == null || !_vm.Project.Hollow.Enabled || h.InnerShell.TriangleCount == 0 || ShowingResult
                || ShowingCutPreview || ShowingFlow || ShowingFinal || ShowingSection) return;
            // Only on the hollowing step, or through the X-ray view.
            if (!_vm.XRay && _vm.CurrentStep != Step.Evidage) return;
            _innerShown = true;
            var g = _innerSmooth.Get(h.InnerShell, () => RefreshInner());
            if (g == null) return;
            _innerLayer.Children.Add(new ModelVisual3D
            {
                Content = Shown(h.InnerShell, g, _vm.XRay ? Display.Hollow(0.3) : Display.Inner(1),
                    _vm.XRay ? Display.Hollow(0.18) : Display.Inner(1), _innerSmooth, () => RefreshInner(), keepBack: true)
            });
        }

        /// <summary>
        /// Frames the model's bounding box. On the Modele step the inserts' world bounds are added,
        /// so pieces lying off the model stay in view.
        /// </summary>
        public void ZoomExtents()
        {
            var b = _vm.Project.Source.GetBounds();
            if (_vm.CurrentStep == Step.Modele)
                foreach (var ins in _vm.Inserts) b.Include(_vm.Displayed(ins).WorldBounds);
            if (b.IsEmpty) return;
            // Helix animates the zoom over 300 ms to the box given as corner and size.
            _view.ZoomExtents(new Rect3D(b.Min.X, b.Min.Y, b.Min.Z, b.Size.X, b.Size.Y, b.Size.Z), 300);
        }

        /// <summary>
        /// Direction from the model to the camera when casting: up is the
        /// reverse of casting gravity rather than +Z.
        /// </summary>
        Vector3D CastUp
        {
            // Reverses the project's gravity direction. A zero-length Up falls back to -Z before
            // normalising, which makes the cast view point down Z.
            get
            {
                var up = -_vm.Project.Up;
                if (up.LengthSquared < 1e-12) up = -Vec3.UnitZ;
                up = up.Normalized();
                return new Vector3D(up.X, up.Y, up.Z);
            }
        }
        /// <summary>
        /// Entering the Coulee step sets the model's up to CastUp, leaving it restores +Z.
        /// SetView("3D") then uses the default branch to frame the model again in the new
        /// orientation.
        /// </summary>
        void ToggleCastView()
        {
            _castView = _vm.CurrentStep == Step.Coulee;
            _view.ModelUpDirection = _castView ? CastUp : new Vector3D(0, 0, 1);
            SetView("3D");   // a reorientation, not a different look
        }

        // Rotates a direction expressed relative to +Z onto CastUp, so the
        // standard views show the model in its casting orientation.
        Vector3D ToCast(Vector3D v)
        {
            // Rotates v about the axis perpendicular to +Z and CastUp by the angle between them
            // (Rodrigues' formula). For example, CastUp = (1, 0, 0) gives c = 0, axis (0, 1, 0), s
            // = 1, and maps +Z to (1, 0, 0).
            if (!_castView) return v;
            var up = CastUp;
            // c is the cosine of the angle from +Z, since CastUp is unit length. Near 1 nothing
            // turns.
            double c = up.Z;
            if (c > 0.9999) return v;
            // Near -1 the cross product vanishes, so a fixed half turn about X is used instead.
            if (c < -0.9999) return new Vector3D(v.X, -v.Y, -v.Z);
            var axis = Vector3D.CrossProduct(new Vector3D(0, 0, 1), up);
            double s = axis.Length; axis.Normalize();
            // v·cosθ, plus (k × v)·sinθ, plus k(k·v)(1−cosθ), with k the unit axis.
            return v * c + Vector3D.CrossProduct(axis, v) * s + axis * (Vector3D.DotProduct(axis, v) * (1 - c));
        }

        /// <summary>
        /// Places the camera on a named standard view: "Dessus", "Dessous", "Face", "Côté", or the
        /// oblique default for any other string. It stops the turntable and resets the lights
        /// first, so the new view starts unrotated.
        /// </summary>
        public void SetView(string which)
        {
            var b = _vm.Project.Source.GetBounds();
            if (b.IsEmpty) return;
            var center = Display.P(b.Center);
            // The distance is 1.9 times the bounding-box diagonal: a 20-unit diagonal puts the
            // camera 38 units from the centre.
            double dist = b.Size.Length * 1.9;
            Vector3D dir, up;
            switch (which)
            {
                case "Dessus": dir = new Vector3D(0, 0, -1); up = new Vector3D(0, 1, 0); break;
                case "Dessous": dir = new Vector3D(0, 0, 1); up = new Vector3D(0, 1, 0); break;
                case "Face": dir = new Vector3D(0, 1, 0); up = new Vector3D(0, 0, 1); break;
                case "Côté": dir = new Vector3D(-1, 0, 0); up = new Vector3D(0, 0, 1); break;
                default: dir = new Vector3D(-1, 1.2, -0.8); up = new Vector3D(0, 0, 1); break;
            }
            // Direction and up are both rotated, so in the cast view, for example, the top view
            // looks down along the casting up.
            dir = ToCast(dir); up = ToCast(up);
            dir.Normalize();
            // A spin still running would keep rotating the camera away from the view being set.
            Spin(false);
            ResetLights();
            // The camera stands at center − dir·dist and looks along dir·dist, so it aims at the
            // centre; Helix animates over 400 ms.
            _view.SetView(center - dir * dist, dir * dist, up, 400);
        }

        /// <summary>
        /// Rebuilds every feature visual from scratch, together with the gems, handles and lookup
        /// maps. A feature that takes 20 ms or more is counted by type, and the totals are logged
        /// when the whole pass takes 250 ms or more.
        /// </summary>
        void RebuildFeatures()
        {
            _metalFeatures = ShowingMetal;
            _selectedShown = _vm.SelectedFeature;
            _featureLayer.Children.Clear();
            _overlayLayer.Children.Clear();
            _handleLayer.Children.Clear();
            _features.Clear(); _owners.Clear();
            _featureHandles.Clear(); _handleOwners.Clear();
            // Waiting features are recollected by AddFeature as it runs, so features that are gone
            // are dropped from the set.
            _waiting.Clear();
            RefreshGems();
            // Gems are refreshed before this test because they may still be drawn on their own
            // when the features are hidden.
            if (!_vm.ShowFeatures || ShowingResult || ShowingFinal || ShowingSection) return;
            {
                var sw = Stopwatch.StartNew(); Dictionary<string, (int, long)> per = null;
                foreach (var f in _vm.Project.AllFeatures())
                {
                    if (!Visible(f)) continue;
                    long before = sw.ElapsedMilliseconds;
                    AddFeature(f);
                    long took = sw.ElapsedMilliseconds - before;
                    // Only slow features are counted. For example, three stones at 30 ms each give
                    // an entry for StoneSeat with ×3 and 90 ms.
                    if (took >= 20)
                    {
                        per ??= new Dictionary<string, (int, long)>();
                        string k = f.GetType().Name;
                        per[k] = per.TryGetValue(k, out var c) ? (c.Item1 + 1, c.Item2 + took) : (1, took);
                    }
                }
                if (sw.ElapsedMilliseconds >= 250 && per != null) App.LogPerf($"Éléments dessinés en {sw.ElapsedMilliseconds} ms : "
                    + string.Join(", ", per.Select(kv => $"{kv.Key} ×{kv.Value.Item1} {kv.Value.Item2} ms")));
            }
        }

        /// <summary>
        /// The gems on their own, for when the features that normally carry
        /// them are hidden: result, final and cut previews.
        /// </summary>
        void RefreshGems()
        {
            // Draws gems in their own layer only when the features, which otherwise carry them,
            // are hidden, or when the result, final or cut preview is shown. Pave gems also need
            // the probe, since PaveLayout depends on it.
            _gemLayer.Children.Clear();
            if (!_vm.SimulateStones || ShowingSection || !_vm.HasModel) return;
            // The features draw their own gems when they are shown.
            if (_vm.ShowFeatures && !ShowingResult && !ShowingFinal && !ShowingCutPreview) return;
            var g = new Model3DGroup();
            try
            {
                // The girdle stands on the surface so the fire above it can
                // show, rather than sinking to the axis of the stone.
                foreach (var s in _vm.Project.Stones)
                    AddGem(g, new Frame(s.Frame.ToWorld(0, 0, s.GirdleZ), s.Normal, 0),
                        s.Diameter, s.GemColor, false);
                // Each pave stone is set back along its frame normal by its master's seat depth,
                // as BuildPave does.
                if (_vm.Project.Paves.Count > 0 && _vm.ReadyProbe != null)
                    foreach (var st in _vm.PaveLayout.Stones)
                        AddGem(g, new Frame(st.Frame.ToWorld(0, 0, -st.Master.SeatDepth), st.Frame.N, 0),
                            st.Master.StoneDiameter, st.Owner.GemColor, false);
            }
            catch (Exception e) { App.Log(e); }
            if (g.Children.Count > 0)
                _gemLayer.Children.Add(new ModelVisual3D { Content = g });
        }

        // One gem at its girdle, in its own colour or diamond white.
        static void AddGem(Model3DGroup g, Frame girdle, double diameter, string color,
            bool selected) => g.Children.Add(Display.GemModel(girdle, diameter,
                Display.ParseColor(color, Display.DiamondWhite), selected));

        /// <summary>
        /// Redraws the queued items. Runs on a timer rather than per event:
        /// a detailed model can take that long to rebuild, and doing it on
        /// every mouse move is what made the screen go black.
        /// </summary>
        void FlushDirty()
        {
            // Stopped first, so a redraw longer than the interval does not queue another tick
            // behind it.
            _dirtyTimer.Stop();
            // What one update costs is what pace to redraw at, so a detailed
            // model no longer rebuilds twenty times a second to no purpose.
            var clock = Stopwatch.StartNew();
            RedrawDirty();
            // The next interval is twice the time this pass took, held between 45 and 300 ms. A 60
            // ms redraw waits 120 ms, a 10 ms one waits 45 ms, and a 200 ms one waits 300 ms.
            _dirtyTimer.Interval = TimeSpan.FromMilliseconds(
                Math.Clamp(clock.ElapsedMilliseconds * 2, 45, 300));
        }
        /// <summary>
        /// For each queued feature, removes its old visual and handles, then draws it again only if
        /// it is still in the project and would be visible. A deleted feature therefore just
        /// disappears.
        /// </summary>
        void RedrawDirty()
        {
            foreach (var f in _dirty.ToList())
            {
                if (_features.TryGetValue(f, out var old))
                {
                    // The old visual is removed from both layers, since cut planes sit in the
                    // overlay and everything else in the feature layer.
                    _featureLayer.Children.Remove(old);
                    _overlayLayer.Children.Remove(old);
                    _owners.Remove(old);
                    _features.Remove(f);
                }
                RemoveHandles(f);
                // Never ask _vm for the features: that recomputes pitch, mass
                // and pave layout, which is what used to lock the window for
                // seconds on a detailed model.
                if (_vm.Project.AllFeatures().Contains(f) && _vm.ShowFeatures && !ShowingResult
                    && !ShowingFinal && !ShowingSection && Visible(f)) AddFeature(f);
            }
            // Cleared after the loop, which ran over a snapshot, so the set is not changed while
            // it is enumerated.
            _dirty.Clear();
        }

        /// <summary>
        /// The selection only changes the colour of what was picked, so only
        /// the previously selected and the new one are redrawn rather than
        /// rebuilding every feature.
        /// </summary>
        void RefreshSelection()
        {
            // Redraws only the old and new selected features, at once rather than through the
            // timer.
            var next = _vm.SelectedFeature;
            if (ReferenceEquals(next, _selectedShown)) return;
            if (_selectedShown != null) _dirty.Add(_selectedShown);
            if (next != null) _dirty.Add(next);
            _selectedShown = next;
            RedrawDirty();
        }

        /// <summary>
        /// Cut planes show only on the Decoupe step, and only when enabled or selected. Every other
        /// feature hides while the cut preview or the metal simulation is shown.
        /// </summary>
        bool Visible(PlacedFeature f) => f is CutPlane cp
            ? _vm.CurrentStep == Step.Decoupe && (cp.Enabled || cp == _vm.SelectedCut)
            : !ShowingCutPreview && !ShowingMetal;

        /// <summary>
        /// Draws one feature into a new visual and registers it in both maps. A builder that throws
        /// is logged, and the feature still gets an empty visual, so later redraws find and replace
        /// it.
        /// </summary>
        void AddFeature(PlacedFeature f)
        {
            // A vent or a pave cannot be placed without the surface; drawn at
            // the bare anchor it read as the group having moved by a stone.
            // It appears the instant the probe lands, which is near enough.
            if (WaitsForSurface(f)) return;
            bool sel = ReferenceEquals(f, _vm.SelectedFeature);
            var mv = new ModelVisual3D();
            var group = new Model3DGroup();
            try
            {
                switch (f)
                {
                    case VentPatch v: BuildVent(v, group, sel); break;
                    case StoneSeat s: BuildStone(s, group, sel); break;
                    case PaveZone z: BuildPave(z, group, sel); break;
                    case CutPlane c: BuildCut(c, group, sel); break;
                    case DrillHole h: BuildHole(h, group, sel); break;
                    case Sprue sp: BuildSprue(sp, group, sel); break;
                    case Branch b: BuildBranch(b, group, sel); break;
                }
            }
            catch (Exception ex) { App.Log(ex); }
            // The group is assigned even when partly built, so anything added before a failure
            // still shows.
            mv.Content = group;
            // Cut planes go to the overlay layer, which is drawn after the model and features.
            if (f is CutPlane) _overlayLayer.Children.Add(mv);
            else _featureLayer.Children.Add(mv);
            _features[f] = mv;
            _owners[mv] = f;
            // Handles appear only for the selected sprue or branch, and only on the Tiges step.
            if (sel && f is Sprue or Branch && _vm.CurrentStep == Step.Tiges)
                try { AddHandles(f); } catch (Exception ex) { App.Log(ex); }
        }

        /// <summary>
        /// Draws a vent group member: its cells, split by whether they reach the cavity, then its
        /// outline ring draped on the surface, then the lid outline when a lid belongs to this
        /// vent. In X-ray the cavity cells become translucent and two-sided so they read through
        /// the model.
        /// </summary>
        void BuildVent(VentPatch v, Model3DGroup g, bool selected)
        {
            // Each vent draws only the cells it owns, though the cells are computed for all vents
            // together.
            var cells = _vm.VentCells.Where(c => c.Owner == v).ToList();
            var hole = Display.Flat(Display.DrapedRing(_vm.Probe, v.Frame, v.Radius, selected ? 0.12 : 0.07, 72, 0.04));
            var cavity = new JalneLor.Core.Geometry.Mesh();
            var outer = new JalneLor.Core.Geometry.Mesh();
            // Cells reaching the cavity and the others go into separate meshes, so each gets its
            // own material.
            foreach (var c in cells) (c.ReachesCavity ? cavity : outer).Append(c.Shape(0.05).ToMesh());
            var red = selected ? Color.FromRgb(234, 88, 12) : Color.FromRgb(124, 45, 18);
            var redMat = _vm.XRay ? Display.Matte(selected ? Color.FromRgb(251, 146, 60) : Color.FromRgb(253, 186, 116), 0.45) : Display.Matte(red);
            if (cavity.TriangleCount > 0) g.Children.Add(new GeometryModel3D(Display.Flat(cavity), redMat)
            {
                BackMaterial = _vm.XRay ? redMat : null
            });
            if (outer.TriangleCount > 0) g.Children.Add(new GeometryModel3D(Display.Flat(outer), Display.Matte(Color.FromRgb(100, 116, 139))));
            g.Children.Add(new GeometryModel3D(hole, Display.Matte(selected ? Selected : Amber)));
            // Only the first lid owned by this vent is drawn. A lid marked Elsewhere is drawn in
            // grey.
            var lid = _vm.LidCuts.FirstOrDefault(l => l.Owner == v);
            if (lid != null)
            {
                var line = LidLine(lid);
                var blue = lid.Elsewhere ? Color.FromRgb(148, 163, 184)
                    : selected ? Color.FromRgb(45, 212, 191) : Color.FromRgb(13, 148, 136);
                if (line.TriangleCount > 0) g.Children.Add(new GeometryModel3D(Display.Flat(line), Display.Matte(blue)) { BackMaterial = Display.Matte(blue) });
            }
        }

        // The lid outline: where the model meets the lid plane, kept inside
        // the lid's circle.
        Mesh LidLine(LidCut lid)
        {
            // A lid with a tube takes the tube outline. Otherwise triangles crossing the lid plane
            // near its centre are gathered and their section loops turned into thin tubes.
            var src = _vm.Project.Source;
            if (lid.Tube != null) return TubeLine(src, lid.Tube);
            var frame = lid.Frame;
            var plane = JalneLor.Core.Geometry.Plane.FromPointNormal(frame.Origin, frame.N);
            var r2 = lid.Radius * lid.Radius;
            var picked = new List<int>();
            for (int t = 0; t < src.TriangleCount; t++)
            {
                var a = src.Vertices[src.Indices[3 * t]];
                var da = plane.Distance(a); var db = plane.Distance(src.Vertices[src.Indices[3 * t + 1]]); var dc = plane.Distance(src.Vertices[src.Indices[3 * t + 2]]);
                // A triangle is kept when its corners are not all on one side of the plane. One
                // with a corner exactly on the plane counts as crossing.
                if (Math.Min(da, Math.Min(db, dc)) > 0 || Math.Max(da, Math.Max(db, dc)) < 0) continue;
                var w = a - frame.Origin;
                if ((w - frame.N * Vec3.Dot(w, frame.N)).LengthSquared > r2) continue;   // outside the lid's circle
                picked.Add(t);
            }
            var outline = new JalneLor.Core.Geometry.Mesh();
            // Tube radius is 0.25 % of the model diagonal, at least 0.04: a 40-unit diagonal gives
            // 0.1.
            double r = Math.Max(0.04, _vm.Project.Source.GetBounds().Size.Length * 0.0025);
            foreach (var loop in JalneLor.Core.Geometry.Section.Loops(src, picked, plane))
                outline.Append(Display.LoopTube(loop, frame.N, r));
            return outline;
        }

        // Where the model crosses the tube's wall: the triangles whose
        // corners straddle its signed distance.
        Mesh TubeLine(JalneLor.Core.Geometry.Mesh src, LidTube tube)
        {
            // Each vertex's signed distance to the tube wall is computed once, so shared vertices
            // are not evaluated per triangle.
            var d = new double[src.VertexCount];
            for (int i = 0; i < d.Length; i++) d[i] = tube.SignedDistance(src.Vertices[i]);
            var picked = new List<int>();
            for (int t = 0; t < src.TriangleCount; t++)
            {
                var da = d[src.Indices[3 * t]]; var db = d[src.Indices[3 * t + 1]]; var dc = d[src.Indices[3 * t + 2]];
                // The same straddle test as LidLine, applied to the tube's signed distance instead
                // of a plane.
                if (Math.Min(da, Math.Min(db, dc)) > 0 || Math.Max(da, Math.Max(db, dc)) < 0) continue;
                picked.Add(t);
            }
            var outline = new JalneLor.Core.Geometry.Mesh();
            double r = Math.Max(0.04, src.GetBounds().Size.Length * 0.0025);
            foreach (var loop in JalneLor.Core.Geometry.Section.Loops(src, picked, tube.SignedDistance))
            {
                // Orient the tube by the loop's own plane rather than the
                // tube's axis, falling back to the axis for a degenerate loop.
                var area = Vec3.Zero;
                // The sum of the edge cross products is twice the loop's vector area; its
                // direction is the normal of the loop's best plane, and its length is zero for a
                // flat or collapsed loop.
                for (int i = 0; i < loop.Count; i++) area += Vec3.Cross(loop[i], loop[(i + 1) % loop.Count]);
                var n = area.Length > 1e-9 ? area.Normalized() : tube.Axis.N;
                outline.Append(Display.LoopTube(loop, n, r));
            }
            return outline;
        }

        /// <summary>
        /// Draws a stone seat: the gem at its girdle, as a coloured gem when stones are simulated
        /// or as a near-invisible pickable shape otherwise; then the prongs from the tool factory;
        /// and, when selected, a ring 0.25 wider than the stone's radius.
        /// </summary>
        void BuildStone(StoneSeat s, Model3DGroup g, bool selected)
        {
            // The stone sits with its girdle at GirdleZ along the seat's axis.
            var f = s.Frame;
            var gem = new Frame(f.ToWorld(0, 0, s.GirdleZ), f.N, 0);
            // The pickable version keeps the stone selectable even when gems are not drawn.
            if (_vm.SimulateStones) AddGem(g, gem, s.Diameter, s.GemColor, selected);
            else g.Children.Add(new GeometryModel3D(Display.Flat(Display.Gem(gem, s.Diameter)), Pickable));
            // Prong solids come from the same tool factory as the cut, so what is drawn matches
            // what is carved.
            var tools = ToolFactory.Stone(s, _vm.Probe);
            var prongs = new JalneLor.Core.Geometry.Mesh();
            foreach (var p in tools.Prongs) prongs.Append(p.ToMesh());
            if (prongs.TriangleCount > 0)
                g.Children.Add(new GeometryModel3D(Display.Smooth(prongs, 50), ProngMaterial));
            if (selected)
                g.Children.Add(new GeometryModel3D(Display.Flat(Display.Ring(f, s.Diameter / 2 + 0.25, 0.06, seg: 48, lift: 0.05)), Display.Matte(Selected)));
        }

        /// <summary>
        /// Draws a pave zone from the shared layout: a gem per centre, its prongs, and its outline
        /// draped on the surface. Depth and stone size come from the first zone of its group, so
        /// every stone of a group sits alike.
        /// </summary>
        void BuildPave(PaveZone z, Model3DGroup g, bool selected)
        {
            var (_, prongsTools, centers) = _vm.PaveLayout.Tools(z);
            // The group's first member holds the settings used for seating every stone drawn here.
            var gstop = _vm.PaveLayout.GroupOf(z)[0];
            if (_vm.SimulateStones)
            {
                var c0 = Display.ParseColor(z.GemColor, Display.DiamondWhite);
                var body = new JalneLor.Core.Geometry.Mesh();
                var seat = new JalneLor.Core.Geometry.Mesh();
                foreach (var fr in centers)
                {
                    // Each stone seated at the group's depth below the surface.
                    var (b, s) = Display.GemParts(new Frame(
                        fr.ToWorld(0, 0, -gstop.SeatDepth),
                        fr.N, 0), gstop.StoneDiameter);
                    body.Append(b); seat.Append(s);
                }
                if (seat.TriangleCount > 0)
                {
                    g.Children.Add(new GeometryModel3D(Display.Flat(seat), Display.GemMaterial(c0, selected)));
                    g.Children.Add(new GeometryModel3D(Display.Flat(body), Display.GemMaterial(c0, selected, true)));
                }
            }
            else
            {
                var gems = new JalneLor.Core.Geometry.Mesh();
                foreach (var fr in centers) gems.Append(Display.Gem(new Frame(
                    fr.ToWorld(0, 0, -gstop.SeatDepth), fr.N, 0), gstop.StoneDiameter));
                if (gems.TriangleCount > 0)
                    g.Children.Add(new GeometryModel3D(Display.Flat(gems), Pickable));
            }
            var prongs = new JalneLor.Core.Geometry.Mesh();
            foreach (var p in prongsTools) prongs.Append(p.ToMesh());
            if (prongs.TriangleCount > 0)
                g.Children.Add(new GeometryModel3D(Display.Smooth(prongs, 50), ProngMaterial));
            // The outline ring is draped on the probe, so it follows the surface rather than lying
            // flat at the zone's frame.
            g.Children.Add(new GeometryModel3D(Display.Flat(
                Display.DrapedRing(_vm.Probe, z.Frame, z.Radius, selected ? 0.1 : 0.05, 72, 0.04)),
                Display.Matte(selected ? Selected : Color.FromRgb(147, 197, 253))));
        }

        /// <summary>
        /// Draws a drill hole as a peg as deep as the drill goes, plus a ring around the mouth.
        /// Once the shown model is drilled through there, the peg only stays as a pick target.
        /// </summary>
        void BuildHole(DrillHole h, Model3DGroup g, bool selected)
        {
            var f = h.Frame;
            // The drill as deep as it goes into the model.
            double depth = ToolFactory.DrillDepth(h, _vm.Probe);
            double r = h.Diameter / 2;
            // Once drilled into the shown model the peg is only a pick surface.
            var peg = Display.Flat(ConvexSolid.Cylinder(f, r * 0.995, -depth, 0.02, 32).ToMesh());
            // The peg's radius is 0.995 of the hole's, a little under the bore, and it reaches
            // 0.02 above the frame origin.
            if (Drilled(h)) g.Children.Add(new GeometryModel3D(peg, Pickable));
            else
            {
                var punched = _vm.XRay ? Display.Matte(Color.FromRgb(96, 165, 250), 0.45)
                    : Display.Matte(Color.FromRgb(30, 41, 59));
                g.Children.Add(new GeometryModel3D(peg, punched) { BackMaterial = _vm.XRay ? punched : null });
            }
            g.Children.Add(new GeometryModel3D(Display.Flat(
                Display.Ring(f, r + 0.12, selected ? 0.12 : 0.07, seg: 48, lift: 0.04)),
                Display.Matte(selected ? Selected : HoleRing)));
        }

        /// <summary>
        /// Draws a cut plane as a translucent quad 0.8 times the model diagonal, with an arrow
        /// along its normal. Enabled and selected planes are drawn more opaque: 0.42 when both,
        /// 0.14 when neither.
        /// </summary>
        void BuildCut(CutPlane c, Model3DGroup g, bool selected)
        {
            // A translucent quad the size of the model, with an arrow for its
            // normal.
            double size = _vm.Project.Source.GetBounds().Size.Length * 0.8;
            // A selected plane takes the lighter blue whether enabled or not; an enabled plane
            // keeps full blue, a disabled one grey.
            var col = c.Enabled ? Color.FromRgb(56, 139, 242) : Color.FromRgb(148, 163, 184);
            if (selected) col = Color.FromRgb(96, 165, 250);
            double opacity = c.Enabled ? (selected ? 0.42 : 0.3) : (selected ? 0.3 : 0.14);
            var quad = Display.PlaneQuad(c.Position, c.Normal, size);
            g.Children.Add(new GeometryModel3D(Display.Flat(quad), Display.Matte(col, opacity)));
            // The arrow is 8 % of the quad's size, at least 1.5, with shaft width 0.4 % of it, at
            // least 0.06. A quad of 50 gives an arrow 4 long.
            var arrow = Display.Arrow(c.Position, c.Normal, Math.Max(1.5, size * 0.08), Math.Max(0.06, size * 0.004));
            g.Children.Add(new GeometryModel3D(Display.Flat(arrow), Display.Matte(col)));
        }

        /// <summary>
        /// Draws the sprue as a single smoothed wax mesh made of its puck and, when present, its
        /// plug.
        /// </summary>
        void BuildSprue(Sprue s, Model3DGroup g, bool selected)
        {
            // One pickable solid: the sphere dips into the shell, so the
            // union renders as a single surface rather than two overlapping.
            var (puck, plug) = ToolFactory.SprueTools(s);
            // Puck and plug are appended into one mesh before smoothing, so they form one pickable
            // visual.
            var wax = puck.ToMesh();
            if (plug != null) wax.Append(plug.ToMesh());
            g.Children.Add(new GeometryModel3D(Display.Smooth(wax, 50),
                Display.Metal(selected ? WaxSelected : Wax, Color.FromRgb(224, 255, 240),
                              JalneLor.App.Scene.SceneController.SpinDegreesPerSecond, 0.95,
                              selected ? Color.FromRgb(20, 64, 48) : null)));
        }

        /// <summary>
        /// Draws a branch as its tube with its flare plug appended, in the same wax material as
        /// sprues.
        /// </summary>
        void BuildBranch(Branch b, Model3DGroup g, bool selected)
        {
            // The tube is built by BranchGeometry from the branch's control path.
            var wax = BranchGeometry.Tube(b, 20);
            var plug = BranchGeometry.Flare(b);
            if (plug != null) wax.Append(plug.ToMesh());
            g.Children.Add(new GeometryModel3D(Display.Smooth(wax, 50),
                Display.Metal(selected ? WaxSelected : Wax, Color.FromRgb(224, 255, 240),
                              JalneLor.App.Scene.SceneController.SpinDegreesPerSecond, 0.95,
                              selected ? Color.FromRgb(20, 64, 48) : null)));
        }

        // -------- channel edit handles -------------------------------------

        void RemoveHandles(PlacedFeature f)
        {
            // Removes every handle visual of one feature from the layer and from the pick map; a
            // feature without handles is left as is.
            if (!_featureHandles.TryGetValue(f, out var list)) return;
            foreach (var v in list) { _handleLayer.Children.Remove(v); _handleOwners.Remove(v); }
            _featureHandles.Remove(f);
        }

        /// <summary>
        /// Adds one handle visual for a feature and registers it for picking and later removal. The
        /// handle whose id matches SelectedHandle is drawn in the active colour.
        /// </summary>
        void AddHandle(PlacedFeature f, int handle, JalneLor.Core.Geometry.Mesh m, Color c)
        {
            // Handle ids share one space: waypoints use their index, and the start, tip and end
            // use MainViewModel's constants.
            bool active = handle == _vm.SelectedHandle;
            var mv = new ModelVisual3D
            {
                Content = new GeometryModel3D(Display.Smooth(m, 60),
                    Display.Metal(active ? HandleActive : c, Colors.White, 50, 1, Scale(active ? HandleActive : c, 0.35)))
            };
            _handleLayer.Children.Add(mv);
            _handleOwners[mv] = (f, handle);
            // The per-feature list is created on first use.
            if (!_featureHandles.TryGetValue(f, out var list)) list = _featureHandles[f] = new List<Visual3D>();
            // Kept per feature so the handles go when the feature is redrawn.
            list.Add(mv);
        }

        /// <summary>
        /// Multiplies each channel and truncates to a byte. A factor of 0.5 turns (245, 158, 11)
        /// into (122, 79, 5); a factor above 1 can overflow the byte.
        /// </summary>
        static Color Scale(Color c, double k) =>
            Color.FromRgb((byte)(c.R * k), (byte)(c.G * k), (byte)(c.B * k));

        /// <summary>
        /// At least 1.45 times the tube radius, otherwise 1.1 % of the model diagonal held between
        /// 0.25 and 0.9. A 50-unit diagonal gives 0.55; a tube of radius 0.5 raises it to 0.725.
        /// </summary>
        double HandleSize(double tubeRadius) =>
            Math.Max(tubeRadius * 1.45, Math.Clamp(_vm.Project.Source.GetBounds().Size.Length * 0.011, 0.25, 0.9));

        /// <summary>
        /// Builds the edit handles of a selected sprue or branch. A sprue gets a single tip sphere.
        /// A branch gets thin guide tubes along its control polyline, a ring at its start when it
        /// hangs from a parent or sprue, a sphere per waypoint, and a slightly larger sphere at its
        /// free end.
        /// </summary>
        void AddHandles(PlacedFeature f)
        {
            RemoveHandles(f);
            double handleR;
            if (f is Sprue sp)
            {
                // A sprue's handle is sized from three quarters of its radius.
                handleR = HandleSize(sp.Diameter / 2 * 0.75);
                AddHandle(sp, MainViewModel.HandleTip, Primitives.Sphere(sp.Tip, handleR, 24, 14), HandleTip);
                return;
            }
            // Anything other than a sprue or branch gets no handles.
            if (f is not Branch br) return;
            double r = br.Diameter / 2;
            handleR = HandleSize(r);

            // Thin tubes along the control polyline, marking what shapes the feed.
            var pts = br.Controls();
            var run = new JalneLor.Core.Geometry.Mesh();
            // Zero-length segments are skipped, so repeated control points add no degenerate
            // cylinders.
            for (int i = 1; i < pts.Count; i++)
            {
                var d = pts[i] - pts[i - 1];
                if (d.Length < 1e-6) continue;
                // Guide tubes are 12 % of the handle radius, at least 0.03.
                run.Append(ConvexSolid.Cylinder(new Frame(pts[i - 1], d), Math.Max(0.03, handleR * 0.12), 0, d.Length, 8).ToMesh());
            }
            if (run.TriangleCount > 0)
            {
                var runVisual = new ModelVisual3D { Content = new GeometryModel3D(Display.Flat(run), Display.Matte(Color.FromRgb(226, 232, 240), 0.75)) };
                _handleLayer.Children.Add(runVisual);
                // The guide visual is listed with the feature's handles, so it is removed with
                // them, but it is not in _handleOwners, so it cannot be picked.
                if (!_featureHandles.TryGetValue(br, out var list)) list = _featureHandles[br] = new List<Visual3D>();
                list.Add(runVisual);
            }
            // start (junction/origin)
            if (br.Parent != null || br.Sprue != null)
            {
                // The start ring encircles the parent's tube, or the sprue when there is no
                // parent, and sits on the parent's direction at the junction.
                double rr = (br.Parent?.Diameter ?? br.Sprue.Diameter) / 2;
                var axis = br.Parent != null ? BranchGeometry.PointOn(br.Parent, br.Along).Item2 : br.Sprue.Normal;
                var ring = Primitives.Torus(rr + handleR * 0.35, handleR * 0.45, 40, 12, 1, 1);
                var fr = new Frame(br.Start, axis);
                // The torus is built at the origin and moved into the start frame point by point.
                ring.Transform(p => { var w = fr.ToWorld(p.X, p.Y, p.Z); return w; });
                AddHandle(br, MainViewModel.HandleStart, ring, HandleStart);
            }
            // Waypoint handles take their list index as id, which the view model uses to find the
            // point to move.
            for (int i = 0; i < br.Waypoints.Count; i++)
                AddHandle(br, i, Primitives.Sphere(br.Waypoints[i], handleR, 24, 14), HandlePoint);
            // The end sphere is 10 % larger than the others.
            AddHandle(br, MainViewModel.HandleEnd, Primitives.Sphere(br.Position, handleR * 1.1, 24, 14), HandleEnd);   // free tip
        }

        /// <summary>Handle under the screen point, with its feature and index.</summary>
        public (PlacedFeature Owner, int Handle)? HitHandle(System.Windows.Point pt)
        {
            // Walks the hits front to back and returns the first handle. Without X-ray the model
            // stops the walk, so handles behind it cannot be picked; in X-ray they can.
            if (_handleOwners.Count == 0) return null;
            (PlacedFeature Owner, int Handle)? found = null;
            bool through = _vm.XRay;
            // Other visuals, such as features, inserts or guide tubes, do not block the walk.
            VisualTreeHelper.HitTest(_view.Viewport, null, r =>
            {
                if (r is RayHitTestResult rr && rr.VisualHit is ModelVisual3D v)
                {
                    if (_handleOwners.TryGetValue(v, out var h)) { found = h; return HitTestResultBehavior.Stop; }
                    // The model hides the handles behind it; in X-ray the
                    // handles behind it can still be picked.
                    if (ReferenceEquals(v, _modelVisual) && !through) return HitTestResultBehavior.Stop;
                }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(pt));
            return found;
        }

        /// <summary>World ray under a screen point.</summary>
        public (JalneLor.Core.Geometry.Vec3 Origin, JalneLor.Core.Geometry.Vec3 Dir)? Ray(System.Windows.Point pt)
        {
            // Helix's ray through the screen point; a null ray or a zero direction gives null, and
            // the direction is normalised for the math below.
            var ray3d = Viewport3DHelper.Point2DtoRay3D(_view.Viewport, pt);
            if (ray3d == null) return null;
            var dir = new JalneLor.Core.Geometry.Vec3(ray3d.Direction.X, ray3d.Direction.Y, ray3d.Direction.Z);
            // Guards the normalisation below against a zero direction.
            if (dir.LengthSquared < 1e-18) return null;
            return (Display.ToVec(ray3d.Origin), dir.Normalized());
        }

        /// <summary>
        /// Where the ray under a screen point crosses the plane through the
        /// given point that faces the camera. Null when the ray runs parallel
        /// to that plane or meets it behind the eye.
        /// </summary>
        public Vec3? PointFacingCamera(System.Windows.Point pt, Vec3 through)
        {
            // Intersects the screen ray with the plane through the given point whose normal is the
            // camera's look direction.
            var ray = Ray(pt);
            if (ray == null) return null;
            var (o, d) = ray.Value;
            // Without a camera the ray itself is used as the normal, giving a plane square to the
            // ray.
            Vec3 cam = _view.Camera is { } projection
                ? new Vec3(projection.LookDirection.X, projection.LookDirection.Y, projection.LookDirection.Z).Normalized()
                : d;
            double denom = Vec3.Dot(d, cam);
            if (Math.Abs(denom) < 1e-9) return null;
            // Ray parameter of the crossing. A value of zero or less means the plane is at or
            // behind the ray origin, which gives null.
            double t = Vec3.Dot(through - o, cam) / denom;
            if (t <= 0) return null;
            return o + d * t;
        }

        /// <summary>
        /// Where the ray under a screen point comes closest to an infinite
        /// line of the given direction, as a distance along it. Null when the
        /// two run parallel.
        /// </summary>
        public double? AlongAxis(System.Windows.Point pt, Vec3 origin, Vec3 axis)
        {
            // Closest approach between the screen ray and a line through the given origin. The
            // formula assumes the axis is of unit length, like the ray's direction.
            var ray = Ray(pt);
            if (ray == null) return null;
            var (o, d) = ray.Value;
            var w = origin - o;
            // With both directions of unit length, 1 − (axis·d)² is zero exactly when they are
            // parallel.
            double ab = Vec3.Dot(axis, d);
            double den = 1 - ab * ab;
            if (den < 1e-9) return null;
            // Parameter along the axis. For example, an axis along X from the origin and a ray
            // from (2, −5, 0) along +Y give 2, where the ray crosses the line.
            return (ab * Vec3.Dot(d, w) - Vec3.Dot(axis, w)) / den;
        }

        /// <summary>
        /// Where the ray comes closest to a polyline, as arc length along it.
        /// </summary>
        public double? AlongCurve(System.Windows.Point pt, IReadOnlyList<(Vec3 P, Vec3 Radial)> curve)
        {
            // Fewer than two points gives null. If every segment has zero length, the result is 0.
            if (curve.Count < 2) return null;
            var ray = Ray(pt);
            if (ray == null) return null;
            var (o, d) = ray.Value;
            double travelled = 0, best = 0, miss = double.MaxValue;
            for (int i = 1; i < curve.Count; i++)
            {
                var a = curve[i - 1].P;
                var e = curve[i].P - a;
                double len = e.Length;
                if (len < 1e-12) continue;
                var u = e / len;
                var w = a - o;
                double ub = Vec3.Dot(u, d);
                double den = 1 - ub * ub;
                // Closest point on this segment's line to the ray, clamped to the segment. A
                // segment parallel to the ray uses its start.
                double t = den < 1e-9 ? 0 : Math.Clamp((ub * Vec3.Dot(d, w) - Vec3.Dot(u, w)) / den, 0, len);
                var onSeg = a + u * t;
                // The ray point is taken no nearer than the ray origin, so points behind the eye
                // are measured from the origin.
                double ahead = Math.Max(0, Vec3.Dot(onSeg - o, d));
                double dist = (o + d * ahead - onSeg).LengthSquared;
                // Keeps the segment nearest the ray and returns the arc length to its closest
                // point.
                if (dist < miss) { miss = dist; best = travelled + t; }
                travelled += len;
            }
            // Arc length from the first point, counting only segments that are not degenerate.
            return best;
        }

        // -------- simulation -----------------------------------------------

        void ScheduleSimulation()
        {
            // Leaving the flow steps takes the result layer out at once. Otherwise the refresh is
            // debounced by the 90 ms timer.
            _simTimer.Stop();
            if (!ShowingFlow) { if (_simLayerShown) { _innerLayer.Children.Remove(_simLayer); _simLayerShown = false; } return; }
            _simTimer.Start();
        }

        /// <summary>
        /// Runs one refresh at a time. A call during a refresh only sets _simAgain, and the running
        /// loop repeats once more with the latest state.
        /// </summary>
        async Task RefreshSimulation()
        {
            if (_simBusy) { _simAgain = true; return; }
            _simBusy = true;
            try
            {
                // The loop repeats as long as another request arrived during the await.
                do
                {
                    _simAgain = false;
                    if (ShowingMetal) await RefreshMetal();
                    else await RefreshPlaster();
                } while (_simAgain);
            }
            finally { _simBusy = false; }
        }

        /// <summary>
        /// Draws the plaster up to the chosen level, plus the trapped and closed regions, computed
        /// on the worker. It clears the layer when no plaster simulation is shown.
        /// </summary>
        async Task RefreshPlaster()
        {
            var sim = _vm.Simulation;
            if (sim == null || !ShowingSim)
            {
                if (_simLayerShown) { _innerLayer.Children.Remove(_simLayer); _simLayerShown = false; }
                return;
            }
            int token = ++_simToken;
            // PlasterLevel is read as a fraction of the height range: with a range of 2 to 12, a
            // level of 0.3 gives 5.
            double level = sim.MinHeight + (sim.MaxHeight - sim.MinHeight) * _vm.PlasterLevel;
            using var busy = _vm.Background(Loc.T("Simulation : affichage du plâtre"));
            MeshGeometry3D plaster, spill, blocked;
            try
            {
                var r = await Work.Run(() => (Smoothed(sim.PlasterAt(level)),
                    Smoothed(sim.TrappedMesh()), Smoothed(sim.ClosedMesh())));
                (plaster, spill, blocked) = r;
            }
            catch (Exception e) { App.Log(e); return; }
            // A newer refresh started or the step changed during the await, so this result is
            // dropped.
            if (token != _simToken || !ShowingSim) return;
            var m = new Model3DGroup();
            if (plaster != null)
                m.Children.Add(new GeometryModel3D(plaster, Display.Metal(
                    Color.FromRgb(232, 241, 255), Colors.White, 20, 0.95)));
            // The trapped region is drawn at 0.55 opacity when the simulation has Vacuum set, and
            // at 0.95 otherwise.
            if (spill != null) m.Children.Add(new GeometryModel3D(spill,
                Display.Matte(Color.FromRgb(249, 115, 22), sim.Vacuum ? 0.55 : 0.95)));
            if (blocked != null) m.Children.Add(new GeometryModel3D(blocked,
                Display.Matte(Color.FromRgb(239, 68, 68), 0.95)));
            _simLayer.Content = m;
            if (!_simLayerShown) { _innerLayer.Children.Add(_simLayer); _simLayerShown = true; }
        }

        /// <summary>
        /// Draws the metal at the current level and the three issue zones at that level, computed
        /// on the worker. Empty meshes become null and are skipped.
        /// </summary>
        async Task RefreshMetal()
        {
            var sim = _vm.MetalSim;
            if (sim == null) return;
            int token = ++_simToken;
            double level = _vm.MetalLevel;
            MeshGeometry3D metal, shrink, porosity, limits;
            using var busy = _vm.Background(Loc.T("Coulée : affichage du métal"));
            try
            {
                var r = await Work.Run(() => (Smoothed(sim.MetalAt(level)),
                    Smoothed(sim.ZoneMesh(FeedIssue.Shrinkage, level)),
                    Smoothed(sim.ZoneMesh(FeedIssue.Misrun, level)),
                    Smoothed(sim.ZoneMesh(FeedIssue.Unfed, level))));
                (metal, shrink, porosity, limits) = r;
            }
            catch (Exception e) { App.Log(e); return; }
            // Same guard as for the plaster: a stale token or a step change drops the result.
            if (token != _simToken || !ShowingMetal) return;
            var m = new Model3DGroup();
            if (metal != null) m.Children.Add(new GeometryModel3D(metal,
                Display.Metal(Color.FromRgb(226, 176, 60), Color.FromRgb(255, 241, 200), 50)));
            if (shrink != null) m.Children.Add(new GeometryModel3D(shrink, Display.Matte(Hex("#F97316"), 0.95)));
            if (porosity != null) m.Children.Add(new GeometryModel3D(porosity, Display.Matte(Hex("#8B5CF6"), 0.95)));
            if (limits != null) m.Children.Add(new GeometryModel3D(limits, Display.Matte(Hex("#EF4444"), 0.9)));
            _simLayer.Content = m;
            if (!_simLayerShown) { _innerLayer.Children.Add(_simLayer); _simLayerShown = true; }
        }

        // -------- cursor ---------------------------------------------------

        /// <summary>
        /// A disc under the mouse, the size of what the current step places.
        /// </summary>
        public void ShowCursor(JalneLor.Core.Geometry.Vec3? p, JalneLor.Core.Geometry.Vec3 n)
        {
            // The disc is cleared first, so a null point just hides it.
            _cursorLayer.Children.Clear();
            if (p == null) return;
            double r;
            switch (_vm.CurrentStep)
            {
                case Step.Nids: r = _vm.NewVent.Radius; break;
                case Step.Sertis: r = _vm.PaveMode ? _vm.NewPave.Radius : _vm.NewStone.Diameter / 2; break;
                // On the Tiges step in branch mode, the disc takes the flared diameter of the
                // edited branch; otherwise the new sprue's.
                case Step.Tiges: r = _vm.BranchMode ? _vm.EditedBranch.Diameter * _vm.EditedBranch.Flare / 2 : _vm.NewSprue.Diameter / 2; break;
                default: r = 0.6; break;
            }
            // The ring's width is 8 % of its radius, at least 0.05, lifted slightly off the
            // surface.
            var ring = Display.Ring(new Frame(p.Value, n), r, Math.Max(0.05, r * 0.08), seg: 48, lift: 0.06);
            _cursorLayer.Children.Add(new ModelVisual3D { Content = new GeometryModel3D(Display.Flat(ring), Display.Matte(Color.FromRgb(233, 196, 106))) });
        }

        /// <summary>
        /// World point under a screen point, where it meets the wall itself.
        /// Helix's own ray test can answer with the shell that hollowing drops
        /// in front of each body, so the first outer triangle wins.
        /// </summary>
        public (JalneLor.Core.Geometry.Vec3 P, JalneLor.Core.Geometry.Vec3 N)? HitModel(System.Windows.Point pt, bool quickOnly = false)
        {
            // The exact route first: a ray cast on the probe of the model
            // itself, so the scene's hit test is only a fallback.
            if (_modelVisual.Content != null && _vm.ReadyProbe is { } probe)
            {
                var cast = Ray(pt);
                if (cast != null)
                {
                    var (o, d) = cast.Value;
                    // The first hit on an outer triangle is returned; hits on the other triangles
                    // are passed over.
                    foreach (var h in probe.RayAll(o, d, 1e9))
                        if (h.Triangle < probe.OuterTriangleCount)
                        {
                            var n = h.Normal;
                            if (Vec3.Dot(n, d) > 0) n = -n;    // the mesh's orientation is not guaranteed
                            return (h.Point, n);
                        }
                    return null;                    // a miss is a miss
                }
            }
            // The probe was not usable. With quickOnly set, the scene hit test is not run at all.
            if (quickOnly) return null;

            (JalneLor.Core.Geometry.Vec3, JalneLor.Core.Geometry.Vec3)? found = null;
            // The scene fallback only enters the model visual and its ancestors, so sections,
            // features and inserts cannot answer.
            var path = ModelPath();
            // Non-3D visuals, such as the viewport's own visual, are entered, so the walk can
            // reach the 3D tree.
            VisualTreeHelper.HitTest(_view.Viewport,
                d => d is not Visual3D v || path.Contains(v) ? HitTestFilterBehavior.Continue : HitTestFilterBehavior.ContinueSkipSelfAndChildren,
                r =>
                {
                    if (r is RayMeshGeometry3DHitTestResult mr && ReferenceEquals(mr.VisualHit, _modelVisual))
                    {
                        var mesh = mr.MeshHit;
                        var p0 = mesh.Positions[mr.VertexIndex1];
                        var p1 = mesh.Positions[mr.VertexIndex2];
                        var p2 = mesh.Positions[mr.VertexIndex3];
                        // The normal comes from the triangle's vertex order and is not flipped
                        // toward the camera, unlike the probe route.
                        var n = Vector3D.CrossProduct(p1 - p0, p2 - p0);
                        n.Normalize();
                        found = (Display.ToVec(mr.PointHit), new Vec3(n.X, n.Y, n.Z));
                        return HitTestResultBehavior.Stop;
                    }
                    return HitTestResultBehavior.Continue;
                }, new PointHitTestParameters(pt));
            return found;
        }

        /// <summary>
        /// The set of the model visual and every 3D ancestor above it, used to filter the scene hit
        /// test.
        /// </summary>
        HashSet<Visual3D> ModelPath()
        {
            var path = new HashSet<Visual3D>();
            System.Windows.DependencyObject n = _modelVisual;
            // Climbs until the parent is no longer a 3D visual.
            while (n is Visual3D v) { path.Add(v); n = VisualTreeHelper.GetParent(n); }
            return path;
        }

        /// <summary>
        /// Returns the feature under the point. A hit on the model first ends the search with null;
        /// inner, gem and cursor layers are skipped entirely.
        /// </summary>
        public PlacedFeature HitFeature(System.Windows.Point pt)
        {
            PlacedFeature found = null;
            // Skipping these layers keeps the inner shell, stand-alone gems and the cursor disc
            // from hiding features behind them.
            VisualTreeHelper.HitTest(_view.Viewport,
                d => ReferenceEquals(d, _innerLayer) || ReferenceEquals(d, _gemLayer) || ReferenceEquals(d, _cursorLayer)
                    ? HitTestFilterBehavior.ContinueSkipSelfAndChildren
                    : HitTestFilterBehavior.Continue,
                r =>
                {
                    if (r is RayHitTestResult rr && rr.VisualHit is ModelVisual3D v)
                    {
                        if (ReferenceEquals(v, _modelVisual)) return HitTestResultBehavior.Stop;   // free model space
                        if (_owners.TryGetValue(v, out var f)) { found = f; return HitTestResultBehavior.Stop; }
                    }
                    return HitTestResultBehavior.Continue;
                }, new PointHitTestParameters(pt));
            return found;
        }

        // -------- inserted extra bodies ------------------------------------

        bool ShowingInserts => _vm.Project.Receiver != null
            && (_vm.CurrentStep == Step.Modele || _vm.Project.ComposedStale) && !ShowingSection
            && !ShowingFinal && !ShowingResult;
        /// <summary>
        /// The mesh RefreshModel draws when no result, final or cut preview is shown.
        /// </summary>
        Mesh WorkModel => ShowingInserts ? _vm.Project.Receiver : _vm.Project.Source;
        /// <summary>
        /// The brush and material are frozen, so one instance can be shared by every pick ring.
        /// </summary>
        static Material MakePickMaterial()
        {
            var brush = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));
            brush.Freeze();
            var m = new DiffuseMaterial(brush);
            m.Freeze();
            return m;
        }
        /// <summary>
        /// Builds one ring of unit radius with the given tube thickness, frozen for sharing. The
        /// coordinate swaps move the unswapped ring's Z axis onto X for axis 0 and onto Y for axis
        /// 1.
        /// </summary>
        static MeshGeometry3D RingGeometry(int axis, double tube)
        {
            var mesh = Primitives.Torus(1, tube, 120, 10, 1, 1);
            if (axis == 0) mesh.Transform(v => new JalneLor.Core.Geometry.Vec3(v.Z, v.X, v.Y));
            else if (axis == 1) mesh.Transform(v => new JalneLor.Core.Geometry.Vec3(v.Y, v.Z, v.X));
            var g = Display.Smooth(mesh, 38);
            g.Freeze();        // shared by every ring visual
            return g;
        }
        /// <summary>
        /// Copies the pose's 16 row-major values into a WPF Matrix3D in the same order and freezes
        /// the transform.
        /// </summary>
        static Transform3D ToTransform(Pose pose)
        {
            var m = pose.RowMatrix();
            var t = new MatrixTransform3D(new Matrix3D(
                m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8],
                m[9], m[10], m[11], m[12], m[13], m[14], m[15]));
            t.Freeze();
            return t;
        }
        /// <summary>
        /// The magnet colour applies only to the selected piece while the magnet is active and it
        /// is attached. Otherwise attachment picks gold or silver, and selection picks the brighter
        /// variant.
        /// </summary>
        Material InsertMaterial(InsertedPiece shown, bool selected) =>
            selected && _vm.MagnetActive && shown.Attached ? MagnetMat :
            !shown.Attached ? (selected ? FreeSelectedMat : FreeMat) :
            (selected ? AttachedSelectedMat : AttachedMat);

        /// <summary>
        /// Rebuilds every insert visual and the overlay. Cached wrapped shapes of pieces no longer
        /// in the collection are dropped first.
        /// </summary>
        void RefreshInserts()
        {
            _insertLayer.Children.Clear();
            _insertVisuals.Clear();
            _insertOwners.Clear();
            _ringLayer.Children.Clear();
            _ringOwners.Clear();
            if (!ShowingInserts) return;
            foreach (var id in _shapes.Keys.Where(id => _vm.Inserts.All(i => i.Id != id)).ToList())
                _shapes.Remove(id);
            foreach (var ins in _vm.Inserts)
            {
                // An insert whose rigid geometry is not ready is skipped for now; the cache
                // callback calls RefreshInserts again.
                var rigid = _smooth.Get(ins.Local, () => RefreshInserts());
                if (rigid == null) continue;
                var v = new ModelVisual3D { Content = new GeometryModel3D(rigid, FreeMat) };
                ShowInsert(v, ins, rigid);
                _insertLayer.Children.Add(v);
                _insertVisuals[ins.Id] = v;
                _insertOwners[v] = ins.Id;
            }
            RefreshInsertOverlay();
        }

        /// <summary>
        /// Updates one insert visual to its displayed state: material, geometry and transform.
        /// Properties are only set when they differ, since this runs on every move.
        /// </summary>
        void ShowInsert(ModelVisual3D visual, InsertedPiece piece, MeshGeometry3D rigid)
        {
            // The displayed state is the one the view model shows, which can differ from the
            // stored piece, for example while it is being dragged.
            var shown = _vm.Displayed(piece);
            var geo = visual.Content as GeometryModel3D;
            if (geo == null) return;
            // Role colour: gold when stuck to the receiver, silver when
            // free, teal while the magnet would stick on release.
            var wantedMat = InsertMaterial(shown, piece.Id == _vm.SelectedInsertId);
            if (geo.Material != wantedMat) geo.Material = wantedMat;
            MeshGeometry3D mesh = rigid; Pose pose = shown.Pose;
            // A draped piece shows its wrapped shape once computed; until
            // then the rigid one stands in.
            if (shown.Draped)
            {
                // A new wrapped shape is asked for whenever the cached one was built for a
                // different state.
                if (!_shapes.TryGetValue(piece.Id, out var s) || s.Shape != shown) RequestShape(piece.Id, shown);
                if (_shapes.TryGetValue(piece.Id, out var have) && have.Shape.Draped)
                {
                    mesh = have.Geometry;
                    // The wrapped shape was built at its own pose; carry it
                    // over to the pose shown now.
                    pose = ReferenceEquals(have.Shape, shown) ? Pose.Identity : shown.Pose * have.Shape.Pose.Inverted();
                }
            }
            // The geometry is replaced only when it changed, keeping the existing one in place on
            // plain moves.
            if (!ReferenceEquals(geo.Geometry, mesh)) geo.Geometry = mesh;
            // The transform is set every time, since the pose can change even when the geometry
            // does not.
            visual.Transform = ToTransform(pose);
        }

        /// <summary>
        /// Computes an insert's wrapped shape on the worker, always toward the latest wanted state.
        /// Concurrent requests for the same id fold into the loop already running. The loop ends
        /// when the wanted state is unchanged after a build, or when the receiver has been
        /// replaced.
        /// </summary>
        async void RequestShape(Guid id, InsertedPiece wanted)
        {
            // An existing key means a loop is running for this id; it will pick up the new target
            // on its next check.
            bool busy = _shapeWanted.ContainsKey(id);
            _shapeWanted[id] = wanted;
            if (busy) return;
            // The receiver is captured once. If the project's base model changes during a build,
            // the result no longer matches and the loop stops.
            var receiver = _vm.Project.BaseModel;
            try
            {
                // Each pass builds for the newest target.
                while (_shapeWanted.TryGetValue(id, out var target))
                {
                    var mesh = await Work.Run(() => {
                        var g = Display.Smooth(Magnet.Shaped(target, Magnet.Tree(receiver)), 38);
                        g.Freeze();
                        return g;
                    });
                    if (!ReferenceEquals(receiver, _vm.Project.BaseModel)) break;   // superseded; a new model is coming
                    _shapes[id] = (target, mesh);
                    // If no newer target arrived during the build, the loop is done; otherwise it
                    // builds again.
                    if (_shapeWanted.GetValueOrDefault(id) == target) break;
                }
            }
            catch (Exception ex) { App.Log(ex); }
            finally { _shapeWanted.Remove(id); }
            // Runs after success, supersession or failure, so the visuals pick up whatever shape
            // is cached by now.
            OnInsertsMoved();       // show whatever shape arrived
        }

        /// <summary>Redraw the extra bodies after they're moved.</summary>
        void OnInsertsMoved()
        {
            // Refreshes every insert in place rather than rebuilding; a dragging insert tool also
            // counts as motion.
            if (!ShowingInserts) return;
            if (_vm.InsertToolActive) Moved();   // a drag from outside the viewport still counts
            // Only pieces that already have a visual and whose rigid geometry is ready are
            // updated.
            foreach (var ins in _vm.Inserts)
                if (_insertVisuals.TryGetValue(ins.Id, out var v)
                    && _smooth.Get(ins.Local, () => RefreshInserts()) is { } rigid)
                    ShowInsert(v, ins, rigid);
            RefreshInsertOverlay();
        }

        /// <summary>Add, delete, hide a body: rebuild from the collection.</summary>
        void OnInsertsChanged()
        {
            // Adding or removing a piece can replace the receiver mesh, and the model is redrawn
            // only then.
            if (!ReferenceEquals(_shownModel, WorkModel)) RefreshModel();   // the receiver changed too
            RefreshInserts();
        }

        /// <summary>
        /// Draws the selected insert's contact ring when it is attached, and, while the rotate tool
        /// is active, its rotation rings. The rings are scaled and centred by one shared frozen
        /// transform.
        /// </summary>
        void RefreshInsertOverlay()
        {
            _ringLayer.Children.Clear();
            _ringOwners.Clear();
            if (!ShowingInserts) return;
            var sel = _vm.SelectedInsert;
            if (sel == null) return;
            var shown = _vm.Displayed(sel);

            if (shown.Attached)
            {
                // The contact point, with a circle around it.
                double rContact = Magnet.ContactRadius(shown) * 1.6;
                // The contact circle is 1.6 times the contact radius, with a width of 10 % of
                // that, at least 0.04.
                var hole = Display.Ring(new Frame(shown.Anchor, shown.AnchorNormal), rContact,
                    Math.Max(0.04, rContact * 0.1), seg: 48, lift: 0.04);
                _contactVisual.Content = new GeometryModel3D(Display.Flat(hole), ContactMat);
                _ringLayer.Children.Add(_contactVisual);
            }
            if (_vm.InsertTool != InsertTool.Rotate) return;   // the axes exist for turning only

            // Three rings around the piece, one per axis: the drawn ones and
            // thicker invisible ones to pick.
            double radius = Math.Max(0.5, shown.WorldBounds.Size.Length * 0.62);
            // Ring radius is 62 % of the piece's world diagonal, at least 0.5. A diagonal of 4
            // gives 2.48.
            var scale = new Transform3DGroup();
            scale.Children.Add(new ScaleTransform3D(radius, radius, radius));
            var c = shown.Center;
            scale.Children.Add(new TranslateTransform3D(c.X, c.Y, c.Z));
            scale.Freeze();
            // With no active ring (negative) all three axes are drawn; with one active, only that
            // one remains.
            int active = _vm.ActiveRing;
            // The same axis list feeds both the drawn and the pick rings, so each visible ring has
            // a pick ring.
            var axes = Enumerable.Range(0, 3).Where(a => active < 0 || a == active).ToList();
            foreach (int a in axes)
            {
                var v = new ModelVisual3D
                {
                    Content = new GeometryModel3D(RingGeos[a], a == active ? RingActiveMat : RingMats[a]) { BackMaterial = RingMats[a] },
                    Transform = scale
                };
                _ringLayer.Children.Add(v); _ringOwners[v] = a;
            }
            // Pick rings are added after the drawn ones and map to the same axis, so a hit on
            // either returns it.
            foreach (int a in axes)
            {
                var v = new ModelVisual3D { Content = new GeometryModel3D(RingPickGeos[a], RingPickMat) { BackMaterial = RingPickMat }, Transform = scale };
                _ringLayer.Children.Add(v); _ringOwners[v] = a;
            }
        }

        /// <summary>The extra body under a screen point.</summary>
        public Guid? HitInsert(System.Windows.Point pt)
        {
            // Same walk as HitHandle: the first insert hit wins, and the model blocks inserts
            // behind it unless X-ray is on.
            if (_insertOwners.Count == 0) return null;
            Guid? found = null;
            bool through = _vm.XRay;
            VisualTreeHelper.HitTest(_view.Viewport, null, r =>
            {
                if (r is RayHitTestResult rr && rr.VisualHit is ModelVisual3D v)
                {
                    if (_insertOwners.TryGetValue(v, out var id)) { found = id; return HitTestResultBehavior.Stop; }
                    if (ReferenceEquals(v, _modelVisual) && !through) return HitTestResultBehavior.Stop;
                }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(pt));
            return found;
        }

        /// <summary>
        /// Rings are picked regardless of the model, so a ring passing behind the piece or the
        /// model can still be grabbed.
        /// </summary>
        public int? HitRing(System.Windows.Point pt)
        {
            if (_ringOwners.Count == 0) return null;
            int? found = null;
            VisualTreeHelper.HitTest(_view.Viewport, null, r =>
            {
                if (r is RayHitTestResult rr && rr.VisualHit is ModelVisual3D v
                    && _ringOwners.TryGetValue(v, out var axis)) { found = axis; return HitTestResultBehavior.Stop; }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(pt));
            return found;
        }

        /// <summary>
        /// Null for an unknown id; otherwise the centre of the displayed state, not of the stored
        /// piece.
        /// </summary>
        public Vec3? InsertCenter(Guid id)
        {
            var ins = _vm.Inserts.FirstOrDefault(i => i.Id == id);
            return ins == null ? null : _vm.Displayed(ins).Center;
        }

        // -------- interaction-driven quality -------------------------------

        public bool Moving => _moving;

        /// <summary>Puts light geometry beside the full one of a model heavy
        /// enough to be worth it, shown while the camera moves: the materials
        /// swap between the two rather than the geometry itself. Smaller
        /// models keep their one body.</summary>
        Model3D Shown(JalneLor.Core.Geometry.Mesh source, MeshGeometry3D full, Material material, Material back, GeometryCache cache, Action ready, bool keepBack = false)
        {
            // For meshes over MotionAbove triangles, attaches a light copy and registers motion
            // data, so Apply can show the light copy while moving. A mesh of exactly MotionAbove
            // triangles still gets a single body.
            var body = new GeometryModel3D(full, material) { BackMaterial = back };
            if (source.TriangleCount <= MotionAbove) return body;
            Model3D model = body;
            GeometryModel3D light = null;
            // The light geometry is only asked for here without a callback. If none is cached yet,
            // the model starts alone and PrepareLight asks later.
            var lightGeometry = cache.Light(source, null);
            if (lightGeometry != null)
            {
                light = new GeometryModel3D(lightGeometry, null);
                model = new Model3DGroup { Children = { body, light } };
            }
            var motion = new Motion(body, light, material, back, keepBack, source, cache, ready);
            // The model returned is the motion key, either the group or the body alone, matching
            // what Visit finds as a visual's content.
            _motion.AddOrUpdate(model, motion);
            Apply(motion);
            // A very heavy mesh without a light copy asks for one 800 ms after the last such draw,
            // so it is ready before the next camera move.
            if (light == null && source.TriangleCount > 200_000)
            {
                _settledTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(800),
                    DispatcherPriority.Background, (_, _) => PrepareLight(), _view.Dispatcher);
                _settledTimer.Stop(); _settledTimer.Start();
            }
            return model;
        }
        /// <summary>
        /// Sets materials for the current motion state. Without a light copy only the back material
        /// changes. With one, the materials move to the light copy while moving and back to the
        /// full copy at rest; a copy without material draws nothing.
        /// </summary>
        void Apply(Motion m)
        {
            // While moving, back faces are dropped unless the model asked to keep them.
            var lean = _moving && !m.KeepBack ? null : m.Back;
            // The material is reassigned only when it differs.
            if (m.Light == null) { if (!ReferenceEquals(m.Full.BackMaterial, lean)) m.Full.BackMaterial = lean; return; }
            // Only one of the two copies carries materials at a time: the
            // light one while moving, the full one at rest.
            bool light = _moving;
            m.Full.Material = light ? null : m.Material;
            m.Full.BackMaterial = light ? null : lean;
            m.Light.Material = light ? m.Material : null;
            m.Light.BackMaterial = light ? lean : null;
        }
        /// <summary>
        /// Called on every camera change or gesture edit. It restarts the 320 ms still timer; only
        /// the first call of a burst switches to the light copies and asks for missing ones.
        /// </summary>
        void Moved()
        {
            // Created on first use, at input priority, so the full geometry comes back promptly
            // once motion stops.
            _stillTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(320),
                DispatcherPriority.Input, (_, _) => Still(), _view.Dispatcher);
            _stillTimer.Stop(); _stillTimer.Start();
            // Already moving: the restarted timer only extends the motion.
            if (_moving) return;
            _moving = true;
            ApplyMotion();
            PrepareLight();
        }
        /// <summary>
        /// Walks the model and inner layers and asks each cache for a missing light copy, handing
        /// over the model's redraw callback.
        /// </summary>
        void PrepareLight()
        {
            // Ask the caches for the light geometry of every heavy model
            // still drawn without one; each redraws when its copy is ready.
            _settledTimer?.Stop();
            Visit(_modelLayer, m => { if (m.Light == null) m.Cache.Light(m.Source, m.Ready); });
            Visit(_innerLayer, m => { if (m.Light == null) m.Cache.Light(m.Source, m.Ready); });
        }
        /// <summary>Camera quiet for a moment: the full geometry comes back.</summary>
        void Still()
        {
            // Fires 320 ms after the last motion; the full geometry is restored only if motion was
            // on.
            _stillTimer?.Stop();
            if (!_moving) return;
            _moving = false;
            ApplyMotion();
        }
        /// <summary>
        /// Only the model and inner layers hold motion-tracked meshes, so only they are visited.
        /// </summary>
        void ApplyMotion()
        {
            Visit(_modelLayer, Apply);
            Visit(_innerLayer, Apply);
        }
        /// <summary>
        /// Walks a visual tree depth first and runs the action on each content model registered in
        /// the motion table.
        /// </summary>
        void Visit(Visual3D visual, Action<Motion> action)
        {
            if (visual is not ModelVisual3D mv) return;
            // Visuals whose content was not built through Shown have no entry and are skipped.
            if (mv.Content is Model3D model && _motion.TryGetValue(model, out var m)) action(m);
            foreach (Visual3D child in mv.Children) Visit(child, action);
        }

        /// <summary>Triangles currently drawn in the view, with a material.</summary>
        public int DrawnTriangles()
        {
            // Counts every drawn mesh in the viewport's children, the lights included, for display
            // or logging.
            int n = 0;
            foreach (Visual3D v in _view.Children) Count(v, ref n);
            return n;
        }
        /// <summary>
        /// Sums the triangles of every mesh model that has a front or back material. A copy with
        /// both cleared by Apply is not drawn, so it is not counted.
        /// </summary>
        static void Count(Model3D model, ref int n)
        {
            switch (model)
            {
                case null: return;
                case Model3DGroup g: foreach (var c in g.Children) Count(c, ref n); break;
                // Indexed meshes count index triples. Unindexed ones count position triples, so
                // 300 positions without indices count as 100 triangles.
                case GeometryModel3D geo when geo.Geometry is MeshGeometry3D mg
                    && (geo.Material != null || geo.BackMaterial != null):
                    n += (mg.TriangleIndices.Count > 0 ? mg.TriangleIndices.Count : mg.Positions.Count) / 3;
                    break;
            }
        }
        /// <summary>
        /// Recurses through visual containers and UI element wrappers down to their models.
        /// </summary>
        static void Count(Visual3D v, ref int n)
        {
            if (v is ModelVisual3D mv)
            {
                Count(mv.Content, ref n);
                foreach (Visual3D c in mv.Children) Count(c, ref n);
            }
            else if (v is ModelUIElement3D ui) Count(ui.Model, ref n);
            else if (v is ContainerUIElement3D cu)
                foreach (Visual3D c in cu.Children) Count(c, ref n);
        }

        /// <summary>
        /// Turning on hooks the per-frame handler, turning off unhooks it and raises SpinStopped. A
        /// repeat call with the same state does nothing.
        /// </summary>
        public void Spin(bool on)
        {
            if (on == _spinning) return;
            _spinning = on;
            // Cleared, so the first frame after a start only records the time and does not turn by
            // the gap since the last spin.
            _spinLast = default;
            if (on) System.Windows.Media.CompositionTarget.Rendering += OnSpinFrame;
            else
            {
                System.Windows.Media.CompositionTarget.Rendering -= OnSpinFrame;
                SpinStopped?.Invoke();
            }
        }

        /// <summary>
        /// Turns the camera by the time since the last frame, at SpinDegreesPerSecond.
        /// </summary>
        void OnSpinFrame(object sender, EventArgs e)
        {
            var now = ((RenderingEventArgs)e).RenderingTime;
            // The first frame, or a frame whose time did not advance, only records the time.
            if (_spinLast == default || now <= _spinLast) { _spinLast = now; return; }
            double dt = (now - _spinLast).TotalSeconds;
            _spinLast = now;
            // A frame gap is capped at 0.1 s, so a stalled 0.5 s frame turns by 3° instead of 15°.
            Turn(SpinDegreesPerSecond * Math.Min(dt, 0.1));
        }

        // The turntable turns about the model's own vertical axis: height
        // through its centre, in the casting orientation rather than Z up.
        public (System.Windows.Media.Media3D.Point3D Centre, System.Windows.Media.Media3D.Vector3D Axis) TurnAxis()
        {
            // The axis is +Z in the normal view or CastUp in the cast view, passing through the
            // model's bounding-box centre; an empty model uses the origin.
            var b = _vm.Project.Source.GetBounds();
            var axis = ToCast(new Vector3D(0, 0, 1));
            axis.Normalize();
            // A default Point3D is the origin.
            return (b.IsEmpty ? default : Display.P(b.Center), axis);
        }

        /// <summary>
        /// Rotates the camera's position, look direction and up about the turn axis, by the
        /// negative of the given angle. The lights are rotated by the same running total.
        /// </summary>
        void Turn(double degrees)
        {
            var cam = _view.Camera;
            if (cam == null) return;
            var (centre, axis) = TurnAxis();
            // The rotation is centred on the model, so the camera orbits it rather than turning in
            // place.
            var m = new RotateTransform3D(new AxisAngleRotation3D(axis, -degrees), centre).Value;
            cam.Position = m.Transform(cam.Position);
            cam.LookDirection = m.Transform(cam.LookDirection);
            cam.UpDirection = m.Transform(cam.UpDirection);
            // The lights turn on the same axis, by the same amount, so the
            // lighting stays fixed relative to the camera.
            _lightTurn -= degrees;
            // Directional lights depend only on direction, so rotating them about the origin is
            // enough; the running total keeps them in step with the camera since the last reset.
            _lights.Transform = new RotateTransform3D(new AxisAngleRotation3D(axis, _lightTurn));
        }

        /// <summary>
        /// Sum of all turns since the last SetView, in degrees.
        /// </summary>
        double _lightTurn;
        /// <summary>
        /// Puts the lights back to their built directions; SetView calls it so a new view starts
        /// with the lights unturned.
        /// </summary>
        void ResetLights()
        {
            _lightTurn = 0;
            _lights.Transform = Transform3D.Identity;
        }

        /// <summary>
        /// Runs an action at full geometry. Capture and picking read the drawn
        /// meshes, so a recording made while spinning would show and select the
        /// cheap version without this.
        /// </summary>
        public T WithFullView<T>(Func<T> action)
        {
            // Forces full geometry for the duration of the action and restores the previous motion
            // state afterwards, even if the action throws. Materials are switched only when motion
            // was on.
            bool was = _moving;
            _moving = false;
            if (was) ApplyMotion();
            try { return action(); } finally { _moving = was; if (was) ApplyMotion(); }
        }
    }
}
