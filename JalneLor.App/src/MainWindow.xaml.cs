using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using JalneLor.App.ViewModels;
using HelixToolkit.Wpf;

namespace JalneLor.App;

public partial class MainWindow : Window
{
    // Insertions that can be grabbed and moved directly on the 3D model
    private Guid? _insertDrag;                 // the piece being dragged
    private Core.Geometry.Vec3 _insertPlane;   // its vertical plane, for moving it freely in the air
    private bool _insertMoved;                 // the threshold has been crossed: a press without movement never moves it
    private System.Windows.Point _rightDown;   // where the right button was pressed: holding it and turning the view moves nothing
    private Guid? _rightInsert;                // the piece under the cursor at that moment, if there is one
    private bool _rightArmed;
    private const int VideoFps = 30;
    private static readonly int VideoSeconds = (int)Math.Round(12.0);   // duration of the video of the piece
    private const int ShotWidth = 1920, ShotHeight = 1080;              // same size for the photo and the video (HD)
    /// <summary>
    /// -1 means no ring is being dragged.
    /// </summary>
    private int _ringDrag = -1;                // which performance ring is being dragged (axis index)

    // Recording the video takes a while (several hundred frames): the user can cancel it at any time, the window stays free
    private System.Threading.CancellationTokenSource? _videoCancel;

    // Users of the studio view, and the background recomputed after the camera moves
    private int _studioUsers;
    private int _studioVersion;
    private DispatcherTimer? _studioTimer;

    // The studio background being computed: a photo or a video waits for it
    private System.Threading.Tasks.Task _studioReady = System.Threading.Tasks.Task.CompletedTask;

    private MainViewModel _vm;
    private readonly JalneLor.App.ViewModels.ShellViewModel _shell = new();
    private readonly Scene.SceneController _scene;

    private Core.Casting.PlacedFeature? _drag;
    private (Core.Casting.PlacedFeature feature, int handle)? _handleDrag;
    private bool _dragMoved;
    private Point _downPoint;
    private bool _downOnEmpty;
    private bool _closeAllowed;
    private bool _closeAsking;

    public MainWindow()
    {
        InitializeComponent();
        // The work panel and the navigation bar follow the size of the window
        SizeChanged += (_, _) => UpdatePanelWidth();
        _vm = _shell.Active;
        DataContext = _vm;
        TabBar.DataContext = _shell;
        ProjectsOverlay.DataContext = _shell;
        DialogOverlay.DataContext = _shell;
        AccountOverlay.DataContext = _shell;
        AccountButton.DataContext = _shell;
        CloudOverlay.DataContext = _shell;
        CloudButton.DataContext = _shell;
        _shell.CaptureThumbnail = CaptureThumbnail;
        _shell.RequestClose = Close;
        UpdateOverlay.DataContext = _shell;
        UpdateButton.DataContext = _shell;
        UpdatePanelButton.DataContext = _shell;
        if (Application.Current != null)
        {
            Application.Current.SessionEnding += (_, _) =>
            {
                // The system is shutting down: the work is kept and the window closes without asking
                _shell.AutosaveNow();
                _shell.OnSessionEnding();
                // Lets the OnClosing that follows close without asking.
                _closeAllowed = true;
            };
        }
        Title = Core.I18n.Loc.T("RaptorFab3d · version {0}", MainViewModel.Version);
        VersionText.Text = "v" + MainViewModel.Version;

        _scene = new Scene.SceneController(View, _vm);

        // The pointer is given to us by hit-testing: the view does not catch it. The clipping of the view is removed, otherwise the model
        // vanishes from the view when the workshop panel covers part of it.
        View.Viewport.IsHitTestVisible = false;
        View.Viewport.ClipToBounds = false;

        // For the camera to stay smooth on a big model: the 3D layer is cached as an image
        View.Viewport.CacheMode = new System.Windows.Media.BitmapCache { SnapsToDevicePixels = true };

        View.PreviewMouseLeftButtonDown += OnViewMouseDown;
        View.PreviewMouseMove += OnViewMouseMove;
        View.PreviewMouseLeftButtonUp += OnViewMouseUp;
        View.MouseLeave += (_, _) =>
        {
            if (_drag == null && _handleDrag == null)
                _scene.ShowCursor(null, Core.Geometry.Vec3.UnitZ);
        };
        HookInsertMouse();
        HookShowcase();

        PreviewKeyDown += OnKey;
        _vm.PropertyChanged += OnVmChanged;
        _shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.Active))
                SwitchTo(_shell.Active);
        };

        // Memory used by the program, refreshed every 2 s
        var mem = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(2), DispatcherPriority.Background,
            (_, _) => RefreshMemory(), Dispatcher);
        mem.Start();
        RefreshMemory();
        WatchSmoothness();

        Loaded += (_, _) =>
        {
            _vm.Notify(SceneChange.Model | SceneChange.Inner | SceneChange.Features |
                       SceneChange.Simulation | SceneChange.Result | SceneChange.CutPreview);
            _scene.SetView("3D");
            // Files passed on the command line are opened
            _shell.StartAsync(Environment.GetCommandLineArgs().Skip(1).ToArray());
            // Licence check
            Licensing.AppLicense.Current.Start(Dispatcher);
        };
        // Updates are looked for once the window is on screen
        ContentRendered += (_, _) => _shell.StartUpdates(Dispatcher);
    }

    /// <summary>
    /// async void: WPF reads e.Cancel when this method returns at its first await, so the cancel
    /// must be set before awaiting.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        // Closing is held until the shell confirms it
        if (_closeAllowed)
        {
            base.OnClosing(e);
            return;
        }
        // Every close that the shell has not confirmed is refused here first.
        e.Cancel = true;
        // A second close request while the question is open is ignored and stays cancelled.
        if (_closeAsking) return;
        _closeAsking = true;
        try
        {
            if (await _shell.ConfirmCloseAsync())
            {
                // Set before closing again, so the next OnClosing goes straight to the base
                // handler.
                _closeAllowed = true;
                // Closing right away would be a reentrancy: whatever cancellation or clean-up is scheduled completes on the UI
                // thread, while this one is still blocked in Window.Close()
                await Dispatcher.InvokeAsync(Close);
            }
        }
        finally { _closeAsking = false; }
    }

    protected override void OnClosed(EventArgs e)
    {
        _shell.OnWindowClosed();
        base.OnClosed(e);
    }

    private Func<byte[]?> CaptureThumbnail() => Scene.ThumbnailShot.Take(View, TryFindResource("StageBrush") as System.Windows.Media.Brush);

    /// <summary>Watches for freezes: any stretch above 330 ms between two ticks of the interface clock
    /// is recorded together with what was happening at that moment (workflow step, busy task).</summary>
    private void WatchSmoothness()
    {
        // Does the graphics card render the 3D view (tier 2)? 0 = software rendering on the processor
        int tier = System.Windows.Media.RenderCapability.Tier >> 16;
        // Bytes / 1.073741824e9 (2^30) gives the figure in Go.
        App.LogPerf($"Démarrage {MainViewModel.Version} : affichage niveau {tier} (2 = carte graphique), {Environment.ProcessorCount} cœurs, {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1.073741824e9:0.0} Go, " +
                $"Windows {Environment.OSVersion.Version}");
        if (tier < 2)
        {
            Dispatcher.BeginInvoke(new Action(() => _vm.ShowToast(
                Core.I18n.Loc.T("La vue 3D n'utilise pas pleinement la carte graphique : l'application sera lente. Mettez à jour le pilote graphique ; sur un portable à deux cartes, choisissez « Performances élevées » pour RaptorFab3d dans Paramètres > Système > Écran > Graphiques."),
                15000)), DispatcherPriority.ApplicationIdle);
        }
        var clock = new System.Diagnostics.Stopwatch();
        long last = 0;
        // The clock starts only on ContentRendered, so startup work is not counted as a freeze.
        var watch = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Input, (_, _) =>
        {
            long now = clock.ElapsedMilliseconds;
            // The timer should tick every 100 ms. Ticks 550 ms apart give late = 450, which is
            // above 330 and is logged.
            long late = now - last - 100;
            last = now;
            if (late > 330)
                App.LogPerf($"Interface occupée {late} ms · étape {_vm.CurrentStep} · {_vm.PillTitle}" +
                            (_vm.IsBusy ? " · tâche bloquante" : ""));
        }, Dispatcher);

        // Operations of the dispatcher that take more than 300 ms
        var started = new System.Collections.Generic.Dictionary<DispatcherOperation, long>();
        // Each start is paired with its completion or abort, which removes the entry, so the
        // dictionaries do not keep growing.
        Dispatcher.Hooks.OperationStarted += (_, e) => started[e.Operation] = System.Diagnostics.Stopwatch.GetTimestamp();
        Dispatcher.Hooks.OperationCompleted += (_, e) =>
        {
            // Operations started before these hooks were added have no entry and are skipped.
            if (!started.Remove(e.Operation, out long t)) return;
            double ms = System.Diagnostics.Stopwatch.GetElapsedTime(t).TotalMilliseconds;
            if (ms > 300) App.LogPerf($"Traitement de {ms:0} ms : {Describe(e.Operation)}");
        };
        Dispatcher.Hooks.OperationAborted += (_, e) => started.Remove(e.Operation);

        // Input that takes more than 300 ms to process: what the user did and the element it touches
        var inputs = new System.Collections.Generic.Dictionary<StagingAreaInputItem, long>();
        InputManager.Current.PreProcessInput += (_, e) => inputs[e.StagingItem] = System.Diagnostics.Stopwatch.GetTimestamp();
        InputManager.Current.PostProcessInput += (_, e) =>
        {
            if (!inputs.Remove(e.StagingItem, out long t)) return;
            double ms = System.Diagnostics.Stopwatch.GetElapsedTime(t).TotalMilliseconds;
            if (ms > 300 && e.StagingItem.Input.GetType().Name != "InputReportEventArgs")
                App.LogPerf($"Saisie de {ms:0} ms : {DescribeInput(e.StagingItem.Input)} · étape {_vm.CurrentStep}");
        };

        // Frame rate of the 3D view while the camera moves, measured over spells of 3 s
        var moveClock = System.Diagnostics.Stopwatch.StartNew();
        long moveStart = -1, lastMove = 0;
        int frames = 0;
        TimeSpan lastFrame = TimeSpan.Zero;
        View.CameraChanged += (_, _) =>
        {
            long now = moveClock.ElapsedMilliseconds;
            // A pause over 300 ms between camera changes starts a new measuring spell.
            if (moveStart < 0 || now - lastMove > 300) { moveStart = now; frames = 0; }
            lastMove = now;
        };
        System.Windows.Media.CompositionTarget.Rendering += (_, e) =>
        {
            // Rendering can fire without a new frame: the same RenderingTime is counted only once.
            if (moveStart < 0 || e is not System.Windows.Media.RenderingEventArgs r || r.RenderingTime == lastFrame) return;
            lastFrame = r.RenderingTime;
            long now = moveClock.ElapsedMilliseconds;
            if (now - lastMove > 300) { moveStart = -1; return; }   // the movement is over
            frames++;
            long ms = now - moveStart;
            // Example: 60 frames over 3000 ms give 20 images/s, below 24, which is logged. The
            // spell then starts over.
            if (ms < 3000) return;
            double fps = frames * 1000.0 / ms;
            if (fps < 24)
                App.LogPerf($"Vue 3D : {fps:0} images/s en mouvement · {_scene.DrawnTriangles()} triangles dessinés" +
                            (_scene.Moving ? " (vue allégée)" : "") + $" · étape {_vm.CurrentStep}" + (_vm.XRay ? " · rayons X" : ""));
            moveStart = now; frames = 0;
        };

        ContentRendered += (_, _) =>
        {
            // ContentRendered can fire more than once: the launch time is logged and the clocks
            // are started only the first time.
            if (clock.IsRunning) return;
            // Time measured from the actual launch of the process, including display — for comparison with the other runs in the journal
            try { App.LogPerf($"Fenêtre affichée {(DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalSeconds:0.0} s après le lancement"); }
            catch (InvalidOperationException) { }
            clock.Start();
            watch.Start();
        };
    }

    /// <summary>What an operation of the dispatcher does: for a timer, the handler of its Tick; for an async continuation,
    /// the method it resumes.</summary>
    private static string Describe(DispatcherOperation op)
    {
        static string Name(Delegate d)
        {
            // A timer's callback: name its Tick handler
            if (d.Target is DispatcherTimer dt && TimerTick?.GetValue(dt) is Delegate tick && tick.GetInvocationList() is [var inner, ..])
                return "minuterie " + Name(inner);
            var owner = d.Target?.GetType().FullName ?? "";
            // A type name of the form Outer+<Method>d__N is reported as Outer.Method (suite).
            var async = System.Text.RegularExpressions.Regex.Match(owner, @"([\w`]+)\+<(\w+)>d__");
            if (async.Success) return async.Groups[1].Value + "." + async.Groups[2].Value + " (suite)";
            var type = d.Method.DeclaringType;
            while (type != null && type.Name.StartsWith('<') && type.DeclaringType != null) type = type.DeclaringType;
            return type?.Name + "." + d.Method.Name;
        }
        try
        {
            // A timer tick: the operation's argument is the timer
            if (OperationArgs?.GetValue(op) is DispatcherTimer t
                && TimerTick?.GetValue(t) is Delegate tick
                && tick.GetInvocationList() is [var d, ..])
            {
                return $"minuterie {Name(d)} · priorité {op.Priority}";
            }
            var method = OperationMethod?.GetValue(op) as Delegate;
            string task = method is not null ? Name(method) : "?";
            // When the argument is itself a delegate, it is the code actually run and is shown
            // after the arrow.
            if (OperationArgs?.GetValue(op) is Delegate via) task += " → " + Name(via);
            return $"{task} · priorité {op.Priority}";
        }
        catch (Exception) { return $"? · priorité {op.Priority}"; }   // internal fields not readable
    }
    private static readonly System.Reflection.FieldInfo? OperationMethod =
        typeof(DispatcherOperation).GetField("_method", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    private static readonly System.Reflection.FieldInfo? TimerTick =
        typeof(DispatcherTimer).GetField("Tick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    private static readonly System.Reflection.FieldInfo? OperationArgs =
        typeof(DispatcherOperation).GetField("_args", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    /// <summary>What the user did: the routed event, the element it touches and its label.</summary>
    private static string DescribeInput(InputEventArgs e)
    {
        try
        {
            string what = e.RoutedEvent?.Name ?? e.GetType().Name;
            if (e is KeyEventArgs key) what += " " + (key.Key == Key.System ? key.SystemKey : key.Key);

            string? name = null;
            DependencyObject? src = e.OriginalSource as DependencyObject;
            // Visual and 3D elements are walked through the visual tree, other elements through
            // the logical tree.
            for (var d = src; d != null; d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d) : System.Windows.LogicalTreeHelper.GetParent(d))
            {
                name = d switch
                {
                    System.Windows.Controls.Primitives.ButtonBase b =>
                        b.Content as string ?? FirstText(b) ?? System.Windows.Automation.AutomationProperties.GetName(b),
                    System.Windows.Controls.Slider s => "curseur " + (FirstText(System.Windows.Media.VisualTreeHelper.GetParent(s)) ?? s.Name),
                    System.Windows.Controls.TextBox t => "case " + (System.Windows.Automation.AutomationProperties.GetName(t) is { Length: > 0 } n ? n : t.Name),
                    HelixToolkit.Wpf.HelixViewport3D => "vue 3D",
                    _ => null,
                };
                // The nearest ancestor with a readable label wins.
                if (!string.IsNullOrWhiteSpace(name)) return what + " sur « " + name.Trim() + " »";
            }
            return what + " (" + (src?.GetType().Name ?? "?") + ")";
        }
        catch (Exception) { return e.RoutedEvent?.Name ?? "?"; }
    }

    /// <summary>The first text an element really shows (a button's label sits in its template).</summary>
    private static string? FirstText(DependencyObject? d)
    {
        // Depth-first: the first non-empty TextBlock in the template is the label.
        if (d is System.Windows.Controls.TextBlock { Text.Length: > 0 } text) return text.Text;
        if (d is not (System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)) return null;
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < n; i++)
            if (FirstText(System.Windows.Media.VisualTreeHelper.GetChild(d, i)) is { } t) return t;
        return null;
    }

    private void RefreshMemory()
    {
        try
        {
            // What the process really uses right now (its working set)
            using var proc = System.Diagnostics.Process.GetCurrentProcess();
            // One decimal below 10 Go
            double used = proc.WorkingSet64 / 1.073741824e9;
            double total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1.073741824e9;
            // Example: 3.46 shows "3.5", 12.3 shows "12".
            string shown = used.ToString(used < 10 ? "0.0" : "0");
            // A total of 0 or less shows only the amount used.
            MemoryText.Text = total > 0 ? Core.I18n.Loc.T("{0} / {1:0} Go", shown, total) : Core.I18n.Loc.T("{0} Go", shown);
            MemoryText.ToolTip = total > 0
                ? Core.I18n.Loc.T("Mémoire : {0} Go utilisés sur {1:0} Go", shown, total)
                : Core.I18n.Loc.T("Mémoire : {0} Go utilisés", shown);
        }
        catch (Exception) { MemoryText.Text = ""; MemoryText.ToolTip = null; }
    }

    /// <summary>React to model changes.</summary>
    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnShowcaseVmChanged(e.PropertyName);
        if (e.PropertyName == nameof(MainViewModel.CurrentStep))
        {
            PanelScroll.ScrollToTop();
            UpdatePanelWidth();
        }
        // The section plane keeps the side facing the camera
        if ((e.PropertyName == nameof(MainViewModel.SectionOn) && _vm.SectionOn) ||
            e.PropertyName == nameof(MainViewModel.SectionAxis))
            _vm.SectionFlip = !_scene.CameraOnPositiveSide(_vm.SectionNormal);
        if (e.PropertyName is nameof(MainViewModel.IsPlacing) or nameof(MainViewModel.CurrentStep)
            or nameof(MainViewModel.InsertTool) or nameof(MainViewModel.Carried))
        {
            View.Cursor = _vm.IsPlacing ? Cursors.Cross
                : (_vm.IsCarryTool || _vm.Carried != null) ? System.Windows.Input.Cursors.SizeAll
                : Cursors.Arrow;
            if (!_vm.IsPlacing) _scene.ShowCursor(null, Core.Geometry.Vec3.UnitZ);
        }
    }

    /// <summary>Width of the work panel: on a wide screen, the panel gets more room.</summary>
    private void UpdatePanelWidth()
    {
        double width = ActualWidth >= 1500 ? 440 : ActualWidth >= 1300 ? 420 : 400;
        // Setting the width only when it really changes avoids relayout on every resize.
        if (Math.Abs(PanelColumn.Width.Value - width) > 0.5)
            PanelColumn.Width = new System.Windows.GridLength(width);
        UpdateRailDensity();
    }

    /// <summary>On a small window, the navigation bar gets shorter; on a very small one, the labels are hidden to leave the work area to the 3D view.</summary>
    private int _railDensity = -1;
    private void UpdateRailDensity()
    {
        // Height of 1010 or more gives density 0 (largest), 860 to 1009 gives 1, and below that
        // gives 2, which also hides the labels.
        int density = ActualHeight >= 1010 ? 0 : ActualHeight >= 860 ? 1 : 2;
        // The resources are replaced only when the density changes, not on every resize.
        if (density == _railDensity) return;
        _railDensity = density;
        Resources["RailBox"] = density switch { 1 => 38.0, 0 => 48.0, _ => 40.0 };
        Resources["RailSquare"] = density switch { 1 => 32.0, 0 => 40.0, _ => 34.0 };
        Resources["RailIcon"] = density switch { 1 => 18.0, 0 => 21.0, _ => 19.0 };
        Resources["RailLogo"] = density == 0 ? 40.0 : 32.0;
        Resources["RailPad"] = density switch
        {
            1 => new Thickness(2, 4, 2, 3),
            0 => new Thickness(2, 7, 2, 6),
            _ => new Thickness(2, 3, 2, 3),
        };
        Resources["RailLabel"] = density == 2 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Switches the window to another project tab: the project left keeps its camera, the other one goes on
    /// running behind.</summary>
    private void SwitchTo(MainViewModel next)
    {
        if (ReferenceEquals(next, _vm)) return;
        // Any drag is ended on the project being left, before it is unhooked.
        EndDrag();
        _vm.Spin = false;
        // The camera on screen belongs to the project being left
        if (View.Camera is { } cam)
            _vm.CameraState = new CameraState(cam.Position, cam.LookDirection, cam.UpDirection);
        _vm.IsPlacing = false;
        // Unhooked first so the tab left behind no longer drives this window.
        _vm.PropertyChanged -= OnVmChanged;
        _vm = next;
        DataContext = next;
        next.PropertyChanged += OnVmChanged;
        _scene.Attach(next);
        View.Cursor = Cursors.Arrow;
        PanelScroll.ScrollToTop();
        UpdatePanelWidth();
        // A project opened for the first time has no saved camera and gets the default 3D view.
        if (next.CameraState is CameraState saved && View.Camera is { } cam2)
        { cam2.Position = saved.Position; cam2.LookDirection = saved.Look; cam2.UpDirection = saved.Up; }
        else _scene.SetView("3D");
    }

    private void OnViewButton(object sender, RoutedEventArgs e)
    {
        string view = (sender as FrameworkElement)?.Tag as string ?? "3D";
        if (view == "Zoom") _scene.ZoomExtents(); else _scene.SetView(view);
    }

    /// <summary>Left press on the 3D view: drops a carried feature, grabs an insertion, places a feature,
    /// or grabs a handle or a feature. A press on empty space may clear the selection on release.</summary>
    private void OnViewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_vm.IsBusy) return;
        Point pt = e.GetPosition(View.Viewport);
        _downPoint = pt;
        _downOnEmpty = false;
        // A carried feature takes precedence over everything else: this press only drops it.
        if (_vm.Carried != null) { _vm.DropCarry(); e.Handled = true; return; }
        if (InsertMouseDown(pt, e)) return;

        if (_vm.IsPlacing && _vm.CanPlace)
        {
            // A branch starts from the sprue or the branch that is clicked
            if (_vm.PlacingBranch && _scene.HitFeature(pt) is Core.Casting.Sprue or Core.Casting.Branch)
            {
                _vm.ChooseBranchOrigin(_scene.HitFeature(pt));
                e.Handled = true;
                return;
            }
            if (_scene.HitModel(pt, false) is { } hit)
            {
                _vm.PlaceAt(hit.Item1, hit.Item2);
                e.Handled = true;
            }
            return;
        }

        if (_scene.HitHandle(pt) is { } handle)
        {
            _vm.SelectHandle(handle.Item1, handle.Item2);
            _vm.BeginGesture();
            _handleDrag = handle;
            _dragMoved = false;
            View.CaptureMouse();
            e.Handled = true;
            return;
        }

        var feature = _scene.HitFeature(pt);
        // A branch is only selected: it is moved by its handles
        if (feature is Core.Casting.Branch) { _vm.Select(feature); return; }
        if (feature != null)
        {
            _vm.Select(feature);
            _vm.BeginGesture();
            _drag = feature;
            _dragMoved = false;
            View.CaptureMouse();
            e.Handled = true;
            return;
        }
        // Left unhandled so the camera can still turn. The release decides whether this was a
        // click.
        _downOnEmpty = true;
    }

    private void OnViewMouseMove(object sender, MouseEventArgs e)
    {
        if (_vm.IsBusy) return;
        Point pt = e.GetPosition(View.Viewport);
        if (InsertMouseMove(pt, e)) return;

        // A carried feature follows the pointer over the model; with a button held the camera moves instead
        if (_vm.Carried is { } carried)
        {
            // With a button held the camera moves, and the carried feature stays where it is.
            if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed) return;
            if (_scene.HitModel(pt, false) is { } hit)
                _vm.MoveFeature(carried, hit.Item1, hit.Item2);
            return;
        }

        if (_handleDrag is { } dragged)
        {
            if (e.LeftButton != MouseButtonState.Pressed) { EndDrag(); return; }
            // Under 3 pixels from the press, nothing moves: a press without movement only selects.
            if (!_dragMoved && (pt - _downPoint).Length < 3) return;
            _dragMoved = true;
            DragHandle(dragged.feature, dragged.handle, pt);
            e.Handled = true;
            return;
        }

        if (_drag != null)
        {
            if (e.LeftButton != MouseButtonState.Pressed) { EndDrag(); return; }
            if (!_dragMoved && (pt - _downPoint).Length < 3) return;
            // Off the model the feature stays put, and the drag does not yet count as a move.
            if (_scene.HitModel(pt, false) is not { } on) return;
            _dragMoved = true;
            _vm.MoveFeature(_drag, on.Item1, on.Item2);
            e.Handled = true;
            return;
        }

        // While placing, a marker shows where the feature would go
        if (_vm.IsPlacing && _vm.CanPlace
            && e.LeftButton != MouseButtonState.Pressed && e.RightButton != MouseButtonState.Pressed)
        {
            if (_scene.HitModel(pt, false) is { } at)
                _scene.ShowCursor(at.Item1, at.Item2);
            else
                _scene.ShowCursor(null, Core.Geometry.Vec3.UnitZ);
        }
    }

    private void OnViewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (InsertMouseUp(e)) return;
        if (_drag != null || _handleDrag != null)
        {
            EndDrag();
            e.Handled = true;
            return;
        }
        // A click on empty space, without turning the view, clears the selection
        if (_downOnEmpty && (e.GetPosition(View.Viewport) - _downPoint).Length < 3)
            _vm.ClearSelection();
        _downOnEmpty = false;
    }

    /// <summary>Moves a handle: HandleTip aims the tip of a sprue; for a branch, HandleEnd is its end on the model, HandleStart its start
    /// (along its parent branch or its sprue) and 0.. its waypoints.</summary>
    private void DragHandle(Core.Casting.PlacedFeature f, int handle, Point pt)
    {
        switch (f)
        {
            case Core.Casting.Sprue sprue:
                // A handle that does not match the feature kind is ignored.
                if (handle == MainViewModel.HandleTip && _scene.PointFacingCamera(pt, sprue.Tip) is Core.Geometry.Vec3 tip)
                    _vm.AimSprueAt(sprue, tip);
                break;
            case Core.Casting.Branch branch:
                if (handle == MainViewModel.HandleEnd)
                {
                    if (_scene.HitModel(pt, false) is { } hit)
                        _vm.MoveBranchEnd(branch, hit.Item1, hit.Item2);
                }
                else if (handle == MainViewModel.HandleStart && branch.Parent != null)
                {
                    // On a child branch, the start is placed along the curve of its parent branch.
                    if (_scene.AlongCurve(pt, Core.Casting.BranchGeometry.Curve(branch.Parent, 0)) is double along)
                        _vm.MoveBranchStart(branch, along);
                }
                else if (handle == MainViewModel.HandleStart && branch.Sprue != null)
                {
                    // On a branch from a sprue, the start is a height along the sprue's axis.
                    if (_scene.AlongAxis(pt, branch.Sprue.Position, branch.Sprue.Normal) is double height)
                        _vm.MoveBranchStart(branch, height);
                }
                else if (handle >= 0 && handle < branch.Waypoints.Count
                         && _scene.PointFacingCamera(pt, branch.Waypoints[handle]) is Core.Geometry.Vec3 point)
                {
                    _vm.MoveBranchPoint(branch, handle, point);
                }
                break;
        }
    }

    /// <summary>Ends any drag in progress (features, handles and insertions) and gives the mouse back.</summary>
    private void EndDrag()
    {
        // EndGesture only closes a gesture that BeginGesture opened for a feature or handle.
        if (_drag != null || _handleDrag != null) _vm.EndGesture();
        _drag = null;
        _handleDrag = null;
        // An insertion drag ended this way is cancelled, which restores the piece.
        CancelInsertMouse();
        if (View.IsMouseCaptured) View.ReleaseMouseCapture();
    }

    /// <summary>Zooms towards the point of the model under the pointer, otherwise towards the point of the view under it.</summary>
    private void ZoomAt(MouseWheelEventArgs e)
    {
        var controller = View.CameraController;
        if (controller == null || !controller.IsZoomEnabled) return;
        Point pt = e.GetPosition(View.Viewport);
        // The sign is reversed and scaled: one notch (+120) gives -0.12.
        double delta = -e.Delta * 0.001;
        if (_scene.HitModel(pt, true) is { } hit)
            controller.AddZoomForce(delta, new System.Windows.Media.Media3D.Point3D(hit.Item1.X, hit.Item1.Y, hit.Item1.Z));
        else if (Viewport3DHelper.UnProject(View.Viewport, pt) is System.Windows.Media.Media3D.Point3D at)
            controller.AddZoomForce(delta, at);
        else
            controller.AddZoomForce(delta);
        e.Handled = true;
    }

    /// <summary>
    /// Pressing on an insertion starts moving it; with the Rotate tool, pressing on a ring starts turning it.
    /// Returns false when the press is left to the rest of the view.
    /// </summary>
    private bool InsertMouseDown(Point pt, MouseButtonEventArgs e)
    {
        // Insertions are handled only on the Model step and never while placing a feature.
        if (_vm.CurrentStep != Step.Modele || _vm.IsPlacing) return false;

        // Carry: a click drops the carried piece where it is
        if (_vm.InsertTool == InsertTool.Carry) { _vm.DropCarried(); e.Handled = true; return true; }

        if (_scene.Ray(pt) is not { } ray) return false;

        // Rotation: grab a ring instead of the piece
        if (_vm.InsertTool == InsertTool.Rotate && _scene.HitRing(pt) is int axis
            && _vm.BeginRing(axis, ray.Origin, ray.Dir))
        {
            _ringDrag = axis;
            View.CaptureMouse();
            e.Handled = true;
            return true;
        }

        // Otherwise: grab the piece and move it along its vertical plane (the pointer does not jump from its center)
        if (_scene.HitInsert(pt) is not Guid id) return false;
        // If no centre or facing point can be found, the press goes on to the rest of the view.
        if (_scene.InsertCenter(id) is not Core.Geometry.Vec3 center) return false;
        if (_scene.PointFacingCamera(pt, center) is not Core.Geometry.Vec3 facing) return false;
        // The Shift state is read at the press and passed along with it.
        _vm.BeginInsertDrag(id, facing, ray.Origin, ray.Dir, Shift);
        _insertDrag = id;
        _insertPlane = center;
        _insertMoved = false;
        View.CaptureMouse();
        e.Handled = true;
        return true;
    }

    private static bool Shift => Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

    private bool InsertMouseMove(Point pt, MouseEventArgs e)
    {
        if (_ringDrag >= 0)
        {
            if (e.LeftButton != MouseButtonState.Pressed) { EndInsertMouse(); return true; }
            if (_scene.Ray(pt) is { } rray)
                _vm.DragRing(rray.Origin, rray.Dir, Shift);
            e.Handled = true;
            return true;
        }
        if (_insertDrag != null)
        {
            if (e.LeftButton != MouseButtonState.Pressed) { EndInsertMouse(); return true; }
            e.Handled = true;
            if (!_insertMoved && (pt - _downPoint).Length < 3) return true;   // a press without movement only selects
            _insertMoved = true;
            if (_vm.InsertDragFree)
            {
                // Free in the air: along the vertical plane of the piece
                if (_scene.PointFacingCamera(pt, _insertPlane) is Core.Geometry.Vec3 facing)
                    _vm.DragInsertFree(facing, magnet: !Shift);
            }
            else if (_scene.Ray(pt) is { } iray)
                // Otherwise it slides along the surface under the cursor
                _vm.DragInsertOnSurface(iray.Origin, iray.Dir);
            return true;
        }

        // A piece taken up with the Carry tool follows the pointer while hovering over the scene, without a button
        // held (holding one is a camera move then)
        if (_vm.InsertTool == InsertTool.Carry
            && e.LeftButton != MouseButtonState.Pressed && e.RightButton != MouseButtonState.Pressed)
        {
            if (_scene.Ray(pt) is { } ray2 && _vm.LiveInsert is { } live
                && _scene.PointFacingCamera(pt, live.Center) is Core.Geometry.Vec3 planeAt)
                _vm.CarryTo(ray2.Origin, ray2.Dir, planeAt);
            // In Carry mode hovering is always consumed, so the placement marker and feature
            // carrying below never run.
            return true;
        }

        return false;
    }

    private bool InsertMouseUp(MouseButtonEventArgs e)
    {
        if (_ringDrag < 0 && _insertDrag == null) return false;
        EndInsertMouse();
        e.Handled = true;
        return true;
    }

    private async System.Threading.Tasks.Task EndInsertMouse()
    {
        if (View.IsMouseCaptured) View.ReleaseMouseCapture();
        // The fields are cleared before awaiting, so a press arriving during the await starts a
        // fresh drag.
        if (_ringDrag >= 0) { _ringDrag = -1; await _vm.EndRing(); }
        if (_insertDrag != null) { _insertDrag = null; await _vm.EndInsertDrag(); }
    }

    /// <summary>Abort: restores the insertion to what it was when the drag started.</summary>
    private void CancelInsertMouse()
    {
        // Without an insertion drag or ring drag in progress, nothing is restored.
        if (_ringDrag < 0 && _insertDrag == null) return;
        _ringDrag = -1;
        _insertDrag = null;
        _vm.CancelInsertTool();
        if (View.IsMouseCaptured) View.ReleaseMouseCapture();
    }

    /// <summary>Right button on the 3D view: a piece's menu on release without movement — holding it and orbiting around the
    /// model never opens a menu.</summary>
    private void OnViewRightDown(object sender, MouseButtonEventArgs e)
    {
        _rightArmed = false;
        _rightInsert = null;
        if (_vm.IsBusy || _vm.CurrentStep != Step.Modele) return;
        _rightDown = e.GetPosition(View.Viewport);
        // In Carry mode a right press stops the tool and never arms a menu.
        if (_vm.InsertTool == InsertTool.Carry) { _vm.EscapeInsert(); e.Handled = true; return; }   // stop already at the press
        _rightInsert = _scene.HitInsert(_rightDown);
        _rightArmed = _rightInsert != null;
    }

    private void OnViewRightUp(object sender, MouseButtonEventArgs e)
    {
        if (!_rightArmed || _rightInsert is not Guid id) return;
        _rightArmed = false;
        // Moved 4 pixels or more: the view was being turned.
        if ((e.GetPosition(View.Viewport) - _rightDown).Length >= 4) return;   // the view was turned: no menu
        // The menu opens after the release completes, otherwise WPF sends the click to the menu's window
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => ShowInsertMenu(id));
    }

    private System.Windows.Controls.MenuItem Item(string header, string? icon, System.Windows.Input.ICommand command,
                                             object? parameter = null, bool isChecked = false)
    {
        var m = new System.Windows.Controls.MenuItem
        {
            Header = header,
            Command = command,
            CommandParameter = parameter,
            IsChecked = isChecked,
        };
        if (icon != null)
            m.Icon = new System.Windows.Controls.TextBlock
            {
                Text = icon, FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"), FontSize = 14,
            };
        return m;
    }

    /// <summary>Context menu of an insertion: it opens from itself, without going back through the Model editing tab
    /// and its tools.</summary>
    private void ShowInsertMenu(Guid id)
    {
        if (_vm.IsBusy || _vm.CurrentStep != Step.Modele) return;
        _vm.SelectInsert(id);
        if (_vm.SelectedInsert is not { } p) return;

        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = View,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
        };
        var items = menu.Items;
        items.Add(new System.Windows.Controls.MenuItem
        {
            Header = p.Name + " · " + Core.I18n.Loc.T(p.Attached ? "collée au modèle" : "libre"),
            IsEnabled = false,
            FontWeight = FontWeights.SemiBold,
        });
        items.Add(new System.Windows.Controls.Separator());

        items.Add(Item(Core.I18n.Loc.T("Déplacer sur le modèle"), "\uE7C2", _vm.MoveInsertCommand));

        // The size: a sub-menu, because the range (¼ to ×4) does not fit into a flat menu
        var size = new System.Windows.Controls.MenuItem { Header = Core.I18n.Loc.T("Agrandir / Réduire") };
        size.Icon = new System.Windows.Controls.TextBlock
        { Text = "\uE740", FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"), FontSize = 14 };
        size.Items.Add(Item(Core.I18n.Loc.T("À la molette (mode taille)"), "\uE9CE",
            _vm.ScaleInsertToolCommand, isChecked: _vm.IsScaleTool));
        size.Items.Add(Item(Core.I18n.Loc.T("Taille exacte en %…"), "\uE8EF",
            new RelayCommandLite(() => InspectorView.FocusInsertScale())));
        size.Items.Add(new System.Windows.Controls.Separator());
        size.Items.Add(Item(Core.I18n.Loc.T("Agrandir de 10 %"), null, _vm.ScaleInsertByCommand, "1.1"));
        size.Items.Add(Item(Core.I18n.Loc.T("Réduire de 10 %"), null, _vm.ScaleInsertByCommand,
            (1.0 / 1.1).ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
        size.Items.Add(Item(Core.I18n.Loc.T("Doubler (×2)"), null, _vm.ScaleInsertByCommand, "2"));
        size.Items.Add(Item(Core.I18n.Loc.T("Moitié (÷2)"), null, _vm.ScaleInsertByCommand, "0.5"));
        items.Add(size);

        items.Add(Item(Core.I18n.Loc.T("Retourner (l'autre face contre le modèle)"), "\uE8CB", _vm.FlipInsertCommand));

        // The orientation: a tool (the rings around the piece) or a reset reached from here
        items.Add(Item(Core.I18n.Loc.T("Incliner / Pivoter (anneaux X, Y, Z)"), "\uE7AD",
            _vm.RotateInsertToolCommand, isChecked: _vm.IsRotateTool));
        items.Add(Item(Core.I18n.Loc.T("Réinitialiser l'orientation"), "\uE72C", _vm.ResetInsertCommand));

        items.Add(new System.Windows.Controls.MenuItem
        {
            Header = Core.I18n.Loc.T("Épouser la forme du modèle"),
            IsCheckable = true, IsChecked = p.Conform,
            ToolTip = Core.I18n.Loc.T("Collée, la pièce prend la forme de la zone où elle est posée ; décochée, elle reste rigide"),
            Command = new RelayCommandLite(() => _vm.InsertConform = !p.Conform),
        });

        items.Add(new System.Windows.Controls.Separator());
        items.Add(p.Attached
            ? Item(Core.I18n.Loc.T("Détacher du modèle"), "\uE8C5", _vm.DetachInsertCommand)
            : Item(Core.I18n.Loc.T("Coller au modèle (point le plus proche)"), "\uE71B", _vm.AttachInsertCommand));
        items.Add(Item(Core.I18n.Loc.T("Supprimer"), "\uE74D", _vm.DeleteInsertCommand));
        menu.IsOpen = true;
    }

    /// <summary>
    /// The wheel resizes the selected insertion in size mode or with Ctrl held; otherwise the view zooms at the pointer.
    /// </summary>
    private void OnViewWheel(object sender, MouseWheelEventArgs e)
    {
        // Ctrl or size mode only resizes when a piece is selected on the Model step; otherwise the
        // wheel zooms.
        if (!_vm.IsBusy && _vm.CurrentStep == Step.Modele && _vm.SelectedInsert != null
            && (_vm.InsertTool == InsertTool.Scale
                || Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
        {
            _vm.WheelScaleInsert(e.Delta);
            e.Handled = true;
            return;
        }
        ZoomAt(e);
    }

    /// <summary>Showcase mode: the camera turns around the model by itself; the first press on the 3D view stops it.</summary>
    private void HookShowcase()
    {
        _scene.SpinStopped += () => _vm.Spin = false;
        // Any mouse button on the view stops the turntable.
        View.PreviewMouseDown += (_, _) => { if (_vm.Spin) _vm.Spin = false; };
    }

    private void OnShowcaseVmChanged(string? property)
    {
        if (property == nameof(MainViewModel.Spin)) _scene.Spin(_vm.Spin);
    }

    /// <summary>Filesystem-safe name (no path separator, no colon…).</summary>
    private static string SafeFileName(string value)
    {
        // Example: "A/B: C" becomes "A_B_ C". A name left blank after replacement falls back to
        // "RaptorFab3d".
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
        return string.IsNullOrWhiteSpace(value) ? "RaptorFab3d" : value.Trim();
    }

    /// <summary>Path of a new file in the user's folder of the given kind (Pictures, Videos…), creating it if needed.</summary>
    private static string OutputPath(Environment.SpecialFolder folder, string name, string extension)
    {
        string dir = System.IO.Path.Combine(Environment.GetFolderPath(folder), "RaptorFab3d");
        System.IO.Directory.CreateDirectory(dir);
        // The timestamp uses '-' instead of ':', which is not allowed in file names.
        return System.IO.Path.Combine(dir, $"{SafeFileName(name)} {DateTime.Now:yyyy-MM-dd HH-mm-ss}{extension}");
    }

    private static void ShowInFolder(string path)
    {
        // /select opens the folder with the file highlighted.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
        catch (Exception ex) { App.Log(ex); }
    }

    /// <summary>Saves an image of the current view in the studio setup, at the size of the video, and copies it to the clipboard.</summary>
    private async void OnCapture(object sender, RoutedEventArgs e)
    {
        // Held before the awaits so that the toast reaches the project that took the photo, even
        // after a tab switch.
        var vm = _vm;
        var shot = _scene.WithFullView(() => Scene.ThumbnailShot.Capture(View, TryFindResource("StageBrush") as System.Windows.Media.Brush));
        if (shot == null) return;
        var (center, axis) = _scene.TurnAxis();
        int width = ShotWidth, height = ShotHeight;
        string path = OutputPath(Environment.SpecialFolder.MyPictures, vm.Project.DisplayName, ".png");
        try
        {
            byte[] rgb;
            using (vm.Background(Core.I18n.Loc.T("Capture de la vue")))
            using (StudioView())
            {
                // Waits for the studio background started by StudioView (or by the latest camera
                // move), so the image is rendered in the studio setup.
                await _studioReady;
                rgb = await Task.Run(() =>
                {
                    byte[] data = shot.Render(width, height, 2, 0, V(center), V(axis));
                    System.IO.File.WriteAllBytes(path, Core.Geometry.Png.Encode(width, height, data));
                    return data;
                });
            }
            bool copied = false;
            try
            {
                // Rgb24 stride is 3 bytes per pixel: 1920 × 3 = 5760 bytes per row.
                Clipboard.SetImage(System.Windows.Media.Imaging.BitmapSource.Create(
                    width, height, 96, 96, System.Windows.Media.PixelFormats.Rgb24, null, rgb, width * 3));
                copied = true;
            }
            catch (Exception ex) { App.Log(ex); }
            vm.ShowToast(Core.I18n.Loc.T("Image enregistrée dans Images › RaptorFab3d ({0} × {1})", width, height) +
                         (copied ? Core.I18n.Loc.T(", et copiée : collez-la où vous voulez (Ctrl+V).") : "."),
                         7000, true, Core.I18n.Loc.T("Ouvrir le dossier"), () => ShowInFolder(path));
        }
        catch (Exception ex)
        {
            App.Log(ex);
            vm.ShowToast(Core.I18n.Loc.T("L'image n'a pas pu être enregistrée : ") + ex.Message, 8000);
        }
    }

    private async void OnVideo(object sender, RoutedEventArgs e)
    {
        if (_videoCancel != null) { _videoCancel.Cancel(); return; }   // the button turns into Stop while recording

        // The project is held here: if the user switches tabs during the recording, the progress
        // and the toasts still go to the project being filmed.
        var vm = _vm;
        vm.Spin = false;
        // The capture is taken on the UI thread before any await. The encoder thread only uses
        // this result and never touches the view.
        var shot = _scene.WithFullView(() => Scene.ThumbnailShot.Capture(View, TryFindResource("StageBrush") as System.Windows.Media.Brush));
        if (shot == null) return;
        var (center, axis) = _scene.TurnAxis();
        int width = ShotWidth, height = ShotHeight;
        // 12 s × 30 fps = 360 frames.
        int frames = VideoSeconds * VideoFps;
        // MP4 by default; the sink may write another format, the extension follows it
        string path = OutputPath(Environment.SpecialFolder.MyVideos, vm.Project.DisplayName, ".mp4");
        // A non-null _videoCancel is what marks a recording in progress. It is cleared in the
        // finally below, so the button starts a new recording again.
        var cancel = _videoCancel = new System.Threading.CancellationTokenSource();
        var token = cancel.Token;
        vm.VideoProgress = "0 %";
        using var activity = vm.Background(Core.I18n.Loc.T("Vidéo de la pièce"));
        using var studioView = StudioView();
        await _studioReady;

        // The frames are rendered and encoded on a separate STA thread: the window stays free and the recording
        // can be stopped at any time. No WPF object is touched from that thread.
        var done = new System.Threading.Tasks.TaskCompletionSource<string>();
        var encoder = new Thread(() =>
        {
            string temp = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "RaptorFab3d", Guid.NewGuid().ToString("N") + ".mp4");
            string? encoding = null;                    // file written by the sink, removed if the recording fails
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(temp)!);
                var (video, used) = Media.VideoFile.Create(temp, width, height, VideoFps);
                encoding = used;
                using (video)
                {
                    var info = GC.GetGCMemoryInfo();
                    long installed = info.TotalAvailableMemoryBytes;
                    // Frames rendered in parallel batches: one per core but one, at most 8, about 250 MB each
                    // within a quarter of the memory.
                    int batch = Math.Clamp(Math.Min(Environment.ProcessorCount - 1, (int)(installed / 4 / 250_000_000L)), 1, 8);
                    for (int start = 0; start < frames; start += batch)
                    {
                        token.ThrowIfCancellationRequested();
                        // The last batch may be shorter: 360 frames in batches of 7 make 51 full
                        // batches (357 frames) and a final batch of 3.
                        int n = Math.Min(batch, frames - start);
                        var images = new byte[n][];
                        Parallel.For(0, n, new ParallelOptions { CancellationToken = token }, i =>
                            images[i] = shot.Render(width, height, 2, 360.0 * (start + i) / frames, V(center), V(axis)));
                        foreach (var image in images) video.Write(image);   // written in order, whatever the order of completion
                        // Percentage of frames written so far, e.g. (357 + 3) * 100 / 360 = 100.
                        int pct = (start + n) * 100 / frames;
                        // Once the recording is stopped, progress posted late no longer overwrites
                        // the empty text set when the recording ends.
                        Dispatcher.BeginInvoke(() => { if (!token.IsCancellationRequested) vm.VideoProgress = $"{pct} %"; });
                    }
                    video.Finish();
                }
                // Written to a temporary file, then moved into place: no half file is left in the destination
                string file = System.IO.Path.ChangeExtension(path, System.IO.Path.GetExtension(encoding));
                System.IO.File.Move(encoding, file);
                // Cleared once the file is moved, so the catch below never deletes the finished
                // video.
                encoding = null;
                done.SetResult(file);
            }
            catch (Exception ex)
            {
                // A failed or stopped recording leaves no half-written file
                if (encoding != null) { try { System.IO.File.Delete(encoding); } catch (Exception) { } }
                done.SetException(ex);
            }
            finally
            {
                // Left-over of an aborted stream, when the sink wrote nothing at all
                try { var leftover = new System.IO.FileInfo(temp); if (leftover is { Exists: true, Length: 0 }) leftover.Delete(); }
                catch (Exception) { }
            }
        }) { IsBackground = true, Name = "Vidéo" };
        encoder.SetApartmentState(ApartmentState.STA);
        encoder.Start();

        try
        {
            // Rethrows whatever the encoder thread failed with. A stop raises
            // OperationCanceledException, from ThrowIfCancellationRequested or from Parallel.For.
            string file = await done.Task;
            bool mp4 = file.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase);
            vm.ShowToast(Core.I18n.Loc.T("Vidéo enregistrée dans Vidéos › RaptorFab3d ({0}, {1} s, {2} × {3}).",
                mp4 ? "MP4" : "AVI", VideoSeconds, width, height),
                8000, true, Core.I18n.Loc.T("Ouvrir le dossier"), () => ShowInFolder(file));
        }
        catch (OperationCanceledException) { vm.ShowToast(Core.I18n.Loc.T("Vidéo arrêtée."), 4500); }
        catch (Exception ex)
        {
            App.Log(ex);
            vm.ShowToast(Core.I18n.Loc.T("La vidéo n'a pas pu être enregistrée : ") + ex.Message, 8000);
        }
        finally
        {
            // The activity and the studio view declared with using are released after this, when
            // the method returns, so the toast appears before the stage brush comes back.
            vm.VideoProgress = "";
            _videoCancel = null;
            cancel.Dispose();
        }
    }

    /// <summary>Right button (a piece's menu) and wheel (size of a piece or zoom) of the 3D view.</summary>
    private void HookInsertMouse()
    {
        View.PreviewMouseRightButtonDown += OnViewRightDown;
        View.PreviewMouseRightButtonUp += OnViewRightUp;
        View.PreviewMouseWheel += OnViewWheel;
    }

    /// <summary>
    /// Puts the 3D view in its studio setup as long as the returned object lives: a background computed for the current
    /// camera, recomputed when the view turns. Users stack up; the stage brush comes back when the last one leaves.
    /// </summary>
    private IDisposable StudioView()
    {
        // Only the first user hooks the camera and starts a background. Later users share it.
        if (_studioUsers++ == 0)
        {
            View.CameraChanged += OnStudioCamera;
            _studioReady = RefreshStudioView();
        }
        return new Release(() =>
        {
            // Nested users: only the last release restores the stage brush.
            if (--_studioUsers > 0) return;
            View.CameraChanged -= OnStudioCamera;
            _studioTimer?.Stop();
            // A RefreshStudioView still awaiting its render sees a different version on return and
            // leaves the background alone.
            _studioVersion++;   // drops a background computation still running
            View.Background = (System.Windows.Media.Brush)FindResource("StageBrush");
        });
    }

    // Turning the view (CameraChanged also fires for a pan and a zoom) recomputes the background after a pause
    private void OnStudioCamera(object sender, RoutedEventArgs e)
    {
        // Debounce: every camera change restarts the 150 ms timer, so the background is recomputed
        // only once the view has been still for that long.
        _studioTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(150), DispatcherPriority.Background, (_, _) =>
        {
            _studioTimer!.Stop();
            // Reassigned so that a photo or a video started now waits for this newer background.
            _studioReady = RefreshStudioView();
        }, Dispatcher);
        _studioTimer.Stop();
        _studioTimer.Start();
    }

    private async Task RefreshStudioView()
    {
        // Each refresh takes a new version. Only the newest one, and only while someone still uses
        // the studio view, may set the background.
        int version = ++_studioVersion;
        try
        {
            var shot = Scene.ThumbnailShot.Capture(View, View.Background);
            if (shot == null) return;
            var (center, axis) = _scene.TurnAxis();
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(View);
            // Half of the device pixels, never below 2. For example, a view 1200 wide at 150 %
            // scaling gives 1800 / 2 = 900 pixels.
            int width = Math.Max(2, (int)Math.Round(View.ActualWidth * dpi.DpiScaleX / 2));    // half render resolution
            int height = Math.Max(2, (int)Math.Round(View.ActualHeight * dpi.DpiScaleY / 2));
            byte[] rgb = await Task.Run(() => shot.StudioBackdrop(width, height, V(center), V(axis)));
            if (version != _studioVersion || _studioUsers == 0) return;
            // A DPI of 48 × scale, half of 96, matches the half-resolution pixels; Fill stretches
            // the image over the whole view anyway.
            var image = System.Windows.Media.Imaging.BitmapSource.Create(
                width, height, 48 * dpi.DpiScaleX, 48 * dpi.DpiScaleY,
                System.Windows.Media.PixelFormats.Rgb24, null, rgb, width * 3);
            image.Freeze();
            var paint = new System.Windows.Media.ImageBrush(image);
            paint.Stretch = System.Windows.Media.Stretch.Fill;
            View.Background = paint;
        }
        catch (Exception ex) { App.Log(ex); }
    }

    private sealed class RelayCommandLite(Action run) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
    }

    private sealed class Release(Action? action) : IDisposable
    {
        /// <summary>
        /// The action is dropped after the first call, so disposing twice never decrements the user
        /// count twice.
        /// </summary>
        public void Dispose() { action?.Invoke(); action = null; }
    }

    /// <summary>
    /// Conversions from WPF points and vectors to the geometry core's Vec3.
    /// </summary>
    private static Core.Geometry.Vec3 V(System.Windows.Media.Media3D.Point3D p) => new(p.X, p.Y, p.Z);
    private static Core.Geometry.Vec3 V(System.Windows.Media.Media3D.Vector3D v) => new(v.X, v.Y, v.Z);

    private sealed record CameraState(
        System.Windows.Media.Media3D.Point3D Position,
        System.Windows.Media.Media3D.Vector3D Look,
        System.Windows.Media.Media3D.Vector3D Up);

    /// <summary>Shortcuts: Ctrl+S saves, Undo/Redo (Ctrl+Z, Ctrl+Y or Ctrl+Shift+Z), Escape cancels what is in progress,
    /// Delete asks to remove the selected part, F1 toggles the help, F fits the model in the view. Only Ctrl+S also works
    /// while typing in a box. Ctrl+Shift+F shows the frame rate and the triangle count.</summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        var focus = Keyboard.FocusedElement;          // a text box or a combo box keeps its own keys
        bool typing = focus is System.Windows.Controls.TextBox or System.Windows.Controls.ComboBox;
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (e.Key == Key.F && ctrl && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Both overlays follow the frame-rate state, so they switch on and off together.
            View.ShowTriangleCountInfo = View.ShowFrameRate = !View.ShowFrameRate;
            e.Handled = true;
            return;
        }

        var dialog = _shell.Dialog;
        // An open dialog swallows every key except Ctrl+Shift+F, which is handled above.
        if (dialog != null)     // a question of the application blocks the keyboard too: the answer is on the buttons
        {
            if (e.Key == Key.Escape && dialog.Cancel.Length > 0) _shell.AnswerDialogCommand.Execute("cancel");
            else if (e.Key == Key.Enter && dialog.Primary.Length > 0) _shell.AnswerDialogCommand.Execute("primary");
            e.Handled = true;
            return;
        }

        if (_shell.ProjectsOpen)
        {
            if (e.Key == Key.Escape) _shell.CloseProjectsCommand.Execute(null);
            e.Handled = e.Key != Key.Tab;   // Tab stays free to move between the controls of this overlay
            return;
        }
        if (_shell.CloudOpen)
        {
            if (e.Key == Key.Escape) { _shell.CloseCloudCommand.Execute(null); e.Handled = true; }
            return;
        }
        // Ctrl+S is tested before the typing check, so it also works inside a box.
        if (ctrl && e.Key == Key.S) { _vm.SaveProjectCommand.Execute(null); e.Handled = true; return; }
        if (ctrl && !typing)
        {
            if (e.Key == Key.Y || e.Key == Key.Z)
            {
                // Ctrl+Shift+Z redoes, as Ctrl+Y does.
                if (e.Key == Key.Y || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    _vm.RedoCommand.Execute(null);
                else
                    _vm.UndoCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }
        if (e.Key == Key.F1) { _vm.ToggleHelpCommand.Execute(null); e.Handled = true; return; }
        // Escape undoes one thing at a time, in this order: carry, busy task, placing, insertion
        // tool, calculation tray, inspector.
        if (e.Key == Key.Escape && _vm.Carried != null) { _vm.CancelCarry(); e.Handled = true; return; }
        if (e.Key == Key.Escape && _vm.IsBusy) { _vm.CancelBusyCommand.Execute(null); e.Handled = true; return; }
        if (e.Key == Key.Escape && _vm.IsPlacing) { _vm.IsPlacing = false; e.Handled = true; return; }

        // Escape: stops inserting and gives the mouse back to the camera (the same Escape also stops a drag in progress)
        if (e.Key == Key.Escape && (_vm.InsertToolActive || _insertDrag != null || _ringDrag >= 0))
        {
            bool dragging = _insertDrag != null || _ringDrag >= 0;
            _insertDrag = null;
            _ringDrag = -1;
            if (dragging && View.IsMouseCaptured) View.ReleaseMouseCapture();
            _vm.EscapeInsert();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _vm.CalcTrayOpen) { _vm.CalcTrayOpen = false; e.Handled = true; return; }

        // Escape closes an open inspector, unless the focus sits in a box
        if (e.Key == Key.Escape && !typing && _vm.Inspector.Length > 0)
        {
            _vm.CloseInspectorCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // Delete: asks before removing the selected part
        if (e.Key == Key.Delete && !typing && _vm.SelectedFeature != null)
        {
            _vm.DeleteSelectedCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Delete && !typing && _vm.CurrentStep == Step.Modele && _vm.SelectedInsert != null)
        {
            _vm.DeleteInsertCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // F fits the whole model in the view (the shortcut is silent while typing in a box)
        if (e.Key == Key.F && !typing && Keyboard.Modifiers == ModifierKeys.None)
        {
            _scene.ZoomExtents();
            e.Handled = true;
        }
    }
}
