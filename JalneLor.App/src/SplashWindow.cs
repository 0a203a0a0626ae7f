/*
 * Shows a startup window that, once loaded, fades in and slightly enlarges the logo and fills a
 * progress bar over the duration passed to the constructor. Callers update the status text through
 * the write-only Status property and end the splash with CloseWithFadeAsync. That method sets
 * _finished before fading out and closing. Closing the window any other way while _finished is
 * still false raises Cancelled.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using JalneLor.App.ViewModels;
using JalneLor.Core.I18n;

namespace JalneLor.App
{
    /// <summary>
    /// Fenêtre de démarrage : logo qui se pose + barre de progression.
    /// </summary>
    public partial class SplashWindow : Window
    {
        private readonly TimeSpan _duration;
        private bool _finished;

        /// <summary>Déclenché si l'utilisateur ferme le splash avant la fin.</summary>
        public event Action? Cancelled;

        public SplashWindow(TimeSpan duration)
        {
            _duration = duration;
            InitializeComponent();
            VersionText.Text = Loc.T("Version {0}", MainViewModel.Version);
            Loaded += (_, _) => Animate();
            Closed += (_, _) => { if (!_finished) Cancelled?.Invoke(); };
        }

        public string Status { set => StatusText.Text = value; }

        private void Animate()
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            Logo.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700))
            {
                EasingFunction = ease,
            });
            // A single animation instance drives both ScaleX and ScaleY, so the logo grows evenly
            // from 94% to full size.
            var scale = new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(900)) { EasingFunction = ease };
            LogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scale);
            LogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scale);
            ProgressScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0, 1, _duration));
        }

        /// <summary>Ferme le splash en fondu.</summary>
        public Task CloseWithFadeAsync()
        {
            // This must happen before Close so that the Closed handler does not raise Cancelled.
            _finished = true;
            var tcs = new TaskCompletionSource();
            // With no starting value, the fade goes from the current opacity to 0 over 250 ms.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
            fade.Completed += (_, _) =>
            {
                Close();
                // The task completes only after Close, so awaiting callers resume once the window
                // is gone.
                tcs.TrySetResult();
            };
            BeginAnimation(OpacityProperty, fade);
            return tcs.Task;
        }
    }
}
