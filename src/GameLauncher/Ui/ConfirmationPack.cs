using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>Le choix d'achat : le pack et la méthode de paiement.</summary>
public sealed record ChoixPaiement(PackOgrines Pack, string Moyen);

/// Le récapitulatif d'achat d'un pack.
public partial class ConfirmationPack : UserControl
{
    private PackOgrines? _pack;
    private FideliteCompte? _fidelite;
    /// <summary>
    /// Never empty, so _moyens[0] is always valid. It is monero before any Ouvrir.
    /// </summary>
    private IReadOnlyList<string> _moyens = ["monero"];

    /// Le joueur a demandé le paiement de son pack.
    public event EventHandler<ChoixPaiement>? PaiementDemande;

    /// Le joueur est revenu à la liste sans payer.
    public event EventHandler<PackOgrines>? Annulee;

    public ConfirmationPack() => InitializeComponent();

    /// <param name="moyens">
    /// Les méthodes proposées ; seules les deux premières sont gardées.
    /// </param>
    public void Ouvrir(PackOgrines pack, FideliteCompte? fidelite,
        IReadOnlyList<string> moyens)
    {
        _pack = pack;
        _fidelite = fidelite;
        // Deux méthodes au plus ; sans méthode, monero.
        _moyens = moyens.Count > 0 ? moyens.Take(2).ToList() : ["monero"];
        Poser();
    }

    /// La langue a changé pendant que ce volet est ouvert ; ses textes, et
    /// eux seuls, doivent suivre.
    public void Retraduire()
    {
        if (_pack is not null)
            Poser();
    }

    private void Poser()
    {
        // Callers only reach this with a pack set: Ouvrir has just stored one, and Retraduire
        // checks first.
        PackOgrines p = _pack!;

        Titre.Text = p.Nom; Titre.ToolTip = p.Nom;
        MontantPack.Text = Formats.Nombre(p.TotalSansFidelite);
        MontantTotal.Text = Formats.Nombre(p.OgrinesTotal);

        // The tier name is filled only when the percentage is above zero and a tier code exists.
        // Otherwise the label gets an empty name.
        string palier = _fidelite is { Pourcent: > 0 } f && f.Palier is { } code
            ? BoutiquePanel.NomDuPalier(code) : "";
        // Visibility follows the pack's loyalty ogrines, not the account percentage.
        LigneFidelite.Visibility =
            p.FideliteOgrines > 0 ? Visibility.Visible : Visibility.Collapsed;
        LibelleFidelite.Text = Loc.F(
            "boutique.pack.confirmation.fidelite", palier, _fidelite?.Pourcent ?? 0);
        MontantFidelite.Text = "+" + Formats.Nombre(p.FideliteOgrines);

        CadeauDePack? cadeau = p.Cadeau;
        string? texte = cadeau?.Texte is { Length: > 0 } t ? t : null;
        LigneCadeau.Visibility = texte is null ? Visibility.Collapsed : Visibility.Visible;
        TexteCadeau.Text = texte ?? "";
        // The tooltip lists each gift object, with a count only above one, so 3 gives "Name ×3".
        // It is set whenever a gift exists, even when its line is hidden.
        TexteCadeau.ToolTip = cadeau is null ? null
            : string.Join("\n", cadeau.Objets.Select(o =>
                o.Quantite > 1 ? o.Nom + " ×" + Formats.Nombre(o.Quantite) : o.Nom));

        LignePiece.Visibility =
            cadeau?.Piece is null ? Visibility.Collapsed : Visibility.Visible;
        TextePiece.Text = cadeau?.Piece?.Nom ?? "";
        TextePiece.ToolTip = TextePiece.Text;

        // Le prix affiché par le serveur, sinon le prix en euros.
        string prix = string.IsNullOrWhiteSpace(p.PrixAffiche)
            ? Formats.Euros(p.PrixEuros) : p.PrixAffiche;

        // Deux méthodes : deux boutons à moitié, le prix sur sa propre ligne.
        // Sinon, un bouton unique, plus large, le prix dedans.
        bool deux = _moyens.Count > 1;
        ColonneAnnuler.Width = new GridLength(1, GridUnitType.Star);
        // With one button, cancel and pay split 1 : 1.4, so pay takes about 58% of the row.
        ColonnePayer.Width = new GridLength(deux ? 1 : 1.4, GridUnitType.Star);
        EcartSecond.Width = new GridLength(deux ? 10 : 0);
        ColonneSecond.Width =
            deux ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        PayerSecond.Visibility = deux ? Visibility.Visible : Visibility.Collapsed;
        LignePrix.Visibility = deux ? Visibility.Visible : Visibility.Collapsed;
        MontantPrix.Text = prix;

        if (deux)
        {
            Payer.Content = NomDuMoyen(_moyens[0]);
            PayerSecond.Content = NomDuMoyen(_moyens[1]);
        }
        else
        {
            Payer.Content = _moyens[0] switch
            {
                "bitcoin" => Loc.F("boutique.pack.confirmation.bitcoin", prix),
                "lightning" => Loc.F("boutique.pack.confirmation.carte", prix),
                _ => Loc.F("boutique.pack.confirmation.monero", prix),
            };
        }

        NotePaiement.Text = BoutiquePanel.MentionDuPaiement(_moyens);
    }

    /// Le nom d'un bouton quand ils sont deux, sans le prix (le chiffre est
    /// sur sa propre ligne).
    private static string NomDuMoyen(string moyen) => moyen switch
    {
        "bitcoin" => Loc.T("boutique.pack.confirmation.bitcoinseul"),
        "lightning" => Loc.T("bon.offre.nom"),
        _ => Loc.T("boutique.pack.confirmation.moneroseul"),
    };

    private void Payer_Click(object sender, RoutedEventArgs e)
        => Demander(_moyens[0]);

    /// <summary>
    /// This button is visible only when two methods are kept, so index 1 exists then.
    /// </summary>
    private void PayerSecond_Click(object sender, RoutedEventArgs e)
        => Demander(_moyens[1]);

    private void Demander(string moyen)
    {
        PackOgrines? pack = _pack;
        if (pack is null)
            return;
        // Cleared before raising the event, so a later click, Escape or veil click finds no pack
        // and does nothing. Only one event fires per Ouvrir.
        _pack = null;
        PaiementDemande?.Invoke(this, new ChoixPaiement(pack, moyen));
    }

    private void Annuler_Click(object sender, RoutedEventArgs e) => Fermer();

    // Un clic hors du cadre, sur le voile, ferme comme le bouton d'annulation.
    private void Voile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => Fermer();

    // Le cadre, lui, attrape le clic : autrement il s'en irait au voile.
    private void Boite_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => e.Handled = true;

    /// <summary>Le volet se retire.</summary>
    public void Fermer()
    {
        PackOgrines? pack = _pack;
        if (pack is null)
            return;
        // As in Demander, once the pane is paid or closed, further closes do nothing and
        // Retraduire stops redrawing.
        _pack = null;
        Annulee?.Invoke(this, pack);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Base handling runs first, then Escape closes like the cancel button.
        base.OnKeyDown(e);
        if (e.Key == Key.Escape)
            Fermer();
    }
}
