using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using GameLauncher.Core;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>Le client du jeu : mise à jour classique et réparation, client TS, langue, config, différentiel du launcher.</summary>
public class ClientTests
{
    // --- Client classique ---------------------------------------------------------------------------------

    static string Md5(string texte) => Manifest.ComputeMd5OfString(texte);

    static byte[] Gzip(string texte)
    {
        using var sortie = new MemoryStream();
        using (var gzip = new GZipStream(sortie, CompressionMode.Compress)) gzip.Write(Encoding.UTF8.GetBytes(texte));
        return sortie.ToArray();
    }

    static string RacineVide()
    {
        if (Directory.Exists(Paths.Root)) Directory.Delete(Paths.Root, recursive: true);
        Directory.CreateDirectory(Paths.Root);
        return Paths.Root;
    }

    static Task<UpdateResult> MettreAJourAsync(FauxServeur serveur, bool profonde = false) =>
        new UpdateService(new LauncherConfig { UpdateBaseUrl = "http://maj.test/patchfiles/" }, serveur.Client())
            .RunAsync(new Progress<UpdateProgress>(), profonde);

    [Fact]
    public async Task LeClientClassiqueSuitLeManifesteDuServeur()
    {
        var racine = RacineVide();
        File.WriteAllText(Path.Combine(racine, "garde.txt"), "garde");
        File.WriteAllText(Path.Combine(racine, "change.txt"), "ancien");
        File.WriteAllText(Path.Combine(racine, "vieux.txt"), "vieux");
        var envois = 0;
        var serveur = new FauxServeur(r => r.RequestUri!.AbsolutePath switch
        {
            "/patchfiles/ver" => new HttpResponseMessage { Content = new ByteArrayContent(Gzip("2\n")) },
            "/patchfiles/VerComp.dat" => FauxServeur.Json(
                $"// liste\ngarde.txt,{Md5("garde")},5\nchange.txt,{Md5("nouveau")},7\n-vieux.txt,0,0\n../dehors.txt,{Md5("x")},1\n"),
            // Le premier envoi est abîmé : son MD5 est faux, le fichier est redemandé.
            "/patchfiles/change.txt" => new HttpResponseMessage { Content = new ByteArrayContent(Gzip(++envois == 1 ? "nouveaX" : "nouveau")) },
            _ => FauxServeur.Statut(HttpStatusCode.NotFound),
        });

        var bilan = await MettreAJourAsync(serveur);

        Assert.Equal((1, 1), (bilan.Updated, bilan.Deleted));
        Assert.Empty(bilan.Failed);
        Assert.Equal("nouveau", File.ReadAllText(Path.Combine(racine, "change.txt")));
        Assert.False(File.Exists(Path.Combine(racine, "vieux.txt")));
        Assert.Equal(2, envois);
        Assert.DoesNotContain(serveur.Requetes, q => q.Adresse.Contains("garde") || q.Adresse.Contains("dehors"));
        Assert.False(File.Exists(Path.Combine(racine, "..", "dehors.txt")));
        Assert.Equal("2", File.ReadAllText(Paths.LocalVersion));
    }

    [Fact]
    public async Task LaReparationRelitLeDisqueQueLeManifesteLocalCroitBon()
    {
        var racine = RacineVide();
        var serveur = new FauxServeur(r => r.RequestUri!.AbsolutePath switch
        {
            "/patchfiles/ver" => FauxServeur.Json("1"),
            "/patchfiles/VerComp.dat" => FauxServeur.Json($"jeu.dat,{Md5("bon")},3\n"),
            _ => new HttpResponseMessage { Content = new ByteArrayContent(Gzip("bon")) },
        });
        await MettreAJourAsync(serveur);
        File.WriteAllText(Path.Combine(racine, "jeu.dat"), "mal"); // même taille : seul le MD5 le voit

        Assert.True((await MettreAJourAsync(serveur)).UpToDate);
        var reparation = await MettreAJourAsync(serveur, profonde: true);

        Assert.Equal(1, reparation.Updated);
        Assert.Equal("bon", File.ReadAllText(Path.Combine(racine, "jeu.dat")));
    }

    [Fact]
    public async Task LeVerificateurDeFondCompareLaVersionPublieeALaVersionLocale()
    {
        File.WriteAllText(Path.Combine(RacineVide(), "ver.local"), "1\n");
        var publiee = "2";
        var serveur = new FauxServeur(r => publiee is null ? throw new HttpRequestException("site injoignable")
            : r.RequestUri!.AbsolutePath == "/patchfiles/ver" ? FauxServeur.Json(publiee + "\n") : FauxServeur.Statut(HttpStatusCode.NotFound));
        var service = new UpdateService(new LauncherConfig { UpdateBaseUrl = "http://maj.test/patchfiles/" }, serveur.Client());

        Assert.Equal(("2", "1"), (await service.TryFetchRemoteVersionAsync(), service.LireVersionLocale()));
        publiee = "1";
        Assert.Equal(service.LireVersionLocale(), await service.TryFetchRemoteVersionAsync());
        publiee = null;
        Assert.Null(await service.TryFetchRemoteVersionAsync());
    }

    [Fact]
    public async Task LesActualitesSeLisentDansLaLangueChoisieEtRetombentEnFrancais()
    {
        var serveur = new FauxServeur(_ => FauxServeur.Json(
            """{"news":[{"date":"1 mai","title":"Mise à jour","body":"Texte","traductions":{"en":{"title":"Update","body":" "}}}]}"""));
        var config = new LauncherConfig { LauncherManifestUrl = "http://maj.test/launcher/launcher.json" };

        var actualite = Assert.Single((await new ManifestService(config, serveur.Client()).GetAsync())!.News);
        actualite.Langue = "en";
        Assert.Equal(("1 mai", "Update", "Texte"), (actualite.DateAffichee, actualite.TitreAffiche, actualite.CorpsAffiche));
        actualite.Langue = "es";
        Assert.Equal("Mise à jour", actualite.TitreAffiche);
    }

    [Fact]
    public void LeManifesteIgnoreLesLignesInexploitablesEtLesCheminsHorsDuJeu()
    {
        var manifeste = Manifest.Parse(
            Manifest.EnTeteVerifie + "\napp\\A.swf,ABC,10\n-vieux.txt,0,0\n../x,a,1\nC:/x,a,1\n/y/../../z,a,1\nsans-taille,a\nmal,a,dix\n");

        Assert.True(manifeste.ContenuVerifie);
        Assert.Equal(["-vieux.txt", "app/A.swf"], manifeste.Entries.Select(e => e.Path).Order());
        Assert.Equal("abc", manifeste.Find("APP/a.swf")!.Md5);
        Assert.True(manifeste.Find("-vieux.txt")!.IsDeletion);
        Assert.False(Manifest.Parse("a,b,1").ContenuVerifie);
    }

    // --- Client TS ----------------------------------------------------------------------------------------

    /// <summary>Un fichier d'un lot, et s'il est publié comprimé en Brotli.</summary>
    record Fichier(string Chemin, string Contenu, bool Brotli = false);

    /// <summary>Une publication du client TS, servie comme le fait la poste : manifeste, index, données.</summary>
    sealed class Publication
    {
        public readonly Dictionary<string, byte[]> Objets = [];

        public Publication(string version, params (string Famille, Fichier[] Fichiers)[] lots)
        {
            var manifeste = new List<object>();
            foreach (var (famille, fichiers) in lots)
            {
                var donnees = new MemoryStream();
                var entrees = new List<object[]>();
                foreach (var f in fichiers.OrderBy(f => f.Chemin, StringComparer.Ordinal))
                {
                    var brut = Encoding.UTF8.GetBytes(f.Contenu);
                    var charge = f.Brotli ? Brotli(brut) : brut;
                    entrees.Add([f.Chemin, brut.Length, FormatClientTs.EmpreinteDe(brut), donnees.Length, charge.Length, f.Brotli ? 1 : 0]);
                    donnees.Write(charge);
                }
                var id = FormatClientTs.IdentiteDuLot(famille, entrees.Select(e => ((string)e[0], (long)(int)e[1], (string)e[2])));
                var lot = donnees.ToArray();
                var cleDonnees = Publier("lots/{0}.lot", lot);
                var index = Brotli(JsonSerializer.SerializeToUtf8Bytes(new
                {
                    format = 1, id, famille, donnees = new { cle = cleDonnees, octets = lot.Length }, entrees,
                }));
                manifeste.Add(new
                {
                    id, famille, fichiers = fichiers.Length, taille = lot.Length,
                    index = new { cle = Publier("index/{0}.idx", index), octets = index.Length },
                    donnees = new { cle = cleDonnees, octets = lot.Length },
                });
            }
            Objets["manifeste.json"] = JsonSerializer.SerializeToUtf8Bytes(new { format = 1, version, publieLe = "2026-01-01", lots = manifeste });
        }

        string Publier(string modele, byte[] octets)
        {
            var cle = FormatClientTs.Sha256(octets);
            Objets[string.Format(modele, cle)] = octets;
            return cle;
        }

        static byte[] Brotli(byte[] octets)
        {
            using var sortie = new MemoryStream();
            using (var b = new BrotliStream(sortie, CompressionLevel.Optimal)) b.Write(octets);
            return sortie.ToArray();
        }

        /// <summary>Sert ses objets, entiers ou par plage (206), sous <c>/client-ts/</c>.</summary>
        public HttpResponseMessage Repondre(HttpRequestMessage requete)
        {
            var chemin = requete.RequestUri!.AbsolutePath["/client-ts/".Length..];
            if (!Objets.TryGetValue(chemin, out var octets)) return FauxServeur.Statut(HttpStatusCode.NotFound);
            if (requete.Headers.Range?.Ranges.Single() is not { } plage)
                return new HttpResponseMessage { Content = new ByteArrayContent(octets) };
            var morceau = octets[(int)plage.From!.Value..((int)plage.To!.Value + 1)];
            return new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(morceau) };
        }
    }

    static string DossierTs() => Directory.CreateTempSubdirectory("client-ts-").FullName;

    static Task<BilanClientTs> MettreAJourTsAsync(string racine, FauxServeur serveur, FauxServeur? relais = null,
                                                  Func<int, string, OperationDePose, Task>? surOperation = null) =>
        MiseAJourClientTs.MettreAJourAsync(new OptionsClientTs
        {
            Racine = racine,
            Base = new Uri("http://maj.test/client-ts/"),
            Http = serveur.Client(),
            Relais = relais is null ? null : new SourceDuRelais(new Uri("https://relais.test/client-ts/"), relais.Client()),
            Acces = () => "jeton",
            Essais = 1,
            SurOperation = surOperation,
        }, CancellationToken.None);

    static readonly Fichier[] Assets =
        [new("assets/carte.json", "{\"carte\":1}", Brotli: true), new("assets/b.txt", "bbbb"), new("assets/c.txt", "cccc")];

    [Fact]
    public async Task LeClientTsSePoseEnEntierPuisNeRecoitQueCeQuiChange()
    {
        var racine = DossierTs();
        var v1 = new Publication("1", ("jeu", [new("jeu.exe", "exe v1"), new("vieux.txt", "v")]), ("assets", Assets));
        var serveur = new FauxServeur(v1.Repondre);

        var pose = await MettreAJourTsAsync(racine, serveur);

        Assert.Equal((2, 0, 5), (pose.LotsEntiers, pose.LotsPartiels, pose.Ecrits));
        Assert.Equal("exe v1", File.ReadAllText(Path.Combine(racine, "jeu.exe")));
        // Un asset Brotli reste comprimé sur le disque, sous .br.
        Assert.False(File.Exists(Path.Combine(racine, "assets/carte.json")));
        Assert.Equal("{\"carte\":1}", new StreamReader(new BrotliStream(
            File.OpenRead(Path.Combine(racine, "assets/carte.json.br")), CompressionMode.Decompress)).ReadToEnd());
        Assert.Equal("1", MiseAJourClientTs.VersionInstallee(racine));
        Assert.All(serveur.Requetes, q => Assert.StartsWith("http://maj.test/client-ts/", q.Adresse));

        Assert.True((await MettreAJourTsAsync(racine, serveur)).DejaAJour);

        // Un seul fichier change sur trois dans les assets : seule sa plage est demandée.
        var v2 = new Publication("2", ("jeu", [new("jeu.exe", "exe v1")]), ("assets", [.. Assets[..2], new("assets/c.txt", "CCCC")]));
        var serveur2 = new FauxServeur(v2.Repondre);
        var suite = await MettreAJourTsAsync(racine, serveur2);

        Assert.Equal((0, 1, 1, 1), (suite.LotsEntiers, suite.LotsPartiels, suite.Ecrits, suite.Supprimes));
        Assert.Equal("CCCC", File.ReadAllText(Path.Combine(racine, "assets/c.txt")));
        Assert.False(File.Exists(Path.Combine(racine, "vieux.txt")));
        Assert.Equal(4, suite.OctetsTelecharges);
        Assert.Equal("2", MiseAJourClientTs.VersionInstallee(racine));
    }

    [Fact]
    public async Task UnLotFauxSurLaPublicationVientDuRelais()
    {
        var racine = DossierTs();
        var publication = new Publication("1", ("assets", Assets));
        var abimee = new Publication("1", ("assets", Assets));
        var lot = abimee.Objets.Keys.Single(k => k.StartsWith("lots/"));
        abimee.Objets[lot] = [.. abimee.Objets[lot].Select(o => (byte)(o ^ 1))];
        var relais = new FauxServeur(publication.Repondre);

        var bilan = await MettreAJourTsAsync(racine, new FauxServeur(abimee.Repondre), relais);

        Assert.Equal(3, bilan.Ecrits);
        Assert.Contains(relais.Requetes, q => q.Adresse.EndsWith(lot));
        Assert.Equal("bbbb", File.ReadAllText(Path.Combine(racine, "assets/b.txt")));
        // Sans relais, la même publication abîmée est refusée, et rien n'est posé.
        var seule = DossierTs();
        var erreur = await Assert.ThrowsAsync<ErreurDeMiseAJour>(() => MettreAJourTsAsync(seule, new FauxServeur(abimee.Repondre)));
        Assert.Equal(RaisonDEchec.Empreinte, erreur.Raison);
        Assert.False(File.Exists(Path.Combine(seule, "assets/b.txt")));
        // Reçu en entier, un lot dont seul un fichier déjà en place est abîmé n'a pas sa clé : il est refusé aussi.
        var enPartie = DossierTs();
        Directory.CreateDirectory(Path.Combine(enPartie, "assets"));
        File.WriteAllText(Path.Combine(enPartie, "assets/c.txt"), "cccc");
        // Le lot range b.txt, c.txt puis carte.json : l'octet 7 est le dernier de c.txt.
        abimee.Objets[lot] = [.. publication.Objets[lot]];
        abimee.Objets[lot][7] ^= 1;
        erreur = await Assert.ThrowsAsync<ErreurDeMiseAJour>(() => MettreAJourTsAsync(enPartie, new FauxServeur(abimee.Repondre)));
        Assert.Equal(RaisonDEchec.Empreinte, erreur.Raison);
    }

    [Fact]
    public async Task UnePoseCoupeeEnRouteEstAcheveeAuPassageSuivant()
    {
        var racine = DossierTs();
        var serveur = new FauxServeur(new Publication("1", ("assets", Assets)).Repondre);
        await Assert.ThrowsAsync<IOException>(() => MettreAJourTsAsync(racine, serveur,
            surOperation: (i, _, _) => i == 1 ? throw new IOException("coupure") : Task.CompletedTask));
        Assert.Null(MiseAJourClientTs.VersionInstallee(racine));

        var reprise = await MettreAJourTsAsync(racine, serveur);

        Assert.Equal(RecuperationClientTs.Achevee, reprise.Recuperation);
        Assert.Equal("1", MiseAJourClientTs.VersionInstallee(racine));
        Assert.Equal("cccc", File.ReadAllText(Path.Combine(racine, "assets/c.txt")));
        // Rien n'a été retéléchargé : les fichiers attendaient déjà, vérifiés.
        Assert.Single(serveur.Requetes, q => q.Adresse.Contains("/lots/"));
    }

    [Fact]
    public void LeFormatTsRefuseLesCheminsLesIndexEtLesManifestesDouteux()
    {
        Assert.Equal("a/b.txt", FormatClientTs.NormaliserChemin("a\\b.txt"));
        foreach (var chemin in new[] { "../x", "aux.txt", "a/b.", "c:x" })
            Assert.Equal(RaisonDEchec.Chemin, Assert.Throws<ErreurDeMiseAJour>(() => FormatClientTs.NormaliserChemin(chemin)).Raison);

        var publication = new Publication("1", ("assets", Assets));
        var manifeste = FormatClientTs.LireManifeste(Encoding.UTF8.GetString(publication.Objets["manifeste.json"]));
        var lot = manifeste.Lots.Single();
        var index = publication.Objets[FormatClientTs.CheminDeLIndex(lot.Index.Cle)];
        Assert.Equal(3, FormatClientTs.LireIndex(index, lot).Entrees.Count);
        Assert.Equal(RaisonDEchec.Empreinte, Assert.Throws<ErreurDeMiseAJour>(() =>
            FormatClientTs.LireIndex([.. index[..^1], (byte)(index[^1] ^ 1)], lot)).Raison);
        // Un index qui dit vrai sur ses octets mais pas sur la famille du lot annoncé.
        Assert.Equal(RaisonDEchec.Empreinte, Assert.Throws<ErreurDeMiseAJour>(() =>
            FormatClientTs.LireIndex(index, lot with { Famille = "autre" })).Raison);

        var texte = Encoding.UTF8.GetString(publication.Objets["manifeste.json"]);
        var manifesteAvecDoublon = texte.Replace("\"lots\":[", "\"lots\":[" + JsonSerializer.Serialize(new
            { id = lot.Id, famille = "x", fichiers = 1, taille = 1, index = new { cle = lot.Index.Cle, octets = 1 }, donnees = new { cle = lot.Donnees.Cle, octets = 1 } }) + ",");
        Assert.Throws<ErreurDeMiseAJour>(() => FormatClientTs.LireManifeste(manifesteAvecDoublon));
        Assert.Throws<ErreurDeMiseAJour>(() => FormatClientTs.LireManifeste(texte.Replace("\"format\":1", "\"format\":2")));
    }

    // --- Langue du client ---------------------------------------------------------------------------------

    /// <summary>Un fichier de langue .d2i réduit à sa table : un seul texte, d'identifiant <paramref name="id"/>.</summary>
    static byte[] FichierDeLangue(int id) =>
        [0, 0, 0, 4, 0, 0, 0, 9, (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id, 0, 0, 0, 0, 0];

    [Fact]
    public void LaLangueNeChangeQueLaLigneDeLaLangueEtRetombeEnFrancaisSansVraisTextes()
    {
        var app = Directory.CreateTempSubdirectory("app-").FullName;
        var i18n = Directory.CreateDirectory(Path.Combine(app, "data", "i18n")).FullName;
        File.WriteAllBytes(Path.Combine(i18n, "i18n_en.d2i"), FichierDeLangue(1_000_001));
        File.WriteAllBytes(Path.Combine(i18n, "i18n_es.d2i"), FichierDeLangue(12));
        var config = "<Config>\n  <entry key=\"lang.current\">fr</entry>\n  <entry key=\"ecran\">1920</entry>\n</Config>";
        File.WriteAllText(Path.Combine(app, "config.xml"), config);

        Assert.True(ClientLanguage.Appliquer(app, "en"));
        Assert.Equal(config.Replace(">fr<", ">en<"), File.ReadAllText(Path.Combine(app, "config.xml")));
        Assert.Contains("<entry key=\"binds.current\">enUS</entry>", File.ReadAllText(Path.Combine(app, "config-lang-fr.xml")));
        Assert.False(ClientLanguage.Appliquer(app, "en"));

        ClientLanguage.Appliquer(app, "es");
        Assert.Equal("fr", ClientLanguage.LangueActuelle(app));
    }

    // --- Launcher -----------------------------------------------------------------------------------------

    [Fact]
    public void LeDifferentielSArreteALaTailleAnnonceeEtSeNommeParLesEmpreintes()
    {
        // La reconstruction elle-même passe par la mise à jour du launcher (LancementTests) ; ici, ses bornes.
        var patch = Path.Combine(Directory.CreateTempSubdirectory("diff-").FullName, "Jeu.exe.zst");
        using (var compresseur = new ZstdSharp.Compressor(3)) File.WriteAllBytes(patch, compresseur.Wrap(new byte[1000]).ToArray());

        // Plus gros que la taille annoncée : arrêté.
        Assert.Throws<InvalidDataException>(() => DifferentielLauncher.Rebatir(null, patch, patch + ".exe", 999));
        Assert.EndsWith($"/launcher/delta/{new string('a', 16)}-{new string('b', 16)}.zst",
            DifferentielLauncher.AdresseDuDifferentiel("https://maj.test/launcher/Jeu.exe", new string('A', 64), new string('b', 64)));
        Assert.Null(DifferentielLauncher.AdresseDuDifferentiel("https://maj.test/launcher/Jeu.exe", "court", new string('b', 64)));
    }

    [Fact]
    public void LeLimiteurFaitAttendreSelonLeDebitSansCumulerLesTempsMorts()
    {
        var limiteur = new LimiteurDeDebit();

        Assert.Equal(TimeSpan.FromSeconds(1), limiteur.Consommer(1000, 1000, TimeSpan.Zero));
        Assert.Equal(TimeSpan.FromSeconds(1.5), limiteur.Consommer(1000, 1000, TimeSpan.FromSeconds(0.5)));
        // Dix secondes sans rien : pas de crédit pour une rafale.
        Assert.Equal(TimeSpan.FromSeconds(0.5), limiteur.Consommer(500, 1000, TimeSpan.FromSeconds(12)));
        Assert.Equal(TimeSpan.Zero, limiteur.Consommer(1_000_000, 0, TimeSpan.FromSeconds(13)));
    }
}
