/*
 * Covers launching the game and updating the launcher. The first test uses a shell script as the
 * game and needs Unix file modes; it checks the restart loop and the restoring of config files.
 * The update tests publish a fake new launcher: the running exe plus two bytes, offered as a zstd
 * delta against the current exe, as a compressed exe and as the raw exe, all served by path. They
 * check which form SelfUpdateService downloads and that the SHA-256 digest is enforced. The last
 * test pins the version comparison.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using GameLauncher.Core;
using Xunit;

namespace GameLauncher.Tests;

/// <summary>Le lancement du jeu et la mise à jour du launcher.</summary>
public class LancementTests
{
    [Fact]
    public async Task LeJeuQuiDemandeUnRedemarrageEstRelanceApresReparation()
    {
        // Each config file's content is its own name, so a restored file can be recognised by what
        // it contains.
        var app = Directory.CreateTempSubdirectory("jeu-").FullName;
        foreach (var nom in new[] { "config.xml", "config.meta", "config-lang-fr.xml" })
            File.WriteAllText(Path.Combine(app, nom), nom);
        // Comme LancerLeJeuAsync : la config est sauvegardée avant le lancement ; effacée ou en lecture seule,
        // elle est rendue au jeu avant qu'il parte.
        ConfigGuard.Backup(app);
        File.Delete(Path.Combine(app, "config.meta"));
        File.SetAttributes(Path.Combine(app, "config.xml"), FileAttributes.ReadOnly);
        // Le premier lancement sort avec le code 42 (redémarrage), le second avec 7.
        var exe = Path.Combine(app, "jeu.sh");
        // The script keeps a run counter in a file that survives between launches. That counter is
        // what lets the second run exit differently from the first.
        File.WriteAllText(exe, "#!/bin/sh\nn=$(cat compte 2>/dev/null || echo 0); n=$((n+1)); echo $n > compte\n[ $n -eq 1 ] && exit 42\nexit 7\n");
        // File.SetUnixFileMode is unsupported on Windows, and the script needs /bin/sh, so this
        // test depends on a Unix host.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var lanceur = new LanceurDuJeu(new LauncherConfig { GameExePath = exe });
        var sorties = new List<GameExitedEventArgs>();
        lanceur.GameExited += (_, e) => sorties.Add(e);
        var reparations = 0;

        // The beforeRestart callback runs between the two launches and counts each repair.
        await lanceur.RunAsync(beforeRestart: () => { reparations++; return Task.CompletedTask; });

        // The exit with code 42 is reported with Relance true, and the final exit with code 7 with
        // Relance false.
        Assert.Equal([(42, true), (7, false)], sorties.Select(s => (s.Execution.CodeDeSortie, s.Relance)));
        Assert.Equal(1, reparations);
        // config.meta, deleted after the backup, is back with its original content, and config.xml
        // is no longer read-only.
        Assert.Equal("config.meta", File.ReadAllText(Path.Combine(app, "config.meta")));
        Assert.False(File.GetAttributes(Path.Combine(app, "config.xml")).HasFlag(FileAttributes.ReadOnly));
    }

    /// <summary>Un nouveau launcher : l'exe courant et quelques octets de plus, publié en différentiel, comprimé et entier.</summary>
    static (byte[] Nouveau, Dictionary<string, byte[]> Objets) PublierUnLauncher()
    {
        // The current exe's bytes are the starting point of the new version and also the zstd
        // dictionary for the delta.
        var actuel = File.ReadAllBytes(Environment.ProcessPath!);
        byte[] nouveau = [.. actuel, .. "v2"u8.ToArray()];
        using var differentiel = new ZstdSharp.Compressor(3);
        differentiel.LoadDictionary(actuel);
        using var compresse = new ZstdSharp.Compressor(3);
        // Court keeps the first 16 lowercase hex characters of a SHA-256 digest. The delta's path
        // names the old and new exe by these short digests.
        string Court(byte[] octets) => Convert.ToHexStringLower(SHA256.HashData(octets))[..16];
        return (nouveau, new()
        {
            [$"/launcher/delta/{Court(actuel)}-{Court(nouveau)}.zst"] = differentiel.Wrap(nouveau).ToArray(),
            ["/launcher/Jeu.exe.zst"] = compresse.Wrap(nouveau).ToArray(),
            ["/launcher/Jeu.exe"] = nouveau,
            ["/launcher/launcher.json"] = JsonSerializer.SerializeToUtf8Bytes(new
            {
                launcherVersion = "99.0", launcherUrl = "http://maj.test/launcher/Jeu.exe", launcherSize = nouveau.Length,
                launcherSha256 = Convert.ToHexStringLower(SHA256.HashData(nouveau)), mandatory = false,
            }),
        });
    }

    /// <summary>
    /// Serves the published bytes for a known path and answers 404 for any other path.
    /// </summary>
    static FauxServeur Serveur(Dictionary<string, byte[]> objets) => new(r =>
        objets.TryGetValue(r.RequestUri!.AbsolutePath, out var octets)
            ? new HttpResponseMessage { Content = new ByteArrayContent(octets) }
            : FauxServeur.Statut(HttpStatusCode.NotFound));

    [Fact]
    public async Task LeLauncherSeMetAJourParLeDifferentielDeSonExe()
    {
        var (nouveau, objets) = PublierUnLauncher();
        var serveur = Serveur(objets);
        var config = new LauncherConfig { LauncherManifestUrl = "http://maj.test/launcher/launcher.json" };
        var manifeste = await new ManifestService(config, serveur.Client()).GetAsync();
        var miseAJour = new SelfUpdateService(serveur.Client());

        // Comme PreparerLeLauncherAsync, sans bride de débit.
        Assert.True(SelfUpdateService.NeedsUpdate(manifeste!));
        await miseAJour.PreparerAsync(manifeste!, () => 0);

        // The pending exe under UpdateDir must equal the new bytes exactly, rebuilt here from the
        // delta.
        Assert.Equal(nouveau, File.ReadAllBytes(Path.Combine(Paths.UpdateDir, "GameLauncher.pending.exe")));
        // Neither the compressed exe nor the full exe was requested, which proves the delta was
        // used.
        Assert.DoesNotContain(serveur.Requetes, q => q.Adresse.EndsWith("Jeu.exe") || q.Adresse.EndsWith("Jeu.exe.zst"));
        // Déjà préparé et conforme : la passe suivante ne retélécharge rien.
        var requetes = serveur.Requetes.Count;
        // The second pass finds the pending file already matching and sends no request, so the
        // count is unchanged.
        await miseAJour.PreparerAsync(manifeste!, () => 0);
        Assert.Equal(requetes, serveur.Requetes.Count);
    }

    [Fact]
    public async Task SansDifferentielNiExeCompresseLisibleLeLauncherVientEntier()
    {
        var (nouveau, objets) = PublierUnLauncher();
        // The delta is removed and the compressed exe is replaced by three bytes that are not a
        // valid zstd frame. The full exe is left as the only usable source.
        objets.Remove(objets.Keys.Single(k => k.Contains("/delta/")));
        objets["/launcher/Jeu.exe.zst"] = [1, 2, 3];
        var serveur = Serveur(objets);
        // The manifest is read straight from the published JSON, without going through
        // ManifestService.
        var manifeste = JsonSerializer.Deserialize<LauncherManifest>(objets["/launcher/launcher.json"])!;
        var cible = Path.Combine(Paths.UpdateDir, "entier.exe");

        await new SelfUpdateService(serveur.Client()).DownloadAndVerifyAsync(manifeste, cible, new Progress<UpdateProgress>());

        Assert.Equal(nouveau, File.ReadAllBytes(cible));
        // Un exe dont l'empreinte ne correspond pas est refusé.
        manifeste.LauncherSha256 = new string('0', 64);
        // The same full exe is downloaded again but checked against the changed digest, so the
        // download must fail with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new SelfUpdateService(serveur.Client()).DownloadAndVerifyAsync(manifeste, cible, new Progress<UpdateProgress>()));
    }

    [Fact]
    public void UneVersionAnnonceeNeDeclencheLaMiseAJourQueSiSesTroisPremiersNombresSontPlusGrands()
    {
        // System.Version reports Build as -1 when it is absent, so Math.Max keeps the versions
        // built below well formed.
        var actuelle = SelfUpdateService.CurrentVersion;
        bool Doit(string version) => SelfUpdateService.NeedsUpdate(new LauncherManifest { LauncherVersion = version, LauncherUrl = "http://maj.test/x.exe" });

        // The same major and minor numbers do not trigger an update.
        Assert.False(Doit($"{actuelle.Major}.{actuelle.Minor}"));
        // A higher fourth number alone does not trigger an update, since only the first three
        // numbers count.
        Assert.False(Doit($"{actuelle.Major}.{actuelle.Minor}.{Math.Max(actuelle.Build, 0)}.9"));
        // One more in the third number triggers the update.
        Assert.True(Doit($"{actuelle.Major}.{actuelle.Minor}.{Math.Max(actuelle.Build, 0) + 1}"));
        // An unparsable version never triggers an update.
        Assert.False(Doit("pas-une-version"));
        // Without a LauncherUrl, even version 99.0 does not trigger an update.
        Assert.False(SelfUpdateService.NeedsUpdate(new LauncherManifest { LauncherVersion = "99.0" }));
    }
}
