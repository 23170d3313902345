/*
 * Hoverable tooltip shown in a popup beside a target and kept inside that target's window. Callers
 * report pointer entry and exit through Entrer and Sortir. An opening timer delays display, using
 * the constructor's wait for a first showing and 220 ms when a bubble is already open. A 160 ms
 * closing timer lets the pointer move onto the bubble, which stays open while the pointer is over
 * it. Montrer builds and measures the content and clamps its position; Fermer closes at once,
 * including when the application is deactivated.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace GameLauncher.Ui;

/// <summary>
/// Le cadre qu'une info-bulle bouge pour tenir dans la fenetre du lanceur, le pointeur dessus ou non.
/// </summary>
public sealed class BulleCliquable {
    /// <summary>
    /// Marge is both the frame's outer margin and an offset in Montrer, so the visible frame edges
    /// sit Marge pixels inside the popup's area.
    /// </summary>
    private const double Marge = 10;
    private readonly Popup _popup;
    private readonly Border _cadre;
    private readonly TimeSpan _attente;
    private readonly DispatcherTimer _ouverture = new();

    private readonly DispatcherTimer _fermeture = new()
        { Interval = TimeSpan.FromMilliseconds(160) };

    /// <summary>
    /// _voulue is the target the pointer currently asks for, and _montree is the target whose
    /// bubble is open; they differ while moving between targets.
    /// </summary>
    private FrameworkElement? _voulue;
    private Func<FrameworkElement?>? _contenu;
    private FrameworkElement? _montree;
    private bool _dansLaBulle;

    /// <summary>Attente avant l'ouverture.</summary>
    public BulleCliquable(TimeSpan attente) {
        _attente = attente;
        _cadre = new Border {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(Marge),
            SnapsToDevicePixels = true,
            Effect = new DropShadowEffect {
                Color = Colors.Black,
                BlurRadius = 24,
                ShadowDepth = 6,
                Opacity = 0.55
            }
        };
        // Resource references rather than copied brushes, so later changes to these resources
        // reach the frame.
        _cadre.SetResourceReference(Border.BackgroundProperty, "BgElevated");
        _cadre.SetResourceReference(Border.BorderBrushProperty, "StrokeStrong");

        // Une bulle accrochable : le pointeur peut la parcourir.
        _cadre.MouseEnter += (_, _) => {
            _dansLaBulle = true;
            _fermeture.Stop();
            _ouverture.Stop();
        };
        // Leaving the bubble restarts the full closing delay instead of closing immediately.
        _cadre.MouseLeave += (_, _) => {
            _dansLaBulle = false;
            _fermeture.Stop();
            _fermeture.Start();
        };

        _popup = new Popup {
            AllowsTransparency = true,
            Placement = PlacementMode.Relative,
            Focusable = false,
            StaysOpen = true,
            Child = _cadre
        };

        _ouverture.Tick += (_, _) => {
            _ouverture.Stop();
            // Shows only if a target is still wanted when the delay ends; Sortir clears _voulue
            // and cancels this.
            if (_voulue is { } cible && _contenu is { } contenu)
                Montrer(cible, contenu);
        };
        _fermeture.Tick += (_, _) => {
            _fermeture.Stop();
            // Stays open while the pointer is inside the bubble, or when the wanted target is the
            // one already shown.
            if (!_dansLaBulle && (_voulue is null || _voulue != _montree))
                FermerLaFenetre();
        };

        // Quand l'application perd la main, la bulle se range.
        if (Application.Current is { } app)
            app.Deactivated += (_, _) => Fermer();
    }

    public void Entrer(FrameworkElement cible, Func<FrameworkElement?> contenu) {
        _voulue = cible;
        _contenu = contenu;
        _fermeture.Stop();
        // Re-entering the target that is already shown only cancels a pending close.
        if (_popup.IsOpen && _montree == cible)
            return;
        _ouverture.Stop();
        // Moving from an open bubble to another target uses the shorter delay.
        _ouverture.Interval = _popup.IsOpen ? TimeSpan.FromMilliseconds(220) : _attente;
        _ouverture.Start();
    }

    public void Sortir(FrameworkElement cible) {
        // Only leaving the wanted target clears the request, so a late exit from an older target
        // cannot cancel a newer one; the closing timer starts either way.
        if (_voulue == cible) {
            _voulue = null;
            _ouverture.Stop();
        }
        _fermeture.Stop();
        _fermeture.Start();
    }

    public void Fermer() {
        _voulue = null;
        _ouverture.Stop();
        FermerLaFenetre();
    }

    private void FermerLaFenetre() {
        _fermeture.Stop();
        _popup.IsOpen = false;
        _montree = null;
        _dansLaBulle = false;
    }

    private void Montrer(FrameworkElement cible, Func<FrameworkElement?> contenu) {
        // Closes instead of showing if the target is hidden, its window content is not a
        // FrameworkElement, or the content factory returns null.
        if (!cible.IsVisible
            || Window.GetWindow(cible) is not { Content: FrameworkElement racine }
            || contenu() is not { } corps) {
            FermerLaFenetre();
            return;
        }

        _popup.IsOpen = false;
        _cadre.Child = corps;
        // Measuring with unlimited space gives the content's natural size, including the margin.
        _cadre.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var largeur = _cadre.DesiredSize.Width;
        var hauteur = _cadre.DesiredSize.Height;

        // À droite de la cible si la place le permet, sinon à gauche ; toujours dans la fenêtre.
        var origine = cible.TranslatePoint(new Point(0, 0), racine);
        // Example: target at X 100, width 40 → aDroite = 100+40-10+4 = 134, so the visible left
        // edge is at 144, 4 pixels right of the target. With width 200, aGauche = -94, putting the
        // visible right edge at 96.
        var aDroite = origine.X + cible.ActualWidth - Marge + 4;
        var aGauche = origine.X - largeur + Marge - 4;
        // The right side wins when the visible right edge (x + largeur - Marge) fits within the
        // window width.
        var x = aDroite + largeur - Marge <= racine.ActualWidth ? aDroite : aGauche;
        // The lower bound -6 lets the margin overhang so the visible edge stays 4 pixels inside.
        // Math.Max keeps the range valid when the bubble is wider than the window, pinning it at
        // -6.
        x = Math.Clamp(x, -6, Math.Max(-6, racine.ActualWidth - largeur + Marge - 4));
        // Aligns the visible top edge with the target's top, then clamps it like x.
        var y = origine.Y - Marge;
        y = Math.Clamp(y, -6, Math.Max(-6, racine.ActualHeight - hauteur + Marge - 4));

        _popup.PlacementTarget = racine;
        _popup.HorizontalOffset = x;
        _popup.VerticalOffset = y;
        _montree = cible;
        // Each showing restarts a 110 ms fade from fully transparent.
        _cadre.Opacity = 0;
        _popup.IsOpen = true;
        _cadre.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(110)));
    }
}
