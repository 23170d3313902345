using System.Net;
using System.Net.Http.Headers;
using GameLauncher.Core;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>Les classements d'un serveur, vus par <see cref="RankingService"/> à travers un faux site.</summary>
public class ClassementsTests
{
    private static readonly LauncherConfig Config = new()
    {
        WebsiteUrl = "https://site.test",
        RankingsUrl = "https://site.test/api/launcher/rankings",
    };

    private static HttpResponseMessage Classement(string etag, TimeSpan? age)
    {
        var reponse = FauxServeur.Json("""{"serverId":3,"boards":[{"key":"niveau","rows":[{"place":1,"name":"Kraz","value":200}]}]}""");
        reponse.Headers.ETag = new EntityTagHeaderValue(etag);
        reponse.Headers.CacheControl = new CacheControlHeaderValue { MaxAge = age };
        return reponse;
    }

    [Fact]
    public async Task LeClassementSeRelitParSonEtagEtResteFraisAuMoinsUneMinute()
    {
        var reponses = new Queue<HttpResponseMessage>([Classement("\"v1\"", TimeSpan.Zero), new(HttpStatusCode.NotModified)]);
        string? etagRendu = null;
        var serveur = new FauxServeur(requete => { etagRendu = requete.Headers.IfNoneMatch.ToString(); return reponses.Dequeue(); });
        var service = new RankingService(Config, serveur.Client());

        var premier = await service.GetAsync(3);
        Assert.Equal("Kraz", premier!.Boards[0].Rows[0].Name);
        Assert.Equal("https://site.test/api/launcher/rankings?serverId=3", serveur.Requetes[0].Adresse);
        // max-age=0 est relevé à une minute : l'appel suivant ne touche pas le réseau.
        Assert.True(service.EstFrais(3));
        Assert.Same(premier, await service.GetAsync(3));
        Assert.Single(serveur.Requetes);

        // Forcé : le site est interrogé avec l'ETag, et son 304 resservit le même classement.
        Assert.Same(premier, await service.GetAsync(3, force: true));
        Assert.Equal("\"v1\"", etagRendu);
    }

    [Fact]
    public async Task SansSiteLeCacheSertEtUnServeurSansClassementEstOublie()
    {
        HttpResponseMessage reponse = Classement("\"v1\"", TimeSpan.FromMinutes(5));
        var serveur = new FauxServeur(_ => reponse);
        await new RankingService(Config, serveur.Client()).GetAsync(4);

        // Un autre lancement, site en panne : le fichier de cache prend le relais.
        var relance = new RankingService(Config, serveur.Client());
        reponse = FauxServeur.Statut(HttpStatusCode.ServiceUnavailable);
        Assert.Equal("Kraz", (await relance.GetAsync(4))!.Boards[0].Rows[0].Name);

        // 404 : plus de classement pour ce serveur, ni en mémoire ni par le cache.
        reponse = FauxServeur.Statut(HttpStatusCode.NotFound);
        Assert.Null(await relance.GetAsync(4, force: true));
        Assert.False(relance.EstFrais(4));
    }

    [Fact]
    public async Task LaListeDesServeursVientDuSite()
    {
        var serveur = new FauxServeur(_ => FauxServeur.Json("""{"servers":[{"id":3,"nom":"Jiva","parDefaut":true}]}"""));
        var serveurs = await new RankingService(Config, serveur.Client()).GetServeursAsync();
        Assert.Equal(new RankingServerInfo(3, "Jiva", true), serveurs![0]);
        Assert.Equal("https://site.test/api/launcher/servers", serveur.Requetes[0].Adresse);
    }
}
