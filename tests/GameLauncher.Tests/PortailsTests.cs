/*
 * Checks that PortailsService reads portal state from the site. It covers the request address with
 * language and server, and fields that arrive as text or as numbers. An error status or a non-JSON
 * body must both give null.
 */
using System.Net;
using GameLauncher.Core;
using Xunit;

namespace GameLauncher.Tests;

public class PortailsTests
{
    private static LauncherConfig Config() => new() { WebsiteUrl = "https://site.test" };

    [Fact]
    public async Task LesPortailsDuServeurSeLisent()
    {
        var serveur = new FauxServeur(_ => FauxServeur.Json("""
            {"disponible":true,"serveur":200,"portails":[
              {"dimension":1,"nom":"Enutrosor","ouvert":true,"zone":"Plaines de Cania","x":4,"y":-19,
               "fermeLe":"2026-12-10T18:00:00Z","passagesRestants":"12","spriteHd":"/sprites/2720-hd.png"},
              {"dimension":2,"nom":"Xélorium","ouvert":false}]}
            """));
        // passagesRestants arrives as the string "12" and must come back as the integer 12.
        var etat = await new PortailsService(Config(), serveur.Client()).GetAsync(200);

        Assert.Equal("https://site.test/api/launcher/portails?langue=fr&serveur=200", serveur.Requetes.Single().Adresse);
        Assert.True(etat!.Disponible);
        var ouvert = etat.Portails![0];
        Assert.Equal((1, true, -19, 12, "/sprites/2720-hd.png"), (ouvert.Dimension, ouvert.Ouvert, ouvert.Y, ouvert.PassagesRestants, ouvert.SpriteHd));
        // FermeLe is converted to UTC before comparison, so the result does not depend on the
        // machine's time zone.
        Assert.Equal(new DateTime(2026, 12, 10, 18, 0, 0, DateTimeKind.Utc), ouvert.FermeLe!.Value.ToUniversalTime());
        // A closed portal without fermeLe has a null closing time.
        Assert.Equal((false, null), (etat.Portails[1].Ouvert, etat.Portails[1].FermeLe));
    }

    [Fact]
    public async Task UneErreurOuUneReponseIllisibleNeDonnentRien()
    {
        // The queue answers in order: first a 502, then an HTML page labelled as JSON.
        var reponses = new Queue<HttpResponseMessage>([
            FauxServeur.Statut(HttpStatusCode.BadGateway),
            FauxServeur.Json("<html>maintenance</html>"),
        ]);
        var service = new PortailsService(Config(), new FauxServeur(_ => reponses.Dequeue()).Client());

        Assert.Null(await service.GetAsync());
        Assert.Null(await service.GetAsync());
    }
}
