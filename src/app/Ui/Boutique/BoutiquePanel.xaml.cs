/*
 * Part of the shop panel: fixed colour brushes, a slide duration, and handlers for a periodic
 * tick, visibility changes and item hover. Each tick calls PoserCampagne first, then checks
 * whether the current campaign's remaining time has run out; when it has, it starts one state
 * refresh per campaign id. The tick timer runs only while the panel is visible, and hiding the
 * panel also closes the tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GameLauncher.Core;
using Path = System.IO.Path;

namespace GameLauncher.Ui;

public partial class BoutiquePanel : UserControl
{
    /// <summary>
    /// Holds a callback and runs it each time Lire is called; it keeps no other state.
    /// </summary>
    private sealed class DecompteHero(Action maj)
    {
        public void Lire() => maj();
    }

    private static readonly string[] PaliersConnus = ["bronze", "argent", "or", "diamant"];
    private static readonly SolidColorBrush s_promo =
        Fige(Color.FromRgb(0xF0, 0x50, 0x3A));
    private static readonly SolidColorBrush s_promoClair =
        Fige(Color.FromRgb(0xFF, 0x8A, 0x74));
    private static readonly SolidColorBrush s_ancien =
        Fige(Color.FromRgb(0xF0, 0x62, 0x4D));
    private static readonly SolidColorBrush s_promoFond =
        Fige(Color.FromArgb(0x24, 0xF0, 0x50, 0x3A));
    private static readonly SolidColorBrush s_promoBord =
        Fige(Color.FromArgb(0x61, 0xF0, 0x50, 0x3A));
    private static readonly Color s_bordureRepos =
        Color.FromArgb(0x17, 0xFF, 0xFF, 0xFF);
    private static readonly TimeSpan DureeDiapo = TimeSpan.FromSeconds(8);

    // ==================================================================== minuterie

    private void Minute_Tick(object sender, EventArgs args) {
        PoserCampagne();
        var e = _etat;
        // Expiry counts as reached at exactly zero remaining time as well as below it.
        if (e?.Campagne is { } c && ResteDeLaCampagne(e) <= TimeSpan.Zero) {
            // _finRelue keeps the id of the campaign whose end already started a refresh, so later
            // ticks for that same expired campaign start no second refresh.
            if (_finRelue != c.Id) {
                _finRelue = c.Id;
                RafraichirEtatAsync();
            }
        }
    }

    // ================================================================ cycle de vie

    private void Visibilite_Changed(object sender, DependencyPropertyChangedEventArgs e) {
        // NewValue arrives boxed; the pattern matches only a boxed true, so every other value
        // takes the stopping branch.
        if (e.NewValue is true) {
            _minute.Start();
        } else {
            _minute.Stop();
            _infobulle.Fermer();
        }
    }

    private void Article_Survole(object sender, object article) {
        // Only ArticleBoutique items are reported, and the null-conditional skips the call while
        // Mesures is null.
        if (article is ArticleBoutique a)
            Mesures?.Infobulle(a.Id);
    }
}
