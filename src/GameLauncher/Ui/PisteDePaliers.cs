using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace GameLauncher.Ui;

/// <summary>
/// Piste de paliers d'un utilisateur : un cercle par seuil atteignable, reliés par une ligne que
/// remplit la progression vers le seuil suivant. Le point atteint irradie doucement, et dépasser
/// un seuil le fait « applaudir » : c'est le signal visuel que l'objectif est franchi.
/// </summary>
public partial class PisteDePaliers : UserControl
{
    /// <summary>Durée pendant laquelle l'annonce du palier atteint prend la place du texte d'étape, le temps de la lire.</summary>
    private static readonly TimeSpan DureeAnnonce = TimeSpan.FromSeconds(4);

    /// <summary>Les votes reçus proches cumulent leurs applaudissements : l'annonce compte au lieu de clignoter en chiffres.</summary>
    private static readonly TimeSpan GainCumul = TimeSpan.FromSeconds(1.5);

    private GameLauncher.Core.PaliersState? _etat;
    private GenrePalier _genre;
    private int _indexAffiche = -1;
    private double _position;
    private bool _premierPlacement = true;
    private int _gainCompte;
    private DateTime _gainLe;
    private string _suite = string.Empty;
    private readonly DispatcherTimer _annonce = new() { Interval = DureeAnnonce };

    private readonly List<TextBlock> _valeurs = [];
    private readonly List<Ellipse> _points = [];
    private readonly List<Ellipse> _halos = [];
    private readonly List<ScaleTransform> _echelles = [];
    private readonly List<TextBlock> _seuilsTextes = [];

    public PisteDePaliers()
    {
        InitializeComponent();
        // L'annonce d'un palier atteint parle plus que l'écart au suivant : elle la remplace le
        // temps d'être lue, puis la suite reprend sa place.
        _annonce.Tick += (_, _) =>
        {
            _annonce.Stop();
            SuiteTexte.Text = _suite;
        };
    }

    /// <summary>
    /// Mode compact (liste), où la piste remplace la barre d'étape : l'en-tête (titre, remise) et
    /// le résumé s'effacent, et la ligne remonte.
    /// </summary>
    public bool Compacte
    {
        get => Resume.Visibility != Visibility.Visible;
        set
        {
            Entete.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            Resume.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            Piste.Margin = new Thickness(0, value ? 0 : 12, 0, 0);
            // La valeur sous le point descend dans l'emplacement libéré par le titre, pour rejoindre
            // en hauteur les lignes de la liste — la barre n'est ainsi pas plus haute que ce qu'elle
            // remplace. Le libellé du seuil garde l'emplacement de la remise, qui faisait un trou.
            Piste.Height = value ? 74 : 80;
        }
    }

    private static bool Anime => Animer.Autorise;

    /// <param name="genre">Sens de la progression (votes ou filleuls) : compte, unité, paliers gagnés ou ratés.</param>
    public void Poser(GameLauncher.Core.PaliersState etat, GenrePalier genre)
    {
        var seuils = etat.Seuils.OrderBy(s => s.A).ToList();
        if (seuils.Count < 2) return;

        if (genre != _genre || _points.Count != seuils.Count)
        {
            ConstruirePoints(seuils.Count);
            _indexAffiche = -1;
        }

        // Le seuil atteint est le dernier dont le compte a dépassé le plancher ; le remplissage
        // avance du point atteint vers le suivant, d'autant que l'écart entre les deux le permet.
        var atteint = 0;
        for (var i = 0; i < seuils.Count; i++) if (etat.Compte >= seuils[i].A) atteint = i;

        var suivant = atteint + 1 < seuils.Count ? seuils[atteint + 1] : null;
        var frac = suivant == null
            ? 0
            : Math.Clamp((double)((etat.Compte - seuils[atteint].A) / (suivant.A - seuils[atteint].A)), 0, 1);
        _position = (atteint + frac) / (seuils.Count - 1);

        // Franchir un seuil vaut mieux qu'un applaudissement muet : le nouveau point s'annonce.
        var franchi = _indexAffiche >= 0 && atteint > _indexAffiche;
        _etat = etat;
        _genre = genre;
        _indexAffiche = atteint;

        for (var i = 0; i < seuils.Count; i++) PeindrePoint(i, seuils[i], atteint);

        TitreTexte.Text = Loc.T(genre == GenrePalier.Filleuls ? "paliers.filleuls.titre" : "paliers.titre");
        RemiseTexte.Text = etat.RemiseAZero is { } remise ? TexteRemise(remise) : string.Empty;

        var compte = (long)Math.Floor(etat.Compte);
        CompteTexte.Text = compte.ToString("N0");
        // L'unité suit le genre : un filleul n'est pas un vote.
        UniteTexte.Text = genre == GenrePalier.Filleuls
            ? Loc.T(compte == 1 ? "paliers.filleuls.compte.un" : "paliers.filleuls.compte")
            : Loc.T(compte == 1 ? "paliers.votes.compte.un" : "paliers.votes.compte");

        _suite = TexteSuite(genre, etat.Compte, seuils[atteint], suivant);
        if (franchi)
        {
            SuiteTexte.Text = Loc.F("paliers.atteint", atteint + 1);
            _annonce.Stop();
            _annonce.Start();
            Feter(atteint);
        }
        else if (!_annonce.IsEnabled)
        {
            // Hors annonce, la suite s'affiche directement.
            SuiteTexte.Text = _suite;
        }

        PlacerRemplissage(animer: true);
    }

    /// <summary>Reprend le dernier état connu dans la langue active.</summary>
    public void Retraduire()
    {
        if (_etat != null) Poser(_etat, _genre);
    }

    /// <summary>
    /// Le pas suivant s'exprime dans l'unité du seuil atteignable : d'autres votes, ou d'autres
    /// filleuls.
    /// </summary>
    private static string TexteSuite(GenrePalier genre, decimal compte,
        GameLauncher.Core.Palier atteint, GameLauncher.Core.Palier? suivant)
    {
        if (genre == GenrePalier.Filleuls)
        {
            if (suivant == null) return Loc.T("paliers.filleuls.max");
            var encore = Math.Max(1, (int)Math.Ceiling(suivant.A - compte));
            return Loc.F(encore == 1 ? "paliers.filleuls.encore.un" : "paliers.filleuls.encore",
                encore, suivant.Libelle ?? string.Empty);
        }
        if (suivant == null) return Loc.F("paliers.votes.max", atteint.Valeur);
        var ecart = Math.Max(1, (int)Math.Ceiling(suivant.A - compte));
        return Loc.F(ecart == 1 ? "paliers.votes.encore.un" : "paliers.votes.encore", ecart, suivant.Valeur);
    }

    private static string TexteRemise(DateTime remiseUtc)
    {
        var jours = (int)Math.Ceiling((remiseUtc - DateTime.UtcNow).TotalDays);
        return jours > 1 ? Loc.F("paliers.reset.jours", jours) : Loc.T("paliers.reset.demain");
    }

    /// <summary>Au-dessus du point : le cumul des votes minimum, ou le nom du bonus des filleuls.</summary>
    private string TexteValeur(GameLauncher.Core.Palier palier) =>
        _genre == GenrePalier.Filleuls ? palier.Libelle ?? "—" : palier.Valeur.ToString("N0");

    /// <summary>Sous le point : le seuil propre à chaque genre, et un libellé au départ.</summary>
    private string TexteSeuil(GameLauncher.Core.Palier palier)
    {
        if (palier.A <= 0) return Loc.T("paliers.depart");
        if (_genre != GenrePalier.Filleuls) return Loc.F("paliers.votes.seuil", palier.A.ToString("0.#"));
        return Loc.F(palier.A == 1 ? "paliers.filleuls.seuil.un" : "paliers.filleuls.seuil", palier.A.ToString("0"));
    }

    private void ConstruirePoints(int nombre)
    {
        Noeuds.Children.Clear();
        Noeuds.Columns = nombre;
        _valeurs.Clear();
        _points.Clear();
        _halos.Clear();
        _echelles.Clear();
        _seuilsTextes.Clear();
        for (var i = 0; i < nombre; i++)
        {
            var valeur = new TextBlock
            {
                Height = 22,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            valeur.SetResourceReference(TextBlock.FontFamilyProperty, "FontDisplay");

            var halo = new Ellipse
            {
                Width = 38,
                Height = 38,
                Margin = new Thickness(0, -4, 0, -4),
                Opacity = 0,
                IsHitTestVisible = false,
            };
            halo.SetResourceReference(Shape.FillProperty, "Accent");

            var echelle = new ScaleTransform(1, 1);
            var point = new Ellipse
            {
                StrokeThickness = 2,
                RenderTransform = echelle,
                RenderTransformOrigin = new Point(0.5, 0.5),
            };

            var centre = new Grid { Height = 30 };
            centre.Children.Add(halo);
            centre.Children.Add(point);

            var seuil = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            var colonne = new StackPanel();
            colonne.Children.Add(valeur);
            colonne.Children.Add(centre);
            colonne.Children.Add(seuil);
            Noeuds.Children.Add(colonne);

            _valeurs.Add(valeur);
            _halos.Add(halo);
            _points.Add(point);
            _echelles.Add(echelle);
            _seuilsTextes.Add(seuil);
        }
    }

    /// <param name="k">Rang du point, de gauche à droite.</param>
    private void PeindrePoint(int k, GameLauncher.Core.Palier palier, int atteint)
    {
        var fait = k < atteint;
        var courant = k == atteint;
        var suivant = k == atteint + 1;

        var valeur = _valeurs[k];
        valeur.Text = TexteValeur(palier);
        // Le bonus des filleuls est un nom long : un corps plus petit le tient dans l'emplacement.
        valeur.FontSize = _genre == GenrePalier.Filleuls ? (courant ? 13.5 : 12) : (courant ? 16 : 14);
        valeur.SetResourceReference(TextBlock.ForegroundProperty,
            courant ? "TextStrong" : suivant ? "AccentLight" : fait ? "TextMuted" : "TextFaint");

        var point = _points[k];
        point.Width = point.Height = courant ? 26 : 16;
        point.SetResourceReference(Shape.FillProperty, courant ? "Accent" : fait ? "AccentDim" : "BgPanel");
        point.SetResourceReference(Shape.StrokeProperty, courant || suivant ? "AccentLight" : fait ? "AccentDim" : "StrokeStrong");

        _seuilsTextes[k].Text = TexteSeuil(palier);
        _seuilsTextes[k].SetResourceReference(TextBlock.ForegroundProperty, courant ? "TextMain" : "TextFaint");

        // Halo seulement au point atteint, qui ne change qu'au seuil suivant : une boucle qui ne
        // s'arrête plus ne coûterait que si elle tournait au repos.
        var halo = _halos[k];
        if (courant && Anime)
        {
            halo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.10, 0.34, TimeSpan.FromSeconds(1.4))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });
        }
        else
        {
            halo.BeginAnimation(UIElement.OpacityProperty, null);
            halo.Opacity = courant ? 0.22 : 0;
        }
    }

    /// <summary>Le « clap » : le point gonfle un peu, puis reprend sa taille.</summary>
    private void Feter(int k)
    {
        if (!Anime) return;
        var saut = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(800) };
        saut.KeyFrames.Add(new EasingDoubleKeyFrame(1.45, KeyTime.FromPercent(0.30),
            new CubicEase { EasingMode = EasingMode.EaseOut }));
        saut.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromPercent(1.0),
            new ElasticEase { Oscillations = 1, Springiness = 4 }));
        _echelles[k].BeginAnimation(ScaleTransform.ScaleXProperty, saut);
        _echelles[k].BeginAnimation(ScaleTransform.ScaleYProperty, saut);
    }

    /// <summary>
    /// Gain qui vient de tomber, annoncé dans le résumé. Rien quand le panneau n'est pas visible :
    /// le polling ne fait pas d'animation inutile pour la fenêtre réduite.
    /// </summary>
    public void AnnoncerGain(int nombre)
    {
        if (nombre <= 0 || !IsVisible || _etat == null || _genre == GenrePalier.Filleuls) return;

        var maintenant = DateTime.UtcNow;
        _gainCompte = maintenant - _gainLe < GainCumul ? _gainCompte + nombre : nombre;
        _gainLe = maintenant;
        GainTexte.Text = Loc.F(_gainCompte == 1 ? "paliers.gain.votes.un" : "paliers.gain.votes", _gainCompte);

        var entree = new CubicEase { EasingMode = EasingMode.EaseOut };
        TimeSpan Ms(double ms) => TimeSpan.FromMilliseconds(ms);

        Gain.BeginAnimation(OpacityProperty, new DoubleAnimationUsingKeyFrames
        {
            Duration = Ms(1600),
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(Ms(0))),
                new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(Ms(100))),
                new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(Ms(950))),
                new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(Ms(1600)),
                    new QuadraticEase { EasingMode = EasingMode.EaseIn }),
            },
        });

        // Le « coup de cloche » : monte, saillie à 1.2, repose — mais sur une valeur franche (1.0),
        // pour ne pas laisser le texte flou.
        var coup = new DoubleAnimationUsingKeyFrames
        {
            Duration = Ms(1600),
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.4, KeyTime.FromTimeSpan(Ms(0))),
                new EasingDoubleKeyFrame(1.2, KeyTime.FromTimeSpan(Ms(200)), entree),
                new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(Ms(420)),
                    new SineEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        GainEchelle.BeginAnimation(ScaleTransform.ScaleXProperty, Anime ? coup : null);
        GainEchelle.BeginAnimation(ScaleTransform.ScaleYProperty, Anime ? coup : null);

        GainY.BeginAnimation(TranslateTransform.YProperty, Anime
            ? new DoubleAnimationUsingKeyFrames
            {
                Duration = Ms(1600),
                KeyFrames =
                {
                    new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(Ms(0))),
                    new EasingDoubleKeyFrame(-4, KeyTime.FromTimeSpan(Ms(420)), entree),
                    new EasingDoubleKeyFrame(-32, KeyTime.FromTimeSpan(Ms(1600)),
                        new QuadraticEase { EasingMode = EasingMode.EaseIn }),
                },
            }
            : null);

        RemplissageEclat.BeginAnimation(OpacityProperty, new DoubleAnimationUsingKeyFrames
        {
            Duration = Ms(850),
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(Ms(0))),
                new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(Ms(150))),
                new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(Ms(850)), entree),
            },
        });
    }

    private void Piste_SizeChanged(object sender, SizeChangedEventArgs e) => PlacerRemplissage(_premierPlacement);

    /// <summary>
    /// La ligne et son remplissage vont d'un centre de point à l'autre, d'où la largeur = (axe −
    /// une case) × fraction ; la première fois, le trait grandit pour accompagner l'apparition.
    /// </summary>
    private void PlacerRemplissage(bool animer)
    {
        var nombre = Noeuds.Columns;
        var axe = Piste.ActualWidth;
        if (nombre < 2 || axe <= 0) return;

        var inter = axe / nombre;
        Ligne.Margin = new Thickness(inter / 2, 34, inter / 2, 0);
        Remplissage.Margin = new Thickness(inter / 2, 34, 0, 0);

        var cible = (axe - inter) * _position;
        if (animer && Anime && IsVisible)
        {
            Remplissage.BeginAnimation(WidthProperty, new DoubleAnimation(cible,
                TimeSpan.FromMilliseconds(_premierPlacement ? 900 : 700)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
        else
        {
            Remplissage.BeginAnimation(WidthProperty, null);
            Remplissage.Width = cible;
        }
        _premierPlacement = false;
    }
}
