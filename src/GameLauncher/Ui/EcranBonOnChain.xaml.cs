/*
 * Runs a WPF screen that takes a user through paying for a voucher in cryptocurrency. OuvrirAsync
 * closes any earlier invoice, asks the shop for a new one and paints the sending step. A
 * ten-second DispatcherTimer then calls SonderAsync, which fetches the invoice state and passes it
 * to Peindre to pick the waiting, in-progress, credited or nothing-received view. Each opening
 * goes through Fermer, which bumps _generation, and each await compares the generation it captured
 * so replies from an earlier opening are dropped. Each paint step saves itself with its arguments
 * in _repeindre, so a language change repaints the current view. Maquette paints the same views
 * from a hand-built invoice without calling the server.
 */
#nullable enable
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui
{
    /// <summary>
    /// L'écran du Bon On-Chain : un bon Azteco payé en crypto.
    /// Trois étapes sur le même écran : l'adresse d'envoi, l'attente des confirmations, puis le crédit du solde.
    /// </summary>
    public partial class EcranBonOnChain : UserControl
    {
        /// <summary>La page Azteco où l'on ouvre le bon.</summary>
        public const string PageAzteco = "https://azte.co/redeem";

        // L'encodage Segoe MDL2 Assets de la charte.
        private const string IconeAlerte = "\uE7BA";

        /// <summary>
        /// Interval between two status requests while an invoice is open.
        /// </summary>
        private static readonly TimeSpan Cadence = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Polling timer: it is started once an invoice exists, stopped on the credited,
        /// nothing-received and error views, and stopped while the control is hidden.
        /// </summary>
        private readonly DispatcherTimer _sondage = new DispatcherTimer { Interval = Cadence };
        /// <summary>
        /// One-shot timer that puts the copy button label back two seconds after a successful copy;
        /// its Tick handler stops it first.
        /// </summary>
        private readonly DispatcherTimer _copie = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        /// <summary>
        /// Cancellation source for the current opening: created in OuvrirAsync, cancelled and
        /// disposed in Fermer. SonderAsync and IsVisibleChanged treat a null value as "nothing
        /// open".
        /// </summary>
        private CancellationTokenSource? _vie;

        // Un compteur pour les demandes en vol : une reponse arrivee apres une fermeture ou une
        // reouverture de l'ecran est ignoree.
        private int _generation;
        /// <summary>
        /// Set for the whole of one SonderAsync call, so a timer tick and a visibility change
        /// cannot send overlapping requests.
        /// </summary>
        private bool _sondageEnCours;
        /// <summary>
        /// Makes sure the Credite event fires once per opening, even though a language change runs
        /// MontrerCredite again. Fermer resets it.
        /// </summary>
        private bool _crediteAnnonce;
        /// <summary>
        /// True between a copy and the _copie tick; it selects the "copied" label in
        /// PoserLeBoutonCopier.
        /// </summary>
        private bool _copieFaite;

        /// <summary>Ouvre la facture aupres de la boutique ; Suivre en demande l'etat.</summary>
        public Func<CancellationToken, Task<Reponse<ReponseFacture>>>? Ouvrir { get; set; }
        /// <summary>
        /// Takes the invoice reference first. The defaults set in the constructor can be replaced,
        /// for example by tests, before OuvrirAsync runs.
        /// </summary>
        public Func<string, CancellationToken, Task<Reponse<ReponseFacture>>>? Suivre { get; set; }

        /// <summary>Ouvre un lien dans le navigateur du poste.</summary>
        public Action<string>? OuvrirLien { get; set; }

        /// <summary>L'utilisateur veut revenir a la boutique.</summary>
        public event EventHandler? RetourDemande;

        /// <summary>Le bon est credite sur le solde.</summary>
        public event EventHandler? Credite;

        private OffreBon? _offre;
        private FactureCrypto? _facture;
        /// <summary>
        /// The last paint step with its captured arguments; the Loc handler calls it to repaint in
        /// the new language. Fermer sets it to null, so a closed screen is not repainted.
        /// </summary>
        private Action? _repeindre;
        /// <summary>
        /// Filled by Message and run by the two message-card click handlers, so the same buttons
        /// can mean "retry" or "new address".
        /// </summary>
        private Action? _actionPrincipale;
        private Action? _actionSeconde;
        private string _pseudo = "";

        /// <summary>
        /// Both server calls read Loc.Code when they run, so a request uses the language that is
        /// current at that moment, not the one in effect at construction.
        /// </summary>
        public EcranBonOnChain(BoutiqueService boutique)
        {
            InitializeComponent();

            Ouvrir = ct => boutique.BonAsync(Loc.Code, ct);
            Suivre = (reference, ct) => boutique.SuiviFactureAsync(reference, Loc.Code, ct);

            // The tick handler awaits SonderAsync. Its _sondageEnCours guard drops a tick that
            // lands while a request is still pending.
            _sondage.Tick += async (_, _) => await SonderAsync();
            _copie.Tick += (_, _) =>
            {
                _copie.Stop();
                _copieFaite = false;
                PoserLeBoutonCopier();
            };

            // L'ecran cache par un overlay ne doit pas sonder le serveur pour rien.
            IsVisibleChanged += (_, _) =>
            {
                // Polling resumes only when the control is visible, an invoice exists and the
                // opening has not been closed. It then polls at once instead of waiting a full
                // interval.
                if (IsVisible && _facture != null && _vie != null)
                {
                    _sondage.Start();
                    _ = SonderAsync();
                }
                else
                {
                    _sondage.Stop();
                }
            };

            // Every Loc property change re-runs the saved paint step, so texts, capitalised card
            // titles and formatted values follow the new language.
            Loc.Instance.PropertyChanged += (_, _) => _repeindre?.Invoke();
        }

        /// <summary>Cree la facture et peint l'etape d'attente.</summary>
        public async Task OuvrirAsync(OffreBon offre, string pseudo)
        {
            // Fermer runs first: it cancels the previous opening and bumps _generation, and the
            // new generation is captured only after that.
            Fermer();
            _offre = offre;
            _pseudo = pseudo;
            _vie = new CancellationTokenSource();
            var vie = _vie;
            var generation = _generation;

            // Paints the sending step with no invoice before the request returns: the address
            // shows "…" and the copy button is disabled.
            MontrerAttente(null);

            try
            {
                var reponse = await Ouvrir!(vie.Token);
                // A call to Fermer, or a new OuvrirAsync, during the await has changed
                // _generation, so this reply belongs to an abandoned opening and must not paint.
                if (generation != _generation)
                {
                    return;
                }

                // A failed reply, missing data, one of these three results or a missing invoice
                // all give the same "unavailable" message with a retry button.
                if (!reponse.Ok || reponse.Donnees is null
                    || reponse.Donnees.Resultat is "Indisponible" or "ReserveEpuisee" or "Erreur"
                    || reponse.Donnees.Facture is null)
                {
                    MontrerErreur(Loc.T("bon.indisponible"));
                    return;
                }

                // Un autre paiement est encore ouvert pour ce pack.
                if (reponse.Donnees.Resultat == "AutrePack")
                {
                    MontrerErreur(Loc.T("bon.autre.paiement"));
                    return;
                }

                // The invoice must be stored before polling starts, because SonderAsync returns at
                // once when _facture is null.
                _facture = reponse.Donnees.Facture;
                Peindre(reponse.Donnees.Facture);
                _sondage.Start();
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>Abandonne la facture en cours et arrete les minuteries.</summary>
        public void Fermer()
        {
            // Bumped before cancelling, so any await still pending sees the mismatch and drops its
            // reply even if that reply arrives without cancellation.
            _generation++;
            // Cancel can throw ObjectDisposedException on a disposed source; that case is ignored
            // so closing twice stays harmless.
            try { _vie?.Cancel(); } catch (ObjectDisposedException) { }
            _vie?.Dispose();
            _vie = null;
            _sondage.Stop();
            _copie.Stop();
            _copieFaite = false;
            // _offre and _pseudo are kept, so Rouvrir can still open a new invoice for the same
            // offer after an error.
            _facture = null;
            _crediteAnnonce = false;
            _repeindre = null;
        }

        // ---- Sondage d'avancement ------------------------------------------------------------------

        /// <summary>Demande l'etat de la facture au serveur et repeint l'ecran.</summary>
        private async Task SonderAsync()
        {
            // Nothing to poll without an invoice that has a non-empty reference and a live
            // opening. This covers the demo invoices, which have no _vie.
            if (_sondageEnCours || _facture is not { } facture || facture.Reference is not { Length: > 0 } || _vie is not { } vie)
            {
                return;
            }

            _sondageEnCours = true;
            var generation = _generation;
            try
            {
                var reponse = await Suivre!(facture.Reference, vie.Token);
                // Stale replies, failed replies and empty replies leave the screen unchanged; the
                // next tick simply tries again.
                if (generation != _generation || !reponse.Ok || reponse.Donnees is null)
                {
                    return;
                }

                BlocAvancement.Lu();
                var donnees = reponse.Donnees;

                if (donnees.Facture is { } suivie)
                {
                    // Sans montant credite dans la facture, on reprend celui de la reponse.
                    if (suivie.Credite)
                    {
                        // Only fills a missing amount: a credited invoice that already carries
                        // Credites keeps its own value.
                        suivie.Credites ??= donnees.Monnaie;
                    }

                    // Stored before painting, so the copy button and later requests use the latest
                    // state of the invoice.
                    _facture = suivie;
                    Peindre(suivie);
                }
                else if (donnees.Statut == "clos")
                {
                    // The reply carries no invoice but says the invoice is closed, so the screen
                    // shows the nothing-received view.
                    MontrerRienRecu();
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _sondageEnCours = false;
            }
        }

        /// <summary>
        /// The checks run in a fixed order, and the first true one wins. An invoice flagged both
        /// credited and in progress shows as credited.
        /// </summary>
        private void Peindre(FactureCrypto facture)
        {
            if (facture.Credite)
            {
                MontrerCredite(facture);
            }
            else if (facture.EnCours)
            {
                MontrerDetecte(facture);
            }
            else if (facture.EnAttente)
            {
                MontrerAttente(facture);
            }
            else
            {
                // Ni en attente, ni en cours, ni creditee : la facture est close sans rien recu.
                MontrerRienRecu();
            }
        }

        // ---- Etape 1 : envoyer ---------------------------------------------------------------------

        private void MontrerAttente(FactureCrypto? facture)
        {
            // Captures the invoice, which may be null, so a repaint reproduces either the
            // placeholder view or the view with the address.
            _repeindre = () => MontrerAttente(facture);
            EnTete(false);
            Cartes(true);
            TitreCarte1.Text = Capitales("bonoc.carte.achete");
            TitreCarte2.Text = Capitales("bonoc.carte.ouvre");
            TitreCarte3.Text = Capitales("bonoc.carte.colle");

            // Without an offer, the value, badge, commission note and buy buttons keep whatever
            // they held before.
            if (_offre is { } offre)
            {
                Poser(Gros1, Gros1, Valeurs(offre));
                Poser(TextePastille1, Pastille1, Loc.T("bon.sorte.onchain"));
                Poser(Note1, Note1, Loc.F("bonoc.commission", offre.CommissionPourcent));
                PoserLesBoutonsDAchat(offre);
            }

            Consigne1.Text = Loc.T("bonoc.qr.1");
            Consigne2.Text = Loc.T("bonoc.qr.2");
            ConsignePas.Text = Loc.T("bonoc.qr.pas");
            InvalideTitre.Text = Loc.T("bonoc.invalide.titre");
            InvalideDetail.Text = Loc.T("bonoc.invalide.detail");
            BoutonAzteco.Content = Loc.T("bonoc.ouvrir.azteco");
            // Displays the address only. Copying reads _facture.Adresse, not this text.
            PoserLAdresse(facture?.Adresse ?? "");
            NoteAdresse.Text = Loc.T("bonoc.adresse.note");

            Blocs(consigne: true, adresse: true);
            Boutons(true);
            // On ne copie pas ce qu'on n'a pas : l'ecran a peint avant la reponse du launcher.
            BoutonCopier.IsEnabled = facture != null;
            BoutonCopier.Opacity = facture == null ? 0.45 : 1.0;
            PoserLeBoutonCopier();
            Bande("Ogrine", Loc.T("bonoc.bande.attente"), Loc.T("bonoc.bande.attente.detail"), attente: true);
        }

        // ---- Etape 2 : en cours --------------------------------------------------------------------

        private void MontrerDetecte(FactureCrypto facture)
        {
            _repeindre = () => MontrerDetecte(facture);
            EnTete(false);
            Cartes(true);

            TitreCarte1.Text = Capitales("paiement.carte.recu");
            TitreCarte2.Text = Capitales("paiement.carte.confirmation");
            TitreCarte3.Text = Capitales("bon.carte.prevision");
            PoserLeRecu(facture);

            Blocs(avancement: true, origs: true);
            Boutons(false);
            // Une dizaine de minutes : un ordre de grandeur.
            BlocAvancement.Poser(facture, TimeSpan.FromMinutes(10));
            // The "≈ " prefix marks the expected amount as an estimate until the invoice is
            // credited.
            PoserLesOrigs(facture.OrigsPrevus, "≈ ", note: Loc.T("bon.valeur.note"));

            Bande("SuccesTexte", Loc.T("paiement.rassure.titre"), Loc.T("paiement.rassure.detail"), attente: true);
        }

        // ---- Etape 3 : credite ---------------------------------------------------------------------

        private void MontrerCredite(FactureCrypto facture)
        {
            // Stopping here ends polling once the credit is shown; a repaint after a language
            // change calls this again, and the _crediteAnnonce guard keeps that harmless.
            _repeindre = () => MontrerCredite(facture);
            _sondage.Stop();
            EnTete(true);
            Cartes(true);
            TitreCarte1.Text = Capitales("paiement.carte.recu");
            TitreCarte2.Text = Capitales("bon.carte.termine");
            TitreCarte3.Text = Capitales("bon.carte.credite");
            PoserLeRecu(facture);
            Blocs(avancement: true, termine: true, origs: true);
            Boutons(false);
            TexteTermine.Text = Loc.T("bon.termine");
            // The credited amount is preferred. When it is missing, the expected amount is shown
            // instead, with a "+" sign. If both are null, the line is hidden.
            PoserLesOrigs(facture.Credites ?? facture.OrigsPrevus, "+", Loc.T("bon.sur.solde"));
            Bande("SuccesTexte", Loc.T("bon.bande.credite"), Loc.T("bon.bande.credite.detail"), attente: false);

            // Raised after the view is painted and only once per opening. Maquette sets the flag
            // first, so a demo never raises it.
            if (!_crediteAnnonce)
            {
                _crediteAnnonce = true;
                Credite?.Invoke(this, EventArgs.Empty);
            }
        }

        private void PoserLeRecu(FactureCrypto facture)
        {
            // A missing euro value yields null, which collapses Gros1 through Poser.
            Poser(Gros1, Gros1, facture.ValeurEuros is { } euros ? Formats.Euros(euros) : null);

            // La quantite detectee sur la chaine, suivie du symbole de la monnaie.
            Poser(TextePastille1, Pastille1, facture.Detecte + " " + facture.Symbole);
            Poser(Note1, Note1, null);
        }

        private void PoserLesOrigs(long? origs, string signe, string note)
        {
            // A null amount collapses the whole line and empties the text; the note is still set
            // on its own.
            LigneOrigs.Visibility = origs == null ? Visibility.Collapsed : Visibility.Visible;
            Origs.Text = origs is { } valeur ? signe + Formats.Nombre(valeur) : "";
            Poser(Note3, Note3, note);
        }

        // ---- Les deux issues ou il n'y a rien a garder ---------------------------------------------

        private void MontrerRienRecu()
        {
            // Saved as a method group, since this view needs no argument to repaint.
            _repeindre = MontrerRienRecu;
            _sondage.Stop();
            // Clearing the invoice disables copying and stops IsVisibleChanged from restarting the
            // polling for an invoice that has been closed.
            _facture = null;

            Message(
                IconeAlerte, "Danger", Loc.T("bonoc.rien.titre"), Loc.T("bonoc.rien.texte"),
                principal: Loc.T("bonoc.nouvelle.adresse"), actionPrincipale: Rouvrir,
                second: Loc.T("paiement.retour.boutique"), actionSeconde: Retourner);
            Bande("Danger", Loc.T("bonoc.rien.titre"));
        }

        /// <summary>
        /// The text is captured as given and is not looked up again, so a repaint keeps the text
        /// from the original language.
        /// </summary>
        private void MontrerErreur(string texte)
        {
            _repeindre = () => MontrerErreur(texte);
            _sondage.Stop();

            Message(
                IconeAlerte, "Danger", Loc.T("bon.titre"), texte,
                principal: Loc.T("bon.reessayer"), actionPrincipale: Rouvrir,
                second: Loc.T("paiement.retour.boutique"), actionSeconde: Retourner);
            Bande("Danger", Loc.T("bon.titre"));
        }

        private void Rouvrir()
        {
            if (_offre is { } offre)
            {
                // Fire-and-forget: OuvrirAsync runs Fermer and builds a new invoice for the saved
                // offer and pseudo.
                _ = OuvrirAsync(offre, _pseudo);
            }
        }

        private void Retourner() => RetourDemande?.Invoke(this, EventArgs.Empty);

        // ---- La presentation commune ---------------------------------------------------------------

        private void EnTete(bool credite)
        {
            // « Retour » tout court, c'est a la boutique que l'on revient.
            TexteGauche.Text = Loc.T("paiement.retour.boutique");
            SurTitre.Text = Capitales("bon.surtitre");
            Titre.Text = credite ? Loc.T("bon.titre.credite") : Loc.T("bon.titre");
            // The subtitle is built with the saved pseudo, which is empty until OuvrirAsync or
            // Maquette sets it.
            SousTitre.Text = Loc.F("bonoc.soustitre.valeur", _pseudo);
        }

        /// <summary>Le titre de la carte : la charte ordonne ces titres en capitales.</summary>
        private static string Capitales(string cle) => Loc.T(cle).ToUpper(Formats.Culture);

        /// <summary>La valeur du bon, en euros, par ordre croissant : « 10, 25 et 50 euros ».</summary>
        private static string Valeurs(OffreBon offre)
        {
            // Sorts the values in ascending order. With [50, 10, 25] it gets [10, 25, 50]: "10,
            // 25" goes into the first placeholder and 50 into the second.
            var euros = offre.Bareme.Select(l => l.Euros).OrderBy(e => e).ToList();
            return euros.Count switch
            {
                0 => "",
                1 => Formats.EurosEntiers(euros[0]),
                _ => Loc.F("bonoc.valeurs", string.Join(", ", euros.Slice(0, euros.Count - 1)), euros[^1]),
            };
        }

        private void PoserLesBoutonsDAchat(OffreBon offre)
        {
            // Both collections are cleared, because each repaint rebuilds the row and would
            // otherwise add buttons and columns to the ones already there.
            RangeeAcheter.Children.Clear();
            RangeeAcheter.ColumnDefinitions.Clear();

            // Par valeur croissante, de gauche a droite.
            foreach (var ligne in offre.Bareme.Where(l => l.Lien.Length > 0).OrderBy(l => l.Euros))
            {
                // A fixed ten-pixel spacer column goes before every button but the first. Three
                // links give the columns star, 10, star, 10, star.
                if (RangeeAcheter.ColumnDefinitions.Count > 0)
                {
                    RangeeAcheter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                }

                RangeeAcheter.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var lien = ligne.Lien;
                var bouton = new Button
                {
                    Style = (Style)FindResource("BoutonCarte"),
                    Content = Loc.F("bonoc.acheter.valeur", ligne.Euros),
                };
                bouton.Click += (_, _) => OuvrirLien?.Invoke(lien);

                // The button takes the column just added, so three buttons land in columns 0, 2
                // and 4.
                Grid.SetColumn(bouton, RangeeAcheter.ColumnDefinitions.Count - 1);
                RangeeAcheter.Children.Add(bouton);
            }
        }

        /// <summary>
        /// Switches between the three cards and the single message card; showing one group hides
        /// the other.
        /// </summary>
        private void Cartes(bool visibles)
        {
            var v = visibles ? Visibility.Visible : Visibility.Collapsed;
            Carte1.Visibility = v;
            Carte2.Visibility = v;
            Carte3.Visibility = v;
            CarteMessage.Visibility = visibles ? Visibility.Collapsed : Visibility.Visible;

            // Hidden here, then set again by Blocs. The message views call only Cartes, so there
            // the banner stays hidden.
            BandeInvalide.Visibility = Visibility.Collapsed;
        }

        private void Blocs(bool consigne = false, bool adresse = false, bool avancement = false, bool termine = false, bool origs = false)
        {
            BlocConsigne.Visibility = consigne ? Visibility.Visible : Visibility.Collapsed;
            // The invalid-voucher banner goes with the instructions block: it is visible only when
            // the instructions are.
            BandeInvalide.Visibility = BlocConsigne.Visibility;
            BlocAvancement.Visibility = avancement ? Visibility.Visible : Visibility.Collapsed;
            BlocTermine.Visibility = termine ? Visibility.Visible : Visibility.Collapsed;
            BlocAdresse.Visibility = adresse ? Visibility.Visible : Visibility.Collapsed;
            BlocOrigs.Visibility = origs ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Boutons(bool visibles)
        {
            var v = visibles ? Visibility.Visible : Visibility.Collapsed;
            RangeeAcheter.Visibility = v;
            BoutonAzteco.Visibility = v;
            BoutonCopier.Visibility = v;
        }

        /// <summary>
        /// Reads _copieFaite on each call. Callers change the flag first and then call this method.
        /// </summary>
        private void PoserLeBoutonCopier() =>
            BoutonCopier.Content = Loc.T(_copieFaite ? "paiement.copie" : "paiement.copier.adresse");

        /// <summary>
        /// Six caracteres de chaque bord en couleur d'accent, sur des lignes d'au plus 24 caracteres :
        /// les retouches se reperent du premier coup d'oeil. La copie part de la facture, jamais de cet
        /// affichage.
        /// </summary>
        private void PoserLAdresse(string adresse)
        {
            // Each character becomes its own Run, so the first six and the last six can be
            // coloured one by one.
            Adresse.Inlines.Clear();
            if (adresse.Length == 0)
            {
                Adresse.Inlines.Add(new Run("…"));
                return;
            }

            // Number of lines for an address of up to 24 characters per line. A 42-character
            // address needs ceil(1.75) = 2 lines.
            var lignes = Math.Max(1, (int)Math.Ceiling(adresse.Length / 24.0));
            // Spreads the characters evenly over those lines. With 42 characters that gives 21 per
            // line. With 62 characters, 3 lines of 21, 21 and 20.
            var parLigne = (int)Math.Ceiling((double)adresse.Length / lignes);

            for (var debut = 0; debut < adresse.Length; debut += parLigne)
            {
                if (debut > 0)
                {
                    Adresse.Inlines.Add(new LineBreak());
                }

                var ligne = adresse.Substring(debut, Math.Min(parLigne, adresse.Length - debut));
                for (var i = 0; i < ligne.Length; i++)
                {
                    var index = debut + i;
                    // The marking uses the index in the whole address, not in the line. An address
                    // shorter than twelve characters is therefore fully highlighted.
                    var repere = index < 6 || index >= adresse.Length - 6;
                    var lettre = new Run(ligne[i].ToString());
                    if (repere)
                    {
                        lettre.Foreground = (Brush)FindResource("AccentLight");
                        lettre.FontWeight = FontWeights.Bold;
                    }
                    Adresse.Inlines.Add(lettre);
                }
            }
        }

        private static void Poser(TextBlock bloc, FrameworkElement conteneur, string? texte)
        {
            bloc.Text = texte ?? "";
            // The container is collapsed for null or empty text, so callers hide a value just by
            // passing null.
            conteneur.Visibility = string.IsNullOrEmpty(texte) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Bande(string couleur, string titre, string? detail = null, bool attente = false)
        {
            // The status dot pulses only during waiting states. The colour argument is a resource
            // key, looked up with FindResource.
            SuiviConfirmations.Pulser(PointEtat, attente);
            PointEtat.Fill = (Brush)FindResource(couleur);
            EtatTitre.Text = titre;
            Poser(EtatDetail, EtatDetail, detail);
        }

        /// <summary>
        /// Used by the two message views. It resets the header to the non-credited title and hides
        /// the step cards.
        /// </summary>
        private void Message(string icone, string couleur, string titre, string texte,
            string? principal, Action? actionPrincipale, string second, Action? actionSeconde)
        {
            EnTete(false);
            Cartes(false);

            IconeMessage.Text = icone;
            IconeMessage.Foreground = (Brush)FindResource(couleur);
            TitreMessage.Text = titre;
            TexteMessage.Text = texte;

            MessagePrincipal.Content = principal;
            MessageSecond.Content = second;
            // The actions are stored, not bound, so the same two buttons can run different code
            // depending on which message view is shown.
            _actionPrincipale = actionPrincipale;
            _actionSeconde = actionSeconde;
        }

        private void Gauche_Click(object sender, RoutedEventArgs e) => Retourner();

        private void MessagePrincipal_Click(object sender, RoutedEventArgs e) => _actionPrincipale?.Invoke();

        private void MessageSecond_Click(object sender, RoutedEventArgs e) => _actionSeconde?.Invoke();

        private void Azteco_Click(object sender, RoutedEventArgs e) => OuvrirLien?.Invoke(PageAzteco);

        private void Copier_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without an invoice that has an address. This covers the placeholder
            // view and the view after MontrerRienRecu.
            if (_facture is not { Adresse.Length: > 0 } facture)
            {
                return;
            }

            try
            {
                Clipboard.SetText(facture.Adresse);
                _copieFaite = true;
                // Stop followed by Start restarts the two-second countdown, so a second click
                // keeps the "copied" label up for a full two seconds.
                _copie.Stop();
                _copie.Start();
                PoserLeBoutonCopier();
            }
            catch (Exception ex)
            {
                // Any clipboard failure is only logged, and the button keeps its previous label.
                Log.Warn($"Bon On-Chain : copie impossible ({ex.Message}).");
            }
        }

        /// <summary>Peint un etat de demonstration sans appeler le serveur.</summary>
        public void Maquette(OffreBon offre, string pseudo, string quoi)
        {
            // Fermer leaves _vie null, so neither the polling timer nor the visibility handler can
            // send a request for the demo invoice.
            Fermer();
            _offre = offre;
            _pseudo = pseudo;

            var facture = new FactureCrypto
            {
                Reference = "MAQUETTE",
                PackId = -1,
                Etat = "EnAttente",
                Symbole = "BTC",
                Adresse = PaiementMaquette.AdresseBitcoin,
                ConfirmationsRequises = 2,
            };
            // Stored so the copy button works on the demo address.
            _facture = facture;

            switch (quoi)
            {
                case "onchain-detecte":
                    facture.Etat = "EnCours";
                    facture.Detecte = "0.00051840";
                    facture.Confirmations = 1;
                    facture.ValeurEuros = 48.53m;
                    facture.OrigsPrevus = 63000;
                    MontrerDetecte(facture);
                    break;

                case "onchain-bloc":
                    facture.Etat = "EnCours";
                    facture.Detecte = "0.00072910";
                    facture.Confirmations = 0;
                    facture.VuLe = DateTime.UtcNow.AddMinutes(-45);
                    facture.ValeurEuros = 45.41m;
                    facture.OrigsPrevus = 59044;
                    MontrerDetecte(facture);
                    break;

                case "onchain-credite":
                    facture.Etat = "Credite";
                    facture.Detecte = "0.00051840";
                    facture.Confirmations = 2;
                    facture.ValeurEuros = 48.53m;
                    facture.OrigsPrevus = 63000;
                    facture.Credites = 63000;
                    // Set before painting so the demo credited view never raises Credite.
                    _crediteAnnonce = true;
                    MontrerCredite(facture);
                    break;

                case "onchain-rien":
                    MontrerRienRecu();
                    break;

                case "onchain-copie":
                    MontrerAttente(facture);
                    // Set after painting and without starting _copie, so the "copied" label stays
                    // until something repaints the button.
                    _copieFaite = true;
                    PoserLeBoutonCopier();
                    break;

                // Any other value, including an unknown one, paints the sending step with the demo
                // address.
                default:
                    MontrerAttente(facture);
                    break;
            }
        }
    }
}
