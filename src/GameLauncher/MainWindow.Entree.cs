/*
 * Plays the entrance animation of the main window after sign-in. The constructor gathers the
 * window's parts, sets up the transforms, schedules when each piece of the window appears and
 * records which panels accepted clicks. Lancer turns those clicks off, builds two overlay layers
 * around SignInHost (the night sky beneath it, the logo and greeting above everything) and hooks
 * Image to CompositionTarget.Rendering. Each frame is set from the stopwatch's elapsed time, not
 * from a frame count. Mesurer runs once layout exists, PoserLeSalut and PoserLeVol place every
 * piece, and minimizing the window cuts straight to Terminer.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GameLauncher.Ui;

namespace GameLauncher;

public partial class MainWindow
{
    /// <summary>
    /// L'entrée dans le launcher : « Bonjour &lt;pseudo&gt; ! » sous le ciel de la porte, puis le pseudo
    /// s'envole vers la carte du compte, le logo vers le titre, le ciel se replie en filet sous la barre de
    /// titre, et la fenêtre apparaît morceau par morceau. Chaque image est posée d'après l'horloge.
    /// </summary>
    private sealed partial class Entree
    {
        /// <summary>
        /// The logo is 150 by 150, and Mesurer divides the title's height by this frame's height to
        /// get the logo's landing scale.
        /// </summary>
        private readonly LogoEclat _logo = new() { Width = 150, Height = 150 };
        /// <summary>
        /// Stays null until Construire wraps the logo, so Mesurer reports false until then.
        /// </summary>
        private Border? _cadreLogo;

        public Entree(MainWindow f)
        {
            _fenetre = f;
            _porte = f._signInPanel;
            _horloge = new Stopwatch();
            // Le flou ne se paie qu'avec le rendu matériel.
            _flou = RenderCapability.Tier >> 16 >= 2;
            _retenues = [];
            _clics = [];
            _apparitions = [];
            _glisseMot1 = new();
            _glisseExcl = new();
            _glisseNom = new();
            _echelleNom = new();
            // Starting the gradient's relative offset at -1 moves its highlight band (0.35 to
            // 0.65) out to -0.65 to -0.35, past the left edge of the name; at +1 it lies past the
            // right edge.
            _reflet = new(-1, 0);
            _glissePanneau = new();
            _echellePanneau = new();
            _glisseLogo = new();
            _echelleLogo = new();
            _glisseNuit = new();
            _echelleNuit = new();
            _glisseFondu = new();
            _glisseBoss = new();
            _decoupe = new RectangleGeometry();
            _echelleEclat = new();
            _echelleLueur = new();
            // Minimizing ends the entrance at once through FenetreChange.
            f.StateChanged += FenetreChange;

            // Derrière la porte, la fenêtre arrive pendant le vol (en ms depuis son début).
            Apparaitre(f.Onglets, 250, 850, 0, -10, Sortie);
            Apparaitre(f.Corps, 400, 1200, 0, 24, Sortie);
            Apparaitre(f.Pied, 650, 1400, 0, 30, Sortie);
            // The account name appears from 750 to 1000 ms and the title from 900 to 1150 ms.
            // These windows overlap the fade of the flying name (750 to 950 ms) and of the flying
            // logo (850 to 1050 ms), so each target shows up as its flying copy fades.
            Apparaitre(f.AccountName, 750, 1000, 0, 0, Lineaire);
            Apparaitre(f.TitreMarque, 900, 1150, 0, 0, Lineaire);
            // Before the clock starts, each appearance is set to its state at time zero.
            foreach (var apparition in _apparitions)
                Poser(apparition, 0);
            // ReadLocalValue can return UnsetValue, and keeping it lets RendreLesClics clear the
            // property instead of pinning a value that was never set locally.
            foreach (var panneau in new UIElement[] { f.BarreDeTitre, f.Corps, f.Pied, f.SignInHost })
                _clics.Add((panneau, panneau.ReadLocalValue(UIElement.IsHitTestVisibleProperty)));
        }

        /// <summary>Joue l'entrée ; sans pseudo, le salut est sauté. Avec l'encadré de connexion, il se replie d'abord.</summary>
        public void Lancer(string? pseudo, bool avecPanneau)
        {
            // Only one run: a call after the start or after the end does nothing.
            if (_fini || _lance)
                return;
            _lance = true;
            _avecPanneau = avecPanneau;
            // Clicks stay off until the flight reaches Cliquable.
            foreach (var (panneau, _) in _clics)
                panneau.IsHitTestVisible = false;
            Construire(pseudo);
            // The clock restarts right before the frame handler is hooked, so t counts from the
            // first frame.
            _horloge.Restart();
            CompositionTarget.Rendering += Image;
        }

        private void Construire(string? pseudo)
        {
            // The cast assumes SignInHost sits in a Panel; the layers are added to that same
            // parent.
            var racine = (Panel)_fenetre.SignInHost.Parent;

            // Le ciel, sous l'encadré de la porte.
            var nuit = new SceneDeNuit { RenderTransform = new TransformGroup { Children = { _echelleNuit, _glisseNuit } } };
            // With the sign-in panel shown, the sky starts hidden and PoserLeSalut fades it in
            // while the panel folds; otherwise it is visible from the first frame.
            _dessous = new Canvas { IsHitTestVisible = false, Clip = _decoupe, Opacity = _avecPanneau ? 0 : 1 };
            _dessous.Children.Add(nuit);
            Grid.SetRow(_dessous, 1);
            Grid.SetRowSpan(_dessous, 2);
            // Inserting it just before SignInHost in the children order draws the sky beneath the
            // sign-in panel.
            racine.Children.Insert(racine.Children.IndexOf(_fenetre.SignInHost), _dessous);

            // Le logo et le salut, au-dessus de tout.
            _dessus = new Grid { IsHitTestVisible = false };
            // Spanning all three rows and added last, this layer covers the whole root; with hit
            // testing off it never blocks the mouse.
            Grid.SetRowSpan(_dessus, 3);
            var colonne = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _logo.Opacity = 0;
            _cadreLogo = new Border
            {
                Child = _logo,
                HorizontalAlignment = HorizontalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new TransformGroup { Children = { _echelleLogo, _glisseLogo } },
            };
            colonne.Children.Add(_cadreLogo);
            // With no pseudo, _nom stays null, and Image then waits DureeSansSalut instead of
            // DureeDuSalut before the flight.
            if (pseudo is not null)
            {
                var ligne = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
                _mot1 = Mot(Loc.T("salut.avant") + " ", _glisseMot1);
                _nom = Mot(pseudo, new TransformGroup { Children = { _echelleNom, _glisseNom } });
                _excl = Mot(Loc.T("salut.apres"), _glisseExcl);
                ((TextBlock)_nom.Child).Foreground = Reflet();
                ligne.Children.Add(_mot1);
                ligne.Children.Add(_nom);
                ligne.Children.Add(_excl);
                colonne.Children.Add(ligne);
            }
            _dessus.Children.Add(colonne);

            // L'éclat où le pseudo se pose, la lueur autour de JOUER.
            var accent = (Brush)_fenetre.FindResource("AccentLight");
            // Aligned top-left, so the Margin set in Mesurer alone puts its centre on the account
            // name.
            _eclat = new Ellipse
            {
                Width = 60, Height = 60, Fill = accent, Opacity = 0,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _echelleEclat,
            };
            _lueurJouer = new Border
            {
                CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(3), BorderBrush = accent, Opacity = 0,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _echelleLueur,
            };
            _dessus.Children.Add(_eclat);
            _dessus.Children.Add(_lueurJouer);
            racine.Children.Add(_dessus);

            // Le filet sous la barre de titre naît du ciel replié.
            _filet = new SolidColorBrush(((SolidColorBrush)_fenetre.FindResource("Accent")).Color) { Opacity = 0 };
            Retenir(_fenetre.BarreDeTitre, Border.BorderBrushProperty);
            _fenetre.BarreDeTitre.BorderBrush = _filet;

            // La porte glisse et s'efface pendant le vol.
            Retenir(_fenetre.SignInHost, UIElement.OpacityProperty);
            Retenir(_fenetre.SignInHost, UIElement.RenderTransformProperty);
            _fenetre.SignInHost.RenderTransform = _glisseFondu;
        }

        private static Border Mot(string texte, Transform glisse)
        {
            // The words are drawn at 44, and Mesurer scales the name down to the account name's
            // height.
            var bloc = new TextBlock { Text = texte, FontSize = 44 };
            bloc.SetResourceReference(TextBlock.FontFamilyProperty, "FontTitre");
            bloc.SetResourceReference(TextBlock.ForegroundProperty, "TextStrong");
            return new Border { Child = bloc, Opacity = 0, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = glisse };
        }

        /// <summary>Le pseudo est peint d'un reflet qui le traverse.</summary>
        private Brush Reflet()
        {
            // Outside the 0.35 to 0.65 stops the gradient holds the text colour, so only a narrow
            // band in the middle is lit.
            var texte = ((SolidColorBrush)_fenetre.FindResource("TextStrong")).Color;
            var lumiere = ((SolidColorBrush)_fenetre.FindResource("AccentLight")).Color;
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5),
                RelativeTransform = _reflet,
                GradientStops = { new GradientStop(texte, 0.35), new GradientStop(lumiere, 0.5), new GradientStop(texte, 0.65) },
            };
        }

        /// <summary>Les places d'arrivée, une fois la mise en page faite : faux tant qu'elle ne l'est pas.</summary>
        private bool Mesurer()
        {
            // Until layout has given these elements a size, Image returns and tries again on the
            // next frame.
            if (_dessous is null || _cadreLogo is null || _dessous.ActualWidth <= 0 || _cadreLogo.ActualHeight <= 0)
                return false;

            // All positions are taken against the same root, so subtracting two centres gives the
            // translation between them.
            var racine = (Visual)_fenetre.SignInHost.Parent;
            _largeurScene = _dessous.ActualWidth;
            _hauteurScene = _dessous.ActualHeight;
            _decoupe.Rect = new Rect(0, 0, _largeurScene, _hauteurScene);
            if (_dessous.Children[0] is FrameworkElement nuit)
            {
                nuit.Width = _largeurScene;
                nuit.Height = _hauteurScene;
            }
            // Le ciel se replie en un filet en haut de la scène, juste sous la barre de titre.
            _hautDuBandeau = 0;
            _basDuBandeau = 2;
            // The band is 2 pixels tall, so the sky's vertical scale target is 2 divided by the
            // scene height, for example 0.004 for a 500-pixel scene.
            _rapportNuit = (_basDuBandeau - _hautDuBandeau) / _hauteurScene;
            _decalageNuit = new Vector(0, _hautDuBandeau);

            // The logo flies to the title only if the title has a height; otherwise PoserLeVol
            // just fades it out.
            _volDuLogo = _fenetre.TitreMarque.ActualHeight > 0;
            if (_volDuLogo)
            {
                _deplacementLogo = Centre(_fenetre.TitreMarque, racine) - Centre(_cadreLogo, racine);
                // For example, a 30-pixel title gives 30 / 150 = 0.2, kept between 0.05 and 1.
                _rapportLogo = Math.Clamp(_fenetre.TitreMarque.ActualHeight / _cadreLogo.ActualHeight, 0.05, 1);
            }
            var arrivee = Centre(_fenetre.AccountName, racine);
            if (_nom is not null && _nom.ActualHeight > 0)
            {
                _deplacementNom = arrivee - Centre(_nom, racine);
                // The account name counts as at least 12 pixels tall: a 20-pixel name against a
                // 60-pixel word lands at 0.33, kept between 0.1 and 1.
                _rapportNom = Math.Clamp(Math.Max(_fenetre.AccountName.ActualHeight, 12) / _nom.ActualHeight, 0.1, 1);
            }
            if (_eclat is not null)
                _eclat.Margin = new Thickness(arrivee.X - _eclat.Width / 2, arrivee.Y - _eclat.Height / 2, 0, 0);
            if (_lueurJouer is not null && _fenetre.PlayButton.ActualWidth > 0)
            {
                var jouer = PositionDeMiseEnPage(_fenetre.PlayButton, racine);
                // The glow reaches 6 pixels past each side of JOUER, hence the 12 added to the
                // width and height.
                _lueurJouer.Margin = new Thickness(jouer.X - 6, jouer.Y - 6, 0, 0);
                _lueurJouer.Width = _fenetre.PlayButton.ActualWidth + 12;
                _lueurJouer.Height = _fenetre.PlayButton.ActualHeight + 12;
            }
            // Measuring happens once per run; later frames reuse these values.
            _mesure = true;
            return true;
        }

        private static Point Centre(FrameworkElement element, Visual racine)
        {
            var origine = PositionDeMiseEnPage(element, racine);
            return new Point(origine.X + element.ActualWidth / 2, origine.Y + element.ActualHeight / 2);
        }

        /// <summary>Une image : le salut, puis le vol, d'après le temps écoulé.</summary>
        private void Image(object? sender, EventArgs e)
        {
            if (e is RenderingEventArgs rendu)
            {
                // Rendering can fire more than once for the same frame; an unchanged RenderingTime
                // is skipped.
                if (rendu.RenderingTime == _derniereImage)
                    return;
                _derniereImage = rendu.RenderingTime;
            }
            if (!_mesure && !Mesurer())
                return;

            var t = _horloge.Elapsed.TotalMilliseconds;
            // vol stays negative during the greeting, so the flight begins only once the
            // greeting's duration has passed.
            var vol = t - (_nom is null ? DureeSansSalut : DureeDuSalut);
            PoserLeSalut(t);
            if (vol >= 0)
                PoserLeVol(vol);
            // Clicks come back at Cliquable, and the flight keeps playing until DureeApresLeVol.
            if (!_cliquable && vol >= Cliquable)
                RendreLesClics();
            if (vol >= DureeApresLeVol)
                Terminer();
        }

        private void PoserLeSalut(double t)
        {
            _logo.Opacity = Sortie(P(t, 0, 400));
            if (_mot1 is not null)
            {
                var a = Sortie(P(t, 0, 380));
                _mot1.Opacity = a;
                // The first word slides in from 24 pixels to the left as it becomes visible.
                _glisseMot1.X = -24 * (1 - a);
            }
            if (_nom is not null)
            {
                var b = Sortie(P(t, 220, 700));
                _nom.Opacity = b;
                _glisseNom.Y = 14 * (1 - b);
                _echelleNom.ScaleX = _echelleNom.ScaleY = Lerp(0.9, 1, b);
                // The highlight sweeps across the name between 700 and 1500 ms.
                _reflet.X = Lerp(-1, 1, EntreeEtSortie(P(t, 700, 1500)));
            }
            if (_excl is not null)
            {
                var c = Sortie(P(t, 480, 820));
                _excl.Opacity = c;
                _glisseExcl.X = 12 * (1 - c);
            }
            // Once the fold reaches 1, _porteRepliee stops these updates, and the panel keeps its
            // last state.
            if (_avecPanneau && !_porteRepliee && _porte is not null && _dessous is not null)
            {
                // L'encadré de connexion se replie et laisse voir le ciel.
                if (!_repli)
                {
                    // The panel's properties are saved once, on the first frame, before they are
                    // overwritten.
                    _repli = true;
                    Retenir(_porte, UIElement.OpacityProperty);
                    Retenir(_porte, UIElement.RenderTransformProperty);
                    Retenir(_porte, UIElement.RenderTransformOriginProperty);
                    Retenir(_porte, UIElement.EffectProperty);
                    _porte.RenderTransformOrigin = new Point(0.5, 0.5);
                    _porte.RenderTransform = new TransformGroup { Children = { _echellePanneau, _glissePanneau } };
                }
                // Over 650 ms the panel fades, shrinks to 0.94, drops 28 pixels and blurs up to
                // 10. At d = 0.5 that is opacity 0.5, scale 0.97, 14 pixels and a blur of 5, with
                // the sky at half opacity.
                var d = EntreeEtSortie(P(t, 0, 650));
                _porte.Opacity = 1 - d;
                _echellePanneau.ScaleX = _echellePanneau.ScaleY = Lerp(1, 0.94, d);
                _glissePanneau.Y = 28 * d;
                Flouter(_porte, 10 * d);
                _dessous.Opacity = d;
                _porteRepliee = d >= 1;
            }
        }

        private void PoserLeVol(double tv)
        {
            // Set only on the first frame of the flight; _apaise keeps the logo's settle from
            // starting twice.
            if (!_volDuNom)
            {
                _volDuNom = true;
                if (!_apaise)
                {
                    _apaise = true;
                    _logo.Apaiser(TimeSpan.FromMilliseconds(900));
                }
            }

            // The name flies over 900 ms: at 0.5 it has covered half of its move, with its scale
            // halfway between 1 and its landing ratio.
            _avancementDuVol = EntreeEtSortie(P(tv, 0, 900));
            if (_nom is not null)
            {
                _glisseNom.X = _deplacementNom.X * _avancementDuVol;
                _glisseNom.Y = _deplacementNom.Y * _avancementDuVol;
                _echelleNom.ScaleX = _echelleNom.ScaleY = Lerp(1, _rapportNom, _avancementDuVol);
                _nom.Opacity = 1 - P(tv, 750, 950);
            }
            // The words around the name fade out over the first 300 ms of the flight.
            var reste = 1 - Sortie(P(tv, 0, 300));
            if (_mot1 is not null)
                _mot1.Opacity = reste;
            if (_excl is not null)
                _excl.Opacity = reste;

            if (_volDuLogo)
            {
                var w = EntreeEtSortie(P(tv, 100, 1000));
                _glisseLogo.X = _deplacementLogo.X * w;
                _glisseLogo.Y = _deplacementLogo.Y * w;
                _echelleLogo.ScaleX = _echelleLogo.ScaleY = Lerp(1, _rapportLogo, w);
                _logo.Opacity = 1 - P(tv, 850, 1050);
                // _logoRendu turns true once the logo has fully faded, at 1050 ms.
                _logoRendu = tv >= 1050;
            }
            else
            {
                _logo.Opacity = 1 - P(tv, 0, 400);
            }

            // The sign-in host fades out over 500 ms while sliding 30 pixels down.
            _fenetre.SignInHost.Opacity = 1 - P(tv, 0, 500);
            _glisseFondu.Y = 30 * Sortie(P(tv, 0, 500));
            // The sky folds at the same pace as the name's flight.
            _echelleNuit.ScaleY = Lerp(1, _rapportNuit, _avancementDuVol);
            _glisseNuit.Y = _decalageNuit.Y * _avancementDuVol;
            if (_dessous is not null)
                _dessous.Opacity = 1 - P(tv, 700, 1000);
            if (_filet is not null)
                _filet.Opacity = P(tv, 600, 1000);

            if (_eclat is not null)
            {
                var e = P(tv, 850, 1350);
                // The flash shows only strictly inside its interval: at e = 0.25 its opacity is
                // 0.6 while it grows from 0.2 toward 2.2.
                _eclat.Opacity = e is > 0 and < 1 ? 0.8 * (1 - e) : 0;
                _echelleEclat.ScaleX = _echelleEclat.ScaleY = Lerp(0.2, 2.2, Sortie(e));
            }
            if (_lueurJouer is not null)
            {
                var l = P(tv, 1300, 2300);
                // The glow rises to 0.9 at l = 0.5 (1800 ms into the flight) and returns to 0 at
                // 2300 ms.
                _lueurJouer.Opacity = 0.9 * Math.Sin(Math.PI * l);
                _echelleLueur.ScaleX = _echelleLueur.ScaleY = Lerp(1, 1.12, Sinus(l));
            }
            // Appearances take the flight time, since their schedules count from the start of the
            // flight.
            foreach (var apparition in _apparitions)
                Poser(apparition, tv);
        }

        /// <summary>Réduite, la fenêtre n'a plus de spectateur : l'entrée se termine d'un coup.</summary>
        private void FenetreChange(object? sender, EventArgs e)
        {
            // Only minimizing ends the entrance early; other state changes are ignored.
            if (_fenetre.WindowState == WindowState.Minimized)
                Terminer();
        }

        /// <summary>La fenêtre reprend les clics qu'elle avait avant l'entrée.</summary>
        private void RendreLesClics()
        {
            _cliquable = true;
            foreach (var (panneau, avant) in _clics)
            {
                // UnsetValue means the panel had no local value, so clearing brings back its
                // inherited or default value.
                if (avant == DependencyProperty.UnsetValue)
                    panneau.ClearValue(UIElement.IsHitTestVisibleProperty);
                else
                    panneau.SetValue(UIElement.IsHitTestVisibleProperty, avant);
            }
        }
    }
}
