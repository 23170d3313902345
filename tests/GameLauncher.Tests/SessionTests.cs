/*
 * Tests LauncherSession and SupportService against the fake site. It covers sign-in, the device
 * registered in appareil.json under DataDir, and session recovery through RepriseDeSession after a
 * 401. It also covers the local nickname rules, password changes and support tickets. The device
 * file is shared static state, so the constructor deletes it before each test. RepriseDeSession
 * wraps FauxServeur and replays a failed call after Reprendre reports success.
 */
using System.Net;
using GameLauncher.Core;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>La session du site, sa reprise après une perte, et l'aide, à travers le faux serveur.</summary>
public class SessionTests
{
    private const string Site = "http://site.test";
    /// <summary>
    /// The reply carries a device token next to the session. The recovery test later finds that
    /// token in the body sent to /auth/reprise.
    /// </summary>
    private const string SessionJson = """{"appareil":"jeton-1","session":{"pseudo":"Orbelin","solde":120,"clientTs":{"jeton":"ts","beta":true}}}""";

    private static readonly LauncherConfig Config = new() { WebsiteUrl = Site };

    /// <summary>
    /// xUnit creates a new instance for every test, so this cleanup runs before each one.
    /// </summary>
    public SessionTests()
    {
        // Chaque test part d'un poste sans appareil enregistré.
        Directory.CreateDirectory(Paths.DataDir);
        File.Delete(Path.Combine(Paths.DataDir, "appareil.json"));
    }

    /// <summary>
    /// Signs in and asserts success, giving later tests an open session on the given server.
    /// </summary>
    private static async Task<LauncherSession> ConnecteeAsync(FauxServeur serveur)
    {
        var session = new LauncherSession(Config, serveur.Client());
        Assert.Equal(SessionResult.Ok, await session.SignInAsync("orbelin@site.test", "secret"));
        return session;
    }

    [Fact]
    public async Task LaConnexionAccepteeOuvreLaSessionEtEnregistreLAppareil()
    {
        var serveur = new FauxServeur(_ => FauxServeur.Json(SessionJson));
        var session = new LauncherSession(Config, serveur.Client());
        var changements = 0;
        session.Changed += (_, _) => changements++;

        Assert.Equal(SessionResult.Ok, await session.SignInAsync("orbelin@site.test", "secret"));

        Assert.Equal(Site + "/api/launcher/auth/connexion", serveur.Requetes[0].Adresse);
        // The identifier travels as JSON in the sign-in request body.
        Assert.Contains("\"identifiant\":\"orbelin@site.test\"", serveur.Requetes[0].Corps);
        Assert.True(session.IsSignedIn);
        Assert.Equal("Orbelin", session.Current!.Nickname);
        Assert.Equal("ts", session.Current.ClientTs!.Jeton);
        // Changed fires exactly once for a successful sign-in.
        Assert.Equal(1, changements);
        Assert.True(LauncherSession.AppareilEnregistre);
        // A new LauncherSession finds the saved nickname from the registered device, without
        // signing in.
        Assert.Equal("Orbelin", new LauncherSession(Config, serveur.Client()).PseudoHorsLigne);
    }

    [Fact]
    public async Task LaConnexionRefuseeNOuvreRienEtNEnregistreRien()
    {
        var serveur = new FauxServeur(_ => FauxServeur.Statut(HttpStatusCode.Unauthorized));
        var session = new LauncherSession(Config, serveur.Client());

        // A 401 answer means bad credentials: no session opens and no device file is written.
        Assert.Equal(SessionResult.BadCredentials, await session.SignInAsync("orbelin", "faux"));
        Assert.False(session.IsSignedIn);
        Assert.False(LauncherSession.AppareilEnregistre);
        Assert.Null(session.PseudoHorsLigne);
    }

    [Fact]
    public async Task UnAppelPerduSur401RouvreLaSessionPuisEstRejoue()
    {
        var pertes = 1;
        // The check pertes-- > 0 compares 1, then 0, so only the first tickets request gets a 401.
        var serveur = new FauxServeur(requete => requete.RequestUri!.AbsolutePath switch
        {
            "/api/launcher/support/tickets" when pertes-- > 0 => FauxServeur.Statut(HttpStatusCode.Unauthorized),
            "/api/launcher/support/tickets" => FauxServeur.Json("""[{"reference":"T-1","sujet":"Écran noir","nonLu":true}]"""),
            _ => FauxServeur.Json(SessionJson),
        });
        // The session's own calls also go through RepriseDeSession. Reprendre is assigned only
        // after sign-in, so the sign-in itself cannot trigger a recovery.
        var reprise = new RepriseDeSession(serveur);
        var http = new HttpClient(reprise);
        var session = new LauncherSession(Config, http);
        Assert.Equal(SessionResult.Ok, await session.SignInAsync("orbelin", "secret"));
        reprise.Reprendre = session.ReprendreApresPerteAsync;

        var (tickets, refus) = await new SupportService(Config, http).ListerAsync();

        Assert.Equal(RefusSupport.Aucun, refus);
        Assert.Equal("T-1", Assert.Single(tickets!).Reference);
        // The request order proves the replay: sign-in, the failed tickets call, recovery, then
        // the tickets call again.
        Assert.Equal(
            ["/auth/connexion", "/support/tickets", "/auth/reprise", "/support/tickets"],
            serveur.Requetes.Select(r => new Uri(r.Adresse).AbsolutePath["/api/launcher".Length..]));
        Assert.Contains("\"appareil\":\"jeton-1\"", serveur.Requetes[2].Corps);
    }

    [Fact]
    public async Task UnAppareilRefuseFermeLaSessionEtLOublie()
    {
        var refuse = false;
        var serveur = new FauxServeur(requete => refuse
            ? FauxServeur.Statut(HttpStatusCode.Unauthorized)
            : FauxServeur.Json(SessionJson));
        var session = await ConnecteeAsync(serveur);
        var refusee = 0;
        session.SessionRefusee += (_, _) => refusee++;
        refuse = true;

        // A 401 on recovery returns false and raises SessionRefusee once. It signs out and forgets
        // the device, so ReprendreAsync then reports NoDevice.
        Assert.False(await session.ReprendreApresPerteAsync(default));

        Assert.Equal(1, refusee);
        Assert.False(session.IsSignedIn);
        Assert.False(LauncherSession.AppareilEnregistre);
        Assert.Equal(SessionResult.NoDevice, await session.ReprendreAsync());
    }

    [Fact]
    public async Task SeulsLesAppelsDeLApiHorsAuthSontRejouesAvecLeurCorps()
    {
        // Every request gets a 401, and Reprendre counts its calls while always returning true.
        var serveur = new FauxServeur(_ => FauxServeur.Statut(HttpStatusCode.Unauthorized));
        var reprises = 0;
        var http = new HttpClient(new RepriseDeSession(serveur)
        {
            Reprendre = _ => Task.FromResult(++reprises > 0),
        });

        // The auth path and paths outside /api/launcher are never recovered: one request each and
        // no Reprendre call.
        await http.PostAsync(Site + "/api/launcher/auth/connexion", new StringContent("a"));
        await http.GetAsync(Site + "/patchfiles/ver");
        Assert.Equal(0, reprises);

        // This API call is recovered once and replayed: 2 earlier requests plus the failed try and
        // its replay give 4.
        await http.PostAsync(Site + "/api/launcher/bouclier", new StringContent("{\"x\":1}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(1, reprises);
        Assert.Equal(4, serveur.Requetes.Count);
        // The replay carries the original body, so the content is still readable a second time.
        Assert.Equal((HttpMethod.Post, Site + "/api/launcher/bouclier", "{\"x\":1}"), serveur.Requetes[3]);
    }

    [Theory]
    [InlineData("ab", "court")]
    [InlineData("Ab_cd", "caractere")]
    [InlineData("Ab--cd", "tiret")]
    [InlineData("9abc", "lettre")]
    [InlineData("Gardienne-des-Neiges", null)]
    public void LePseudoSuitSesReglesAvantLeSite(string pseudo, string? refus)
    {
        // The rows are "ab" (court), an underscore (caractere), a double hyphen (tiret) and a
        // leading digit (lettre). Only the name with single hyphens between letters passes.
        Assert.Equal(refus, LauncherSession.RefusLocalDuPseudo(pseudo));
    }

    [Fact]
    public async Task LePseudoChoisiSEnregistreEtUnPseudoPrisEstRefuse()
    {
        // The pseudo endpoint answers Pris when the body contains "Pris". Every other path returns
        // a session that has no nickname yet.
        var serveur = new FauxServeur(requete => requete.RequestUri!.AbsolutePath.EndsWith("/pseudo")
            ? FauxServeur.Json(requete.Content!.ReadAsStringAsync().Result.Contains("Pris") ? """{"resultat":"Pris"}""" : """{"resultat":"Libre"}""")
            : FauxServeur.Json("""{"appareil":"j","session":{"sansPseudo":true}}"""));
        var session = await ConnecteeAsync(serveur);

        // The site's Pris becomes the refusal key "pris", and the session still has no nickname.
        Assert.Equal("pris", await session.ChoisirLePseudoAsync("Pris"));
        Assert.True(session.Current!.SansPseudo);
        // A free nickname returns null, clears SansPseudo and becomes the offline nickname.
        Assert.Null(await session.ChoisirLePseudoAsync("Ashkore"));
        Assert.False(session.Current.SansPseudo);
        Assert.Equal("Ashkore", session.PseudoHorsLigne);
    }

    [Fact]
    public async Task LeMotDePasseChangeSelonLeSiteEtSansLuiResteIntact()
    {
        var enLigne = true;
        // Only the password path varies: a site answer while online, and an HttpRequestException
        // once offline.
        var serveur = new FauxServeur(requete => !requete.RequestUri!.AbsolutePath.EndsWith("/motdepasse")
            ? FauxServeur.Json(SessionJson)
            : enLigne ? FauxServeur.Json("""{"resultat":"ActuelIncorrect"}""") : throw new HttpRequestException("hors ligne"));
        var session = await ConnecteeAsync(serveur);

        Assert.Equal(ResultatMotDePasse.ActuelIncorrect, await session.ChangerLeMotDePasseAsync("faux", "nouveau-secret", default));
        enLigne = false;
        // A network failure gives Indisponible instead of throwing.
        Assert.Equal(ResultatMotDePasse.Indisponible, await session.ChangerLeMotDePasseAsync("secret", "nouveau-secret", default));
    }

    [Fact]
    public async Task UneDemandeDAideEnvoieSonContenuEtRapporteLeRefusDuSite()
    {
        var reponse = """{"resultat":"Aucun","reference":"T-9"}""";
        var serveur = new FauxServeur(_ => FauxServeur.Json(reponse));
        var support = new SupportService(Config, serveur.Client());

        var envoi = await support.OuvrirAsync(CategorieTicket.Boutique, "Achat bloqué", "Mon pack n'est pas arrivé.",
            [new ImageJointe("capture.png", [1, 2, 3])]);

        Assert.True(envoi.Ok);
        Assert.Equal("T-9", envoi.Reference);
        var (methode, adresse, corps) = serveur.Requetes[0];
        Assert.Equal((HttpMethod.Post, Site + "/api/launcher/support/tickets"), (methode, adresse));
        // The ticket is sent as multipart form data. The part names categorie and contexte, a part
        // whose whole value is 2, both texts and the image file name must all appear in the body.
        foreach (var attendu in new[] { "categorie", "\r\n\r\n2\r\n", "Achat bloqué", "Mon pack n'est pas arrivé.", "capture.png", "contexte" })
            Assert.Contains(attendu, corps);

        reponse = """{"resultat":"TropDeTicketsOuverts","max":3}""";
        var refus = await support.RepondreAsync("T-9", "Encore moi", []);
        // The refusal and its max of 3 come back as a ReponseSupport value, here for a reply with
        // no images.
        Assert.Equal(new ReponseSupport(RefusSupport.TropDeTicketsOuverts, 3), refus);
    }
}
