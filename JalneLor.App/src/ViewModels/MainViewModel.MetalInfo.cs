/*
 * Turns the casting simulation result in MetalSim into display text: gold weights for the whole
 * tree and its parts, the last spot to fill, a plain verdict and one advice card for each kind of
 * feeding problem. RefreshMetalInfo first clears the old advice and title. It then fills the
 * labels, splits the zones by kind and passes those lists to BuildMetalAdvice, so the cards always
 * match the verdict. The same class also builds the surface probe lazily, raises scene-change
 * events and keeps a camera state that the 3D views share.
 */
using JalneLor.Core.Casting;
using JalneLor.Core.I18n;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using I18n = JalneLor.Core.I18n;

namespace JalneLor.App.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        public IReadOnlyList<Alloy> AlloyList => Alloys.All;
        private void RefreshMetalInfo()
        {
            var s = MetalSim;
            MetalAdvices.Clear();
            MetalAdviceTitle = "";
            // These two change notifications are raised even when there is no result, so their
            // labels refresh in every case.
            OnPropertyChanged(nameof(GoldLabel));
            OnPropertyChanged(nameof(InjectedLabel));
            // A null result blanks every text and sets MetalOk to false, so the panel never shows
            // stale figures; the advice list is already empty at this point.
            if (s == null) { GoldTotal = ""; GoldDetail = ""; GoldInjected = ""; MetalVerdict = ""; MetalLast = ""; MetalOk = false; return; }
            // The text stays empty when LastWhere is empty. The climb suffix appears only from 0.5
            // mm up: a climb of 0.4 gives the "descending all the way" ending instead.
            MetalLast = s.LastWhere == "" ? "" : I18n.Loc.T("Rempli en dernier : {0}, à {1} mm du bout de la tige", s.LastWhere, Fr.N(s.LastDistance, 0))
                + (s.LastClimb >= 0.5 ? I18n.Loc.T(", après {0} mm de remontée contre la coulée.", Fr.N(s.LastClimb, 1)) : I18n.Loc.T(", en descendant tout du long."));
            GoldTotal = Grams(s.TotalVolume);
            // The piece comes first and the sprue part is singular or plural by SprueCount.
            // Branches appear only when there are any, so 2 sprues and no branch gives "pièce … ·
            // 2 tiges …".
            var parts = new List<string> { I18n.Loc.T("pièce {0}", Grams(s.PieceVolume)) };
            parts.Add(s.SprueCount > 1 ? I18n.Loc.T("{0} tiges {1}", s.SprueCount, Grams(s.SprueVolume)) : I18n.Loc.T("tige {0}", Grams(s.SprueVolume)));
            if (s.BranchCount > 0) parts.Add(s.BranchCount > 1 ? I18n.Loc.T("{0} branches {1}", s.BranchCount, Grams(s.BranchVolume)) : I18n.Loc.T("branche {0}", Grams(s.BranchVolume)));
            GoldDetail = I18n.Loc.T("{0} · {1} mm³ en {2}, tiges et branches pleines (paroi et intérieur)", string.Join(" · ", parts), Fr.N(s.TotalVolume, 1), SelectedAlloy.Label);
            RefreshInjected();
            // Le verdict en clair.
            var unfed = s.Zones.Where(z => z.Kind == FeedIssue.Unfed).ToList();
            var shrink = s.Zones.Where(z => z.Kind == FeedIssue.Shrinkage).ToList();
            var misrun = s.Zones.Where(z => z.Kind == FeedIssue.Misrun).ToList();
            // MetalOk depends on the total zone count, not on the three filtered lists.
            MetalOk = s.Zones.Count == 0;
            // Branches take precedence in the wording: any branch gives "by the sprues and the
            // branches", whatever the sprue count.
            string fed = s.BranchCount > 0 ? I18n.Loc.T("par les tiges et les branches") : (s.SprueCount > 1 ? I18n.Loc.T("par les tiges") : I18n.Loc.T("par la tige"));
            if (MetalOk)
                MetalVerdict = I18n.Loc.T("Coulée {0} : {1} descend {2} et atteint toute la pièce, sans zone mal irriguée.", s.Vacuum ? I18n.Loc.T("sous vide") : I18n.Loc.T("sans vide"), TheMetal, fed);
            else
            {
                // Only kinds with at least one zone are named, always in the order unfed,
                // shrinkage, misrun.
                var kinds = new List<string>();
                if (unfed.Count > 0) kinds.Add(Plural(unfed.Count, I18n.Loc.T("zone non alimentée"), I18n.Loc.T("zones non alimentées")));
                if (shrink.Count > 0) kinds.Add(Plural(shrink.Count, I18n.Loc.T("zone à risque de retassure"), I18n.Loc.T("zones à risque de retassure")));
                if (misrun.Count > 0) kinds.Add(Plural(misrun.Count, I18n.Loc.T("zone difficile à remplir"), I18n.Loc.T("zones difficiles à remplir")));
                MetalVerdict = I18n.Loc.T("À mieux irriguer : {0}. Voir ci-dessous.", string.Join(", ", kinds));
            }
            BuildMetalAdvice(s, unfed, shrink, misrun);
        }
        private void BuildMetalAdvice(MetalResult s, List<FeedZone> unfed, List<FeedZone> shrink, List<FeedZone> misrun)
        {
            // Returning here leaves the title empty, as RefreshMetalInfo set it.
            if (s.Zones.Count == 0) return;
            MetalAdviceTitle = I18n.Loc.T("Zones qui méritent une meilleure irrigation");
            // Le sens de la coulée : pendant le remplissage, l'arbre est en haut.
            string flow = I18n.Loc.T("Pendant la coulée, l'arbre est en haut : le métal descend des tiges vers le bas de la pièce, tiré par la gravité et l'aspiration. Là où il doit remonter, il avance mal : placez la tige au-dessus de la zone (côté arbre) pour qu'il y descende.");
            if (unfed.Count > 0)
                MetalAdvices.Add(new MetalAdvice(I18n.Loc.T("Non alimentée (en rouge)"),
                    I18n.Loc.T("Aucune tige ne mène {0} jusque-là : cette partie ne sera pas coulée (souvent une partie séparée par une coupe). ", TheMetal) +
                    I18n.Loc.T("Ajoutez-lui une tige à l'étape 6.\n") +
                    string.Join("\n", unfed.Select((z, i) => ZoneLine(z, i) + ".")),
                UnfedColor));
            if (shrink.Count > 0)
            {
                // The suggested minimum sprue size is the thickest shrinkage zone: zones of 3.2
                // and 4.5 mm give "at least 4.5 mm".
                double thick = shrink.Max(z => z.Thickness);
                MetalAdvices.Add(new MetalAdvice(I18n.Loc.T("Retassure possible (en orange)"),
                    I18n.Loc.T("Zone plus épaisse que le passage le plus étroit qui la nourrit (la tige comprise). Ce passage fige avant elle : en refroidissant, la zone se rétracte sans pouvoir être nourrie et se creuse de porosités. Ajoutez une tige ou une branche de liaison qui arrive sur la zone, ou grossissez la tige qui la nourrit (au moins {0} mm).", Fr.N(thick, 1)) +
                    (shrink.Any(z => z.Climb >= 1) ? I18n.Loc.T(" Une zone au-dessus de son passage est encore moins bien nourrie : le métal doit y remonter.") : "") + "\n" +
                    string.Join("\n", shrink.Select((z, i) => I18n.Loc.T("{0}, épaisseur {1} mm nourrie par un passage de {2} mm{3}.", ZoneLine(z, i), Fr.N(z.Thickness, 1), Fr.N(z.Passage, 1), ClimbNote(z)))),
                ShrinkColor));
            }
            if (misrun.Count > 0)
                MetalAdvices.Add(new MetalAdvice(I18n.Loc.T("Remplissage difficile (en violet)"),
                    I18n.Loc.T("Zone fine loin de la tige : depuis le bout de la tige, {0} parcourt plus de {1} fois l'épaisseur du passage (moins de {2} mm), en comptant qu'il descend vite et remonte mal, et risque de figer avant de la remplir. Rapprochez une tige ou ajoutez une branche de liaison vers cette zone, ou épaississez-la.", TheMetal, Fr.N(s.Vacuum ? 40 : 25, 0), Fr.N(0.8, 1)) +
                    (misrun.Any(z => z.Climb >= 1) ? " " + flow : "") +
                    (s.Vacuum ? "" : I18n.Loc.T(" Une coulée sous vide aide le métal à remplir les parties fines.")) + "\n" +
                    string.Join("\n", misrun.Select((z, i) => I18n.Loc.T("{0}, passage de {1} mm, à {2} mm du bout de la tige{3}.", ZoneLine(z, i), Fr.N(z.Passage, 2), Fr.N(z.Distance, 0), ClimbNote(z)))),
                MisrunColor));
        }
        /// <summary>Déclenché quand la scène change.</summary>
        public event Action<SceneChange> SceneChanged;
        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        public void Notify(SceneChange c) => SceneChanged?.Invoke(c);
        /// <summary>Les surfaces de la Simulation, calculées au premier accès.</summary>
        public SurfaceProbe Probe
        {
            get
            {
                // The probe is computed synchronously on first access and then cached until _probe
                // is reset.
                if (_probe == null)
                {
                    _probe = Core.Casting.Builder.Probe(Project);
                    // Arrived is queued at Background priority, so it runs after the current
                    // dispatcher work. It is skipped when there is no Application, and also when
                    // _probe has been cleared again before it runs.
                    Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { if (_probe != null) Arrived(); }));
                }
                return _probe;
            }
        }
        /// <summary>
        /// Returns the cached probe without building it, so it is null until Probe has been read.
        /// </summary>
        public SurfaceProbe ReadyProbe => _probe;
        public ShellViewModel Shell { get; set; }
        /// <summary>Point de vue mis en mémoire, qui suit entre les vues 3D.</summary>
        public object CameraState { get; set; }
        /// <summary>
        /// Delegates to the other constructor with a null argument.
        /// </summary>
        public MainViewModel() : this(null) { }
    }
}
