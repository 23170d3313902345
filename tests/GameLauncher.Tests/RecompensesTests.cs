/*
 * Tests EarnService against a fake site for referral, gifts, votes and the account balance.
 * Several tests change a response variable that the FauxServeur lambda captures, so each call
 * receives whatever was assigned just before it. The first test pins how a sign-in requirement is
 * told apart from an unreachable site.
 */
using System.Net;
using System.Text;
using GameLauncher.Core;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>Le parrainage, les cadeaux et les votes, vus par <see cref="EarnService"/> à travers un faux site.</summary>
public class RecompensesTests
{
    private static EarnService Service(FauxServeur serveur)
        => new(new LauncherConfig { WebsiteUrl = "https://site.test" }, serveur.Client());

    [Fact]
    public async Task LeSiteQuiDemandeUneConnexionNEstPasUnePanne()
    {
        // The lambda captures the variable, not its first value, so each reassignment below
        // changes the next answer.
        HttpResponseMessage reponse = new();
        var service = Service(new FauxServeur(_ => reponse));

        reponse = FauxServeur.Statut(HttpStatusCode.Unauthorized);
        Assert.Equal(RaisonLecture.PasConnecte, (await service.LireEtatAsync()).Raison);
        // A 200 answer carrying HTML instead of JSON also means the user is not signed in.
        reponse = new HttpResponseMessage { Content = new StringContent("<html/>", Encoding.UTF8, "text/html") };
        Assert.Equal(RaisonLecture.PasConnecte, (await service.LireEtatAsync()).Raison);
        reponse = FauxServeur.Json("{}");
        // FauxServeur keeps a RequestMessage that is already set, so the service sees the sign-in
        // page as the final address, as after a redirect. A JSON body there still means not signed
        // in.
        reponse.RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://site.test/connexion");
        Assert.Equal(RaisonLecture.PasConnecte, (await service.LireEtatAsync()).Raison);
        reponse = FauxServeur.Json("{}");
        reponse.RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://site.test/connexion");
        // An action that lands on the sign-in page reports false in the same way.
        Assert.False(await service.DelierDiscordAsync());
        reponse = FauxServeur.Statut(HttpStatusCode.InternalServerError);
        // A 500 is Injoignable, distinct from PasConnecte.
        Assert.Equal(RaisonLecture.Injoignable, (await service.LireEtatAsync()).Raison);
        reponse = FauxServeur.Json("""{"vote":{"disponible":true,"listings":[{"cle":"rpg","doubl":true}]}}""");
        var lecture = await service.LireEtatAsync();
        // A listing with doubl set to true gives a displayed multiplier of 2.
        Assert.Equal((RaisonLecture.Ok, 2), (lecture.Raison, lecture.Valeur!.Vote.MultiplicateurAffiche));
    }

    [Fact]
    public async Task LeParrainageEtLesCadeauxSeLisentSurLeSite()
    {
        var serveur = new FauxServeur(requete => requete.RequestUri!.AbsolutePath.EndsWith("parrainage")
            ? FauxServeur.Json("""
                {"code":"ESAI-7K2F","pourcentParrain":10,"gains":1250,"actifs":3,"niveauActif":50,"regleActif":{"votes":20},
                 "filleuls":[{"nom":"Kraz","niveau":61,"votes":4,"actif":false}],
                 "paliers":[{"a":5,"recompense":"Ogrines","ogrines":2000,"atteint":false}]}
                """)
            : FauxServeur.Json("""
                {"cadeaux":[{"id":1002,"palier":1,"recompense":"TitreParrain","genre":"titre"}],
                 "serveurs":[{"id":200,"nom":"Jiva","personnages":true}]}
                """));
        var service = Service(serveur);

        var parrainage = await service.GetParrainageAsync();
        // Gains is read as a long integer.
        Assert.Equal(("ESAI-7K2F", 1250L, 3, 20), (parrainage!.Code, parrainage.Gains, parrainage.Actifs, parrainage.RegleActif!.Votes));
        Assert.Equal((5, 2000), (parrainage.Paliers[0].A, parrainage.Paliers[0].Ogrines));
        Assert.Equal(("Kraz", 4), (parrainage.Filleuls[0].Nom, parrainage.Filleuls[0].Votes));

        var cadeaux = await service.GetCadeauxAsync();
        Assert.Equal((1002, 1, "titre"), (cadeaux!.Cadeaux[0].Id, cadeaux.Cadeaux[0].Palier, cadeaux.Cadeaux[0].Genre));
        Assert.Equal((200, "Jiva"), (cadeaux.Serveurs[0].Id, cadeaux.Serveurs[0].Nom));
        // Achats is absent from the JSON, yet it comes back as an empty collection, not null.
        Assert.Empty(cadeaux.Achats);
        // The gifts call is the second request, because the referral was read first.
        Assert.Equal("https://site.test/api/launcher/cadeaux", serveur.Requetes[1].Adresse);
    }

    [Fact]
    public async Task UnCadeauEnvoyeSurUnServeurPeutEtreRefuse()
    {
        var reponse = FauxServeur.Json("""{"resultat":"Refuse","serveur":"Jiva","message":"Serveur plein."}""");
        var serveur = new FauxServeur(_ => reponse);
        var service = Service(serveur);

        var envoi = await service.EnvoyerCadeauAsync(3, 200);
        // The string "Refuse" maps to the same value that OrigineDuCadeau.Refuse.Envoi() gives.
        Assert.Equal(OrigineDuCadeau.Refuse.Envoi(), envoi!.Resultat);
        Assert.Equal("Serveur plein.", envoi.Message);
        // The gift id and the server id travel in the POST path.
        Assert.Equal((HttpMethod.Post, "https://site.test/api/launcher/cadeaux/3/serveur/200"),
            (serveur.Requetes[0].Methode, serveur.Requetes[0].Adresse));

        // Un envoi que le site n'a pas traité n'a pas de résultat : ce n'est pas un envoi réussi.
        reponse = FauxServeur.Statut(HttpStatusCode.BadGateway);
        // A 502 gives null, with the gain id 9 and server 200 in the path.
        Assert.Null(await service.EnvoyerGainAsync(9, 200));
        Assert.Equal("https://site.test/api/launcher/gains/9/serveur/200", serveur.Requetes[1].Adresse);
    }

    [Fact]
    public async Task UnVoteDonneLAdresseDuSiteDeVotePuisCrediteSesOgrines()
    {
        // Only the start and claim paths for "rpg" answer; every other path gets a 401.
        var serveur = new FauxServeur(r => r.RequestUri!.AbsolutePath switch
        {
            "/api/launcher/vote/rpg/start" => FauxServeur.Json("""{"url":"https://vote.test/rpg?id=7"}"""),
            "/api/launcher/vote/rpg/claim" => FauxServeur.Json("""{"resultat":"Credite","ogrines":40}"""),
            _ => FauxServeur.Statut(HttpStatusCode.Unauthorized),
        });
        var service = Service(serveur);

        Assert.Equal("https://vote.test/rpg?id=7", await service.StartVoteAsync("rpg"));
        var validation = await service.ClaimVoteAsync("rpg");
        Assert.Equal(("Credite", 40), (validation!.Resultat, validation.Ogrines));
        // Both vote calls are POST requests.
        Assert.All(serveur.Requetes, q => Assert.Equal(HttpMethod.Post, q.Methode));
        // Hors session, le site refuse d'ouvrir le vote : aucune adresse, le panneau dit « indisponible ».
        Assert.Null(await service.StartVoteAsync("top"));
    }

    [Fact]
    public async Task LeSoldeDuCompteSeLitSurLeSite()
    {
        var reponse = FauxServeur.Json("""{"solde":12480}""");
        var serveur = new FauxServeur(_ => reponse);
        var service = Service(serveur);

        // The balance is read as a long integer from the account endpoint.
        Assert.Equal(12480L, (await service.GetCompteAsync())!.Solde);
        Assert.Equal("https://site.test/api/launcher/account", serveur.Requetes[0].Adresse);

        // Un site qui refuse ne donne pas de solde : la carte du compte garde le sien.
        reponse = FauxServeur.Statut(HttpStatusCode.Unauthorized);
        Assert.Null(await service.GetCompteAsync());
    }
}
