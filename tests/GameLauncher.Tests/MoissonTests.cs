/*
 * Checks that MoissonService reads the harvest quest from the site. It covers the query string
 * built with and without a server, the counts derived from soul states, and the rule for when a
 * step counts as finished.
 */
using System.Net;
using GameLauncher.Core;
using Xunit;

namespace GameLauncher.Tests;

public class MoissonTests
{
    private static LauncherConfig Config() => new() { WebsiteUrl = "https://site.test" };

    [Fact]
    public async Task LaQueteDuServeurSeLitEtSeCompte()
    {
        // The server arrives as the string "200" and must still be read as the number 200.
        var serveur = new FauxServeur(_ => FauxServeur.Json("""
            {"disponible":true,"serveur":"200","commencee":true,"etapes":[
              {"numero":1,"passee":true,"ames":[{"monstre":101,"nom":"Bouftou","etat":2},{"monstre":98,"nom":"Tofu","etat":2}],"autres":[]},
              {"numero":2,"courante":true,"ames":[{"monstre":134,"nom":"Arakne","etat":2},{"monstre":48,"nom":"Pissenlit","etat":1},{"monstre":52,"nom":"Moskito","etat":0}],"autres":["Parler à Otomaï"]}]}
            """));
        var service = new MoissonService(Config(), serveur.Client());

        var etat = await service.GetAsync(200);

        Assert.Equal("https://site.test/api/launcher/moisson?langue=fr&serveur=200", serveur.Requetes.Single().Adresse);
        Assert.Equal(200, etat!.Serveur);
        // The five souls have states 2, 2, 2, 1 and 0. That gives Total 5, Rendues 3 (state 2),
        // EnReserve 1 (state 1) and ACapturer 1 (state 0).
        Assert.Equal((5, 3, 1, 1), (etat.Total, etat.Rendues, etat.EnReserve, etat.ACapturer));
        // Step 1, marked passee, is finished; the current step 2 is not.
        Assert.Equal(new[] { true, false }, etat.Etapes!.Select(e => e.Finie));
    }

    [Fact]
    public async Task UnSiteEnPanneDonneUneQueteIndisponible()
    {
        var serveur = new FauxServeur(_ => FauxServeur.Statut(HttpStatusCode.InternalServerError));
        Assert.Null(await new MoissonService(Config(), serveur.Client()).GetAsync());
        // Without a server argument, the query carries no serveur parameter at all.
        Assert.DoesNotContain("serveur=", serveur.Requetes.Single().Adresse);
    }

    [Fact]
    public void UneEtapeVideNEstFinieQueSiLeSiteLAtteste()
    {
        // Both steps have no souls and no other tasks, so only the flags decide: the third flag
        // set means finished, and the second flag alone does not.
        Assert.True(new EtapeDeMoisson(2, false, true, [], []).Finie);
        Assert.False(new EtapeDeMoisson(3, true, false, [], []).Finie);
    }
}
