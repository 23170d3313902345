/*
 * Tests the market in three parts: the lot sizes merged from an item's three dictionaries, the
 * rule that decides whether an item's detail is shown, and MarcheService. The service keeps the
 * last table in marche-fr.json under DataDir and replaces it with the site's on refresh. That file
 * is shared between tests, so the service tests delete or rewrite it before they read it.
 */
using System.Net;
using GameLauncher.Core;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>Le marché : le détail d'un objet, et le tableau servi depuis le disque puis depuis le site.</summary>
public class MarcheTests
{
    private static LauncherConfig Config() => new() { WebsiteUrl = "http://localhost:5055/" };

    [Fact]
    public void LesLotsDUnObjetSeFondentSansDoublonsEtDansLOrdre()
    {
        // The keys across the three dictionaries are "100", "1", "10", "x" and "0". The
        // non-numeric "x" and the "0" are left out, duplicates merge, and numeric sorting puts 100
        // after 10, giving 1, 10, 100.
        var detail = new DetailObjetMarche
        {
            VentesParJour = { ["100"] = [], ["1"] = [] },
            PrixDemande = { ["10"] = [], ["1"] = [] },
            Carnet = { ["x"] = [], ["0"] = [], ["10"] = [new OffreDuCarnet { Prix = 5, Lots = 2 }] },
        };
        Assert.Equal(new[] { 1, 10, 100 }, detail.Lots);
        // Un lot sans données n'a ni vente ni carnet.
        Assert.Empty(detail.VentesDuLot(10));
        Assert.Null(detail.CarnetDuLot(1));
        Assert.Equal(5, Assert.Single(detail.CarnetDuLot(10)!).Prix);
    }

    [Fact]
    public void LeDetailVisibleSuitLObjetSinonSesVentes()
    {
        var ventesVisibles = new MarcheObjet { Ventes = new VentesObjet { DetailVisible = true } };
        // The default is hidden. Visible sales make the detail visible, but an explicit Detail =
        // false on the item overrides them.
        Assert.False(new ObjetMarche().DetailVisible);
        Assert.True(new ObjetMarche { Marche = ventesVisibles }.DetailVisible);
        Assert.False(new ObjetMarche { Detail = false, Marche = ventesVisibles }.DetailVisible);
    }

    [Fact]
    public async Task LeTableauDuDisqueEstServiPuisRemplaceParCeluiDuSite()
    {
        // Deleting the file first guarantees that DernierConnu starts with nothing.
        File.Delete(Path.Combine(Paths.DataDir, "marche-fr.json"));
        var tableau = "{\"genereLe\":\"lundi\",\"objets\":{\"12\":{\"nom\":\"Bois\"}}}";
        var site = new FauxServeur(_ => FauxServeur.Json(tableau));
        Assert.Null(new MarcheService(Config(), site.Client()).DernierConnu());

        // A fresh service fetches the table and stores it on disk for the services created after
        // it.
        Assert.Equal("Bois", (await new MarcheService(Config(), site.Client()).RafraichirAsync())!.Objets["12"].Nom);
        Assert.Equal("http://localhost:5055/api/launcher/marche?langue=fr", Assert.Single(site.Requetes).Adresse);

        tableau = "{\"genereLe\":\"mardi\"}";
        var service = new MarcheService(Config(), site.Client());
        // A new service reads lundi from disk before any request, then returns mardi once it has
        // refreshed, and the disk copy now holds mardi.
        Assert.Equal("lundi", service.DernierConnu()!.Value.Tableau.GenereLe);
        Assert.Equal("mardi", (await service.RafraichirAsync())!.GenereLe);
        Assert.Equal("mardi", service.DernierConnu()!.Value.Tableau.GenereLe);
    }

    [Fact]
    public async Task UnSiteEnPanneLaisseLeTableauDuDisque()
    {
        // This first service fills the disk with a lundi table for the failing service below.
        await new MarcheService(Config(), new FauxServeur(_ => FauxServeur.Json("{\"genereLe\":\"lundi\"}")).Client()).RafraichirAsync();
        var enPanne = new MarcheService(Config(), new FauxServeur(_ => FauxServeur.Statut(HttpStatusCode.BadGateway)).Client());
        // A 502 gives null from the refresh but leaves the disk copy in place.
        Assert.Null(await enPanne.RafraichirAsync());
        Assert.Equal("lundi", enPanne.DernierConnu()!.Value.Tableau.GenereLe);

        // A truncated file on disk makes DernierConnu return null rather than throw.
        File.WriteAllText(Path.Combine(Paths.DataDir, "marche-fr.json"), "{tronqué");
        Assert.Null(enPanne.DernierConnu());
    }
}
