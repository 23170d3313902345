/*
 * Exercises the build planner in four ways: deep copies of a build, the JSON reading of a spell
 * limit, the site service, and the pure logic that places a set's pieces. The service talks to a
 * FauxServeur that records every request. The Service helper uses a config whose site root yields
 * the Site prefix, so recorded addresses are compared with that prefix removed. Calls are made in
 * a fixed order because queued answers and request lists depend on it.
 */
using System.Net;
using System.Text.Json;
using GameLauncher.Core;
using GameLauncher.Ui;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>Le grimoire : les copies de build, le service du site et la pose d'une panoplie.</summary>
public class GrimoireTests
{
    private const string Site = "http://localhost:5055/api/launcher/grimoire/";

    private static GrimoireService Service(FauxServeur serveur) =>
        new(new LauncherConfig { WebsiteUrl = "http://localhost:5055" }, serveur.Client());

    [Fact]
    public void LaCopieDUnBuildNeToucheJamaisLOriginal()
    {
        // Objets and Jets are dictionaries, and Jets nests a second dictionary under each key, so
        // the copy is changed at every level to prove nothing is shared with the original.
        var build = new BuildGrimoire { Classe = 3, Monture = 7, Objets = { ["6"] = 2438 }, Jets = { ["6"] = new() { ["118"] = 40 } } };
        var copie = build.Copie();
        copie.Objets["6"] = 1;
        copie.Jets["6"]["118"] = 1;
        copie.Points["10"] = 5;
        // ObjetEn(1) gives 0 for a slot that holds no item in the original, even though the copy
        // gained one there.
        Assert.Equal((2438, 0), (build.ObjetEn(6), build.ObjetEn(1)));
        Assert.Equal(40, build.Jets["6"]["118"]);
        Assert.Empty(build.Points);
        Assert.Equal((3, 7), (copie.Classe, copie.Monture));
    }

    [Fact]
    public void LaLimiteDUnSortSeLitEnTexteOuEnNombre()
    {
        // The limit is read from a raw JSON fragment: a number keeps its literal text ("2.5" stays
        // "2.5"), a string passes through, and a boolean gives null.
        string? Limite(string valeur) => JsonSerializer.Deserialize<SortGrimoire>("{\"Limite\":" + valeur + "}")!.Limite;
        Assert.Equal("3", Limite("3"));
        Assert.Equal("2.5", Limite("2.5"));
        Assert.Equal("1 par cible", Limite("\"1 par cible\""));
        Assert.Null(Limite("true"));
    }

    [Fact]
    public async Task LesClassesEtLesPanopliesSeLisentUneFoisParLangue()
    {
        // The fake site answers by path: an address ending in "classes" gets the class list, and
        // any other address gets the set.
        var serveur = new FauxServeur(r => FauxServeur.Json(r.RequestUri!.AbsolutePath.EndsWith("classes")
            ? "{\"niveauMax\":200,\"classes\":[{\"id\":8,\"nom\":\"Iop\"}]}"
            : "{\"id\":5,\"nom\":\"Panoplie du Bouftou\"}"));
        var service = Service(serveur);
        Assert.Equal("Iop", (await service.ClassesAsync())!.Classes[0].Nom);
        Assert.Equal("Panoplie du Bouftou", (await service.PanoplieAsync(5))!.Nom);
        // These repeated calls in the same language must come from a cache: six calls are made but
        // only four requests are recorded.
        await service.ClassesAsync();
        await service.PanoplieAsync(5);
        try
        {
            // After switching to English, the langue parameter changes, so the cache is keyed by
            // language and two new requests go out.
            Loc.Changer("en");
            await service.ClassesAsync();
            await service.PanoplieAsync(5);
        }
        finally { Loc.Changer("fr"); }
        Assert.Equal(new[] { "classes?langue=fr", "panoplie/5?langue=fr", "classes?langue=en", "panoplie/5?langue=en" },
            serveur.Requetes.Select(r => r.Adresse.Replace(Site, "")));
    }

    [Fact]
    public async Task LesActionsRendentLIdentifiantLeCodeOuLaRaison()
    {
        // Answers are dequeued in call order: the first save, the workshop send, the refused save,
        // then an empty body for the delete. Reordering the calls below breaks the test.
        var reponses = new Queue<string>(["{\"id\":12,\"code\":\"H3RP9KWD\"}", "{\"liste\":4,\"ajoutees\":3}", "{\"raison\":\"plein\"}", ""]);
        var serveur = new FauxServeur(_ => FauxServeur.Json(reponses.Dequeue()));
        var service = Service(serveur);
        // A save with a null id gets back the new id and the code, with no reason.
        Assert.Equal(new ResultatGrimoire(12, "H3RP9KWD", null), await service.EnregistrerAsync(null, "Iop", new BuildGrimoire()));
        // The workshop send returns the list id and the number of entries added, and its last
        // boolean argument travels in the body as seulManque.
        Assert.Equal(new ResultatGrimoire(4, null, null, 3), await service.EnvoyerALAtelierAsync(new BuildGrimoire(), "Iop", null, true));
        Assert.Equal("plein", (await service.EnregistrerAsync(12, "Iop", new BuildGrimoire()))!.Raison);
        // An empty 200 body is enough for the delete to report success.
        Assert.True(await service.SupprimerAsync(12));
        Assert.Equal(new[] { "builds", "atelier?langue=fr", "builds", "builds/12/supprimer" },
            serveur.Requetes.Select(r => r.Adresse.Replace(Site, "")));
        Assert.Contains("\"seulManque\":true", serveur.Requetes[1].Corps);
    }

    [Fact]
    public async Task UnSiteEnErreurRendNull()
    {
        // GET requests get a 500 and every other method throws HttpRequestException, so both
        // failure paths are covered. Each of the three calls must return null rather than let the
        // error escape.
        var serveur = new FauxServeur(r => r.Method == HttpMethod.Get
            ? FauxServeur.Statut(HttpStatusCode.InternalServerError)
            : throw new HttpRequestException("connexion coupée"));
        var service = Service(serveur);
        Assert.Null(await service.BuildsAsync());
        Assert.Null(await service.CalculerAsync(new BuildGrimoire()));
        Assert.Null(await service.PartagerAsync(3));
    }

    [Fact]
    public void LesPiecesApresComptentLesPorteesEtLesCocheesDeLaPanoplie()
    {
        // Worn items are 10, 11 and 99, and checked items are 12 and 11. Within the set {10..13},
        // their union is {10, 11, 12}: 11 counts once and 99 is outside the set, which gives 3.
        Assert.Equal(3, PoseDePanoplie.PiecesApres([10, 11, 99], [12, 11], new HashSet<int> { 10, 11, 12, 13 }));
    }

    [Fact]
    public void LaPosePrendUneCaseLibreSinonCelleDUnObjetHorsPanoplie()
    {
        var panoplie = new HashSet<int> { 10, 11, 12, 13, 14 };
        var portees = new Dictionary<int, int> { [2] = 10, [4] = 99, [6] = 77 };
        var pieces = new (int, IReadOnlyList<int>)[] { (10, [2, 4]), (11, [2, 4]), (12, [6]), (13, [7]), (14, [2]) };
        // Slot 2 holds 10, a set piece, so it is kept and piece 10 causes no move. Piece 11 takes
        // slot 4 over 99, which is outside the set. Piece 12 replaces 77 in slot 6. Piece 13 takes
        // the free slot 7. Piece 14 fits only slot 2, which is taken by a set piece, so it is not
        // placed.
        Assert.Equal(new[] { (4, 11), (6, 12), (7, 13) }, PoseDePanoplie.Placer(portees, pieces, panoplie));
    }
}
