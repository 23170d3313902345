using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GameLauncher.Core;
using GameLauncher.Ui;
using Microsoft.Win32;

namespace GameLauncher;

public partial class MainWindow : Window
{
    /// <summary>Âge au-delà duquel on recharge la boutique.</summary>
    private static readonly TimeSpan FraicheurBoutique = TimeSpan.FromMinutes(5);
    /// <summary>Clés des statuts d'erreur du lancement.</summary>
    private static readonly string[] ClesDErreur =
    {
        "statut.lancementimpossible", "statut.echecverif", "statut.telechargementimpossible",
        "statut.installincomplete", "statut.noninstalle", "statut.decoimpossible", "statut.sessionexpiree",
    };
    /// <summary>Âge au-delà duquel on recharge les cadeaux.</summary>
    private static readonly TimeSpan FraicheurCadeaux = TimeSpan.FromMinutes(5);
    /// <summary>Passé ce délai, le compteur de joueurs se tait plutôt que de mentir.</summary>
    private static readonly TimeSpan PopulationPerimee = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan FraicheurDesPanneaux = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AttenteSession = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan BudgetAdieuAmis = TimeSpan.FromSeconds(2);

    private void RafraichirLaLangue(string code)
    {
        // Both flags are drawn from the same code, so the header and the footer always show the
        // same language.
        LangueDrapeau.Fill = Drapeaux.Pour(code);
        PiedLangueDrapeau.Fill = Drapeaux.Pour(code);
        PiedLangueButton.ToolTip = Loc.T("bouton.langue") + " · " + ClientLanguage.Resoudre(code).Nom;
        // Chaque ligne peint son drapeau lui-même : la liste se reconstruit avec la langue.
        LangueListe.ItemsSource = Drapeaux.Lignes(code);

        _languePanel.Rafraichir(code);
        // SetBusy gets the value it already holds, so the busy state stays the same and only what
        // it shows is redone in the new language.
        SetBusy(_busy);
        RefreshAccountBar();
        AfficherLaPopulation();

        // Les boutiques se recomposent dans la langue chargée : un texte chargé une fois
        // deviendrait sinon la seule chose que la langue du client ne change pas.
        _votePanel.Retraduire();
        _parrainagePanel.Retraduire();
        _streamerPanel.Retraduire();
        _espaceOnglets.Retraduire();
        // Le badge de l'Espace streamer se souvient du dernier calcul - la langue aussi.
        AppliquerLEspaceStreamer();
        _boutiquePanel.Retraduire();
        PortailsAccueil.RetraduireAsync();
        _streamsPanel.Retraduire();
        _encyclopediePanel.RetraduireLeWiki();
        _moissonPanel.RetraduireAsync();
        _confirmation.Retraduire();
        _confirmationPack.Retraduire();
        // The shop badge is set only once the shop has a state; before its first load there is
        // nothing to translate.
        if (_boutiquePanel.Etat is { } etatBoutique) PoserLaPastilleBoutique(etatBoutique);
        RefreshEarnNudge();

        // L'accueil choisit sa langue : une actualité déjà affichée doit changer avec elle.
        if (_actualites != null) AfficherLesActualites(_actualites);
        RafraichirLAlmanaxAsync();

        RetraduireLeStatut();
        ActualiserAvisLangue(code);
    }

    /// <summary>
    /// Signale une langue pas prête au lieu de la noyer dans le français : le joueur a demandé
    /// un anglais, pas une erreur technique à lire tout en bas.
    /// </summary>
    private void ActualiserAvisLangue(string code)
    {
        // Only French skips the diagnosis; every other code is checked against the files in the
        // application directory, so a missing or partial language can be reported.
        var etat = code == "fr" ? EtatLangue.Disponible : ClientLanguage.Diagnostiquer(AppDir(), code);

        // The Disponible state falls to the empty default, and the notice is then collapsed just
        // below.
        LangueAvis.Text = etat switch
        {
            EtatLangue.NonPubliee => Loc.T("langue.avis.nonpubliee"),
            EtatLangue.Manquante => Loc.F("langue.avis.manquante", Loc.T("pied.reparer")),
            EtatLangue.Incomplete => Loc.T("langue.avis.incomplete"),
            _ => "",
        };
        LangueAvis.Visibility = etat == EtatLangue.Disponible ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Le menu des langues, posé sous le bouton ou au-dessus du pied.</summary>
    private void Langue_Click(object sender, RoutedEventArgs e)
    {
        // Both language buttons share this handler, and the sender alone decides where the menu
        // opens.
        bool depuisLePied = sender == PiedLangueButton;

        LanguePopup.PlacementTarget = depuisLePied ? PiedLangueButton : LangueButton;
        // From the footer the menu opens above its button, with a negative vertical offset. From
        // the header it opens below, with a positive one.
        LanguePopup.Placement = depuisLePied ? PlacementMode.Top : PlacementMode.Bottom;
        LanguePopup.HorizontalOffset = depuisLePied ? -12 : -104;
        LanguePopup.VerticalOffset = depuisLePied ? -2 : 2;

        BasculerLeMenu(LanguePopup);
    }

    private void ChoisirLangue_Click(object sender, RoutedEventArgs e)
    {
        // The menu closes on every click, even when no language is applied.
        LanguePopup.IsOpen = false;
        // A language is applied only when the sender is a Button whose Tag is a string. Any other
        // sender only closes the menu.
        if (sender is Button bouton && bouton.Tag as string is { } code)
            PoserLaLangue(code);
    }

    /// <summary>Un objet de cadeau, avec son icône.</summary>
    internal static ObjetDeCadeau Objet(int item, int icone, string nom, int quantite) => new()
    {
        ItemId = item,
        Nom = nom,
        Icone = $"/media/item-icons/{icone}.png",
        Quantite = quantite,
    };

    /// <summary>Le cadeau d'un pack : les deux pierres, puis les objets en plus.</summary>
    private static CadeauDePack CadeauDuPack(int n, string texte, string formateur, string prospecteur, params ObjetDeCadeau[] plus) => new()
    {
        Texte = texte,
        Objets =
        [
            Objet(13475, 42136, formateur, n),
            Objet(13473, 42135, prospecteur, n),
            .. plus,
        ],
    };
}

public partial class MainWindow
{
    private sealed partial class Entree
    {
        private const double DureeDuSalut = 1850, DureeSansSalut = 250, DureeApresLeVol = 2450;
        /// <summary>
        /// Cliquable (1590) is 260 below DureeDuSalut (1850). Changing either value moves that gap.
        /// </summary>
        private const double Cliquable = 1590;
        private readonly MainWindow _fenetre;
        private readonly SignInPanel? _porte;
        private readonly Stopwatch _horloge;
        private readonly bool _flou;
        private readonly List<(DependencyObject cible, DependencyProperty prop, object valeur)> _retenues;
        private readonly List<(UIElement panneau, object? avant)> _clics;
        private readonly List<Apparition> _apparitions;

        private bool _lance;
        private bool _mesure;
        private bool _apaise;
        private bool _logoRendu;
        private bool _porteRepliee;
        private bool _cliquable;
        private bool _fini;
        private bool _avecPanneau;
        private double _avancementDuVol;
        private TimeSpan _derniereImage;
        private Grid? _dessus;
        private Canvas? _dessous;
        private Border? _mot1, _nom, _excl;
        private readonly TranslateTransform _glisseMot1, _glisseExcl, _glisseNom;
        private readonly ScaleTransform _echelleNom;
        private readonly TranslateTransform _reflet;
        private bool _volDuNom, _volDuLogo, _repli;
        private Vector _deplacementNom, _deplacementLogo, _decalageNuit;
        private double _rapportNom, _rapportLogo, _rapportNuit;
        private double _hautDuBandeau, _basDuBandeau;
        private double _largeurScene, _hauteurScene;
        private readonly TranslateTransform _glissePanneau;
        private readonly ScaleTransform _echellePanneau;
        private readonly TranslateTransform _glisseLogo;
        private readonly ScaleTransform _echelleLogo;
        private readonly TranslateTransform _glisseNuit;
        private readonly ScaleTransform _echelleNuit;
        private readonly TranslateTransform _glisseFondu, _glisseBoss;
        private readonly RectangleGeometry _decoupe;
        private BlurEffect? _flouPanneau;
        private SolidColorBrush? _filet;
        private Ellipse? _eclat;
        private readonly ScaleTransform _echelleEclat;
        private Border? _lueurJouer;
        private readonly ScaleTransform _echelleLueur;
    }
}
