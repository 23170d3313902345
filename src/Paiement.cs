/*
 * Runs the crypto payment screen for an ogrines pack. OuvrirAsync resets the state, asks the
 * host-injected Ouvrir delegate for an invoice and passes the reply to Recevoir. Recevoir turns
 * the server's result code into a credit, a refusal or a repaint. Peindre stores the invoice and
 * chooses the expired, incomplete, waiting or confirming view, then keeps two DispatcherTimers
 * running: one re-reads the invoice through Suivre every five seconds, the other refreshes the
 * countdown every second. A generation counter and a CancellationTokenSource tie each asynchronous
 * reply to the opening that asked for it, so Fermer or a later opening discards replies still in
 * flight. Results leave through the Credite, Refus and RetourDemande events, and the tutorial half
 * of this partial class reads the same _facture, _moyen and _pack.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;
using Microsoft.Win32;

namespace GameLauncher.Ui;

/// <summary>
/// Le paiement d'un pack d'ogrines en crypto-monnaie : un QR code et une adresse, à scanner avec le
/// portefeuille du joueur. <para>
/// Monero, Bitcoin et Lightning utilisent le même écran : un montant, une adresse — pour Lightning, une
/// facture — et rien d'autre à rassembler. </para> <para>
/// L'écran ne calcule jamais le montant : il le reçoit du serveur en texte tel quel, sans aucune
/// conversion de flottant.</para>
/// </summary>
public sealed partial class EcranPaiement : UserControl
{
    /// <summary>
    /// Polling period: each tick of _sondage runs SonderAsync while the timer is enabled.
    /// </summary>
    private static readonly TimeSpan Sondage = TimeSpan.FromSeconds(5);

    /// <summary>Appelé pour remonter à la boutique.</summary>
    public event EventHandler? RetourDemande;

    /// <summary>Appelé quand le crédit est confirmé : le pack payé et les ogrines retenus.</summary>
    public event EventHandler<PaiementCredite>? Credite;

    /// <summary>Appelé quand le paiement ne peut pas aboutir.</summary>
    public event EventHandler<string>? Refus;

    /// <summary>
    /// L'appel qui ouvre (ou retrouve) une facture, injecté par l'hôte. Le cœur de l'appel est
    /// <see cref="BoutiqueService.FactureAsync"/> — le <c>Reponse</c> rend la cause à l'hôte.
    /// </summary>
    public Func<int, string, CancellationToken, Task<Reponse<ReponseFacture>>>? Ouvrir { get; set; }

    /// <summary>L'appel qui relit une facture, injecté par l'hôte (sondage).</summary>
    public Func<string, CancellationToken, Task<Reponse<ReponseFacture>>>? Suivre { get; set; }

    /// <summary>L'ouverture d'un lien externe, injectée par l'hôte.</summary>
    public Action<string>? OuvrirLien { get; set; }

    /// <summary>Le paiement à l'écran.</summary>
    public bool Ouvert => _pack != null;

    /// <summary>
    /// Pack being paid. Ouvert is true exactly while this is non-null, and Fermer clears it.
    /// </summary>
    private PackOgrines? _pack;
    /// <summary>
    /// Latest invoice from the server. It stays null while the first reply is loading, and the
    /// timers, the copy buttons and the tutorial all read it.
    /// </summary>
    private FactureCrypto? _facture;
    /// <summary>
    /// Set only when an opening reply carries the "AutrePack" result. Polls leave it unchanged, so
    /// the banner keeps explaining the other pack's invoice for the whole session.
    /// </summary>
    private bool _autrePack;
    /// <summary>
    /// Poll timer. DemarrerLeSuivi and SuivreLaVisibilite start it, and ArreterLeSuivi or Fermer
    /// stop it.
    /// </summary>
    private readonly DispatcherTimer _sondage = new() { Interval = Sondage };
    /// <summary>
    /// One-second tick that drives Decompter, so the validity countdown and the confirmation
    /// progress move between polls.
    /// </summary>
    private readonly DispatcherTimer _battement = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Reverts a copy button's "copied" label after two seconds. Its tick handler stops the timer,
    /// so it fires once per copy.
    /// </summary>
    private readonly DispatcherTimer _copie = new() { Interval = TimeSpan.FromSeconds(2) };

    private string? _qrDe;     // l'URI dont le QR code est déjà tracé : évite de le retracer à chaque passage
    private int _generation;   // invalide les réponses d'une ouverture laissée derrière (joueur reparti)
    /// <summary>
    /// Token source of the current opening. Fermer cancels and disposes it, which makes pending
    /// Ouvrir and Suivre calls end with OperationCanceledException; SonderAsync does nothing while
    /// it is null.
    /// </summary>
    private CancellationTokenSource? _vie;
    /// <summary>
    /// Re-entrancy guard: a timer tick or a visibility change that arrives while a Suivre call is
    /// still awaited returns at once instead of sending a second request.
    /// </summary>
    private bool _sondageEnCours;

    /// <summary>
    /// QR side on the payment card, in device-independent units; the floating code of the tutorial
    /// uses 176.
    /// </summary>
    private const double CoteQr = 216;
    private int _etape = 1;              // l'étape du tutoriel affichée
    private bool _tutoOuvert;            // l'onglet "Voir le tutoriel" prend la place du paiement
    private bool _codeVolant;            // le QR code montré par-dessus le tutoriel
    private IReadOnlyList<PackOgrines> _packs = Array.Empty<PackOgrines>(); // les packs du catalogue : retrouver le pack d'une facture passe par là
    private string _pseudo = "";         // pour qui crédite la facture
    /// <summary>
    /// Any value other than "bitcoin" or "lightning" falls through to the base text keys, the
    /// monero protocol and the XMR symbol.
    /// </summary>
    private string _moyen = "monero";

    public EcranPaiement(BoutiqueService boutique)
    {
        InitializeComponent();
        // Default delegates bind to the shop service with the current language code; the host can
        // replace them through the Ouvrir and Suivre properties.
        Ouvrir = (packId, moyen, ct) => boutique.FactureAsync(packId, moyen, Loc.Code, ct);
        Suivre = (reference, ct) => boutique.SuiviFactureAsync(reference, Loc.Code, ct);

        // The async lambda awaits SonderAsync, which catches cancellation itself.
        _sondage.Tick += async (_, _) => await SonderAsync();
        _battement.Tick += (_, _) => Decompter();
        // On expiry the "copied" label disappears and PoserLesBoutons restores the normal button
        // labels.
        _copie.Tick += (_, _) =>
        {
            _copie.Stop();
            _copieDe = null;
            PoserLesBoutons();
        };

        // quand l'onglet disparaît, plus de sondage
        IsVisibleChanged += (_, _) => SuivreLaVisibilite();
        // Any property change on the localisation instance triggers a repaint with the new texts.
        Loc.Instance.PropertyChanged += (_, _) => Retraduire();
    }

    /// <summary>Ouvre le paiement du pack <paramref name="pack"/> : la facture est créée côté serveur.</summary>
    /// <param name="packs">Les packs du catalogue, pour retrouver celui d'une facture.</param>
    public async Task OuvrirAsync(PackOgrines pack, string moyen, IReadOnlyList<PackOgrines> packs, string pseudo)
    {
        // Fermer runs first: it cancels the previous opening and bumps the generation, so a late
        // reply for an older invoice is dropped.
        Fermer();
        _moyen = moyen;
        _pack = pack;
        _packs = packs;
        _pseudo = pseudo;
        // Captured generation checked after the await. Example: _generation is 4, Fermer makes it
        // 5 and this line makes it 6; if the player leaves (Fermer, now 7), the reply sees 6 ≠ 7
        // and is ignored.
        var generation = ++_generation;
        _vie = new CancellationTokenSource();
        var ct = _vie.Token;
        // Closes the tutorial before the header is set. With _facture cleared by Fermer the
        // tutorial cannot stay open, so PoserLEnTete writes the payment header.
        MontrerTuto(false);
        PoserLEnTete(pack);
        // The loading state also disables the right-hand button until an invoice arrives.
        MontrerChargement();

        Reponse<ReponseFacture> reponse;
        // Cancellation means the player left or reopened, so the method returns silently without
        // reporting a refusal.
        try { reponse = await Ouvrir!(pack.Id, moyen, ct); }
        catch (OperationCanceledException) { return; }
        if (generation != _generation) return;
        // ouverture: true makes a failed or empty reply raise Refus; during polling the same
        // failures are ignored.
        Recevoir(reponse, ouverture: true);
    }

    /// <summary>Rend l'écran (demande partie à la boutique).</summary>
    public void Fermer()
    {
        // Bumping the generation discards any reply in flight, even from a call that does not
        // observe the token.
        _generation++;
        // Cancel may meet an already disposed source; that case is swallowed so Fermer can always
        // complete.
        try { _vie?.Cancel(); } catch (ObjectDisposedException) { }
        _vie?.Dispose();
        _vie = null;
        _sondage.Stop();
        _battement.Stop();
        _pack = null;
        _facture = null;
        // Forgetting the drawn URI forces DessinerLeQr to draw again for the next invoice, even
        // when its URI is the same.
        _qrDe = null;
        _autrePack = false;
        _tutoOuvert = false;
        _codeVolant = false;
        // Also closes the full-screen zoom, which would otherwise survive a change of screen.
        Loupe.Visibility = Visibility.Collapsed;
    }

    /// <summary>Retraduit l'affiche pendant qu'elle est là.</summary>
    public void Retraduire()
    {
        // With an invoice the whole screen is repainted; while loading only the header has texts
        // to translate.
        if (_facture != null) Peindre(_facture);
        else if (_pack != null) PoserLEnTete(_pack);
    }
    #region sondage
    private void SuivreLaVisibilite()
    {
        // Polling resumes only for an invoice that is waiting or in progress. The immediate
        // SonderAsync call catches up on changes made while the tab was hidden instead of waiting
        // up to five seconds.
        if (IsVisible && _facture is { EnAttente: true } or { EnCours: true })
        {
            _sondage.Start();
            _battement.Start();
            _ = SonderAsync();
            return;
        }
        // Hidden tab, or an invoice that is settled, expired or missing: both timers stop.
        ArreterLeSuivi();
    }

    private void DemarrerLeSuivi()
    {
        // A repaint in a hidden tab must not restart polling, so this returns early;
        // SuivreLaVisibilite restarts it when the tab shows again.
        if (!IsVisible) return;
        // Each timer is started only when it is stopped, so repeated repaints leave running timers
        // as they are.
        if (!_sondage.IsEnabled) _sondage.Start();
        if (!_battement.IsEnabled) _battement.Start();
    }

    private void ArreterLeSuivi()
    {
        _sondage.Stop();
        _battement.Stop();
    }

    private async Task SonderAsync()
    {
        // Reference and token source are read before the await, so a Fermer during the call cannot
        // swap them under it.
        var reference = _facture?.Reference;
        var vie = _vie;
        // Nothing to do while a poll is already running, with no invoice or an empty reference, or
        // after Fermer has released the token source.
        if (_sondageEnCours || reference is not { Length: > 0 } || vie is null) return;
        _sondageEnCours = true;
        var generation = _generation;
        try
        {
            var reponse = await Suivre!(reference, vie.Token);
            // Only a reply from the still-current opening is applied, as a poll (ouverture:
            // false).
            if (generation == _generation) Recevoir(reponse, ouverture: false);
        }
        catch (OperationCanceledException) { /* joueur reparti */ }
        finally { _sondageEnCours = false; }
    }
    #endregion

    #region état de la facture
    private void Recevoir(Reponse<ReponseFacture> reponse, bool ouverture)
    {
        // A failed reply is treated like a reply without data.
        var rep = reponse.Ok ? reponse.Donnees : null;
        if (rep is null)
        {
            // Only the opening request reports failures: a missing session gets its own message,
            // anything else the generic payment error. A failed poll is skipped and the next tick
            // tries again.
            if (ouverture) Refuser(reponse.Issue == IssueBoutique.SansSession ? Loc.T("boutique.erreur.session") : Loc.T("boutique.paiement.erreur"));
            return;
        }
        Confirmation.Lu();
        switch (rep.Resultat) // le motif, pas les phrases du serveur
        {
            // Result codes not listed here, "AutrePack" included, fall through to the invoice
            // handling below.
            case "RegleParAvoir":
                // réglé entièrement par l'avoir : c'est un achat comme un autre.
                Crediter(rep.Monnaie ?? 0, rep.PackId);
                return;
            case "Indisponible":
            case "ReserveEpuisee":
                // Cle picks the message for the payment method, for example
                // "paiement.indisponible.bitcoin" while paying in Bitcoin.
                Refuser(Loc.T(Cle("paiement.indisponible")));
                return;
            case "PackInconnu":
                Refuser(Loc.T("paiement.pack.inconnu"));
                return;
            case "Erreur":
                Refuser(Loc.T("boutique.paiement.erreur"));
                return;
        }

        // Without an invoice, a "credite" status still counts as paid; any other case is an error,
        // reported only on opening.
        var f = rep.Facture;
        if (f is null)
        {
            if (rep.Statut == "credite") Crediter(rep.Monnaie ?? 0, rep.PackId);
            else if (ouverture) Refuser(Loc.T("boutique.paiement.erreur"));
            return;
        }
        // Only the opening reply decides _autrePack; later polls keep what it set.
        if (ouverture) _autrePack = rep.Resultat == "AutrePack";

        // A crypto method sent by the server overrides the local choice. It is lowercased because
        // Bitcoin and Lightning compare against lowercase literals.
        if (MoyensDePaiement.EstCrypto(rep.Moyen)) _moyen = rep.Moyen.ToLowerInvariant();
        // A credited invoice without its own count takes the reply's Monnaie, so Peindre credits
        // the server's figure.
        if (f.Credite && f.Credites is null) f.Credites = rep.Monnaie;

        Peindre(f);
    }

    private void Crediter(long monnaie, int? packId)
    {
        // Polling stops before the event is raised, so no later tick can report the same credit
        // again.
        ArreterLeSuivi();
        // Pack lookup order is the explicit packId, then the invoice's PackId, then the pack that
        // was opened; if all of these fail, no event is raised.
        if ((PackDe(packId ?? _facture?.PackId) ?? _pack) is not { } pack) return;
        // A count of zero or less is replaced by the pack total. Example: the server credits 0, so
        // the event carries pack.OgrinesTotal.
        Credite?.Invoke(this, new PaiementCredite(pack, monnaie > 0 ? monnaie : pack.OgrinesTotal));
    }

    private void Refuser(string message)
    {
        ArreterLeSuivi();
        Refus?.Invoke(this, message);
    }

    private PackOgrines? PackDe(int? packId)
    {
        // A null id finds nothing. Otherwise the catalogue is searched first and the opened pack
        // is used only when its Id matches.
        if (packId is not int id) return null;
        return _packs.FirstOrDefault(p => p.Id == id) ?? (_pack?.Id == id ? _pack : null);
    }
    #endregion

    #region moyen de paiement
    /// <summary>
    /// Expected confirmation time given to the progress display: 10 minutes for Bitcoin, 2 for the
    /// other methods.
    /// </summary>
    private TimeSpan DureeConfirmation => TimeSpan.FromMinutes(Bitcoin ? 10 : 2);

    private bool Bitcoin => _moyen == "bitcoin";

    private bool Lightning => _moyen == "lightning";

    /// <summary>La clé de texte propre au moyen de paiement.</summary>
    private string Cle(string cle) => Bitcoin ? cle + ".bitcoin" : Lightning ? cle + ".lightning" : cle;
    #endregion

    #region peinture
    private void PoserLEnTete(PackOgrines pack)
    {
        TitrePack.Text = pack.Nom;
        TitrePack.ToolTip = pack.Nom;
        // Both side buttons are made visible again because MontrerMessage hides them.
        BoutonGauche.Visibility = BoutonDroite.Visibility = Visibility.Visible;
        // While the tutorial is open its own header replaces everything after the title.
        if (_tutoOuvert) { PoserLEnTeteDuTuto(); return; }

        SurTitre.Text = Loc.T(Cle("paiement.surtitre")).ToUpper(Formats.Culture);
        SousTitreMontant.Text = Formats.Nombre(pack.OgrinesTotal);
        SousTitreMontant.Foreground = (Brush)FindResource("Ogrine");
        SousTitrePiece.Visibility = Visibility.Visible;
        SousTitreTexte.Text = _pseudo.Length > 0 ? Loc.F("paiement.pour", _pseudo) : "";
        // The left button goes back to the shop once the invoice is in progress, and back to the
        // pack otherwise.
        TexteGauche.Text = Loc.T(_facture is { EnCours: true } ? "paiement.retour.boutique" : "paiement.retour.pack");
        IconeDroite.Text = "?"; IconeDroite.FontFamily = (FontFamily)FindResource("FontBody");
        TexteDroite.Text = Loc.T(Bitcoin ? "paiement.aide.bitcoin" : "paiement.aide");
        // Help is enabled before any invoice exists and while the invoice still awaits money,
        // whether waiting or partly paid.
        BoutonDroite.IsEnabled = _facture is null || _facture.EnAttente || _facture.Partielle;
        // Hidden, not Collapsed, so the header keeps its layout.
        if (Lightning) BoutonDroite.Visibility = Visibility.Hidden; // pas de tutoriel pour ce paiement
    }

    private void Peindre(FactureCrypto facture)
    {
        // Previous invoice kept to detect a re-quote that changed the reference.
        var precedente = _facture;
        _facture = facture;
        // Falls back to the opened pack when the catalogue lacks the invoice's pack.
        var pack = PackDe(facture.PackId) ?? _pack!;

        // A credited invoice is handed off at once and nothing is painted.
        if (facture.Credite) { Crediter(facture.Credites ?? 0, facture.PackId); return; }
        PoserLEnTete(pack);

        // Expiry stops polling and offers two actions: reopen the same pack with the same method,
        // or go back to the pack.
        if (facture.Expire)
        {
            ArreterLeSuivi();
            MontrerTuto(false);
            MontrerMessage("\uE823", Loc.T("paiement.expire.titre"), Loc.T(Cle("paiement.expire.texte")),
                Loc.T("paiement.expire.bouton"), () => OuvrirAsync(pack, _moyen, _packs, _pseudo), Loc.T("paiement.retour.pack"), () => RetourDemande?.Invoke(this, EventArgs.Empty));
            return;
        }
        if (facture.Incomplet)
        {
            ArreterLeSuivi();
            MontrerTuto(false);
            // An incomplete invoice shows how much arrived; the retry reopens a fresh invoice in
            // the same way.
            MontrerMessage("\uE7BA", Loc.T("paiement.incomplet.titre"), Loc.F("paiement.incomplet.texte", EnMonnaie(facture.Recu!)),
                Loc.T("paiement.incomplet.bouton"), () => OuvrirAsync(pack, _moyen, _packs, _pseudo), Loc.T("paiement.retour.pack"), () => RetourDemande?.Invoke(this, EventArgs.Empty));
            return;
        }

        // The re-quote notice appears only when a previously shown invoice is replaced by one with
        // another reference, so the first paint never shows it.
        var changeeComptee = facture.Recotee && precedente != null && precedente.Reference != facture.Reference;
        if (facture.EnConfirmation) MontrerConfirmation(facture, pack);
        else MontrerCode(facture, pack, changeeComptee);

        // Reached only for live invoices, since the expired and incomplete branches return before
        // it, so polling resumes after every live repaint.
        DemarrerLeSuivi();
        // Keeps the tutorial's header and step view in step with the new invoice.
        if (_tutoOuvert) ActualiserLeTuto();
    }

    private void MontrerChargement()
    {
        Paiement.Visibility = Visibility.Visible;
        // MontrerLesCartes collapses the loading text, so it must run before the text is shown
        // again below.
        MontrerLesCartes(false);
        CarteMessage.Visibility = Visibility.Collapsed;
        Chargement.Text = Loc.T("paiement.chargement");
        Chargement.Visibility = Visibility.Visible;
        Bande.Visibility = Visibility.Collapsed;
        BoutonDroite.IsEnabled = false;
    }

    private void MontrerLesCartes(bool visibles)
    {
        // Every Border in Cartes except the message card. Hidden keeps their space, so the layout
        // does not jump when they come back.
        foreach (var b in Cartes.Children.OfType<Border>().Where(b => b != CarteMessage))
            b.Visibility = visibles ? Visibility.Visible : Visibility.Hidden;
        Chargement.Visibility = Visibility.Collapsed;
    }

    private void MontrerCode(FactureCrypto facture, PackOgrines pack, bool recotee)
    {
        Paiement.Visibility = _tutoOuvert ? Visibility.Collapsed : Visibility.Visible;
        MontrerLesCartes(true);
        CarteMessage.Visibility = Visibility.Collapsed;

        // A partial payment titles the first card with what is missing, hides the price and shows
        // the amount received in the success colour. Otherwise a deduction from credit is shown in
        // euros.
        var partielle = facture.Partielle;
        TitreCarte1.Text = Loc.T(partielle ? "paiement.carte.manque" : "paiement.carte.envoyer").ToUpper(Formats.Culture);
        Prix.Text = PrixAffiche(pack); Prix.Visibility = partielle ? Visibility.Collapsed : Visibility.Visible;
        // Reste is what is still to send, which is also what the copy-amount button copies.
        Montant.Text = EnMonnaie(facture.Reste);
        if (partielle)
        {
            AvoirDeduit.Text = Loc.F("paiement.partiel.recu", EnMonnaie(facture.Recu!));
            AvoirDeduit.Foreground = (Brush)FindResource("SuccesTexte"); AvoirDeduit.Visibility = Visibility.Visible;
        }
        else if (facture.AvoirDeduitCents > 0)
        {
            // The deduction is stored in cents. Example: 250 becomes 2.50 before euro formatting.
            AvoirDeduit.Text = Loc.F("paiement.avoir.deduit", Formats.Euros(facture.AvoirDeduitCents / 100m));
            AvoirDeduit.Foreground = (Brush)FindResource("Bonus"); AvoirDeduit.Visibility = Visibility.Visible;
        }
        else AvoirDeduit.Visibility = Visibility.Collapsed;

        TitreCarte2.Text = Loc.T("paiement.carte.scanner").ToUpper(Formats.Culture);
        CadreQr.Visibility = Visibility.Visible;
        Confirmation.Visibility = Visibility.Collapsed;
        // Drawing is skipped when the URI has not changed since the last paint.
        DessinerLeQr(facture.Uri);

        TitreCarte3.Text = Loc.T(Lightning ? "paiement.carte.facture" : "paiement.carte.adresse").ToUpper(Formats.Culture);
        BlocAdresse.Visibility = Visibility.Visible; BlocCredit.Visibility = Visibility.Collapsed;
        // A Lightning invoice is shortened to its two ends; other addresses are split into
        // highlighted lines.
        if (Lightning) PoserLaFacture(facture.Adresse);
        else PoserLAdresse(facture.Adresse);
        NoteAdresse.Text = Loc.T(Cle("paiement.adresse.note"));

        PoserLesBoutons();
        // Runs the countdown at once so the validity line does not wait for the next one-second
        // tick.
        Decompter();

        // Partial payment takes precedence over everything, and "other pack" over re-quote.
        // Example: (false, true, true) shows the other-pack texts, and any tuple with partielle
        // true shows the partial texts.
        var (intitule, detail) = (partielle, _autrePack, recotee) switch
        {
            (false, false, false) => (Loc.T("paiement.etat.attente"), Loc.T("paiement.etat.attente.detail")),
            (false, false, true) => (Loc.T("paiement.etat.attente"), Loc.T("paiement.etat.recote")),
            (false, true, _) => (Loc.T("paiement.etat.autrepack"), Loc.T("paiement.etat.autrepack.detail")),
            _ => (Loc.T("paiement.etat.partiel"), Loc.T("paiement.etat.partiel.detail")),
        };
        PoserLaBande("Ogrine", intitule, detail);
    }

    private void MontrerConfirmation(FactureCrypto facture, PackOgrines pack)
    {
        // The confirmation view replaces the QR with the progress display and the address with the
        // credit summary.
        Paiement.Visibility = _tutoOuvert ? Visibility.Collapsed : Visibility.Visible; // le tuto recouvre tout le temps qu'il est ouvert
        MontrerLesCartes(true);
        CarteMessage.Visibility = Visibility.Collapsed;

        TitreCarte1.Text = Loc.T("paiement.carte.recu").ToUpper(Formats.Culture);
        Prix.Text = PrixAffiche(pack); Prix.Visibility = Visibility.Visible;
        // Shows the detected amount, or the expected amount while nothing has been detected.
        Montant.Text = EnMonnaie(FactureCrypto.EstNul(facture.Detecte) ? facture.Montant : facture.Detecte);
        AvoirDeduit.Visibility = Visibility.Collapsed;

        TitreCarte2.Text = Loc.T("paiement.carte.confirmation").ToUpper(Formats.Culture);
        CadreQr.Visibility = Visibility.Collapsed;
        Confirmation.Visibility = Visibility.Visible;

        TitreCarte3.Text = Loc.T("paiement.carte.credit").ToUpper(Formats.Culture);
        BlocAdresse.Visibility = Visibility.Collapsed; BlocCredit.Visibility = Visibility.Visible;
        // The credit card shows the pack total.
        CreditMontant.Text = Formats.Nombre(pack.OgrinesTotal);
        CreditPour.Text = _pseudo.Length > 0 ? Loc.F("paiement.pour", _pseudo) : "";

        PoserLesBoutons();
        Decompter();
        PoserLaBande("SuccesTexte", Loc.T(Lightning ? "paiement.rassure.titre.ln" : "paiement.rassure.titre"), Loc.T("paiement.rassure.detail"));
    }

    private void MontrerMessage(string icone, string titre, string texte, string principal, Action actionPrincipale, string second, Action actionSeconde)
    {
        Paiement.Visibility = Visibility.Visible;
        MontrerLesCartes(false);
        Bande.Visibility = Visibility.Collapsed;
        // Stops the status dot pulsing, since the banner is hidden while a message is shown.
        SuiviConfirmations.Pulser(PointEtat, false);

        CarteMessage.Visibility = Visibility.Visible;
        IconeMessage.Text = icone; TitreMessage.Text = titre;
        // Groupes keeps each "|"-separated group unbroken on one line.
        TexteMessage.Text = Groupes(texte);
        MessagePrincipal.Content = principal; MessageSecond.Content = second;
        // The callbacks are stored and invoked later by MessagePrincipal_Click and
        // MessageSecond_Click.
        _actionPrincipale = actionPrincipale; _actionSeconde = actionSeconde;
        BoutonGauche.Visibility = BoutonDroite.Visibility = Visibility.Hidden; // l'action du message vaut retour
    }

    private void PoserLaBande(string couleur, string titre, string detail)
    {
        Bande.Visibility = Visibility.Visible;
        SuiviConfirmations.Pulser(PointEtat, true);
        PointEtat.Fill = (Brush)FindResource(couleur);
        EtatTitre.Text = titre;
        EtatDetail.Text = detail;
        // An empty detail is collapsed so the title stands alone.
        EtatDetail.Visibility = detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PoserLesBoutons()
    {
        // During confirmation the copy and open buttons are all collapsed; otherwise they are
        // visible.
        var v = _facture is { EnConfirmation: true } ? Visibility.Collapsed : Visibility.Visible;
        // For Lightning the copy-amount button is Hidden, keeping its slot, while the other two
        // stay visible.
        CopierMontant.Visibility = Lightning && v == Visibility.Visible ? Visibility.Hidden : v;
        OuvrirAppli.Visibility = v;
        CopierAdresse.Visibility = v;
        // _copieDe names the button that shows the "copied" label until the _copie timer clears
        // it.
        CopierMontant.Content = _copieDe == "montant" ? Loc.T("paiement.copie") : Loc.T("paiement.copier.montant");
        CopierAdresse.Content = _copieDe == "adresse" ? Loc.T("paiement.copie") : Loc.T(Lightning ? "paiement.copier.facture" : "paiement.copier.adresse");
        // The main button opens the wallet when the protocol is registered, and otherwise offers
        // to enlarge the code.
        OuvrirAppli.Content = AppliInstallee() ? Loc.T(Cle("paiement.ouvrir.appli")) : Loc.T("paiement.agrandir.code");
    }

    private void Decompter()
    {
        if (_facture is not { } facture) return;
        // ExpireLe is converted to UTC first, so local and UTC timestamps both compare correctly
        // with UtcNow.
        var reste = facture.ExpireLe.ToUniversalTime() - DateTime.UtcNow;

        if (facture.EnConfirmation)
        {
            LigneValidite.Visibility = Visibility.Collapsed;
            PoserLAvancement(facture);
        }
        else
        {
            // A partly paid invoice past its expiry hides the validity line; any other invoice
            // shows either the remaining time or the expired text.
            LigneValidite.Visibility = facture.Partielle && reste <= TimeSpan.Zero ? Visibility.Collapsed : Visibility.Visible;
            Validite.Text = reste > TimeSpan.Zero ? Loc.F("paiement.valable", Duree(reste)) : Loc.T("paiement.valable.echu");
        }
        // The tutorial header carries the same countdown, so it is refreshed on each tick.
        if (_tutoOuvert) PoserLEnTeteDuTuto();
    }

    private void PoserLAvancement(FactureCrypto facture) => Confirmation.Poser(facture, DureeConfirmation);
    #endregion

    #region texte : adresses découpées, repères gras
    /// <summary>
    /// Hours appear only from one hour up. Example: 65 min 3 s gives "1:05:03", and 4 min 9 s gives
    /// "04:09".
    /// </summary>
    private static string Duree(TimeSpan reste) => reste.TotalHours >= 1
        ? $"{(int)reste.TotalHours}:{reste.Minutes:00}:{reste.Seconds:00}"
        : $"{reste.Minutes:00}:{reste.Seconds:00}";

    /// <summary>Les groupes séparés par « | » restent chacun sur une seule ligne.</summary>
    internal static string Groupes(string texte)
    {
        // Example: "pay 5 | to me" is split into "pay 5" and "to me", inner spaces become
        // non-breaking spaces, and the groups are joined with one ordinary space.
        if (!texte.Contains('|')) return texte;
        return string.Join(" ", texte.Split('|').Select(g => g.Trim().Replace(' ', '\u00A0')));
    }

    private string EnMonnaie(string montant)
    {
        // A Lightning amount that EnSats can convert is shown as a formatted whole number of sats.
        if (Lightning && FactureCrypto.EnSats(montant) is long sats) return Formats.Nombre(sats) + "\u00A0sats";
        var symbole = _facture?.Symbole;
        // Otherwise the invoice's own symbol is appended, or BTC for Bitcoin and Lightning and XMR
        // for the rest when the invoice has none.
        return montant + " " + (symbole is { Length: > 0 } ? symbole : Bitcoin || Lightning ? "BTC" : "XMR");
    }

    /// <summary>
    /// The server's display text is preferred; without it the euro price is formatted locally.
    /// </summary>
    private static string PrixAffiche(PackOgrines pack) =>
        !string.IsNullOrWhiteSpace(pack.PrixAffiche) ? pack.PrixAffiche : Formats.Euros(pack.PrixEuros);

    /// <summary>Découpe l'adresse en lignes lisibles, début et fin en évidence.</summary>
    private void PoserLAdresse(string adresse)
    {
        Adresse.Inlines.Clear();
        // The line count targets 24 characters per line, and the width is then evened out.
        // Example: 34 characters gives 2 lines of 17 rather than 24 + 10; 95 gives 4 lines of 24,
        // 24, 24 and 23.
        var lignes = Math.Max(1, (int)Math.Ceiling(adresse.Length / 24.0));
        var gabarit = (int)Math.Ceiling(adresse.Length / (double)lignes);
        // An empty address gives a width of 0 and the loop never runs, so nothing is shown.
        for (var i = 0; i < adresse.Length;)
        {
            if (i > 0) Adresse.Inlines.Add(new LineBreak());
            var ligne = adresse.Substring(i, Math.Min(gabarit, adresse.Length - i));
            for (var j = 0; j < ligne.Length; j++)
            {
                var position = i + j;
                // The first six and last six characters are highlighted, each character being its
                // own Run.
                var repere = position < 6 || position >= adresse.Length - 6;
                var lettre = new Run(ligne[j].ToString());
                if (repere) { lettre.Foreground = (Brush)FindResource("AccentLight"); lettre.FontWeight = FontWeights.Bold; }
                Adresse.Inlines.Add(lettre);
            }
            i += gabarit;
        }
    }

    /// <summary>
    /// Une facture Lightning est trop longue pour être découpée : seuls ses 12 premiers et ses 12 derniers
    /// caractères sont montrés, en évidence.
    /// </summary>
    private void PoserLaFacture(string facture)
    {
        // Invoices of up to 25 characters use the normal split layout; longer ones show 12 leading
        // characters, an ellipsis line and 12 trailing characters.
        if (facture.Length <= 25) { PoserLAdresse(facture); return; }
        Adresse.Inlines.Clear();
        Adresse.Inlines.Add(Repere(facture[..12]));
        Adresse.Inlines.Add(new LineBreak());
        Adresse.Inlines.Add(new Run("…") { Foreground = (Brush)FindResource("TextMuted") });
        Adresse.Inlines.Add(new LineBreak());
        Adresse.Inlines.Add(Repere(facture[^12..]));
    }

    private Run Repere(string texte) => new(texte) { Foreground = (Brush)FindResource("AccentLight"), FontWeight = FontWeights.Bold };

    /// <summary>Trace le QR code de la facture.</summary>
    private void DessinerLeQr(string uri)
    {
        // Ordinal comparison, because the URI is an exact payment string.
        if (string.Equals(_qrDe, uri, StringComparison.Ordinal)) return;
        // une seule tracée servie aux deux surfaces : la carte du paiement et le code volant du tutoriel
        var code = CodeQr.Dessiner(uri);
        Qr.Source = QrVolant.Source = code;
        // When drawing returns null both images are cleared and their sizes keep the previous
        // values.
        if (code is not null) { Qr.Width = Qr.Height = CodeQr.TailleNette(code, CoteQr); QrVolant.Width = QrVolant.Height = CodeQr.TailleNette(code, 176); }
        _qrDe = uri;
    }
    #endregion

    #region actions
    private void Gauche_Click(object sender, RoutedEventArgs e)
    {
        // In the tutorial the left button only returns to the payment view; otherwise the host is
        // asked to go back.
        if (_tutoOuvert) { MontrerTuto(false); return; }
        RetourDemande?.Invoke(this, EventArgs.Empty);
    }

    private void Droite_Click(object sender, RoutedEventArgs e)
    {
        // In the tutorial the right button toggles the floating QR code; otherwise it opens the
        // tutorial.
        if (_tutoOuvert) { _codeVolant = !_codeVolant; PoserLEnTeteDuTuto(); }
        else MontrerTuto(true);
    }

    /// <summary>
    /// Copies Reste, the amount still to send, not the full invoice amount.
    /// </summary>
    private void CopierMontant_Click(object sender, RoutedEventArgs e) { if (_facture is { } f) Copier(f.Reste, "montant"); }

    /// <summary>
    /// Adresse holds the Lightning invoice when paying by Lightning, which is why the label
    /// changes.
    /// </summary>
    private void CopierAdresse_Click(object sender, RoutedEventArgs e) { if (_facture is { } f) Copier(f.Adresse, "adresse"); }

    /// <summary>
    /// Either "montant" or "adresse" while a "copied" label is showing, null otherwise.
    /// </summary>
    private string? _copieDe;

    private void Copier(string texte, string quoi)
    {
        try
        {
            Clipboard.SetText(texte);
            _copieDe = quoi;
            // Restarting the timer gives a second copy a full two seconds of feedback.
            _copie.Stop(); _copie.Start();
            PoserLesBoutons();
        }
        catch (Exception ex) { Log.Warn("Paiement : copie impossible (" + ex.Message + ")."); }
    }

    private void OuvrirAppli_Click(object sender, RoutedEventArgs e)
    {
        if (_facture is not { } f) return;
        // Without a registered wallet the QR code is shown full screen instead, as a square.
        if (!AppliInstallee()) { MontrerLaLoupe(CodeQr.Dessiner(f.Uri)!, true); return; }
        // The shell resolves the payment URI to the wallet registered for its scheme.
        try { Process.Start(new ProcessStartInfo(f.Uri) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            // A failed launch is logged and falls back to the full-screen QR code.
            Log.Warn($"Paiement : ouverture de l'application {_moyen} impossible ({ex.Message}).");
            MontrerLaLoupe(CodeQr.Dessiner(f.Uri)!, true);
        }
    }

    /// <summary>Un portefeuille installé déclare son protocole — bitcoin:, monero: ou lightning: — auprès du système.</summary>
    private bool AppliInstallee()
    {
        try
        {
            // The key name is the URI scheme of the current method; the key must also carry a "URL
            // Protocol" value.
            using var cle = Registry.ClassesRoot.OpenSubKey(Bitcoin ? "bitcoin" : Lightning ? "lightning" : "monero");
            return cle?.GetValue("URL Protocol") != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Callbacks of the two message buttons, set by MontrerMessage.
    /// </summary>
    private Action? _actionPrincipale, _actionSeconde;

    private void MessagePrincipal_Click(object sender, RoutedEventArgs e) => _actionPrincipale?.Invoke();

    private void MessageSecond_Click(object sender, RoutedEventArgs e) => _actionSeconde?.Invoke();
    #endregion

    #region loupe plein écran

    /// <summary>
    /// Plein écran : le QR code quand l'application ne s'ouvre pas, ou une capture du tutoriel. Le voile
    /// recouvre tout, le contenu ne touche pas le bord.
    /// </summary>
    private void MontrerLaLoupe(ImageSource image, bool carre)
    {
        if (image is null) return;
        // Height is the control's height minus 60, at least 240.
        var hauteur = Math.Max(240, ActualHeight - 60);
        // A square for the QR code; otherwise the width follows the image's aspect ratio, with the
        // height floored at 1 to avoid dividing by zero.
        var largeur = carre ? hauteur : hauteur * (image.Width / Math.Max(1, image.Height));
        // The QR code is capped at 460. Example: ActualHeight 700 gives 640, capped to a 460
        // square; a 1080×1920 screenshot at the same height becomes 360 wide and 640 tall.
        if (carre) hauteur = largeur = Math.Min(hauteur, 460);
        LoupeCadre.Width = largeur; LoupeCadre.Height = hauteur;
        // The QR code is drawn as an aliased image on white with 18 units of padding; a screenshot
        // is painted as the frame's own background.
        LoupeCadre.Background = carre ? Brushes.White : new ImageBrush(image) { Stretch = Stretch.Uniform };
        LoupeCadre.Padding = carre ? new Thickness(18) : new Thickness(0);
        LoupeCadre.Child = carre ? new Image { Source = image, Stretch = Stretch.Uniform }.Avec(i => RenderOptions.SetEdgeMode(i, EdgeMode.Aliased)) : null;
        Loupe.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A click anywhere on the veil closes the zoom.
    /// </summary>
    private void Loupe_Click(object sender, MouseButtonEventArgs e) => Loupe.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Tutorial phase covering steps De to A, both inclusive.
    /// </summary>
    private sealed record PhaseTuto(string Nom, int De, int A);
    #endregion
}
