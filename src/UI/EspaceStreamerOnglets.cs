using System.Windows;
using System.Windows.Controls;
using GameLauncher.Core;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace GameLauncher.Ui;

/// <summary>Espace streamer : des onglets (Espace / Ma chaîne / Écran / Régie) qui basculent sans scroller la page entière ;
/// Disposition, Écrans, Alertes et Compteurs sont des sous-sections de l'Écran (choisies par une seconde rangée
/// sous les onglets). Chaque panneau est chargé une seule fois,
/// montré ou caché — son état suit.</summary>
public partial class EspaceStreamerOnglets : UserControl
{
    public enum SousOnglet { Espace, MaChaine, Ecran, Ecrans, Alertes, Compteurs, Regie }

    private Window? _fenetre;
    private ReglageurEcran? _reglageur;
    private RaccourcisGlobaux? _raccourcis;
    private readonly MaChainePanel _maChaine = new();
    private readonly EcranStreamPanel _ecran = new();
    private readonly AlertesStreamPanel _alertes = new();
    private readonly CompteursStreamPanel _compteurs = new();
    /// <summary>Les compteurs manuels du streamer, dont les touches +1 et −1 sont posées avec les raccourcis globaux.</summary>
    private IReadOnlyList<CompteurStream> _manuels = [];
    private readonly RegieStreamPanel _regie = new();
    private SousOnglet _section = SousOnglet.Ecran;

    public EspaceStreamerOnglets() => InitializeComponent();

    public void Accueillir(StreamerPanel espace, EcranStreamService service,
        EarnService earn, Func<EspaceStreamerState> etatDeLEspace, Action relireLEspace,
        CompteursStreamService compteurs, Func<string, CancellationToken, Task<System.Windows.Media.ImageSource>> images,
        Func<string> adresseDuSite)
    {
        _reglageur = new ReglageurEcran(service)
        {
            // En aperçu, le réglageur travaille sur une maquette.
            Maquette = App.IsPreview
        };
        _maChaine.Configurer(_reglageur, service, earn, etatDeLEspace, adresseDuSite, relireLEspace);
        _ecran.Configurer(_reglageur);
        _alertes.Configurer(_reglageur, service);
        _compteurs.Configurer(_reglageur, compteurs, images);
        // Chaque lecture des compteurs manuels repose les raccourcis, sur le fil de l'interface.
        _compteurs.ManuelsLus += manuels => Dispatcher.Invoke(() =>
        {
            PoserLesRaccourcisDesCompteurs(manuels);
        });
        _regie.Configurer(_reglageur, service, earn, etatDeLEspace, relireLEspace);
        _regie.MontrerLesRaccourcis([], null);

        // L'onglet Espace tient le panneau *courant*, ajouté tel quel au contenu.
        Contenu.Children.Add(espace);
        _maChaine.Visibility = _ecran.Visibility = _alertes.Visibility = _compteurs.Visibility
            = _regie.Visibility = Visibility.Collapsed;
        Contenu.Children.Add(_maChaine);
        Contenu.Children.Add(_ecran);
        Contenu.Children.Add(_alertes);
        Contenu.Children.Add(_compteurs);
        Contenu.Children.Add(_regie);
    }

    private void Onglet_Click(object sender, RoutedEventArgs e)
    {
        Choisir(sender == OngletMaChaine ? SousOnglet.MaChaine
            : sender == OngletEcran ? _section
            : sender == OngletRegie ? SousOnglet.Regie
            : SousOnglet.Espace);
    }

    private void Section_Click(object sender, RoutedEventArgs e)
    {
        Choisir(sender == SectionAlertes ? SousOnglet.Alertes
            : sender == SectionCompteurs ? SousOnglet.Compteurs
            : sender == SectionEcrans ? SousOnglet.Ecrans
            : SousOnglet.Ecran);
    }

    public void Choisir(SousOnglet onglet)
    {
        if (onglet is SousOnglet.Ecran or SousOnglet.Ecrans or SousOnglet.Alertes or SousOnglet.Compteurs) _section = onglet;
        OngletEspace.IsChecked = onglet == SousOnglet.Espace;
        OngletMaChaine.IsChecked = onglet == SousOnglet.MaChaine;
        var sectionAffichee = onglet is SousOnglet.Ecran or SousOnglet.Ecrans
            or SousOnglet.Alertes or SousOnglet.Compteurs;
        OngletEcran.IsChecked = sectionAffichee;
        OngletRegie.IsChecked = onglet == SousOnglet.Regie;
        Sections.Visibility = sectionAffichee ? Visibility.Visible : Visibility.Collapsed;
        SectionDisposition.IsChecked = onglet == SousOnglet.Ecran;
        SectionEcrans.IsChecked = onglet == SousOnglet.Ecrans;
        SectionAlertes.IsChecked = onglet == SousOnglet.Alertes;
        SectionCompteurs.IsChecked = onglet == SousOnglet.Compteurs;
        foreach (UIElement enfant in Contenu.Children)
        {
            var montrer = onglet switch
            {
                SousOnglet.MaChaine => enfant == _maChaine,
                SousOnglet.Ecran or SousOnglet.Ecrans => enfant == _ecran,
                SousOnglet.Alertes => enfant == _alertes,
                SousOnglet.Compteurs => enfant == _compteurs,
                SousOnglet.Regie => enfant == _regie,
                _ => enfant != _maChaine && enfant != _ecran && enfant != _alertes && enfant != _compteurs && enfant != _regie
            };
            enfant.Visibility = montrer ? Visibility.Visible : Visibility.Collapsed;
        }
        if (onglet == SousOnglet.MaChaine) _ = _maChaine.ShowAsync();
        else if (onglet is SousOnglet.Ecran or SousOnglet.Ecrans)
        {
            _ecran.MontrerLaSection(onglet == SousOnglet.Ecrans);
            _ = _ecran.ShowAsync();
        }
        else if (onglet == SousOnglet.Alertes) _ = _alertes.ShowAsync();
        else if (onglet == SousOnglet.Compteurs) _ = _compteurs.ShowAsync();
        else if (onglet == SousOnglet.Regie) _ = _regie.ShowAsync();
    }

    /// <summary>Active les raccourcis globaux de cette fenêtre.</summary>
    public void ActiverLesRaccourcis(Window fenetre)
    {
        if (_raccourcis != null || App.IsPreview) return;
        _fenetre = fenetre;
        _raccourcis = new RaccourcisGlobaux();
        _raccourcis.Declenche += chord => Dispatcher.Invoke(() => Declencher(chord));
        PoserLesRaccourcis();
        fenetre.Closed += (_, _) => _raccourcis?.Dispose();
        // En fond, pour que les raccourcis des compteurs soient posés sans ouvrir l'onglet Compteurs.
        _ = _compteurs.ChargerEnFondAsync();
    }

    /// <summary>Un raccourci de compteur ajoute ou retire un pas ; tout autre raccourci passe à la Régie.</summary>
    private void Declencher(string chord)
    {
        var morceaux = chord.Split(':');
        if (morceaux is ["compteur", var id, var pas]
            && int.TryParse(id, out var identifiant) && int.TryParse(pas, out var variation))
        {
            _ = _compteurs.AjouterDepuisUnRaccourciAsync(identifiant, variation);
            return;
        }
        _ = _regie.AfficherDepuisUnRaccourciAsync(chord);
    }

    private void PoserLesRaccourcisDesCompteurs(IReadOnlyList<CompteurStream> manuels)
    {
        if (manuels.Select(m => m.Id).SequenceEqual(_manuels.Select(m => m.Id))
            && manuels.Select(m => m.Nom).SequenceEqual(_manuels.Select(m => m.Nom))) return;
        _manuels = manuels;
        PoserLesRaccourcis();
    }

    /// <summary>Les raccourcis par défaut, puis les touches +1 et −1 des compteurs manuels.</summary>
    private void PoserLesRaccourcis()
    {
        var compteurs = _manuels.Take(CompteursStreamPanel.TouchesDesManuels.Count)
            .Select((m, i) => (compteur: m, touches: CompteursStreamPanel.TouchesDesManuels[i])).ToList();
        var reserves = RaccourcisGlobaux.ParDefaut.ToList();
        foreach (var (compteur, (plus, moins)) in compteurs)
        {
            reserves.Add(($"compteur:{compteur.Id}:1", plus));
            reserves.Add(($"compteur:{compteur.Id}:-1", moins));
        }
        if (_raccourcis != null && _fenetre != null) _raccourcis.Activer(_fenetre, reserves);

        _regie.MontrerLesRaccourcis(
            _raccourcis?.Refuses ?? [],
            compteurs.SelectMany(c => new[] {
                (c.compteur.Nom, "+1", c.touches.Item1, $"compteur:{c.compteur.Id}:1"),
                (c.compteur.Nom, "−1", c.touches.Item2, $"compteur:{c.compteur.Id}:-1")
            }).ToList());
    }

    /// <summary>Essai admin : charge d'abord pour ne montrer l'onglet que si la clé marche.
    /// Faux sans écran : l'hôte retombe sur l'essai en lecture simple.</summary>
    public async Task<bool> EssayerEnAdminAsync()
    {
        if (_reglageur == null || App.IsPreview) return false;
        if (!await _reglageur.ChargerAsync() || _reglageur.Etat?.Essai != true) return false;
        OngletEspace.Visibility = Visibility.Visible;
        Choisir(SousOnglet.Espace);
        return true;
    }

    /// <summary>Une clé retirée : un testeur repasse de l'essai admin à l'essai en lecture seule.</summary>
    public void Oublier()
    {
        _raccourcis?.Dispose();
        _raccourcis = null;
        _manuels = [];
        OngletEspace.Visibility = Visibility.Visible;
        Choisir(SousOnglet.Espace);
    }

    /// <summary>Un changement de langue en cours de route repose les libellés de chaque panneau.</summary>
    public void Retraduire()
    {
        _maChaine.Retraduire();
        _ecran.Retraduire();
        _alertes.Retraduire();
        _compteurs.Retraduire();
        _regie.Retraduire();
    }

    /// <summary>Montage de maquette pour les relevés : un état fictif, un compteur manuel, puis l'onglet demandé.</summary>
    public void MontrerEnMaquette(SousOnglet onglet)
    {
        // L'état de maquette est posé là où les panneaux le relisent.
        _reglageur?.Poser(EcranStreamPanel.EtatDeMaquette());
        _compteurs.MontrerEnMaquette();
        // Le montage sert aussi de relevé de la fenêtre de tirage.
        if (App.PreviewTirage) _regie.MontrerUnTirageEnMaquette(App.PreviewTirageGagnant);
        // Un compteur manuel, pour dessiner le tableau des raccourcis globaux.
        _manuels = [new CompteurStream { Id = 3, Genre = "manuel", Nom = "Exo" }];
        PoserLesRaccourcis();
        Choisir(onglet);
    }
}
