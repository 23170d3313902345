using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>La carte de l'Almanax sur l'accueil : le jour, son protecteur, le bonus et
/// l'offrande à rapporter au Méryde.</summary>
public partial class CarteAlmanax : UserControl
{
    private Func<string, CancellationToken, Task<ImageSource?>>? _icones;
    private Func<string, ImageSource?>? _iconesDuCache;
    private string? _iconeAttendue;

    public CarteAlmanax()
    {
        InitializeComponent();
    }

    /// <summary>Le chargement des icônes ; <paramref name="iconesDuCache"/> rend l'image sans
    /// attendre si elle est déjà en mémoire.</summary>
    public void Configurer(Func<string, CancellationToken, Task<ImageSource?>> icones, Func<string, ImageSource?> iconesDuCache)
    {
        _icones = icones;
        _iconesDuCache = iconesDuCache;
    }

    /// <summary>Pose la carte du jour ; sans carte (site muet), le message d'indisponibilité.</summary>
    public async Task PoserAsync(AlmanaxDuJour? carte)
    {
        Titre.Text = Loc.T("accueil.almanax");
        bool disponible = carte is { Disponible: true };
        Indisponible.Text = Loc.T("accueil.almanax.indisponible");
        Indisponible.Visibility = disponible ? Visibility.Collapsed : Visibility.Visible;
        Contenu.Visibility = disponible ? Visibility.Visible : Visibility.Collapsed;
        Date.Text = string.Empty;
        _iconeAttendue = null;
        if (!disponible) return;

        var jour = carte!.Jour;
        Date.Text = jour is null ? string.Empty : jour.Numero.ToString(CultureInfo.CurrentCulture) + " " + jour.Mois;
        Protecteur.Text = string.IsNullOrWhiteSpace(jour?.Protecteur) ? string.Empty : Loc.F("accueil.almanax.protecteur", jour.Protecteur);
        Protecteur.Visibility = Protecteur.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        BonusTitre.Text = carte.BonusTitre;
        Bonus.Text = carte.Bonus;

        var offrande = carte.Offrande;
        BlocOffrande.Visibility = offrande is null ? Visibility.Collapsed : Visibility.Visible;
        if (offrande is null) return;
        TitreOffrande.Text = Loc.T("accueil.almanax.offrande");
        Offrande.Text = offrande.Quantite.ToString(CultureInfo.CurrentCulture) + " × " + offrande.Nom;
        Rapporter.Text = string.IsNullOrWhiteSpace(carte.Meryde) ? string.Empty : Loc.F("accueil.almanax.rapporter", carte.Meryde);

        // L'icône du cache tout de suite, sinon celle du réseau si la carte n'a pas changé entre-temps.
        IconeOffrande.Source = _iconesDuCache?.Invoke(offrande.Icone);
        if (IconeOffrande.Source is not null || _icones is null || string.IsNullOrWhiteSpace(offrande.Icone)) return;
        _iconeAttendue = offrande.Icone;
        var icone = await _icones(offrande.Icone, CancellationToken.None);
        if (_iconeAttendue == offrande.Icone) IconeOffrande.Source = icone;
    }
}
