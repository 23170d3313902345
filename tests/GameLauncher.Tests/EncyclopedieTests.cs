/*
 * Checks the site-backed encyclopedia, workshop and wiki services against FauxServeur: each test
 * asserts the exact URL or JSON body sent and how responses, including error statuses, turn into
 * results, null or false. Config adds a trailing slash to the site URL, and the expected addresses
 * show it is not doubled.
 */
using System.Net;
using GameLauncher.Core;
using Xunit;

namespace GameLauncher.Tests;

public class EncyclopedieTests
{
    private const string Site = "https://site.test";
    private static LauncherConfig Config() => new() { WebsiteUrl = Site + "/" };

    [Fact]
    public async Task LaRechercheEnvoieSesFiltresEtLitLesObjets()
    {
        string? adresse = null;
        // Keeps the last absolute URI so the whole query string can be compared.
        var serveur = new FauxServeur(r => { adresse = r.RequestUri!.AbsoluteUri; return FauxServeur.Json(
            """{"total":42,"objets":[{"id":8,"nom":"Coiffe","type":"Chapeau","niveau":20,"effets":[{"id":1,"max":10,"nom":"Force"}]}]}"""); });
        var service = new EncyclopedieService(Config(), serveur.Client());
        // Text and Panoplie carry spaces to be trimmed, while CategorieId and Tri at 0 must not
        // appear in the query.
        var criteres = new CriteresRecherche
        {
            Texte = "  coiffe du bouftou ", NiveauMin = 5, NiveauMax = 60,
            TypeId = 16, CategorieId = 0, Tri = 0, Panoplie = " Bouftou ", AvecEtheres = true,
        };
        criteres.Effets[118] = 40;
        criteres.Effets[125] = 100;

        var resultat = await service.ChercherAsync(criteres);

        // The query order is fixed: langue (fr here), level bounds, trimmed texte with %20, type,
        // panoplie, avecEtheres, then effets as id:value pairs joined by commas and URL-encoded.
        Assert.Equal(Site + "/api/launcher/encyclopedie/objets?langue=fr&niveauMin=5&niveauMax=60"
            + "&texte=coiffe%20du%20bouftou&type=16&panoplie=Bouftou&avecEtheres=true&effets=118%3A40%2C125%3A100",
            adresse);
        Assert.Equal(42, resultat!.Total);
        // With no Min set, the effect text is the maximum followed by the name.
        Assert.Equal("10 Force", Assert.Single(resultat.Objets).Effets[0].Texte);
    }

    [Fact]
    public async Task LesFiltresNeSeGardentQuUneFoisLus()
    {
        int appels = 0;
        var serveur = new FauxServeur(_ => ++appels == 1
            ? FauxServeur.Statut(HttpStatusCode.BadGateway)
            : FauxServeur.Json("""{"niveauMax":200,"rail":[{"cle":"chapeaux","type":16}]}"""));
        var service = new EncyclopedieService(Config(), serveur.Client());

        // The 502 yields null and is not kept, so the next call asks again; the result from that
        // call is reused, for two requests in total.
        Assert.Null(await service.FiltresAsync());
        var filtres = await service.FiltresAsync();
        Assert.Same(filtres, await service.FiltresAsync());
        Assert.Equal(16, Assert.Single(filtres!.Rail).Type);
        Assert.Equal(2, serveur.Requetes.Count);
    }

    [Fact]
    public async Task LAtelierSeLitPourLaListeEtLeStockDemandes()
    {
        var serveur = new FauxServeur(_ => FauxServeur.Json(
            """{"liste":3,"listes":[{"id":3,"nom":"Bouftou"}],"ingredients":[{"id":384,"nom":"Laine","total":10,"possede":4,"manque":6}]}"""));
        var service = new EncyclopedieService(Config(), serveur.Client());

        var atelier = await service.AtelierAsync(avecStock: false, liste: 3);

        // avecStock is sent even when false, and liste is appended after it.
        Assert.Equal(Site + "/api/launcher/atelier?langue=fr&avecStock=false&liste=3", serveur.Requetes.Single().Adresse);
        Assert.Equal(3, atelier!.Liste);
        Assert.Equal(6, Assert.Single(atelier.Ingredients).Manque);
    }

    [Fact]
    public async Task UneLigneEstPoseeSaufRefusDuSite()
    {
        var reponses = new Queue<HttpResponseMessage>([
            FauxServeur.Json("""{"ajoute":true}"""),
            FauxServeur.Json("""{"ajoute":false}"""),
            FauxServeur.Statut(HttpStatusCode.InternalServerError),
        ]);
        var serveur = new FauxServeur(_ => reponses.Dequeue());
        var service = new EncyclopedieService(Config(), serveur.Client());

        // Only a response with ajoute true counts as added; ajoute false and a 500 both return
        // false instead of throwing.
        Assert.True(await service.PoserLigneAsync(2411, 3, decompose: true, absolu: true, liste: 5));
        Assert.False(await service.PoserLigneAsync(2411, 1));
        Assert.False(await service.PoserLigneAsync(2411, 1));

        var (methode, adresse, corps) = serveur.Requetes[0];
        Assert.Equal(HttpMethod.Post, methode);
        Assert.Equal(Site + "/api/launcher/atelier/ligne", adresse);
        // Names are camelCase and follow the parameter order, with every optional argument
        // included.
        Assert.Equal("""{"itemId":2411,"quantite":3,"decompose":true,"absolu":true,"liste":5}""", corps);
    }

    [Fact]
    public async Task LesListesLisentLeurResultatEtLeursRefus()
    {
        // Responses are dequeued in call order, one per call below.
        var reponses = new Queue<HttpResponseMessage>([
            FauxServeur.Json("""{"id":7}"""),
            FauxServeur.Json("""{"raison":"plein"}"""),
            FauxServeur.Statut(HttpStatusCode.OK),
            FauxServeur.Json("""{"code":"7KQ4M2XA"}"""),
            FauxServeur.Statut(HttpStatusCode.Forbidden),
        ]);
        var serveur = new FauxServeur(_ => reponses.Dequeue());
        var service = new EncyclopedieService(Config(), serveur.Client());

        // A body with only an id gives ResultatListe with that id and no reason; one with raison
        // gives a null id.
        Assert.Equal(new ResultatListe(7, null!), await service.CreerListeAsync("Bouftou"));
        Assert.Equal(new ResultatListe(null, "plein"), await service.SuivreLeCodeAsync(" N4TR8QKD "));
        // Un corps vide vaut réussite ; un statut d'erreur, échec.
        Assert.True(await service.RenommerListeAsync(7, "Royal"));
        Assert.Equal("7KQ4M2XA", await service.PartagerListeAsync(7));
        Assert.False(await service.RetirerUnMembreAsync(7, 12));

        // The share code is trimmed before it goes into the path.
        Assert.Equal(Site + "/api/launcher/atelier/code/N4TR8QKD/suivre", serveur.Requetes[1].Adresse);
        Assert.Equal(Site + "/api/launcher/atelier/listes/7/membres/12/retirer", serveur.Requetes[4].Adresse);
    }

    [Fact]
    public void UnEffetSansTexteDuSiteSeComposeDeSesBornes()
    {
        // Text supplied by the site wins over the bounds.
        Assert.Equal("Vole 5 PV", new EffetObjet { TexteDuSite = "Vole 5 PV", Min = 1, Max = 2, Nom = "Vie" }.Texte);
        Assert.Equal("3 à 8 Force", new EffetObjet { Min = 3, Max = 8, Nom = "Force" }.Texte);
        // With Min at 0, only the maximum is shown.
        Assert.Equal("8 Force", new EffetObjet { Min = 0, Max = 8, Nom = "Force" }.Texte);
    }

    [Fact]
    public async Task LeWikiSeLitDansSaLangueOuRienSiLeSiteEchoue()
    {
        int appels = 0;
        // The first call succeeds and every later one gets 503.
        var serveur = new FauxServeur(_ => ++appels == 1
            ? FauxServeur.Json("""{"rubriques":[{"cle":"bases","titre":"Bases","pages":[{"cle":"kamas","titre":"Kamas","blocs":[{"type":"liste","elements":["a","b"]}]}]}]}""")
            : FauxServeur.Statut(HttpStatusCode.ServiceUnavailable));
        var service = new WikiService(Config(), serveur.Client());

        var document = await service.LireAsync("pt");

        Assert.Equal(Site + "/api/launcher/wiki?langue=pt", serveur.Requetes.Single().Adresse);
        Assert.Equal(new[] { "a", "b" }, document!.Rubriques[0].Pages[0].Blocs[0].Elements);
        // A failed fetch gives null rather than the document read before.
        Assert.Null(await service.LireAsync("pt"));
        // The image name is escaped, the space becoming %20.
        Assert.Equal("/api/launcher/wiki/image/dofus%20ocre.png", WikiService.CheminImage("dofus ocre.png"));
    }

    [Fact]
    public async Task LaMaquetteDuWikiSeLitDepuisLeDossierDeLaLangue()
    {
        string dossier = Path.Combine(Banc.Dossier, "wiki");
        Directory.CreateDirectory(dossier);
        File.WriteAllText(Path.Combine(dossier, "es.json"), """{"rubriques":[{"cle":"bases","titre":"Bases"}]}""");

        // The mock-up is read from the file named after the language code, es.json here.
        Assert.Equal("Bases", (await WikiService.LireLaMaquetteAsync(dossier, "es"))!.Rubriques[0].Titre);
        // A language with no file gives null.
        Assert.Null(await WikiService.LireLaMaquetteAsync(dossier, "it"));
    }
}
