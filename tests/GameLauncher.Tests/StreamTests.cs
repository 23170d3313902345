/*
 * Exercises the launcher's streaming features through their public calls: the on-screen settings
 * editor, the site services for the streamer space, screen, draw, counters, chat and stream list,
 * the signed relay announcement, and the sound proxy. Each HTTP test builds a FauxServeur from a
 * function that maps a request to a canned response and hands its Client() to the service. It then
 * checks both the returned values and the recorded Requetes (method, address, body). Deferred or
 * background effects are awaited with Attendre, a bounded poll. The last test talks to the proxy
 * over real loopback TCP sockets.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using GameLauncher.Core;
using GameLauncher.Ui;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>Le streaming : réglages de l'écran, services du site, annonce du relais et proxy son.</summary>
public class StreamTests
{
    /// <summary>
    /// Every expected request address is built from Api, so a change in the API prefix shows up in
    /// all address assertions at once.
    /// </summary>
    private const string Site = "https://site.test";
    private const string Api = Site + "/api/launcher/";

    /// <summary>
    /// Several tests pass an empty site to check that services return null or nothing without
    /// sending any request.
    /// </summary>
    private static LauncherConfig Config(string site = Site) => new() { WebsiteUrl = site };

    private static EcranStream Etat() => new() { Adresse = Site + "/stream/jeton" };

    /// <summary>
    /// Answers every request with a success, for tests that only care about what is sent.
    /// </summary>
    private static FauxServeur Accepte() => new(_ => FauxServeur.Json("""{"ok":true}"""));

    /// <summary>
    /// Polls the condition every 50 ms up to 100 times, about five seconds, and returns silently on
    /// timeout, leaving the caller's next assertion to fail.
    /// </summary>
    private static async Task Attendre(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
    }

    // ------------------------------------------------------------------ réglageur

    [Fact]
    public void LHeureDuBientotEstLaProchaineJamaisPassee()
    {
        // soir has an unspecified kind and is exactly 20:00. "21:00" later that evening stays on
        // the same day, while "20:00" equals the current time and moves to the next day, so an
        // hour equal to now counts as passed.
        var soir = new DateTime(2026, 3, 10, 20, 0, 0);
        Assert.Equal(new DateTime(2026, 3, 10, 21, 0, 0), ReglageurEcran.ProchaineHeure("21:00", soir));
        Assert.Equal(new DateTime(2026, 3, 11, 20, 0, 0), ReglageurEcran.ProchaineHeure("20:00", soir));
        Assert.Equal(DateTimeKind.Local, ReglageurEcran.ProchaineHeure("08:30", soir)!.Value.Kind);
        // "24:00" is not a valid time of day, so no next time exists and the result is null.
        Assert.Null(ReglageurEcran.ProchaineHeure("24:00", soir));
    }

    [Fact]
    public async Task UneRafaleDeRetouchesNEnvoieQueLaDerniere()
    {
        var serveur = Accepte();
        var reglageur = new ReglageurEcran(new EcranStreamService(Config(), serveur.Client()));
        reglageur.Poser(Etat());
        foreach (var objectif in new[] { "a", "ab", "abc" }) reglageur.Modifier(r => r.Objectif = objectif);
        // The three edits arrive in a burst and nothing has been sent yet, so the send is
        // deferred.
        Assert.Empty(serveur.Requetes);

        // Wait for the first send, then 300 ms more, so that any late second send would make
        // Assert.Single fail.
        await Attendre(() => serveur.Requetes.Count > 0);
        await Task.Delay(300);
        var envoi = Assert.Single(serveur.Requetes);
        Assert.Equal(Api + "streamer/ecran", envoi.Adresse);
        // Only the last value, "abc", reaches the site, in a single request to streamer/ecran.
        Assert.Contains("\"objectif\":\"abc\"", envoi.Corps);
    }

    [Fact]
    public async Task EnMaquetteRienNePartAuSite()
    {
        var serveur = Accepte();
        // In mock mode every call stays local: loading reports false, the display and test actions
        // report no error, and after 800 ms the fake server has still seen no request.
        var reglageur = new ReglageurEcran(new EcranStreamService(Config(), serveur.Client())) { Maquette = true };
        Assert.False(await reglageur.ChargerAsync());
        reglageur.Poser(Etat());
        reglageur.Modifier(r => r.Objectif = "x");
        Assert.Null(await reglageur.AfficherAsync("pause"));
        Assert.Null(await reglageur.TesterAsync("follow"));

        await Task.Delay(800);
        Assert.Empty(serveur.Requetes);
        // The local state still takes the displayed screen and the edited goal, so the editor
        // works without a site.
        Assert.Equal(("pause", "x"), (reglageur.Etat!.Affiche, reglageur.Etat.Reglages.Objectif));
    }

    [Fact]
    public async Task BientotEnvoieSesMinutesEtSaFinEnUtc()
    {
        var serveur = Accepte();
        var reglageur = new ReglageurEcran(new EcranStreamService(Config(), serveur.Client()));
        // Before any state is set, showing the "bientot" screen returns the ecran.err.compte key.
        Assert.Equal("ecran.err.compte", await reglageur.AfficherAsync("bientot"));

        var etat = Etat();
        etat.Reglages.HeureBientot = "21:00";
        reglageur.Poser(etat);
        Assert.Null(await reglageur.AfficherAsync("bientot"));

        var adresse = Assert.Single(serveur.Requetes).Adresse;
        // The request carries minutes=5 and a fin parameter holding the end time.
        Assert.StartsWith(Api + "streamer/ecran/affiche?ecran=bientot&minutes=5&fin=", adresse);
        // The fin value is unescaped and parsed with RoundtripKind so that its kind follows the
        // suffix the service wrote. It must come out UTC and equal the next local 21:00 converted
        // to UTC.
        var fin = DateTime.Parse(Uri.UnescapeDataString(adresse.Split("fin=")[1]), null, DateTimeStyles.RoundtripKind);
        Assert.Equal(DateTimeKind.Utc, fin.Kind);
        Assert.Equal(ReglageurEcran.ProchaineHeure("21:00", DateTime.Now)!.Value.ToUniversalTime(), fin);
        Assert.Equal("bientot", reglageur.Etat!.Affiche);
    }

    [Fact]
    public void ChaqueAlerteASonReglageEtLaCopieEnEstDetachee()
    {
        var r = new ReglagesEcran();
        // Alerte maps each of the six names to the matching alert property, so callers can reach
        // an alert by its key.
        Assert.Equal(new[] { r.AlerteFollow, r.AlerteSub, r.AlerteOfferts, r.AlerteKicks, r.AlerteMonte, r.AlerteDebloque },
            new[] { "follow", "sub", "offerts", "kicks", "monte", "debloque" }.Select(r.Alerte));

        // Copie detaches the copy: changing an alert volume and the goal on the copy leaves the
        // original at volume 80 with an empty goal, while the copy keeps the default sound.
        var copie = r.Copie();
        copie.Alerte("sub").Volume = 10;
        copie.Objectif = "autre";
        Assert.Equal((80, ""), (r.AlerteSub.Volume, r.Objectif));
        Assert.Equal((10, 16062), (copie.AlerteSub.Volume, copie.AlerteSub.Son));
    }

    // ------------------------------------------------------------------ services du site

    [Fact]
    public async Task LEspaceStreamerSeLitEtUnCodeNeSeCreeQueSurLaParoleDuSite()
    {
        // GET requests receive the streamer space; POST requests receive a refusal carrying a
        // message key.
        var serveur = new FauxServeur(req => FauxServeur.Json(req.Method == HttpMethod.Get
            ? """{"streamer":{"chaine":"marlowin","semaine":{"budget":500,"reste":200},"codes":[{"id":5,"code":"K7Q2M9"}]}}"""
            : """{"ok":false,"message":"streamer.creer.err.budget"}"""));
        var earn = new EarnService(Config(), serveur.Client());

        var espace = (await earn.GetEspaceStreamerAsync())!.Streamer;

        Assert.Equal(("marlowin", 200, "K7Q2M9"), (espace.Chaine, espace.Semaine!.Reste, espace.Codes[0].Code));
        // A refused creation returns the site's message key instead of a code; the amount travels
        // as the montant query parameter.
        Assert.Equal("streamer.creer.err.budget", await earn.CreerCodeMonnaieAsync(300));
        Assert.Equal([Api + "streamer", Api + "streamer/codes/monnaie?montant=300"], serveur.Requetes.Select(r => r.Adresse));
    }

    [Fact]
    public async Task LEcranEtLeTirageNeSeLisentQueDepuisLApi()
    {
        // A response whose RequestMessage points at /connexion looks like a redirect to a page
        // outside the API. The service gives it the same (null, false) result as the 401 before
        // it.
        var redirige = FauxServeur.Json("{}");
        redirige.RequestMessage = new HttpRequestMessage(HttpMethod.Get, Site + "/connexion");
        // Responses are dequeued one per request, in order, so the five calls below must happen in
        // exactly this order.
        var reponses = new Queue<HttpResponseMessage>(
        [
            FauxServeur.Json("""{"ecran":{"affiche":"pause","reglages":{"objectif":"Niveau 200","alerteSub":{"son":16011}}}}"""),
            FauxServeur.Statut(HttpStatusCode.Unauthorized),
            redirige,
            FauxServeur.Json("""{"tirage":{"numero":4,"mot":"orig","etat":"tire","gagnant":"Kaelis"}}"""),
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>", Encoding.UTF8, "text/html") },
        ]);
        var serveur = new FauxServeur(_ => reponses.Dequeue());
        var service = new EcranStreamService(Config(), serveur.Client());

        // The first read decodes the nested settings, including an alert sound, and reports the
        // screen as known.
        var (ecran, connu) = await service.LireAsync();
        Assert.True(connu);
        Assert.Equal(("pause", "Niveau 200", 16011), (ecran!.Affiche, ecran.Reglages.Objectif, ecran.Reglages.AlerteSub.Son));
        Assert.Equal(((EcranStream?)null, false), await service.LireAsync());
        Assert.Equal(((EcranStream?)null, false), await service.LireAsync());
        var tirage = await service.TirageAsync();
        Assert.Equal(("orig", "tire", "Kaelis"), (tirage!.Mot, tirage.Etat, tirage.Gagnant));
        // An HTML body with status 200 is not accepted as a draw, so the result is null.
        Assert.Null(await service.TirageAsync());
        Assert.Equal([Api + "streamer/ecran", Api + "streamer/ecran", Api + "streamer/ecran", Api + "streamer/tirage", Api + "streamer/tirage"],
            serveur.Requetes.Select(r => r.Adresse));
    }

    [Fact]
    public async Task LesActionsDeLEcranRendentLErreurDuSite()
    {
        // The fake routes on the path, and any other path gets a 500.
        var serveur = new FauxServeur(req => req.RequestUri!.AbsolutePath switch
        {
            "/api/launcher/streamer/ecran/nouvelle-adresse" => FauxServeur.Json("""{"ok":true,"adresse":"https://site.test/stream/neuf"}"""),
            "/api/launcher/streamer/ecran/tester" => FauxServeur.Json("""{"ok":false,"message":"ecran.err.trop"}"""),
            "/api/launcher/streamer/tirage/lancer" => FauxServeur.Json("""{"ok":true}"""),
            _ => FauxServeur.Statut(HttpStatusCode.InternalServerError),
        });
        var service = new EcranStreamService(Config(), serveur.Client());

        // Returns an (error, address) pair: here no error and the new address.
        Assert.Equal(((string?)null, (string?)"https://site.test/stream/neuf"), await service.NouvelleAdresseAsync());
        Assert.Equal("ecran.err.trop", await service.TesterAsync("follow"));
        Assert.Null(await service.LancerTirageAsync("orig", 500, 120));
        // The 500 on tirer is reported as the ecran.err.reseau key, not as a site message.
        Assert.Equal("ecran.err.reseau", await service.ActionDuTirageAsync("tirer"));
        // The draw parameters travel in the query string: word, prize and duration in seconds.
        Assert.Equal(
        [
            Api + "streamer/ecran/nouvelle-adresse", Api + "streamer/ecran/tester?quoi=follow",
            Api + "streamer/tirage/lancer?mot=orig&lot=500&secondes=120", Api + "streamer/tirage/tirer",
        ], serveur.Requetes.Select(r => r.Adresse));
    }

    [Fact]
    public async Task LesImagesPortentLeurTypeEtLHorsLigneVeutDuJpeg()
    {
        var types = new List<string?>();
        // POST uploads record their content type. GET requests return an image only when the query
        // holds code=true, and plain JSON otherwise.
        var serveur = new FauxServeur(req =>
        {
            if (req.Method == HttpMethod.Post)
            {
                types.Add(req.Content!.Headers.ContentType?.MediaType);
                return FauxServeur.Json("""{"ok":true,"adresse":"/media/fonds/1.jpg"}""");
            }
            if (!req.RequestUri!.Query.Contains("code=true")) return FauxServeur.Json("{}");
            var jpeg = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([0xFF, 0xD8, 0xFF]) };
            jpeg.Content.Headers.ContentType = new("image/jpeg");
            return jpeg;
        });
        var service = new EcranStreamService(Config(), serveur.Client());

        // Bytes starting with FF D8 FF are sent as image/jpeg, and those starting with the PNG
        // signature as image/png.
        Assert.Equal(((string?)null, (string?)"/media/fonds/1.jpg"), await service.EnvoyerFondAsync([0xFF, 0xD8, 0xFF, 0xE0]));
        await service.EnvoyerFondAsync([0x89, 0x50, 0x4E, 0x47]);
        Assert.Equal(["image/jpeg", "image/png"], types);

        var reglages = new ReglagesEcran { ImageHoraires = false, JoursDeLive = "1245", PlagesDeLive = "9-12" };
        // The settings become query parameters: code from ImageCode, horaires from ImageHoraires,
        // and the days and ranges strings as given.
        Assert.Equal([0xFF, 0xD8, 0xFF], await service.ImageHorsLigneAsync(reglages));
        Assert.Equal(Api + "streamer/image-hors-ligne?code=true&horaires=false&jours=1245&plages=9-12", serveur.Requetes[^1].Adresse);
        reglages.ImageCode = false;
        // Without the code flag the fake answers with JSON instead of an image, and the service
        // returns null.
        Assert.Null(await service.ImageHorsLigneAsync(reglages));

        // Sound addresses are built from the site root; with no site there is no address.
        Assert.Equal(new Uri(Site + "/media/ecran-stream/sons/16011.mp3"), service.AdresseDuSon(16011));
        Assert.Null(new EcranStreamService(Config(""), serveur.Client()).AdresseDuSon(16011));
    }

    [Fact]
    public async Task LesCompteursPassentParLeurCheminEtLeurCorps()
    {
        // POST always succeeds, a GET on /chercher returns search results, and any other GET
        // returns the counter list.
        var serveur = new FauxServeur(req => req.Method == HttpMethod.Post ? FauxServeur.Json("""{"ok":true}""")
            : req.RequestUri!.AbsolutePath.EndsWith("/chercher")
                ? FauxServeur.Json("""{"resultats":[{"genre":"boss","id":147,"nom":"Bouftou Royal","deja":true}]}""")
                : FauxServeur.Json("""{"compteurs":[{"id":3,"genre":"manuel","nom":"Exo","valeur":2}]}"""));
        var service = new CompteursStreamService(Config(), serveur.Client());

        // A counter whose genre is "manuel" reads as manual.
        Assert.True(Assert.Single((await service.LireAsync())!).Manuel);
        Assert.True(Assert.Single(await service.ChercherAsync("boss", "bouf")).Deja);
        Assert.Null(await service.AjouterAsync("manuel", 0, "Exo", "icone", 78055));
        Assert.Null(await service.ModifierAsync(3, ajout: -1));
        Assert.Null(await service.RemettreAZeroAsync(3));
        Assert.Null(await service.RetirerAsync(3));
        // GET requests carry the interface language code and no body. ModifierAsync serializes
        // every optional field it was not given as null; here only ajout is set.
        Assert.Equal(
        [
            $"GET {Api}streamer/compteurs?langue={Loc.Code} ",
            $"GET {Api}streamer/compteurs/chercher?genre=boss&texte=bouf&langue={Loc.Code} ",
            $$"""POST {{Api}}streamer/compteurs {"genre":"manuel","refId":0,"nom":"Exo","iconeGenre":"icone","iconeId":78055}""",
            $$"""POST {{Api}}streamer/compteurs/3 {"visible":null,"portee":null,"valeur":null,"ajout":-1}""",
            $"POST {Api}streamer/compteurs/3/zero ",
            $"POST {Api}streamer/compteurs/3/retirer ",
        ], serveur.Requetes.Select(r => $"{r.Methode} {r.Adresse} {r.Corps}"));
    }

    [Fact]
    public async Task UnSiteMuetOuQuiRefuseDonneNulRienOuSonMessage()
    {
        // Reads hit a 502, while writes get a refusal message.
        var serveur = new FauxServeur(req => req.Method == HttpMethod.Post
            ? FauxServeur.Json("""{"ok":false,"message":"compteurs.err.plein"}""")
            : FauxServeur.Statut(HttpStatusCode.BadGateway));
        var service = new CompteursStreamService(Config(), serveur.Client());

        // A failed read gives null for the list but an empty collection for a search.
        Assert.Null(await service.LireAsync());
        Assert.Empty(await service.ChercherAsync("boss", "bouf"));
        Assert.Equal("compteurs.err.plein", await service.AjouterAsync("boss", 147));
        // With no site the service returns null without sending anything, so the count stays at
        // the three calls above.
        Assert.Null(await new CompteursStreamService(Config(""), serveur.Client()).LireAsync());
        Assert.Equal(3, serveur.Requetes.Count);
    }

    [Fact]
    public async Task LeChatDUnLiveSeLitApresSonCurseurEtUnMessageRefuseRendLaCleDuSite()
    {
        var refuse = false;
        var serveur = new FauxServeur(r => r.Method == HttpMethod.Get
            ? FauxServeur.Json("""{"messages":[{"auteur":"Kraz","texte":"salut"}],"dernier":12}""")
            : FauxServeur.Json(refuse ? """{"ok":false,"message":"streams.chat.err.kick"}""" : """{"ok":true}"""));
        var service = new EarnService(Config(), serveur.Client());

        // The second read passes the cursor returned by the first, 12, as the apres parameter.
        var chat = await service.LireChatAsync("kraz", 0);
        await service.LireChatAsync("kraz", chat.Dernier);
        Assert.Equal(("Kraz", "salut", 12L), (chat.Messages[0].Auteur, chat.Messages[0].Texte, chat.Dernier));
        Assert.Equal([Api + "streams/kraz/chat?apres=0", Api + "streams/kraz/chat?apres=12"],
            serveur.Requetes.Select(q => q.Adresse));

        Assert.Null(await service.EcrireChatAsync("kraz", "bonjour"));
        // Sending posts the text as a JSON object under "message"; it is the third recorded
        // request, after the two reads.
        Assert.Equal("{\"message\":\"bonjour\"}", serveur.Requetes[2].Corps);
        refuse = true;
        // With refuse set, the site's refusal key is returned as is.
        Assert.Equal("streams.chat.err.kick", await service.EcrireChatAsync("kraz", "bonjour"));
    }

    [Fact]
    public async Task SeulsLesStreamsKickNommesSontGardesEtRecomptes()
    {
        var serveur = new FauxServeur(_ => FauxServeur.Json("""
            {"enDirect":3,"streams":[
              {"nom":"Marlowin","adresse":"https://kick.com/marlowin","enDirect":true,"image":"","langues":["fr"]},
              {"nom":"Ailleurs","adresse":"https://twitch.tv/ailleurs","enDirect":true,"image":"","langues":[]},
              {"nom":"","adresse":"https://kick.com/anonyme","enDirect":true,"image":"","langues":[]},
              {"nom":"Autre","adresse":"https://kick.com/autre","enDirect":false,"image":"","langues":["en"],"chaine":"autre"}]}
            """));
        var lus = await new StreamsService(Config(), serveur.Client()).GetAsync();

        // Only Kick addresses with a non-empty name are kept, so Ailleurs and the unnamed entry
        // drop out. The live count is recomputed from the kept entries, giving 1 instead of the
        // site's 3.
        Assert.Equal(1, lus!.EnDirect);
        Assert.Equal(["Marlowin", "Autre"], lus.Streams.Select(s => s.Nom));
        Assert.Equal(Api + "streams", Assert.Single(serveur.Requetes).Adresse);
        Assert.Null(await new StreamsService(Config(""), serveur.Client()).GetAsync());
    }

    [Fact]
    public async Task DesStreamsInjoignablesNeSeSignalentQuUneFoisDeSuite()
    {
        var panne = true;
        var serveur = new FauxServeur(_ => panne ? FauxServeur.Statut(HttpStatusCode.ServiceUnavailable)
            : FauxServeur.Json("""{"enDirect":0,"streams":[]}"""));
        var service = new StreamsService(Config(), serveur.Client());
        // Counts the occurrences of the log message. The baseline is taken first because the log
        // file can already hold entries from earlier runs.
        int Signalements() => File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile).Split("Streams injoignables").Length - 1 : 0;
        var avant = Signalements();

        Assert.Null(await service.GetAsync());
        // Two failures in a row add a single log line.
        Assert.Null(await service.GetAsync());
        Assert.Equal(avant + 1, Signalements());
        panne = false;
        // A success in between rearms the report, so the next failure logs again.
        Assert.NotNull(await service.GetAsync());
        panne = true;
        Assert.Null(await service.GetAsync());
        Assert.Equal(avant + 2, Signalements());
    }

    // ------------------------------------------------------------------ relais et son

    [Fact]
    public void LAnnonceDuRelaisNePasseQueSigneeParLaCle()
    {
        // A fresh P-256 key signs the announcement, and its public part is passed as base64
        // SubjectPublicKeyInfo.
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publique = Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo());
        var empreinte = new string('a', 64);
        var defi = AnnonceDuRelais.NouveauDefi();
        // The signed text joins a fixed label, the challenge, the address and the fingerprint with
        // newlines. It is signed over SHA-256 in the fixed-field r||s format.
        var signature = Convert.ToBase64String(cle.SignData(
            Encoding.UTF8.GetBytes($"annonce-du-relais-1\n{defi}\n192.0.2.10\n{empreinte}"),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

        Assert.Equal(new RelaisDuJeu("192.0.2.10", empreinte), AnnonceDuRelais.Verifier(publique, defi,
            new ReponseRelais { Adresse = "192.0.2.10", Empreinte = empreinte, Signature = signature }));
        // La même signature pour une autre adresse ne vaut rien.
        Assert.Null(AnnonceDuRelais.Verifier(publique, defi,
            new ReponseRelais { Adresse = "192.0.2.11", Empreinte = empreinte, Signature = signature }));
    }

    [Fact]
    public async Task LeProxySonRelaieLeJeuEtDiffuseLeMoteur()
    {
        // Start must succeed before RegPort and ClientPort are used: the engine registers on one
        // port and game clients connect on the other.
        using var proxy = new SoundProxy();
        Assert.True(proxy.Start());
        using var moteur = await Connecter(proxy.RegPort);
        await Task.Delay(500);   // le moteur est pris avant le premier client
        using var second = await Connecter(proxy.ClientPort);
        using var premier = await Connecter(proxy.ClientPort);

        // A client's message is relayed unchanged to the engine; 15 is its exact byte length.
        premier.Send(Encoding.UTF8.GetBytes("sayHello(42,7)|"));
        Assert.Equal("sayHello(42,7)|", await Lire(moteur, 15));
        // A message from the engine reaches both clients, 20 bytes each.
        moteur.Send(Encoding.UTF8.GetBytes("main_client_is():42|"));
        Assert.Equal("main_client_is():42|", await Lire(premier, 20));
        Assert.Equal("main_client_is():42|", await Lire(second, 20));
        // MainClientId is taken from the engine's main_client_is message, so the test waits until
        // it is set.
        await Attendre(() => proxy.MainClientId == 42);
        Assert.Equal(42, proxy.MainClientId);
    }

    private static async Task<Socket> Connecter(int port)
    {
        // Opens an IPv4 TCP connection to the loopback address.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        await socket.ConnectAsync(IPAddress.Loopback, port);
        return socket;
    }

    private static async Task<string> Lire(Socket socket, int octets)
    {
        var tampon = new byte[octets];
        using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // Keeps reading until the requested number of bytes arrive, stops early when the peer
        // closes, and gives up with a cancellation after five seconds.
        for (int lu = 0, n; lu < octets; lu += n)
            if ((n = await socket.ReceiveAsync(tampon.AsMemory(lu), SocketFlags.None, delai.Token)) == 0)
                break;
        // Unfilled bytes stay zero and are trimmed, so a short read shows up as a shorter string.
        return Encoding.UTF8.GetString(tampon).TrimEnd('\0');
    }
}
