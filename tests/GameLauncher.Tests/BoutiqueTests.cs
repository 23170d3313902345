using System.Net;
using System.Text.Json;
using GameLauncher.Core;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>La boutique : les appels au site, les factures, les bons et les valeurs calculées des packs et articles.</summary>
public class BoutiqueTests
{
    private const string Site = "https://site.test";

    private static (BoutiqueService Service, FauxServeur Serveur) Boutique(Func<HttpRequestMessage, HttpResponseMessage> repondre)
    {
        var serveur = new FauxServeur(repondre);
        return (new BoutiqueService(new LauncherConfig { WebsiteUrl = Site + "/" }, serveur.Client()), serveur);
    }

    // ---- Une épreuve par métier ----

    [Fact]
    public async Task LesPacksSeLisentDuSiteAvecLesMoyensProposesDansNotreOrdre()
    {
        var (service, serveur) = Boutique(_ => FauxServeur.Json(
            """{"solde":"1200","paiementDisponible":true,"moyens":["bitcoin","carte","Monero"],"packs":[{"id":3,"nom":"Pack","ogrinesTotal":1100,"fideliteOgrines":100}]}"""));

        var reponse = await service.EtatAsync("fr", default);

        Assert.True(reponse.Ok);
        Assert.Equal(Site + "/api/launcher/boutique?langue=fr", serveur.Requetes.Single().Adresse);
        Assert.Equal(1200, reponse.Donnees.Solde);
        Assert.Equal(["monero", "bitcoin"], reponse.Donnees.MoyensProposes);
        Assert.Equal(1000, reponse.Donnees.Packs.Single().TotalSansFidelite);
    }

    [Fact]
    public async Task UneFactureCryptoSeDemandePuisSeSuitSurLaParoleDuSite()
    {
        var (service, serveur) = Boutique(r => FauxServeur.Json(r.Method == HttpMethod.Post
            ? """{"resultat":"Ok","moyen":"monero","facture":{"reference":"F-1","etat":"EnAttente","recu":"0","reste":"0.5"}}"""
            : """{"resultat":"Ok","facture":{"reference":"F-1","etat":"Credite","credites":1100}}"""));

        var ouverte = await service.FactureAsync(3, "monero", "fr", default);
        var suivie = await service.SuiviFactureAsync("F-1", "fr", default);

        Assert.True(ouverte.Ok && ouverte.Donnees.Facture!.EnAttente);
        Assert.Contains("\"packId\":3", serveur.Requetes[0].Corps);
        Assert.Equal(Site + "/api/launcher/boutique/facture/F-1?langue=fr", serveur.Requetes[1].Adresse);
        Assert.True(suivie.Donnees!.Facture!.Credite);
        Assert.Equal(1100, suivie.Donnees.Facture.Credites);
    }

    [Fact]
    public async Task UnBonOnChainDonneSonAdresseEnAttentePuisSeSuitJusquAuCreditSaufReserveEpuisee()
    {
        var reserve = true;
        var (service, serveur) = Boutique(r => FauxServeur.Json(!reserve ? """{"resultat":"ReserveEpuisee"}"""
            : r.Method == HttpMethod.Post
                ? """{"resultat":"Ok","facture":{"reference":"B-4","etat":"EnAttente","adresse":"bc1qbon","recu":"0"}}"""
                : """{"resultat":"Ok","facture":{"reference":"B-4","etat":"Credite","credites":500}}"""));

        var ouverte = await service.BonAsync("fr", default);
        var suivie = await service.SuiviFactureAsync(ouverte.Donnees!.Facture!.Reference, "fr", default);

        Assert.Equal((HttpMethod.Post, Site + "/api/launcher/boutique/bon", "{\"langue\":\"fr\"}"), serveur.Requetes[0]);
        Assert.True(ouverte.Donnees.Facture.EnAttente);
        Assert.Equal("bc1qbon", ouverte.Donnees.Facture.Adresse);
        Assert.Equal(Site + "/api/launcher/boutique/facture/B-4?langue=fr", serveur.Requetes[1].Adresse);
        Assert.True(suivie.Donnees!.Facture!.Credite);
        reserve = false;
        Assert.Equal("ReserveEpuisee", (await service.BonAsync("fr", default)).Donnees!.Resultat);
    }

    [Fact]
    public async Task UnBonLightningSeLieAuTelephonePuisSeLitCommeUnRetraitLnurl()
    {
        var (service, serveur) = Boutique(_ => FauxServeur.Json("""{"resultat":"Ouvert","chemin":"/b/Jx3kQ9","secondesRestantes":300}"""));

        var liaison = await service.LiaisonBonAsync("fr", default);
        var lecture = ServiceDuBon.Interpreter(
            """{"tag":"withdrawRequest","callback":"https://portefeuille.test/retrait?id=7","k1":"abc","minWithdrawable":1000,"maxWithdrawable":"25000000"}""",
            "portefeuille.test");

        Assert.Equal("Jx3kQ9", liaison.Donnees!.Jeton);
        Assert.Equal(Site + "/b/Jx3kQ9", service.AdresseDuSite(liaison.Donnees.Chemin!));
        Assert.Equal(IssueLectureBon.Ok, lecture.Issue);
        Assert.Equal(25_000, lecture.Demande!.Sats);
        Assert.True(lecture.Demande.Encaissable);
        Assert.Equal("https://portefeuille.test/retrait?id=7&k1=abc&pr=lnbc1", ServiceDuBon.AdresseDEncaissement(lecture.Demande, "lnbc1").AbsoluteUri);
    }

    [Fact]
    public async Task LeCatalogueInchangeRendLaMemeInstance()
    {
        var etiquettes = new List<string>();
        var (service, _) = Boutique(r =>
        {
            etiquettes.Add(r.Headers.IfNoneMatch.ToString());
            return etiquettes.Count > 1
                ? FauxServeur.Statut(HttpStatusCode.NotModified)
                : FauxServeur.Json("""{"etag":"v7","categories":[{"id":4,"nom":"Coffres"}],"articles":[{"id":9,"categorie":4,"prix":300}]}""");
        });

        var premier = await service.CatalogueAsync("fr", default);
        var second = await service.CatalogueAsync("fr", default);

        Assert.Equal(["", "\"v7\""], etiquettes);
        Assert.Same(premier.Donnees, second.Donnees);
        Assert.Same(premier.Donnees, service.CatalogueConnu("fr"));
    }

    [Fact]
    public async Task UnAchatSansAssezDOgrinesEstRefuseParLeSiteAvecLaCleDIdempotence()
    {
        var (service, serveur) = Boutique(_ => FauxServeur.Json("""{"resultat":"SoldeInsuffisant","solde":120}"""));

        var reponse = await service.AcheterAsync(9, 2, "cle-1", "fr");

        Assert.True(reponse.Ok);
        Assert.Equal("SoldeInsuffisant", reponse.Donnees.Resultat);
        Assert.Null(reponse.Donnees.Achat);
        var (methode, adresse, corps) = serveur.Requetes.Single();
        Assert.Equal(HttpMethod.Post, methode);
        Assert.Equal(Site + "/api/launcher/boutique/acheter", adresse);
        using var json = JsonDocument.Parse(corps!);
        Assert.Equal("cle-1", json.RootElement.GetProperty("cle").GetString());
        Assert.Equal(2, json.RootElement.GetProperty("quantite").GetInt32());
    }

    [Fact]
    public async Task UnCodeCadeauSeDonneAuSitePourLeServeurChoisi()
    {
        var reponse = FauxServeur.Json("""{"statut":"Success","recompense":{"nom":"Dofawa","quantite":2}}""");
        var serveur = new FauxServeur(_ => reponse);
        var earn = new EarnService(new LauncherConfig { WebsiteUrl = Site }, serveur.Client());

        var resultat = await earn.UtiliserCodeCadeauAsync("KAMA-2026", 200, "fr");

        Assert.Equal(("Success", 2L), (resultat!.Statut, resultat.Recompense!.Quantite));
        Assert.Equal((HttpMethod.Post, Site + "/api/launcher/code-cadeau?code=KAMA-2026&langue=fr&serveur=200"),
            (serveur.Requetes[0].Methode, serveur.Requetes[0].Adresse));
        // Sans session : un refus que la fenêtre traduit, pas une panne.
        reponse = FauxServeur.Statut(HttpStatusCode.Unauthorized);
        Assert.Equal("codecadeau.err.session", (await earn.UtiliserCodeCadeauAsync("KAMA", null, "fr"))!.Message);
        Assert.EndsWith("code-cadeau?code=KAMA&langue=fr", serveur.Requetes[1].Adresse);
    }

    // ---- Les issues d'un appel ----

    [Fact]
    public async Task UnRefusUnRenvoiOuUnSilenceDuSiteDevientSonIssue()
    {
        var renvoi = FauxServeur.Json("{}");
        renvoi.RequestMessage = new HttpRequestMessage(HttpMethod.Get, Site + "/connexion");
        var reponses = new Queue<HttpResponseMessage?>([
            FauxServeur.Statut(HttpStatusCode.Unauthorized), renvoi, FauxServeur.Statut(HttpStatusCode.ServiceUnavailable),
            FauxServeur.Statut(HttpStatusCode.InternalServerError), null, FauxServeur.Json("null"),
        ]);
        var (service, _) = Boutique(_ => reponses.Dequeue() ?? throw new HttpRequestException("refus"));

        foreach (var attendue in new[] { IssueBoutique.SansSession, IssueBoutique.SansSession, IssueBoutique.Indisponible,
                                         IssueBoutique.HorsLigne, IssueBoutique.HorsLigne, IssueBoutique.HorsLigne })
        {
            var reponse = await service.AcheterAsync(9, 1, "cle", "fr");
            Assert.Equal((attendue, (ReponseAchat?)null), (reponse.Issue, reponse.Donnees));
        }
    }

    // ---- Les règles du bon ----

    [Theory]
    [InlineData("https://portefeuille.test/x", true)]
    [InlineData("http://abcdef.onion/x", true)]
    [InlineData("http://portefeuille.test/x", false)]
    [InlineData("https://moi:secret@portefeuille.test/x", false)]
    [InlineData("pas une adresse", false)]
    public void SeulesLesAdressesSuresDuPortefeuilleSontAcceptees(string adresse, bool acceptee)
        => Assert.Equal(acceptee, ServiceDuBon.AdresseAcceptable(adresse) is not null);

    [Theory]
    [InlineData("""{"status":"ERROR","reason":"deja utilise"}""", IssueLectureBon.Refuse, "deja utilise")]
    [InlineData("""{"tag":"payRequest"}""", IssueLectureBon.PasUnBon, "payRequest")]
    [InlineData("""{"tag":"withdrawRequest","callback":"http://x.test/r","k1":"a","maxWithdrawable":5000}""", IssueLectureBon.PasUnBon, "champs_manquants")]
    [InlineData("[1,2]", IssueLectureBon.PasUnBon, "reponse_illisible")]
    [InlineData("pas du json", IssueLectureBon.PasUnBon, "reponse_illisible")]
    public void UnBonIllisibleOuRefuseNEstPasEncaisse(string corps, IssueLectureBon issue, string raison)
    {
        var lecture = ServiceDuBon.Interpreter(corps, "x.test");

        Assert.Equal(issue, lecture.Issue);
        Assert.Equal(raison, lecture.Raison);
        Assert.Null(lecture.Demande);
    }

    [Fact]
    public void LesMontantsDuBonSeLisentEnDecimalOuEnTexteEtSArrondissentAuSat()
    {
        var demande = ServiceDuBon.Interpreter(
            """{"tag":"withdrawRequest","callback":"https://x.test/r","k1":"a","minWithdrawable":1500.9,"maxWithdrawable":2999.7}""", "x.test").Demande!;

        Assert.Equal(1500, demande.MinimumMsat);
        Assert.Equal(2, demande.Sats);
        Assert.Equal(2, demande.MinimumSats);
        Assert.True(demande.Encaissable);
        Assert.False((demande with { MaximumMsat = 999 }).Encaissable);
        Assert.False((demande with { MinimumMsat = 2500, MaximumMsat = 2400 }).Encaissable);
    }

    // ---- Les factures ----

    [Theory]
    [InlineData("0.00012345", 12345L)]
    [InlineData("0.000000001", null)]
    [InlineData("abc", null)]
    public void UnMontantBitcoinDevientDesSatsSansArrondi(string btc, long? sats)
        => Assert.Equal(sats, FactureCrypto.EnSats(btc));

    [Fact]
    public void UneFactureEnCoursEstEnConfirmationOuPartielleSelonCeQuiEstRecu()
    {
        Assert.True(FactureCrypto.EstNul("0.000") && FactureCrypto.EstNul(" ") && !FactureCrypto.EstNul("0.01"));
        var partielle = new FactureCrypto { Etat = "EnCours", Recu = "0.1", Reste = "0.2" };
        Assert.True(partielle.Partielle && !partielle.EnConfirmation);
        Assert.True(new FactureCrypto { Etat = "EnCours", Recu = "0.3", Reste = "0" }.EnConfirmation);
        Assert.True(new FactureCrypto { Etat = "EnCours", Recu = "0.1", Reste = "0.2", VersementEnRoute = true }.EnConfirmation);
        Assert.False(new FactureCrypto { Etat = "EnAttente", Recu = "0", Reste = "0.3" }.Partielle);
    }

    // ---- Les valeurs calculées ----

    [Fact]
    public void LesRemisesDesPacksEtDesArticlesSeCalculentDuPrixBarre()
    {
        Assert.Equal(500, new PackOgrines { Ogrines = 500 }.BaseAffichee);
        Assert.Equal(400, new PackOgrines { Ogrines = 500, OgrinesBase = 400 }.BaseAffichee);
        Assert.Equal(25, new LotBoutique { Prix = 300, PrixBarre = 400 }.Pourcent);
        Assert.Equal(0, new LotBoutique { Prix = 400, PrixBarre = 300 }.Pourcent);

        var fin = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds();
        var reduit = new ArticleBoutique { Prix = 750, PrixBarre = 1000, Fin = fin };
        Assert.True(reduit.Reduit);
        Assert.Equal(25, reduit.PourcentAffiche);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(fin).UtcDateTime, reduit.FinPromo);
        Assert.Equal(40, new ArticleBoutique { Prix = 750, PrixBarre = 1000, Pourcent = 40 }.PourcentAffiche);
        var plein = new ArticleBoutique { Prix = 750, PrixBarre = 750, Fin = fin };
        Assert.False(plein.Reduit);
        Assert.Null(plein.FinPromo);
    }

    [Fact]
    public void LeCatalogueRetrouveSesDiaposSesRotationsEtLaFicheDeLObjetPrincipal()
    {
        var catalogue = JsonSerializer.Deserialize<CatalogueBoutique>("""
            {"objets":{"77":{"nom":"Coiffe"}},
             "accueil":{"diapos":[{"genre":"tournante","rubrique":4},{"genre":"week_end","rubrique":5},{"genre":"offre","rubrique":4}]},
             "rotations":[{"rubrique":4,"fin":1000}]}
            """)!;

        Assert.Equal("tournante", catalogue.Tournante(4)!.Genre);
        Assert.Null(catalogue.Tournante(5));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1).UtcDateTime, catalogue.Rotation(4)!.FinUtc);
        Assert.Equal("Coiffe", catalogue.FicheDe(new ArticleBoutique { Contenu = [new() { ItemId = 77 }, new() { ItemId = 78 }] })!.Nom);
        Assert.Null(catalogue.FicheDe(new ArticleBoutique { Contenu = [new() { ItemId = 78 }] }));
        Assert.Null(catalogue.FicheDe(new ArticleBoutique()));
    }

    // ---- Les bons d'achat ----

    [Fact]
    public void LesPaliersDesBonsSontListesOnChainDAbordEtLaCommissionVientDuPremierMode()
    {
        var chaine = new OffreBon { CommissionPourcent = 10, Bareme = [new() { Euros = 25 }] };
        var eclair = new OffreBon { CommissionPourcent = 5, Bareme = [new() { Euros = 50 }, new() { Euros = 100 }] };

        var bons = new BonsAchat { OnChain = chaine, Lightning = eclair };

        Assert.Equal([(25, false), (50, true), (100, true)], bons.Tous().Select(b => (b.Ligne.Euros, b.Lightning)));
        Assert.Equal(10, bons.CommissionPourcent);
        Assert.Equal(5, new BonsAchat { Lightning = eclair }.CommissionPourcent);
        Assert.Equal(0, new BonsAchat().CommissionPourcent);
        Assert.True(new BonsAchat { OnChain = new OffreBon(), Lightning = eclair }.Ouverts);
        Assert.False(new BonsAchat { OnChain = new OffreBon() }.Ouverts);
    }
}
