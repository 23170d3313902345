using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Threading.Tasks;
using GameLauncher.Core;
using GameLauncher.Ui;

namespace GameLauncher;

public partial class MainWindow : Window
{
    /// L'écran de paiement : une surcouche dans la page boutique.
    private EcranPaiement ConstruireLEcranDePaiement()
    {
        var ecran = new EcranPaiement(_boutique)
        {
            Visibility = Visibility.Hidden,
            OuvrirLien = OpenUrl,
        };
        if (App.IsPreview)
        {
            ecran.Ouvrir = (packId, moyen, _) =>
            {
                var facture = PaiementMaquette.Pour(App.PreviewPaiement ?? "attente", packId, packId, moyen).Item1;

                return Task.FromResult(new Reponse<ReponseFacture>(IssueBoutique.Ok, facture));
            };
            ecran.Suivre = (_, _) => Task.FromResult(new Reponse<ReponseFacture>(IssueBoutique.Ok, null));
        }

        ecran.RetourDemande += (_, _) => FermerLePaiementCrypto(rafraichir: true);
        ecran.Refus += (_, message) =>
        {
            FermerLePaiementCrypto(rafraichir: true);
            Aviser(message);
        };
        ecran.Credite += async (_, credit) =>
        {
            FermerLePaiementCrypto(rafraichir: false);
            var avant = SoldeConnu;
            if (App.IsPreview)
            {
                _soldeMaquette += credit.Monnaie;
            }
            else
            {
                await RafraichirSoldeAsync();
                await RafraichirLaBoutiqueAsync(rafraichir: true);
            }
            Aviser(Loc.F("boutique.paiement.credite", Formats.Nombre(credit.Monnaie)));
            CelebrerLePaiement(credit.Pack, credit.Monnaie, avant, SoldeConnu);
        };
        PageBoutique.Children.Add(ecran);

        return ecran;
    }

    private void FermerLePaiementCrypto(bool rafraichir)
    {
        if (_ecranPaiement is not { } ecran)
        {
            return;
        }

        ecran.Fermer();
        ecran.Visibility = Visibility.Hidden;
        _boutiquePanel.Visibility = Visibility.Visible;
        _boutique.QuitterLePaiementAsync();

        if (rafraichir && !App.IsPreview)
        {
            RafraichirLaBoutiqueAsync(rafraichir: true);
        }
    }

    /// <summary>
    /// Le bon d'achat : l'écran Lightning quand une ligne du barème est choisie,
    /// l'écran on-chain sinon.
    /// </summary>
    private async Task OuvrirLeBonAsync(BonChoisi bon)
    {
        var etat = _boutiquePanel.Etat;
        if (etat?.BonAchat is not { } offre)
        {
            return;
        }

        _boutiquePanel.Visibility = Visibility.Hidden;

        try
        {
            if (bon is { Lightning: true, Ligne: { } ligne })
            {
                var ecran = _ecranBon ??= ConstruireLEcranDuBon();
                ecran.Visibility = Visibility.Visible;
                await ecran.OuvrirAsync(bon.Offre, ligne, AccountName.Text);
            }
            else
            {
                var ecran = _ecranBonOnChain ??= ConstruireLEcranDuBonOnChain();
                ecran.Visibility = Visibility.Visible;
                await ecran.OuvrirAsync(bon.Offre, AccountName.Text);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Boutique : ouverture du bon d'achat impossible — " + ex.Message);
            FermerLeBon(rafraichir: false);
            Aviser(Loc.T("boutique.paiement.erreur"));
        }
    }

    /// <summary>
    /// L'écran du bon d'achat : même surcouche que les offres de monnaie.
    /// </summary>
    private EcranBon ConstruireLEcranDuBon()
    {
        var ecran = new EcranBon(_boutique)
        {
            Visibility = Visibility.Hidden,
            OuvrirLien = OpenUrl,
        };

        ecran.RetourDemande += (_, _) => FermerLeBon(rafraichir: true);
        ecran.Credite += async (_, __) =>
        {
            // Le launcher relit le solde et la vitrine.
            if (App.IsPreview)
            {
                return;
            }

            await RafraichirSoldeAsync();
            await RafraichirLaBoutiqueAsync(rafraichir: true);
        };
        PageBoutique.Children.Add(ecran);

        return ecran;
    }

    /// <summary>
    /// La maquette du bon d'achat Azteco, pour regarder l'écran tourner hors
    /// boutique.
    /// </summary>
    private static OffreBon BonsDeMaquette(bool lightning)
    {
        return lightning
            ? new OffreBon
            {
                CommissionPourcent = 10,
                FraisReseauEuros = 0m,
                Bareme =
                [
                    LigneDeMaquette(25, recu: 25m, prixPack: 19.99m, socle: 20000L, bonusPack: 3000L, lien: "https://www.kinguin.net/category/146663/azteco-lighting-25-voucher"),
                    LigneDeMaquette(50, recu: 50m, prixPack: 49.99m, socle: 50000L, bonusPack: 15000L, lien: "https://www.kinguin.net/category/146664/azteco-lighting-50-voucher"),
                    LigneDeMaquette(100, recu: 100m, prixPack: 99.99m, socle: 100000L, bonusPack: 40000L, lien: "https://www.kinguin.net/category/146665/azteco-lighting-100-voucher"),
                ],
            }
            : new OffreBon
            {
                CommissionPourcent = 10,
                FraisReseauEuros = 1.50m,
                Bareme =
                [
                    LigneDeMaquette(25, recu: 22.75m, prixPack: 19.99m, socle: 20000L, bonusPack: 3000L, lien: "https://www.kinguin.net/category/146667/azteco-on-chain-25-voucher"),
                    LigneDeMaquette(50, recu: 45.50m, prixPack: 49.99m, socle: 50000L, bonusPack: 15000L, lien: "https://www.kinguin.net/category/146668/azteco-on-chain-50-voucher"),
                    LigneDeMaquette(100, recu: 91m, prixPack: 99.99m, socle: 100000L, bonusPack: 40000L, lien: "https://www.kinguin.net/category/146669/azteco-on-chain-100-voucher"),
                ],
            };
    }

    private static LigneBaremeBon LigneDeMaquette(int euros, decimal recu, decimal prixPack, long socle, long bonusPack, string lien)
    {
        long Arrondi(long zaldato) => (long)Math.Round((decimal)zaldato / 500m, MidpointRounding.AwayFromZero) * 500;

        // Aligner la maquette sur la politique du serveur : fidélité une seule fois
        // par zaldato récolté, calculée d'après le total des deux pourcentages.
        var zaldatoBase = (long)decimal.Floor(recu * (socle + bonusPack) / prixPack);
        var premierAchat = App.PreviewPremierAchat ? 30 : 0;
        var campagne = App.PreviewCampagne && !App.PreviewArrivee ? 20 : 0;
        var promoZaldato = zaldatoBase * (premierAchat + campagne) / 100;
        var fidelite = (zaldatoBase + promoZaldato) * 7 / 100;

        return new LigneBaremeBon
        {
            Euros = euros,
            Lien = lien,
            Origs = Arrondi(zaldatoBase + promoZaldato + fidelite),
            OrigsBase = Arrondi((long)decimal.Floor(recu * socle / prixPack)),
            BonusPackPourcent = (int)Math.Round((decimal)bonusPack * 100 / socle),
            PourcentPremierAchat = premierAchat,
            PourcentCampagne = campagne,
            FideliteOrigs = Arrondi(fidelite),
        };
    }

    /// <summary>
    /// L'écran du bon d'achat on-chain : même surcouche que le paiement.
    /// </summary>
    private EcranBonOnChain ConstruireLEcranDuBonOnChain()
    {
        var ecran = new EcranBonOnChain(_boutique)
        {
            Visibility = Visibility.Hidden,
            OuvrirLien = OpenUrl,
        };

        ecran.RetourDemande += (_, _) => FermerLeBon(rafraichir: true);
        ecran.Credite += async (_, __) =>
        {
            if (App.IsPreview)
            {
                return;
            }

            await RafraichirSoldeAsync();
            await RafraichirLaBoutiqueAsync(rafraichir: true);
        };
        PageBoutique.Children.Add(ecran);

        return ecran;
    }

    private void FermerLeBon(bool rafraichir)
    {
        if (_ecranBon is null && _ecranBonOnChain is null)
        {
            return;
        }

        if (_ecranBon is { } ecran)
        {
            ecran.Fermer();
            ecran.Visibility = Visibility.Hidden;
        }

        if (_ecranBonOnChain is { } ecranOnChain)
        {
            ecranOnChain.Fermer();
            ecranOnChain.Visibility = Visibility.Hidden;
        }

        _boutiquePanel.Visibility = Visibility.Visible;
        _boutique.QuitterLePaiementAsync();

        if (rafraichir && !App.IsPreview)
        {
            RafraichirLaBoutiqueAsync(rafraichir: true);
        }
    }

    /// <summary>
    /// Les zaldato sont crédités : la célébration joue tout de suite, ou attend le
    /// retour du launcher.
    /// </summary>
    private void CelebrerLePaiement(PackOgrines pack, long credites, long? avant, long? apres)
    {
        void Jouer()
        {
            DemarrerLePassage(pack, credites, avant, apres);
            Celebration.Montrer(pack.Nom, string.IsNullOrWhiteSpace(pack.PrixAffiche) ? Formats.Euros(pack.PrixEuros) : pack.PrixAffiche,
                credites, CibleDuSolde(), avant, apres, EcrireLeSolde, RefreshAccountBar);
        }

        // Une célébration sous l'écran n'a pas de public : elle attend le retour
        // du launcher.
        if (App.IsPreview || LauncherAuPremierPlan())
        {
            _celebrationEnAttente = null;
            Jouer();
        }
        else
        {
            _celebrationEnAttente = Jouer;
        }
    }

    private void Aviser(string texte)
    {
        _avisPaiement = texte;
        _boutiquePanel.Avertir(texte);
    }

    /// Ouvre la confirmation d'un pack, avec les moyens de paiement proposés par
    /// la boutique.
    private void OuvrirLaConfirmationDuPack(PackOgrines pack)
    {
        var etat = _boutiquePanel.Etat;
        if (etat?.MoyensProposes is not { Count: > 0 } moyensProposes)
        {
            Aviser(Loc.T("boutique.paiement.indisponible"));
            return;
        }

        // L'onglet choisi impose son moyen.
        if (_boutiquePanel.MoyenDeLOnglet is { } moyenDePrestation)
        {
            moyensProposes = [moyenDePrestation];
        }

        CadeauxPopup.IsOpen = false;
        _confirmation.Visibility = Visibility.Hidden;
        _confirmationPack.Visibility = Visibility.Visible;
        _confirmationPack.Ouvrir(pack, etat.Fidelite, moyensProposes);
        ConfirmationHost.Visibility = Visibility.Visible;
        _confirmationPack.Focus();
        Keyboard.Focus(_confirmationPack);
    }

    private void OuvrirLaConfirmation(ArticleBoutique article)
    {
        CadeauxPopup.IsOpen = false;
        _mesuresBoutique?.ConfirmationOuverte(article.Id);
        _confirmationPack.Visibility = Visibility.Hidden;
        _confirmation.Visibility = Visibility.Visible;
        _confirmation.Ouvrir(article, SoldeConnu, _boutiquePanel);
        ConfirmationHost.Visibility = Visibility.Visible;
        _confirmation.Focus();
        Keyboard.Focus(_confirmation);
    }

    /// <summary>
    /// Passe la commande au service boutique. En maquette, on simule le serveur :
    /// débit du solde local, objets produits comme le serveur les produirait,
    /// issues identiques, temps de réponse honnête.
    /// </summary>
    private async Task<Reponse<ReponseAchat>> AcheterAsync(ArticleBoutique article, int quantite, string cle)
    {
        if (!App.IsPreview)
        {
            return await _boutique.AcheterAsync(article.Id, quantite, cle, Ui.Loc.Code);
        }

        await Task.Delay(600);
        var lot = article.Lots.FirstOrDefault(l => l.Quantite == quantite);
        var prix = lot?.Prix ?? article.Prix * quantite;

        if (_soldeMaquette < prix)
        {
            return new Reponse<ReponseAchat>(IssueBoutique.Ok, new ReponseAchat
            {
                Resultat = "SoldeInsuffisant", Solde = _soldeMaquette,
            });
        }

        _soldeMaquette -= prix;

        return new Reponse<ReponseAchat>(IssueBoutique.Ok, new ReponseAchat
        {
            Resultat = "Achete",
            Solde = _soldeMaquette,
            Achat = new AchatLauncher
            {
                Id = Random.Shared.Next(1000, 9999),
                ArticleId = article.Id,
                Nom = article.Nom,
                Quantite = quantite,
                Lot = article.Lot,
                Objets = article.Lot * quantite,
                Prix = prix,
                Vignette = article.Vignette,
                AcheteLe = DateTime.UtcNow,
            },
        });
    }

    /// <summary>
    /// L'achat a réussi : on met le solde à jour, on ferme la confirmation, on
    /// montre le panneau de cadeaux et on le synchronise avec le serveur.
    /// </summary>
    private void ArticleAchete(ReponseAchat reponse)
    {
        _confirmation.Fermer();
        ConfirmationHost.Visibility = Visibility.Hidden;

        if (reponse.Solde is { } solde)
        {
            if (App.IsPreview)
            {
                RefreshAccountBar();
            }
            else
            {
                _session.MettreAJourSolde(solde);
            }
        }

        if (reponse.Achat is { } achat)
        {
            // L'achat rejoint les cadeaux, sans doublon.
            achat.Nouveau = true;
            _cadeaux ??= new CadeauxState();

            if (_cadeaux.Achats.All(a => a.Id != achat.Id))
            {
                _cadeaux.Achats.Add(achat);
            }
        }

        AfficherLIconeDesCadeaux();
        RemplirLesCadeaux();
        CadeauxPopup.IsOpen = true;

        if (!App.IsPreview)
        {
            RelireLesCadeauxApresAchatAsync();
        }
    }

    /// <summary>
    /// La boutique : son service et ses mesures, le panneau dans sa page, les deux confirmations dans leur
    /// hôte, et ce que chacun demande (confirmer, payer, acheter, revenir aux packs).
    /// </summary>
    private void ConfigurerLaBoutique()
    {
        _boutique = new BoutiqueService(_config, _http) { ImagesLocales = App.IsPreview ? ImageDeMaquette : null };
        _mesuresBoutique = new MesuresBoutique(_config, _http, () => Ui.Loc.Code) { Connecte = () => _session.IsSignedIn };
        _boutiquePanel.Configurer(_boutique);
        _boutiquePanel.Mesures = _mesuresBoutique;
        _boutiquePanel.PackChoisi += (_, pack) => OuvrirLaConfirmationDuPack(pack);
        _boutiquePanel.BonDemande += async (_, bon) => await OuvrirLeBonAsync(bon);
        _boutiquePanel.ArticleChoisi += (_, article) => OuvrirLaConfirmation(article);
        _boutiquePanel.EtatRecu += (_, etat) => PoserLaPastilleBoutique(etat);
        PageBoutique.Children.Add(_boutiquePanel);

        _confirmation.Acheteur = AcheterAsync;
        _confirmation.Achete += (_, reponse) => ArticleAchete(reponse);
        _confirmation.OgrinesDemandees += (_, _) =>
        {
            _confirmation.Fermer();
            _boutiquePanel.ChoisirSousOnglet(SousOngletBoutique.Ogrines);
        };
        _confirmation.ArticleRetire += (_, _) =>
        {
            _boutiquePanel.OublierLeCatalogue();
        };
        _confirmation.Fermee += (_, article) =>
        {
            ConfirmationHost.Visibility = Visibility.Collapsed;
            if (article is not null)
                _mesuresBoutique.ConfirmationAnnulee(article.Id);
        };
        _confirmationPack.PaiementDemande += async (_, choix) => await OuvrirLePaiementAsync(choix.Pack, choix.Moyen);
        _confirmationPack.Annulee += (_, _) => ConfirmationHost.Visibility = Visibility.Collapsed;
        _confirmation.Visibility = Visibility.Hidden;
        _confirmationPack.Visibility = Visibility.Hidden;
        ConfirmationHost.Children.Add(_confirmation);
        ConfirmationHost.Children.Add(_confirmationPack);

        // Tant que la boutique est à l'écran, une présence par minute.
        _presenceBoutique.Tick += (_, _) =>
        {
            if (_onglet == Onglet.Boutique && LauncherAuPremierPlan())
                _mesuresBoutique.Presence();
        };
        _presenceBoutique.Start();
    }

    /// <summary>Le paiement d'un pack : l'écran de paiement prend la place des packs.</summary>
    private async Task OuvrirLePaiementAsync(PackOgrines pack, string moyen)
    {
        ConfirmationHost.Visibility = Visibility.Collapsed;
        _avisPaiement = null;
        var ecran = _ecranPaiement ??= ConstruireLEcranDePaiement();
        _boutiquePanel.Visibility = Visibility.Hidden;
        ecran.Visibility = Visibility.Visible;
        await ecran.OuvrirAsync(pack, moyen, _boutiquePanel.Etat?.Packs ?? [pack], AccountName.Text);
    }

    /// <summary>
    /// Relit l'état de la boutique quand il date de plus de FraicheurBoutique, ou tout de suite avec
    /// <paramref name="rafraichir"/> ; la rubrique du jeu ouverte relit aussi son catalogue.
    /// </summary>
    private async Task RafraichirLaBoutiqueAsync(bool rafraichir = false)
    {
        if (App.IsPreview || !_session.IsSignedIn)
            return;

        var relire = rafraichir || DateTime.UtcNow - _boutiqueLe >= FraicheurBoutique;
        if (relire)
        {
            _boutiqueLe = DateTime.UtcNow;
            await _boutiquePanel.RafraichirEtatAsync();
            // Un avis de paiement que la relecture vient d'effacer se repose une fois.
            if (_avisPaiement is { } avis)
            {
                _avisPaiement = null;
                _boutiquePanel.Avertir(avis);
            }
        }
        if (_boutiquePanel.SousOnglet == SousOngletBoutique.Jeu && (relire || _boutiquePanel.Catalogue is null))
            await _boutiquePanel.ShowAsync();
    }

    /// <summary>
    /// Un nouvel état de la boutique : son solde passe à la session, et l'onglet porte la pastille de la
    /// campagne en cours.
    /// </summary>
    private void PoserLaPastilleBoutique(EtatBoutique etat)
    {
        if (etat.Solde is { } solde && !App.IsPreview)
            _session.MettreAJourSolde(solde);

        var campagne = etat.Campagne;
        var enCours = campagne is not null && BoutiquePanel.ResteDeLaCampagne(etat) > TimeSpan.Zero;
        OngletBoutiquePastille.Visibility = enCours ? Visibility.Visible : Visibility.Collapsed;
        if (!enCours)
            return;
        OngletBoutiquePastilleTexte.Text = Ui.Loc.F("boutique.campagne.pourcent", campagne!.Pourcent);
        OngletBoutiquePastille.ToolTip = Ui.Loc.F("boutique.evenement.notif.texte", campagne.Pourcent,
            HeureServeur.VersZone(campagne.Fin).ToString("d MMMM, HH:mm", Formats.Culture));
    }

    /// <summary>La porte se ferme : plus rien de la boutique du compte ne reste à l'écran.</summary>
    private void OublierLaBoutique()
    {
        FermerLePaiementCrypto(rafraichir: false);
        FermerLeBon(rafraichir: false);
        _confirmation.Fermer();
        _confirmationPack.Fermer();
        ConfirmationHost.Visibility = Visibility.Collapsed;
        Celebration.Fermer();
        _celebrationEnAttente = null;
        _avisPaiement = null;
        _boutiqueLe = DateTime.MinValue;
        OngletBoutiquePastille.Visibility = Visibility.Collapsed;
        if (_onglet == Onglet.Boutique)
            _mesuresBoutique?.Sortie();
    }

    /// <summary>À la fermeture : un paiement en cours est quitté, la présence se clôt (les mesures partent ensuite).</summary>
    private Task QuitterLaBoutiqueALaFermeture()
    {
        _mesuresBoutique?.Sortie(envoyer: false);
        return App.IsPreview || _boutique is null ? Task.CompletedTask : _boutique.QuitterLePaiementAsync();
    }

    /// <summary>Après un achat, les cadeaux se relisent ; l'achat garde sa marque « Nouveau ».</summary>
    private Task RelireLesCadeauxApresAchatAsync() => RafraichirLesCadeauxAsync();

    /// <summary>Le passage des pièces commence : la carte du compte repart de l'ancien solde.</summary>
    private void DemarrerLePassage(PackOgrines pack, long credites, long? avant, long? apres)
    {
        Log.Info($"Boutique : pack {pack.Id} paye, {credites} credites.");
        ConfirmationHost.Visibility = Visibility.Collapsed;
        if (avant is { } ancien && apres is not null)
            EcrireLeSolde(ancien);
    }

    private void EcrireLeSolde(long solde) => AccountSolde.Text = Marque.Actuelle.Montant(solde, Formats.Culture);

    /// <summary>Où les pièces de la célébration rejoignent le solde ; rien si la carte du compte est cachée.</summary>
    private Point? CibleDuSolde() => AccountSolde.IsVisible
        ? AccountSolde.TranslatePoint(new Point(AccountSolde.ActualWidth / 2, AccountSolde.ActualHeight / 2), Celebration)
        : null;
}
