using System.Net;
using GameLauncher.Core;
using GameLauncher.Ui;
using Xunit;

namespace GameLauncher.Tests;

public class AlmanaxTests
{
    private static LauncherConfig Config() => new() { WebsiteUrl = "https://site.test" };

    /// <summary>
    /// Raw string with three dollar signs: only triple braces interpolate, so the JSON braces stay
    /// literal. Only the day number varies.
    /// </summary>
    private static string Carte(int jour) =>
        $$$"""{"disponible":true,"jour":{"numero":{{{jour}}},"mois":"Descendre","protecteur":"Djaul"},"meryde":"Yhtuc","bonusTitre":"Butin","bonus":"+75 %","offrande":{"objetId":8756,"nom":"Duvet","quantite":2,"icone":"/i/8756.png"}}""";

    [Fact]
    public async Task LaCarteDuJourSeLitUneFoisParJourEtParLangue()
    {
        var serveur = new FauxServeur(_ => FauxServeur.Json(Carte(HeureServeur.Aujourdhui.Day)));
        var service = new AlmanaxService(Config(), serveur.Client());
        // The language is process-wide, so the finally puts back "fr", the language this test
        // expects to start from.
        try
        {
            var carte = await service.GetAsync();
            Assert.Same(carte, await service.GetAsync());
            Assert.Equal(("Yhtuc", 2), (carte!.Meryde, carte.Offrande!.Quantite));
            Assert.Equal("https://site.test/api/launcher/almanax?langue=fr", serveur.Requetes.Single().Adresse);

            Loc.Changer("en");
            await service.GetAsync();
            Assert.EndsWith("langue=en", serveur.Requetes[1].Adresse);
        }
        finally { Loc.Changer("fr"); }
    }

    [Fact]
    public async Task UneCarteDUnAutreJourEstRenduePuisRelue()
    {
        // Tomorrow's day number always differs from today's, even at month end when 31 becomes 1.
        int autreJour = HeureServeur.Aujourdhui.AddDays(1).Day;
        var serveur = new FauxServeur(_ => FauxServeur.Json(Carte(autreJour)));
        var service = new AlmanaxService(Config(), serveur.Client());

        Assert.Equal(autreJour, (await service.GetAsync())!.Jour!.Numero);
        // A card for another day is not kept, so this call goes back to the server.
        await service.GetAsync();
        Assert.Equal(2, serveur.Requetes.Count);
        Assert.True(AlmanaxService.EstDuJour(new AlmanaxDuJour(true, 1, null, "", "", "", null), DateTime.Today));
    }

    [Fact]
    public async Task UnSiteEnPanneNeDonneAucuneCarte()
    {
        var serveur = new FauxServeur(_ => FauxServeur.Statut(HttpStatusCode.ServiceUnavailable));
        Assert.Null(await new AlmanaxService(Config(), serveur.Client()).GetAsync());
    }
}
