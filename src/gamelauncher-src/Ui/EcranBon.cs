/*
 * Redeems a Lightning voucher for site currency in a WPF control, as a chain of asynchronous
 * steps. First it polls a site link shown as a QR code until the phone relays a withdraw link. It
 * then reads and prices the voucher, asks the site for an invoice, has the voucher service pay it,
 * and polls the invoice until the account is credited. Each step captures the generation counter
 * before awaiting and drops results once it changes, and a cancellation source created per opening
 * reaches every injected call. Each Montrer method stores itself in _repeindre so that a language
 * change redraws the current state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>L'encaissement d'un bon Lightning en monnaie du site.
///
/// Le joueur scanne un code avec son téléphone et y transmet le lien de retrait de son bon,
/// que le site nous relaie. On lit le bon, le site dit ce qu'il vaut, puis le service du bon
/// règle la facture du site ; on suit ensuite le paiement jusqu'au crédit du compte.
///
/// Chaque appel passe par une propriété remplaçable : un banc d'essai anime l'écran sans
/// se connecter.</summary>
public partial class EcranBon : UserControl
{
    private const double LargeurBarre = 260d;
    /// <summary>
    /// Share of the bar width used for progress: reading draws 260 × 0.6 / 2 = 78, and waiting for
    /// payment draws 260 × 0.6 = 156.
    /// </summary>
    private const double PartEncaissement = 0.6;
    /// <summary>
    /// Target side length of the QR image, which CodeQr.TailleNette adjusts before it is applied to
    /// both width and height.
    /// </summary>
    private const double TailleQr = 168d;
    private const string IconeAlerte = "\uE7BA";
    private const string IconeHorloge = "\uE823";

    /// <summary>
    /// The phone relay is polled every 2 seconds while a link token is held; the invoice is polled
    /// every 5 seconds while a reference is held.
    /// </summary>
    private static readonly TimeSpan CadenceTelephone = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan CadencePaiement = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Non-null only between OuvrirAsync and Fermer; every async step returns at once when it is
    /// null, and its token is passed to every injected call.
    /// </summary>
    private CancellationTokenSource? _vie;
    /// <summary>Augmente à chaque fermeture : une réponse arrivée après coup ne touche plus
    /// l'écran.</summary>
    private int _generation;
    /// <summary>
    /// Re-entrancy guards: a timer tick can fire while the previous await is still pending, and
    /// these flags make the extra tick return instead of overlapping.
    /// </summary>
    private bool _releveEnCours;
    private bool _sondageEnCours;
    private bool _encaissementEnCours;
    /// <summary>
    /// Keeps Credite to one raise per opening, although MontrerCredite runs again on each poll that
    /// sees a credited invoice and on each redraw.
    /// </summary>
    private bool _crediteAnnonce;
    private OffreBon? _offre;
    private LigneBaremeBon? _ligne;
    /// <summary>
    /// Token of the current phone link; while it is set, a visible screen keeps the relay timer
    /// running.
    /// </summary>
    private string? _jeton;
    /// <summary>
    /// The withdraw link is kept after reading so the retry on the unreachable message can read the
    /// same voucher again without a new QR code.
    /// </summary>
    private Uri? _lien;
    /// <summary>
    /// _demande and _devis are set together, and only when the quote comes back "Ok"; encashing
    /// requires _demande.
    /// </summary>
    private DemandeDeRetrait? _demande;
    private DevisDuBon? _devis;
    /// <summary>
    /// Invoice reference; while it is set, a visible screen keeps payment polling running.
    /// </summary>
    private string? _reference;
    /// <summary>
    /// Redraws the state last shown; it is null after Fermer, so a language change then leaves the
    /// screen alone.
    /// </summary>
    private Action? _repeindre;
    /// <summary>
    /// Targets of the two message-card buttons, set by Message.
    /// </summary>
    private Action? _actionPrincipale;
    private Action? _actionSeconde;
    private string _pseudo = "";

    /// <summary>
    /// Both timers live as long as the control and are only started and stopped, never replaced.
    /// </summary>
    private readonly DispatcherTimer _releve = new() { Interval = CadenceTelephone };
    private readonly DispatcherTimer _sondage = new() { Interval = CadencePaiement };

    public event EventHandler? RetourDemande;

    /// <summary>Un retrait est tombé au compte.</summary>
    public event EventHandler? Credite;

    /// <summary>
    /// Each call is a settable delegate. The constructor points the site calls at the boutique
    /// service, and Lire and Encaisser default to ServiceDuBon.
    /// </summary>
    public Func<CancellationToken, Task<Reponse<LiaisonTelephone>>> Lier { get; set; }
    public Func<string, CancellationToken, Task<Reponse<ReleveTelephone>>> Relever { get; set; }
    public Func<DemandeDeRetrait, CancellationToken, Task<Reponse<DevisDuBon>>> Estimer { get; set; }
    public Func<long, CancellationToken, Task<Reponse<ReponseFacture>>> Facturer { get; set; }
    public Func<string, RetourDuBon, CancellationToken, Task> Rapporter { get; set; }
    public Func<string, CancellationToken, Task<Reponse<ReponseFacture>>> Suivre { get; set; }
    /// <summary>
    /// Turns a site path into the full address encoded in the QR code.
    /// </summary>
    public Func<string, string> AdresseDuSite { get; set; }
    public Action<string>? OuvrirLien { get; set; }
    public Func<Uri, CancellationToken, Task<LectureDuBon>> Lire { get; set; } = ServiceDuBon.LireAsync;
    public Func<DemandeDeRetrait, string, CancellationToken, Task<RetourDuBon>> Encaisser { get; set; } = ServiceDuBon.EncaisserAsync;

    public EcranBon(BoutiqueService boutique)
    {
        InitializeComponent();
        // Par défaut tout passe par la boutique ; un banc d'essai remplace ces appels.
        Lier = ct => boutique.LiaisonBonAsync(Loc.Code, ct);
        Relever = boutique.ReleverBonAsync;
        Estimer = boutique.DevisBonAsync;
        Facturer = (sats, ct) => boutique.FactureBonAsync(sats, Loc.Code, ct);
        Rapporter = (reference, retour, ct) => boutique.RetourBonAsync(reference, retour, ct);
        Suivre = (reference, ct) => boutique.SuiviFactureAsync(reference, Loc.Code, ct);
        AdresseDuSite = boutique.AdresseDuSite;

        // Tick handlers run on the dispatcher, and the awaited continuations resume there, so the
        // fields are read and written from the UI thread.
        _releve.Tick += async (_, _) => await ReleverAsync();
        _sondage.Tick += async (_, _) => await SonderAsync();

        // Caché, l'écran ne sonde plus ; de nouveau visible, il reprend où il en était.
        IsVisibleChanged += (_, _) =>
        {
            // A closed screen (_vie null) stops both timers even while visible, so only an opened
            // screen polls.
            if (!IsVisible || _vie == null)
            {
                _releve.Stop();
                _sondage.Stop();
                return;
            }
            if (_jeton != null)
                _releve.Start();
            if (_reference != null)
            {
                _sondage.Start();
                // Polls once right away on reappearance instead of waiting the first 5-second
                // interval.
                _ = SonderAsync();
            }
        };

        // A language change reapplies the texts of the current state through the stored redraw.
        Loc.Instance.PropertyChanged += (_, _) => _repeindre?.Invoke();
    }

    // ------------- L'ouverture -------------

    /// <summary>Le bon repart d'un état propre, avec un nouveau code pour le téléphone.</summary>
    public async Task OuvrirAsync(OffreBon offre, LigneBaremeBon ligne, string pseudo)
    {
        // Fermer bumps the generation and cancels the previous lifetime, so calls still pending
        // from an earlier opening are ignored.
        Fermer();
        _offre = offre;
        _ligne = ligne;
        _pseudo = pseudo;
        _vie = new CancellationTokenSource();
        await NouveauQrAsync();
    }

    /// <summary>On quitte l'écran. Ce qui roulait s'arrête avec la vue, et le joueur repart
    /// de zéro s'il revient.</summary>
    public void Fermer()
    {
        // Incremented first, so any continuation resuming later sees a mismatch even if its call
        // ignores cancellation.
        _generation++;
        try { _vie?.Cancel(); }
        catch (ObjectDisposedException) { }
        // _offre, _ligne and _pseudo are left as they are; OuvrirAsync and Maquette overwrite them
        // right after.
        _vie?.Dispose();
        _vie = null;
        _releve.Stop();
        _sondage.Stop();
        _jeton = null;
        _lien = null;
        _demande = null;
        _devis = null;
        _reference = null;
        _encaissementEnCours = false;
        _crediteAnnonce = false;
        _repeindre = null;
    }

    // ------------- Appels du service du bon -------------

    private async Task NouveauQrAsync()
    {
        // Serves both the opening and the "new code" or "other voucher" buttons, so it first
        // clears every trace of the previous attempt and stops both timers.
        if (_vie is not { } vie)
            return;
        int generation = _generation;
        _releve.Stop();
        _sondage.Stop();
        _jeton = null;
        _lien = null;
        _demande = null;
        _devis = null;
        _reference = null;
        try
        {
            var reponse = await Lier(vie.Token);
            if (generation != _generation)
                return;
            // The link must come back "Ouvert" with both a path and a token; a failed call or any
            // other shape shows the unavailable message.
            if (!reponse.Ok || reponse.Donnees is not { Resultat: "Ouvert", Chemin: { } chemin, Jeton: { } jeton } liaison)
            {
                MontrerErreur(Loc.T("bon.indisponible"));
                return;
            }
            _jeton = jeton;
            // The QR code carries the full site address built from the returned path.
            ImageQr.Source = CodeQr.Dessiner(AdresseDuSite(chemin));
            if (ImageQr.Source is { } image)
                ImageQr.Width = ImageQr.Height = CodeQr.TailleNette(image, TailleQr);
            MontrerTelephone(liaison.SecondesRestantes);
            // Relay polling starts only once the code is on screen.
            _releve.Start();
        }
        catch (OperationCanceledException) { }
    }

    private async Task ReleverAsync()
    {
        // Skips the tick when a call is in flight, when no token is held (link consumed or
        // expired), or when the screen is closed.
        if (_releveEnCours || _jeton is not { } jeton || _vie is not { } vie)
            return;
        _releveEnCours = true;
        int generation = _generation;
        try
        {
            var reponse = await Relever(jeton, vie.Token);
            // A failed call or a stale generation is ignored silently; the next tick tries again.
            if (generation != _generation || !reponse.Ok || reponse.Donnees is not { } releve)
                return;
            switch (releve.Etape)
            {
                case "attente":
                    // Refreshes the countdown only while the screen is open and still showing this
                    // token.
                    if (_repeindre != null && _jeton == jeton)
                        BandeTelephone(releve.SecondesRestantes);
                    return;
                case "lu":
                    // A relayed link that ServiceDuBon rejects is ignored, and the relay timer
                    // keeps running.
                    if (ServiceDuBon.AdresseAcceptable(releve.Lien) is not { } lien)
                        return;
                    // Stopping the timer and clearing the token first keeps later ticks and
                    // visibility changes from resuming relay polling.
                    _releve.Stop();
                    _jeton = null;
                    _lien = lien;
                    await LireLeBonAsync();
                    return;
                case "perime":
                    _releve.Stop();
                    _jeton = null;
                    MontrerQrExpire();
                    return;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            _releveEnCours = false;
        }
    }

    /// <summary>
    /// Reads the voucher, then asks the site for a quote; the unreachable message's retry calls it
    /// again with the kept link.
    /// </summary>
    private async Task LireLeBonAsync()
    {
        if (_lien is not { } lien || _vie is not { } vie)
            return;
        int generation = _generation;
        MontrerLecture();
        try
        {
            var lecture = await Lire(lien, vie.Token);
            if (generation != _generation)
                return;
            // Outcomes other than these three fall through to the check on the withdraw request.
            switch (lecture.Issue)
            {
                case IssueLectureBon.Injoignable:
                    MontrerInjoignable();
                    return;
                case IssueLectureBon.Refuse:
                    MontrerRefus(lecture.Raison);
                    return;
                case IssueLectureBon.PasUnBon:
                    MontrerPasUnBon();
                    return;
            }

            var demande = lecture.Demande;
            // A missing request or one that cannot be encashed is shown like something that is not
            // a voucher.
            if (demande is null || !demande.Encaissable)
            {
                MontrerPasUnBon();
                return;
            }

            var reponse = await Estimer(demande, vie.Token);
            if (generation != _generation)
                return;
            if (!reponse.Ok || reponse.Donnees is not { } devis)
            {
                MontrerErreur(Loc.T("bon.indisponible"));
                return;
            }

            // Only "Ok" stores the request and quote that enable encashing; the limit cases show
            // the site's minimum or maximum in euros, and unknown results show unavailable.
            switch (devis.Resultat)
            {
                case "Ok":
                    _demande = demande;
                    _devis = devis;
                    MontrerLu();
                    return;
                case "TropPetit":
                    MontrerLimite("bon.petit.titre", Loc.F("bon.petit.texte", Formats.Euros(devis.MinimumEuros)));
                    return;
                case "TropGros":
                    MontrerLimite("bon.gros.titre", Loc.F("bon.gros.texte", Formats.Euros(devis.MaximumEuros)));
                    return;
                default:
                    MontrerErreur(Loc.T("bon.indisponible"));
                    return;
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Shared by the Valider button. The flag and the disabled button stop a second click from
    /// starting another payment while one is pending.
    /// </summary>
    private async void Encaisser_Click(object sender, RoutedEventArgs e)
    {
        if (_encaissementEnCours || _vie is not { } vie || _demande is not { } demande)
            return;
        _encaissementEnCours = true;
        int generation = _generation;
        BoutonValider.IsEnabled = false;
        BoutonValider.Opacity = 0.45;
        Bande("Ogrine", Loc.T("bon.bande.encaissement"), Loc.T("bon.bande.secondes"));
        try
        {
            // Asks the site for an invoice of the voucher's sat amount.
            var reponse = await Facturer(demande.Sats, vie.Token);
            if (generation != _generation)
                return;
            if (!reponse.Ok || reponse.Donnees is not { } donnees
                || donnees.Resultat is "Indisponible" or "ReserveEpuisee" or "Erreur"
                || donnees.Facture == null)
            {
                MontrerErreur(Loc.T("bon.indisponible"));
                return;
            }
            if (donnees.Resultat == "AutrePack")
            {
                MontrerErreur(Loc.T("bon.autre.paiement"));
                return;
            }

            var facture = donnees.Facture;
            // Une facture qui n'attend plus rien : on en montre l'état sans rien encaisser.
            if (!facture.EnAttente)
            {
                _reference = facture.Reference;
                _sondage.Start();
                Peindre(facture);
                return;
            }

            // The voucher service pays the invoice at its address.
            var retour = await Encaisser(demande, facture.Adresse, vie.Token);
            if (generation != _generation)
                return;
            try
            {
                // The outcome is reported to the site. A reporting failure is only logged, while
                // cancellation still reaches the outer catch.
                await Rapporter(facture.Reference, retour, vie.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warn("Bon Lightning : réponse du service du bon non rapportée au site — " + ex.Message);
            }
            // Checked again because reporting awaited after the previous check.
            if (generation != _generation)
                return;

            if (!retour.Accepte)
            {
                Log.Warn($"Bon Lightning : refusé par {demande.Hote} (HTTP {retour.Statut}).");
                // Status 0 is treated as no response from the voucher host (unreachable); any
                // other status shows a refusal with the returned excerpt.
                if (retour.Statut == 0)
                    MontrerInjoignable();
                else
                    MontrerRefus(retour.Extrait);
                return;
            }

            // The reference is stored before the timer starts so the first SonderAsync call passes
            // its guard.
            _reference = facture.Reference;
            MontrerEncaissement();
            _sondage.Start();
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Reset only for the same generation: Fermer already cleared it, and a newer opening
            // may have its own payment pending.
            if (generation == _generation)
                _encaissementEnCours = false;
        }
    }

    private async Task SonderAsync()
    {
        // Needs a non-empty reference and an open screen.
        if (_sondageEnCours || _reference is not { Length: > 0 } reference || _vie is not { } vie)
            return;
        _sondageEnCours = true;
        int generation = _generation;
        try
        {
            var reponse = await Suivre(reference, vie.Token);
            if (generation != _generation || !reponse.Ok || reponse.Donnees is not { } donnees)
                return;
            if (donnees.Facture is { } facture)
            {
                // A credited invoice without a credited amount takes the amount from the response,
                // so the credited screen can show a number.
                if (facture.Credite && !facture.Credites.HasValue)
                    facture.Credites = donnees.Monnaie;
                Peindre(facture);
                return;
            }
            // With no invoice, only a "clos" status ends the wait; other statuses wait for the
            // next tick.
            if (donnees.Statut == "clos")
                MontrerRienRecu();
        }
        catch (OperationCanceledException) { }
        finally
        {
            _sondageEnCours = false;
        }
    }

    // ------------- Les états -------------

    private void Peindre(FactureCrypto facture)
    {
        // Credited wins over pending or in progress; anything else counts as nothing received,
        // which also stops polling.
        if (facture.Credite)
        {
            MontrerCredite(facture);
            return;
        }
        if (facture.EnAttente || facture.EnCours)
        {
            MontrerEncaissement();
            return;
        }
        MontrerRienRecu();
    }

    private void MontrerTelephone(int secondes)
    {
        // A redraw reuses the seconds captured here, until the next relay poll refreshes the band.
        _repeindre = () => MontrerTelephone(secondes);
        EnTete("bon.titre");
        Cartes(true);
        PoserLAchat();
        TitreCarte2.Text = Capitales("bon.carte.scanner");
        TitreCarte3.Text = Capitales("bon.carte.recevras");
        Blocs(qr: true, bareme: true);
        NoteQr1.Text = Loc.T("bon.qr.ouvre");
        NoteQr2.Text = Loc.T("bon.qr.vise");
        RemplirLeBareme();
        Boutons(acheter: true, valider: true);
        BoutonValider.Content = Loc.T("bon.encaisser");
        // Encashing stays disabled until a voucher has been read and quoted.
        BoutonValider.IsEnabled = false;
        BoutonValider.Opacity = 0.45;
        BandeTelephone(secondes);
    }

    /// <summary>Le temps restant du code, arrondi à la minute supérieure.</summary>
    private void BandeTelephone(int secondes)
    {
        // Rounds up to whole minutes, with at least 1: 872 s gives (872 + 59) / 60 = 15, 61 s
        // gives 2, and 0 s gives 0, which becomes 1.
        Bande("Ogrine", Loc.T("bon.bande.attente"), Loc.F("bon.bande.attente.detail", Math.Max(1, (secondes + 59) / 60)));
    }

    private void MontrerLecture()
    {
        _repeindre = MontrerLecture;
        EnTete("bon.titre");
        Cartes(true);
        PoserLAchat();
        TitreCarte2.Text = Capitales("bon.carte.scanner");
        TitreCarte3.Text = Capitales("bon.carte.recevras");
        Blocs(avancement: true, bareme: true);
        TitreAvancement.Text = Loc.T("bon.lecture");
        // Half of the payment share: 78 of 260.
        Avancement.Width = LargeurBarre * PartEncaissement / 2;
        Boutons(acheter: true, valider: true);
        BoutonValider.Content = Loc.T("bon.encaisser");
        BoutonValider.IsEnabled = false;
        BoutonValider.Opacity = 0.45;
        Bande("Ogrine", Loc.T("bon.bande.lecture"), Loc.T("bon.bande.secondes"));
    }

    private void MontrerLu()
    {
        // Draws nothing unless both the quote and the request are held.
        if (_devis is not { } devis || _demande is not { } demande)
            return;
        _repeindre = MontrerLu;
        EnTete("bon.titre.lu");
        Cartes(true);
        PoserLeBon(devis, demande);
        TitreCarte2.Text = Capitales("bon.carte.scanner");
        TitreCarte3.Text = Capitales("bon.carte.prevision");
        Blocs(termine: true, origs: true);
        TexteTermine.Text = Loc.T("bon.lu");
        PoserLesOrigs(devis.Origs, "≈ ", Loc.T("bon.valeur.note"));
        Boutons(valider: true);
        BoutonValider.Content = Loc.T("bon.encaisser");
        // Stays disabled while a payment is pending, so a redraw cannot re-enable the button
        // mid-payment.
        BoutonValider.IsEnabled = !_encaissementEnCours;
        BoutonValider.Opacity = BoutonValider.IsEnabled ? 1d : 0.45;
        Bande("SuccesTexte", Loc.T("bon.bande.lu"), Loc.T("bon.bande.lu.detail"));
    }

    private void MontrerEncaissement()
    {
        _repeindre = MontrerEncaissement;
        EnTete("bon.titre.encaissement");
        Cartes(true);
        // Shows the voucher's value when it was quoted, and the purchase card otherwise (invoice
        // already settled before payment).
        if (_devis is { } devis && _demande is { } demande)
            PoserLeBon(devis, demande);
        else
            PoserLAchat();
        TitreCarte2.Text = Capitales("bon.carte.encaissement");
        TitreCarte3.Text = Capitales("bon.carte.prevision");
        Blocs(avancement: true, origs: true);
        TitreAvancement.Text = Loc.T("bon.attente.paiement");
        // Full payment share: 156 of 260.
        Avancement.Width = LargeurBarre * PartEncaissement;
        PoserLesOrigs(_devis?.Origs, "≈ ", Loc.T("bon.valeur.note"));
        Boutons();
        Bande("SuccesTexte", Loc.T("paiement.rassure.titre.ln"), Loc.T("paiement.rassure.detail"));
    }

    private void MontrerCredite(FactureCrypto facture)
    {
        _repeindre = () => MontrerCredite(facture);
        // Polling ends once the credit is shown.
        _sondage.Stop();
        EnTete("bon.titre.credite");
        Cartes(true);
        TitreCarte1.Text = Capitales("bon.carte.bon");
        // The value card collapses when the invoice has no euro value.
        Poser(Gros1, Gros1, facture.ValeurEuros is { } valeur ? Formats.Euros(valeur) : null);
        Poser(TextePastille1, Pastille1, Loc.T("bon.type"));
        Poser(TexteOk, PastilleOk, null);
        Poser(Note1, Note1, _demande is { } demande ? Loc.F("bon.chez", demande.Hote) : null);
        TitreCarte2.Text = Capitales("bon.carte.termine");
        TitreCarte3.Text = Capitales("bon.carte.credite");
        Blocs(termine: true, origs: true);
        TexteTermine.Text = Loc.T("bon.termine");
        // Prefers the amount actually credited over the planned amount.
        PoserLesOrigs(facture.Credites ?? facture.OrigsPrevus, "+", Loc.T("bon.sur.solde"));
        Boutons();
        Bande("SuccesTexte", Loc.T("bon.bande.credite"), Loc.T("bon.bande.credite.detail"));
        if (!_crediteAnnonce)
        {
            _crediteAnnonce = true;
            Credite?.Invoke(this, EventArgs.Empty);
        }
    }

    private void PoserLAchat()
    {
        TitreCarte1.Text = Capitales("bon.carte.achat");
        // Without a selected price line, the generic range text is shown instead of an amount.
        Poser(Gros1, Gros1, _ligne != null ? Formats.EurosEntiers((decimal)_ligne.Euros) : Loc.T("bon.plage"));
        Poser(TextePastille1, Pastille1, Loc.T("bon.type"));
        Poser(TexteOk, PastilleOk, null);
        Poser(Note1, Note1, Loc.T("bon.achat.note"));
        BoutonAcheter.Content = _ligne != null ? Loc.F("bon.acheter.montant", _ligne.Euros) : Loc.T("bon.acheter");
    }

    private void PoserLeBon(DevisDuBon devis, DemandeDeRetrait demande)
    {
        TitreCarte1.Text = Capitales("bon.carte.bon");
        Poser(Gros1, Gros1, Formats.Euros(devis.ValeurEuros));
        Poser(TextePastille1, Pastille1, Loc.T("bon.type"));
        Poser(TexteOk, PastilleOk, null);
        Poser(Note1, Note1, Loc.F("bon.chez", demande.Hote));
    }

    private void PoserLesOrigs(long? origs, string signe, string note)
    {
        // A null amount collapses the line; signe prefixes the number, "≈ " for an estimate and
        // "+" for a credit.
        LigneOrigs.Visibility = origs.HasValue ? Visibility.Visible : Visibility.Collapsed;
        Origs.Text = origs is { } nombre ? signe + Formats.Nombre(nombre) : "";
        Poser(Gros3, Gros3, null);
        Poser(Note3, Note3, note);
    }

    private void MontrerPasUnBon()
    {
        _repeindre = MontrerPasUnBon;
        Message(IconeAlerte, "Danger", Loc.T("bon.pasunbon.titre"), Loc.T("bon.pasunbon.texte"),
            Loc.T("bon.autre.bon"), () => _ = NouveauQrAsync(),
            Loc.T("paiement.retour.boutique"), Retourner);
        Bande("Danger", Loc.T("bon.bande.refuse"), null);
    }

    private void MontrerRefus(string? raison)
    {
        _repeindre = () => MontrerRefus(raison);
        string texte = Loc.T("bon.refus.texte");
        if (!string.IsNullOrWhiteSpace(raison))
            texte += "\n" + Loc.F("bon.refus.raison", raison.Trim());
        Message(IconeAlerte, "Danger", Loc.T("bon.refus.titre"), texte,
            Loc.T("bon.autre.bon"), () => _ = NouveauQrAsync(),
            Loc.T("paiement.retour.boutique"), Retourner);
        Bande("Danger", Loc.T("bon.bande.refuse"), null);
    }

    private void MontrerInjoignable()
    {
        _repeindre = MontrerInjoignable;
        Message(IconeAlerte, "Danger", Loc.T("bon.injoignable.titre"), Loc.T("bon.injoignable.texte"),
            Loc.T("bon.reessayer"), () => _ = LireLeBonAsync(),
            Loc.T("paiement.retour.boutique"), Retourner);
        Bande("Danger", Loc.T("bon.bande.injoignable"), null);
    }

    private void MontrerLimite(string titre, string texte)
    {
        _repeindre = () => MontrerLimite(titre, texte);
        Message(IconeAlerte, "Danger", Loc.T(titre), texte,
            Loc.T("bon.autre.bon"), () => _ = NouveauQrAsync(),
            Loc.T("paiement.retour.boutique"), Retourner);
        Bande("Danger", Loc.T("bon.bande.refuse"), null);
    }

    private void MontrerQrExpire()
    {
        _repeindre = MontrerQrExpire;
        Message(IconeHorloge, "TextStrong", Loc.T("bon.expire.titre"), Loc.T("bon.expire.texte"),
            Loc.T("bon.nouveau.qr"), () => _ = NouveauQrAsync(),
            Loc.T("paiement.retour.boutique"), Retourner);
        Bande("Ogrine", Loc.T("bon.expire.titre"), null);
    }

    private void MontrerRienRecu()
    {
        _repeindre = MontrerRienRecu;
        _sondage.Stop();
        // Clearing the reference keeps a later visibility change from resuming payment polling.
        _reference = null;
        Message(IconeAlerte, "Danger", Loc.T("bon.rien.titre"), Loc.T("bon.rien.texte"),
            Loc.T("bon.autre.bon"), () => _ = NouveauQrAsync(),
            Loc.T("paiement.retour.boutique"), Retourner);
        Bande("Danger", Loc.T("bon.bande.refuse"), Loc.T("bon.bande.refuse.detail"));
    }

    private void MontrerErreur(string texte)
    {
        _repeindre = () => MontrerErreur(texte);
        Message(IconeAlerte, "Danger", Loc.T("bon.titre"), texte,
            Loc.T("bon.nouveau.qr"), () => _ = NouveauQrAsync(),
            Loc.T("paiement.retour.boutique"), Retourner);
        Bande("Danger", Loc.T("bon.bande.refuse"), null);
    }

    private void Retourner()
    {
        RetourDemande?.Invoke(this, EventArgs.Empty);
    }

    // ------------- La mise en page -------------

    private void EnTete(string titre)
    {
        SurTitre.Text = Capitales("bon.surtitre");
        Titre.Text = Loc.T(titre);
        SousTitre.Text = Loc.F("bon.pour", _pseudo);
        TexteGauche.Text = Loc.T("paiement.retour.boutique");
        // Every state hides the right-hand header button.
        BoutonDroite.Visibility = Visibility.Hidden;
    }

    private static string Capitales(string cle)
    {
        // Upper-cased with the formatting culture from Formats.
        return Loc.T(cle).ToUpper(Formats.Culture);
    }

    private void Cartes(bool visibles)
    {
        var visibilite = visibles ? Visibility.Visible : Visibility.Collapsed;
        Carte1.Visibility = visibilite;
        Carte2.Visibility = visibilite;
        Carte3.Visibility = visibilite;
        // The message card shows exactly when the three cards are hidden.
        CarteMessage.Visibility = visibles ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Blocs(bool qr = false, bool avancement = false, bool termine = false, bool bareme = false, bool origs = false)
    {
        BlocQr.Visibility = qr ? Visibility.Visible : Visibility.Collapsed;
        BlocAvancement.Visibility = avancement ? Visibility.Visible : Visibility.Collapsed;
        BlocTermine.Visibility = termine ? Visibility.Visible : Visibility.Collapsed;
        Bareme.Visibility = bareme ? Visibility.Visible : Visibility.Collapsed;
        BlocOrigs.Visibility = origs ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Sans aucun bouton, la rangée disparaît ; sinon un bouton absent garde sa place.</summary>
    private void Boutons(bool acheter = false, bool valider = false)
    {
        // Hidden keeps a button's space and Collapsed removes it. Acheter shows only when the
        // price line has a link, and Coller is hidden or collapsed in every case.
        bool aucun = !acheter && !valider;
        bool lienAchat = acheter && !string.IsNullOrEmpty(_ligne?.Lien);
        BoutonAcheter.Visibility = lienAchat ? Visibility.Visible : aucun ? Visibility.Collapsed : Visibility.Hidden;
        BoutonColler.Visibility = aucun ? Visibility.Collapsed : Visibility.Hidden;
        BoutonValider.Visibility = valider ? Visibility.Visible : aucun ? Visibility.Collapsed : Visibility.Hidden;
    }

    private static void Poser(TextBlock bloc, FrameworkElement conteneur, string? texte)
    {
        // Null or empty text collapses the container, so empty notes take no space.
        bloc.Text = texte ?? "";
        conteneur.Visibility = string.IsNullOrEmpty(texte) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Bande(string couleur, string titre, string? detail)
    {
        // The colour is a resource key; FindResource throws when the key is not found.
        PointEtat.Fill = (Brush)FindResource(couleur);
        EtatTitre.Text = titre;
        Poser(EtatDetail, EtatDetail, detail);
    }

    private void Message(string icone, string couleur, string titre, string texte,
        string principal, Action actionPrincipale, string? second, Action? actionSeconde)
    {
        EnTete("bon.titre");
        Cartes(false);
        IconeMessage.Text = icone;
        IconeMessage.Foreground = (Brush)FindResource(couleur);
        TitreMessage.Text = titre;
        TexteMessage.Text = texte;
        MessagePrincipal.Content = principal;
        _actionPrincipale = actionPrincipale;
        // The second button and its spacer are shown only when a label is given.
        var visibilite = second != null ? Visibility.Visible : Visibility.Collapsed;
        MessageSecond.Visibility = visibilite;
        EcartMessage.Visibility = visibilite;
        MessageSecond.Content = second;
        _actionSeconde = actionSeconde;
    }

    private void RemplirLeBareme()
    {
        Bareme.Children.Clear();
        if (_offre is not { } offre)
            return;
        // One row per price line: euros on the left, and on the right the approximate currency
        // amount followed by the coin icon.
        for (int i = 0; i < offre.Bareme.Count; i++)
        {
            var ligne = offre.Bareme[i];
            var grille = new Grid { Height = 48 };
            grille.ColumnDefinitions.Add(new ColumnDefinition());
            grille.ColumnDefinitions.Add(new ColumnDefinition());

            grille.Children.Add(new TextBlock
            {
                Text = Loc.F("bon.ligne", ligne.Euros),
                Foreground = (Brush)FindResource("TextStrong"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            });

            var montant = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            montant.Children.Add(new TextBlock
            {
                Text = "≈ " + Formats.Nombre(ligne.Origs),
                Foreground = (Brush)FindResource("Ogrine"),
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            });
            var piece = new Image
            {
                Source = Icones.PiecePetite,
                Width = 15,
                Height = 15,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(piece, BitmapScalingMode.HighQuality);
            montant.Children.Add(piece);
            Grid.SetColumn(montant, 1);
            grille.Children.Add(montant);

            Bareme.Children.Add(new Border
            {
                Child = grille,
                BorderBrush = (Brush)FindResource("Stroke"),
                BorderThickness = new Thickness(0, 0, 0, i < offre.Bareme.Count - 1 ? 1 : 0)
            });
        }
    }

    // ------------- Les boutons -------------

    private void Gauche_Click(object sender, RoutedEventArgs e)
    {
        Retourner();
    }

    private void Droite_Click(object sender, RoutedEventArgs e)
    {
    }

    private void MessagePrincipal_Click(object sender, RoutedEventArgs e)
    {
        _actionPrincipale?.Invoke();
    }

    private void MessageSecond_Click(object sender, RoutedEventArgs e)
    {
        _actionSeconde?.Invoke();
    }

    private void Acheter_Click(object sender, RoutedEventArgs e)
    {
        // Opens the purchase link only when the line has a non-empty one and a handler is set.
        if (_ligne is { Lien: { Length: > 0 } lien })
            OuvrirLien?.Invoke(lien);
    }

    private void Coller_Click(object sender, RoutedEventArgs e)
    {
    }

    private void Valider_Click(object sender, RoutedEventArgs e)
    {
        Encaisser_Click(sender, e);
    }

    // ------------- La maquette -------------

    /// <summary>Montre un état de l'écran avec des données fictives, sans rien appeler.</summary>
    public void Maquette(OffreBon offre, LigneBaremeBon ligne, string pseudo, string quoi)
    {
        // Resets the screen, then fills the fields directly. _vie stays null, so any button that
        // would start a real step returns at once; only AdresseDuSite is called, to draw the
        // sample QR code.
        Fermer();
        _offre = offre;
        _ligne = ligne;
        _pseudo = pseudo;
        ImageQr.Source = CodeQr.Dessiner(AdresseDuSite("/b/MAQUETTE-Jx3kQ9vLm2PzR7tY"));
        if (ImageQr.Source is { } image)
            ImageQr.Width = ImageQr.Height = CodeQr.TailleNette(image, TailleQr);

        // Sample request, quote and invoice used by the "lu", "encaissement" and "credite" states.
        _demande = new DemandeDeRetrait(new Uri("https://bons.exemple.invalid/retrait"), "k1", 25000000L, 25000000L, "lnurl.azte.co");
        _devis = new DevisDuBon
        {
            Resultat = "Ok",
            Sats = 25000L,
            ValeurEuros = 16.62m,
            Origs = 19111L,
            MinimumEuros = 1m,
            MaximumEuros = 150m
        };
        var facture = new FactureCrypto
        {
            Reference = "MAQUETTE",
            PackId = -1,
            Etat = "Credite",
            Symbole = "BTC",
            ValeurEuros = 16.62m,
            OrigsPrevus = 19111L,
            Credites = 19111L
        };

        // Picks the state to show; any other key shows the phone state with 872 seconds, which
        // reads as 15 minutes.
        switch (quoi)
        {
            case "lecture":
                MontrerLecture();
                return;
            case "lu":
                MontrerLu();
                return;
            case "encaissement":
                MontrerEncaissement();
                return;
            case "credite":
                MontrerCredite(facture);
                return;
            case "pasunbon":
                MontrerPasUnBon();
                return;
            case "refuse":
                MontrerRefus("Withdraw link is empty.");
                return;
            case "injoignable":
                MontrerInjoignable();
                return;
            case "gros":
                MontrerLimite("bon.gros.titre", Loc.F("bon.gros.texte", Formats.Euros(250m)));
                return;
            case "expire":
                MontrerQrExpire();
                return;
            default:
                MontrerTelephone(872);
                return;
        }
    }
}
