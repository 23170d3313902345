/*
 * Shows a full-window overlay after a confirmed purchase, with the credited amount, the pack name
 * and a button that closes it. Montrer resets the overlay, builds the coin heap and makes it
 * visible. When animation is allowed, it grows the box and, once layout has run, does three
 * things: it flies coins from the heap to the caller's gold-counter point on a top canvas, lights
 * a ring there, and runs a timer that reports the rising balance through ecrireSolde. Compter and
 * Fermer share the timer and a completion action, so closing early still writes the final total
 * and calls finir.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace GameLauncher.Ui;

/// <summary>
/// La célébration d'un achat confirmé : une boîte qui s'ouvre, un tas de pièces qui
/// apparaît, des pièces qui rejoignent le compteur d'or de l'interface, puis un chiffre qui tourne
/// jusqu'au nouveau total. Un achat réussi se voit, il ne se lit pas seulement dans un libellé.
///
/// Quand les animations ne sont pas autorisées, la boîte s'affiche sans envol ni compteur.
/// </summary>
public sealed class CelebrationPaiement : Grid {
    /// <summary>
    /// Topmost layer for the flying coins and the glow. A Canvas placed in the Grid stretches from
    /// the Grid's origin, so points translated into this control's coordinates can be used directly
    /// with Canvas.SetLeft and SetTop. Hit testing is off so the layer never swallows clicks meant
    /// for the button underneath.
    /// </summary>
    private readonly Canvas _calque = new() { IsHitTestVisible = false };
    private readonly Border _boite;
    private readonly Grid _tas = new() { Height = 150 };
    private readonly TextBlock _montant;
    private readonly TextBlock _detail;
    /// <summary>
    /// The sparkles added to the heap, kept in their own list so Fermer can take them out of _tas
    /// while the coins stay.
    /// </summary>
    private readonly List<Etincelle> _etincelles = [];
    /// <summary>
    /// The running balance count, if any. Fermer checks IsEnabled to tell whether the count is
    /// still in progress.
    /// </summary>
    private DispatcherTimer? _compteur;
    /// <summary>
    /// Writes the final balance and calls finir. Set by Compter and invoked only when Fermer
    /// interrupts a running count.
    /// </summary>
    private Action? _achever;

    public CelebrationPaiement() {
        // Hidden until Montrer is called.
        Visibility = Visibility.Collapsed;
        Children.Add(new Border { Background = Animer.Verre(184, 5, 8, 18) });

        var centre = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        centre.Children.Add(_tas);

        var titre = new TextBlock {
            Text = Loc.T("boutique.celebration.titre"),
            FontSize = 25,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        titre.SetResourceReference(TextBlock.FontFamilyProperty, "FontTitre");
        titre.SetResourceReference(TextBlock.ForegroundProperty, "TextStrong");
        centre.Children.Add(titre);

        var ligneMontant = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
        };
        _montant = new TextBlock {
            FontSize = 40,
            FontWeight = FontWeights.ExtraBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        _montant.SetResourceReference(TextBlock.FontFamilyProperty, "FontDisplay");
        _montant.SetResourceReference(TextBlock.ForegroundProperty, "AccentLight");
        // Tabular numerals give every digit the same width.
        Typography.SetNumeralAlignment(_montant, FontNumeralAlignment.Tabular);
        ligneMontant.Children.Add(_montant);
        var monnaie = Icones.Piece(30);
        monnaie.Margin = new Thickness(9, 2, 0, 0);
        ligneMontant.Children.Add(monnaie);
        centre.Children.Add(ligneMontant);

        _detail = new TextBlock {
            FontSize = 13,
            Margin = new Thickness(0, 6, 0, 0),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _detail.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        centre.Children.Add(_detail);

        var bouton = new Button {
            Content = Loc.T("boutique.celebration.continuer"),
            Height = 46,
            Margin = new Thickness(0, 28, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        bouton.SetResourceReference(FrameworkElement.StyleProperty, "BoutonPrincipal");
        // Continue is the only built-in way to close the overlay.
        bouton.Click += (_, _) => Fermer();
        centre.Children.Add(bouton);

        // Le halo n'est pas un effet posé après coup : il appartient à la boîte elle-même.
        var halo = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        // The tint fades to transparent by 46% of the box height, so only the top of the box is
        // coloured. Freezing the brush makes it read-only.
        halo.GradientStops.Add(new GradientStop(Color.FromArgb(46, 1, 130, 249), 0));
        halo.GradientStops.Add(new GradientStop(Colors.Transparent, 0.46));
        halo.Freeze();

        _boite = new Border {
            Width = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(22),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(128, 1, 130, 249)),
            Background = halo,
            Padding = new Thickness(32, 0, 32, 28),
            Child = centre,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
        };
        Children.Add(_boite);
        // Added last so it is drawn above the box and the flying coins pass over it.
        Children.Add(_calque);
    }

    /// <param name="cible">Position, dans cette fenêtre, du compteur d'or rejoint par les pièces.</param>
    /// <param name="ancien">Ancien et nouveau solde : s'ils sont fournis, le compteur tourne de l'un à l'autre.</param>
    public void Montrer(
        string nomDuPack,
        string prix,
        long credites,
        Point? cible,
        long? ancien,
        long? nouveau,
        Action<long> ecrireSolde,
        Action finir) {
        // Re-showing the overlay while an earlier count is running stops that count and clears any
        // coins still in flight. The earlier finir is not called in this case.
        _compteur?.Stop();
        _calque.Children.Clear();
        _montant.Text = "+" + Formats.Nombre(credites);
        // A blank price shows only the pack name; otherwise the text becomes "name · price".
        _detail.Text = string.IsNullOrWhiteSpace(prix) ? nomDuPack : $"{nomDuPack} · {prix}";
        ConstruireLeTas();
        Visibility = Visibility.Visible;

        // Without animation the heap is static and finir runs at once. ecrireSolde is never
        // called, so the caller keeps whatever balance it already displays.
        if (!Animer.Autorise) {
            finir();
            return;
        }

        Sons.PaiementRecu();
        var boiteTr = (ScaleTransform)_boite.RenderTransform;
        var doux = new CubicEase { EasingMode = EasingMode.EaseOut };
        boiteTr.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(350)) { EasingFunction = doux });
        boiteTr.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(350)) { EasingFunction = doux });
        // Fades in the whole overlay, backdrop included, while the box grows from 90% to full
        // size.
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));

        // L'envol attend la mise en page : la position du tas n'est connue qu'après.
        Dispatcher.BeginInvoke(() => {
            // With no target point there is no flight, no glow and no count; the sequence ends
            // here.
            if (cible is not { } arrivee) {
                finir();
                return;
            }
            // Starting point: the horizontal centre of the heap, 80 px down inside its 150 px
            // height, between the big top coin (centre at 28 + 40 = 68) and the side coins (centre
            // at 60 + 32 = 92).
            var depart = _tas.TranslatePoint(new Point(_tas.ActualWidth / 2, 80), this);

            // These three calls start in the same callback, so their fixed delays share one clock.
            // The coins land between 1600 and 2300 ms, the glow starts at 1500 ms, and the count
            // runs from 1560 to 2960 ms.
            Envoler(depart, arrivee);
            Briller(arrivee, credites);
            Compter(ancien, nouveau, ecrireSolde, finir);
        }, DispatcherPriority.Loaded);
    }

    public void Fermer() {
        // A second call while hidden does nothing, so Fermee is raised only once for each time the
        // overlay is shown.
        if (Visibility != Visibility.Visible) return;
        // If the count has already reached its end, the timer is stopped and finir has already
        // run. Only an unfinished count needs _achever, which jumps the balance to the new total
        // and calls finir.
        if (_compteur is { IsEnabled: true }) {
            _compteur.Stop();
            _achever?.Invoke();
        }
        Visibility = Visibility.Collapsed;
        _calque.Children.Clear();
        foreach (var e in _etincelles) _tas.Children.Remove(e);
        _etincelles.Clear();
        Fermee?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Fermee;

    /// <summary>
    /// Le tas de pièces, avec ses étincelles gardées à part pour être retirées à la fermeture.
    /// </summary>
    private void ConstruireLeTas() {
        // Rebuilt on every Montrer, so coins and sparkles from a previous show are dropped.
        _tas.Children.Clear();
        _etincelles.Clear();
        var animer = Animer.Autorise;

        // Le rond qui s'élargit et s'efface : l'appel à l'attention, une seule fois.
        if (animer) {
            var rond = new Ellipse {
                Width = 80, Height = 80,
                Stroke = new SolidColorBrush(Color.FromArgb(204, 240, 190, 110)),
                StrokeThickness = 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 40, 0, 0),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(0.3, 0.3),
                Opacity = 0,
            };
            _tas.Children.Add(rond);
            var rd = (ScaleTransform)rond.RenderTransform;
            var debut = TimeSpan.FromMilliseconds(300);
            var duree = TimeSpan.FromMilliseconds(1100);
            // Starts 300 ms in and spreads from 0.3 to 2.8 times its 80 px size over 1100 ms while
            // fading out. It stays invisible afterwards, because an animation holds its end value
            // by default.
            rd.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.3, 2.8, duree) { BeginTime = debut, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            rd.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(0.3, 2.8, duree) { BeginTime = debut, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            rond.BeginAnimation(OpacityProperty, new DoubleAnimation(0.9, 0, duree) { BeginTime = debut });
        }

        // Each tuple is a horizontal offset, a top margin, a size and a delay in milliseconds. The
        // larger centre coin comes last, so it is drawn over the two side coins.
        foreach (var (dx, dy, taille, delai) in new[] { (-40d, 60d, 64d, 150), (40d, 60d, 64d, 250), (0d, 28d, 80d, 350) }) {
            var piece = Icones.Piece(taille);
            piece.HorizontalAlignment = HorizontalAlignment.Center;
            piece.VerticalAlignment = VerticalAlignment.Top;
            // In a centred slot, a left margin of 2·dx shifts the coin's centre by dx. For
            // example, dx = −40 gives a margin of −80 and moves the coin 40 px to the left of
            // centre.
            piece.Margin = new Thickness(dx * 2, dy, 0, 0);
            piece.Effect = new DropShadowEffect {
                Color = Colors.Black, BlurRadius = 10, ShadowDepth = 6,
                Direction = 270, Opacity = 0.6,
            };
            piece.RenderTransformOrigin = new Point(0.5, 0.5);
            // Animated coins start at scale 0 and pop in. Without animation they are shown at full
            // size straight away.
            var tr = new ScaleTransform(animer ? 0 : 1, animer ? 0 : 1);
            piece.RenderTransform = tr;
            _tas.Children.Add(piece);
            if (!animer) continue;

            // Un petit rebond puis la pose.
            var rebond = new DoubleAnimationUsingKeyFrames {
                BeginTime = TimeSpan.FromMilliseconds(delai),
                Duration = TimeSpan.FromMilliseconds(450),
            };
            // Each coin grows from 0 to 1.15 at 70% of 450 ms (315 ms), then settles to 1. The
            // coins start at 150, 250 and 350 ms, so they appear one after another.
            rebond.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            rebond.KeyFrames.Add(new EasingDoubleKeyFrame(1.15, KeyTime.FromPercent(0.7),
                new CubicEase { EasingMode = EasingMode.EaseOut }));
            rebond.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(1),
                new SineEase()));
            tr.BeginAnimation(ScaleTransform.ScaleXProperty, rebond);
            tr.BeginAnimation(ScaleTransform.ScaleYProperty, rebond);
        }

        // The sparkles use the same margin trick as the coins. Each tuple is an offset, a top
        // margin, a size, and two values passed to Etincelle.
        foreach (var (dx, dy, taille, periode, retard) in new[] {
            (120d, 26d, 16d, 2.4, 0.4), (-120d, 40d, 12d, 2.9, 0.9), (110d, 112d, 13d, 2.6, 1.3),
        }) {
            var etincelle = new Etincelle(taille, periode, retard) {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(dx * 2, dy, 0, 0),
            };
            _etincelles.Add(etincelle);
            _tas.Children.Add(etincelle);
        }
    }

    /// <summary>Les pièces quittent le tas et filent vers le compteur d'or, en rapetissant à l'arrivée.</summary>
    private void Envoler(Point depart, Point arrivee) {
        // Each coin sits on the start point and is moved by a translation, so a final translation
        // of (dx, dy) puts its centre on the target.
        var dx = arrivee.X - depart.X;
        var dy = arrivee.Y - depart.Y;
        for (var k = 0; k < 8; k++) {
            // Four scatter offsets are reused for the eight coins (k % 4), each pair with a
            // different start time.
            var dxDepart = new[] { -34d, 44, -64, 22 }[k % 4];
            var dyDepart = new[] { -56d, -74, 8, 44 }[k % 4];
            var piece = Icones.Piece(30);
            var tr = new TranslateTransform();
            var tsc = new ScaleTransform(0.5, 0.5);
            piece.RenderTransformOrigin = new Point(0.5, 0.5);
            // The scale comes before the translation in the group, so shrinking the coin never
            // shortens its path. The scale pivots on the coin's centre.
            piece.RenderTransform = new TransformGroup { Children = { tsc, tr } };
            piece.Opacity = 0;
            // Subtracting 15, half the 30 px coin, centres the coin on the start point.
            Canvas.SetLeft(piece, depart.X - 15);
            Canvas.SetTop(piece, depart.Y - 15);
            _calque.Children.Add(piece);
            // Coin k starts at 700 + 100·k ms; for example, the last coin (k = 7) starts at 1400
            // ms and arrives at 2300 ms.
            var debut = TimeSpan.FromMilliseconds(700 + k * 100);
            var duree = TimeSpan.FromMilliseconds(900);
            var vers = new CubicEase { EasingMode = EasingMode.EaseIn };
            // Shared three-step path. The value is 0 at the start, reaches the scatter value at
            // 18% (162 ms), then accelerates to the final value. The scale reuses this path, going
            // from 0.5 to 1 at the scatter point and 0.45 on arrival.
            DoubleAnimationUsingKeyFrames Anim(double ecart, double fin) {
                var a = new DoubleAnimationUsingKeyFrames { BeginTime = debut, Duration = duree, FillBehavior = FillBehavior.HoldEnd };
                a.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                a.KeyFrames.Add(new EasingDoubleKeyFrame(ecart, KeyTime.FromPercent(0.18), new SineEase()));
                a.KeyFrames.Add(new EasingDoubleKeyFrame(fin, KeyTime.FromPercent(1), vers));
                return a;
            }
            tr.BeginAnimation(TranslateTransform.XProperty, Anim(dxDepart, dx));
            tr.BeginAnimation(TranslateTransform.YProperty, Anim(dyDepart, dy));
            tsc.BeginAnimation(ScaleTransform.ScaleXProperty, Anim(1, 0.45));
            tsc.BeginAnimation(ScaleTransform.ScaleYProperty, Anim(1, 0.45));
            var opaciteP = new DoubleAnimationUsingKeyFrames { BeginTime = debut, Duration = duree, FillBehavior = FillBehavior.HoldEnd };
            opaciteP.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            opaciteP.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.18)));
            opaciteP.KeyFrames.Add(new LinearDoubleKeyFrame(0.2, KeyTime.FromPercent(1)));
            // Each coin removes itself from the canvas when its opacity animation ends, so the
            // layer does not keep finished coins.
            opaciteP.Completed += (_, _) => _calque.Children.Remove(piece);
            piece.BeginAnimation(OpacityProperty, opaciteP);
        }
    }

    /// <summary>
    /// Le rond d'or qui s'allume à l'endroit du compteur quand les pièces l'atteignent, avec le
    /// montant crédité qui s'élève en s'effaçant.
    /// </summary>
    private void Briller(Point arrivee, long credites) {
        var debut = TimeSpan.FromMilliseconds(1500);

        var rond = new Border {
            Width = 94, Height = 38, CornerRadius = new CornerRadius(19),
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(Color.FromArgb(230, 240, 190, 110)),
            Background = new SolidColorBrush(Color.FromArgb(31, 240, 190, 110)),
            Opacity = 0,
        };
        // The 38 px high ring is centred vertically on the target (38 / 2 = 19). Horizontally it
        // starts 18 px to the left of the target and extends mostly to the right.
        Canvas.SetLeft(rond, arrivee.X - 18);
        Canvas.SetTop(rond, arrivee.Y - 19);
        _calque.Children.Add(rond);
        // The ring brightens over the first 20% (320 ms) and fades out over the remaining 1280 ms.
        var anim = new DoubleAnimationUsingKeyFrames { BeginTime = debut, Duration = TimeSpan.FromMilliseconds(1600) };
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.2)));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
        rond.BeginAnimation(OpacityProperty, anim);

        var gain = new TextBlock {
            Text = "+" + Formats.Nombre(credites), FontSize = 12.5, FontWeight = FontWeights.ExtraBold,
            TextWrapping = TextWrapping.Wrap,
        };
        gain.SetResourceReference(TextBlock.ForegroundProperty, "BonusInk");
        var gainBox = new Border {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 3, 10, 3),
            Child = gain, Opacity = 0, RenderTransform = new TranslateTransform(),
        };
        gainBox.SetResourceReference(Border.BackgroundProperty, "Bonus");
        Canvas.SetLeft(gainBox, arrivee.X - 8);
        Canvas.SetTop(gainBox, arrivee.Y + 20);
        _calque.Children.Add(gainBox);
        var duree = TimeSpan.FromMilliseconds(2200);
        var montee = new DoubleAnimationUsingKeyFrames { BeginTime = debut, Duration = duree };
        // The label starts 8 px low and rises to its place by 440 ms. It then drifts 12 px above
        // it by 2200 ms. It is fully visible from 440 ms to 1760 ms.
        montee.KeyFrames.Add(new LinearDoubleKeyFrame(8, KeyTime.FromPercent(0)));
        montee.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromPercent(0.2), new SineEase()));
        montee.KeyFrames.Add(new LinearDoubleKeyFrame(-12, KeyTime.FromPercent(1)));
        ((TranslateTransform)gainBox.RenderTransform).BeginAnimation(TranslateTransform.YProperty, montee);
        var fondu = new DoubleAnimationUsingKeyFrames { BeginTime = debut, Duration = duree };
        fondu.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
        fondu.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.2)));
        fondu.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.8)));
        fondu.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
        gainBox.BeginAnimation(OpacityProperty, fondu);
    }

    /// <summary>
    /// Le compteur d'or tourne jusqu'au nouveau total.
    /// </summary>
    private void Compter(long? ancien, long? nouveau, Action<long> ecrireSolde, Action finir) {
        // A missing balance, or a new balance that is not higher than the old one, skips the count
        // and ends at once without writing a balance.
        if (ancien is not { } de || nouveau is not { } a || a <= de) {
            finir();
            return;
        }

        // Resets the displayed balance to the old total before the coins arrive, so the increase
        // can be seen.
        ecrireSolde(de);
        _achever = () => { ecrireSolde(a); finir(); };
        // Progress comes from the clock rather than from a count of ticks, so late ticks do not
        // slow the count. For the first 1560 ms p is negative and each tick does nothing.
        var depart = DateTime.UtcNow.AddMilliseconds(1560);
        var duree = TimeSpan.FromMilliseconds(1400);
        _compteur = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        _compteur.Tick += (_, _) => {
            var p = (DateTime.UtcNow - depart).TotalMilliseconds / duree.TotalMilliseconds;
            if (p < 0) return;
            if (p >= 1) {
                _compteur?.Stop();
                finir();
                return;
            }
            // Cubic ease-out, so the count runs fast at first and slows near the end. For example,
            // going from 1000 to 2000, p = 0.5 gives a curve of 1 − 0.5³ = 0.875 and displays
            // 1875.
            var courbe = 1 - Math.Pow(1 - p, 3);
            ecrireSolde(de + (long)Math.Round((a - de) * courbe));
        };
        _compteur.Start();
    }
}
