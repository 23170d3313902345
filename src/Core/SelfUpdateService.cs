using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;

namespace GameLauncher.Core;

/// <summary>
/// Met à jour le launcher lui-même. Deux temps, parce que remplacer un exécutable en
/// cours d'exécution est impossible :
/// 1. téléchargement et vérification du nouvel <c>.exe</c> en arrière-plan ;
/// 2. échange des fichiers et relance.
///
/// ALGORITHME D'ÉCHANGE :
///     MyLauncher.exe      -&gt;  MyLauncher.exe.old   (renommage : autorisé sur un
///                                                     exécutable en cours d'execution)
///     MyLauncher.new.exe  -&gt;  MyLauncher.exe
/// puis l'ancien est supprimé au démarrage suivant (<see cref="CleanupPreviousVersion"/>).
/// </summary>
public sealed class SelfUpdateService
{
    /// <summary>
    /// Appended to the full path of the running exe, so the previous version sits beside it under
    /// the same name plus ".old".
    /// </summary>
    const string OldSuffix = ".old";
    /// <summary>
    /// One fixed name inside Paths.UpdateDir. Preparation, immediate install and install on close
    /// all read this path, so a file prepared on an earlier pass can be reused.
    /// </summary>
    const string PendingName = "GameLauncher.pending.exe";

    /// <summary>
    /// Argument passé aux relances internes du launcher.
    /// </summary>
    public const string ArgumentRelais = "--relais";

    /// <summary>La nouvelle instance démarre réduite.</summary>
    public const string ArgumentReduit = "--reduit";

    /// <summary>
    /// Les formes légères reconstituent un exe, elles doivent rester bornées.
    /// </summary>
    private const long TailleMaxRebatie = 1L << 30;
    private readonly HttpClient _http;

    public SelfUpdateService(HttpClient http) => _http = http;

    /// <summary>La relance s'apprête à fermer cette instance : la fenêtre de première
    /// impression doit avoir quitté la barre des tâches, sinon le bouton Launcher reste
    /// affiché au-dessus de la nouvelle fenêtre.</summary>
    public event EventHandler<RelanceImminente>? AvantDeLaisserLaPlace;

    /// <summary>
    /// With no assembly version this falls back to 0.0.0, so any readable manifest version counts
    /// as newer.
    /// </summary>
    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// Compare les versions. Le manifeste donne souvent une version à deux chiffres
    /// (<c>1.2</c>) tandis que l'exécutable porte trois ou quatre composantes
    /// (<c>1.2.0.0</c>) : l'égalité stricte déclencherait des mises à jour en boucle.
    /// Une version illisible est ignorée.
    /// </summary>
    public static bool NeedsUpdate(LauncherManifest manifest)
    {
        // With no version or no download address there is nothing to install, so this reports "up
        // to date" instead of failing.
        if (string.IsNullOrWhiteSpace(manifest.LauncherVersion)
            || string.IsNullOrWhiteSpace(manifest.LauncherUrl))
        {
            return false;
        }
        if (!Version.TryParse(manifest.LauncherVersion, out var remote))
        {
            Log.Warn($"Version de manifeste illisible : '{manifest.LauncherVersion}'.");
            return false;
        }

        var local = CurrentVersion;
        // Normalise les deux avec au moins 3 composantes pour comparer 1.2 et 1.2.0.0.
        var r = new Version(remote.Major, Math.Max(remote.Minor, 0), Math.Max(remote.Build, 0));
        var l = new Version(local.Major, Math.Max(local.Minor, 0), Math.Max(local.Build, 0));
        return r > l;
    }

    /// <summary>
    /// If neither source gives a path this throws. Every caller shown reaches it inside a try, so
    /// the failure is only logged.
    /// </summary>
    private static string ExePath =>
        Environment.ProcessPath
        ?? Process.GetCurrentProcess().MainModule?.FileName
        ?? throw new InvalidOperationException("Chemin de l'executable introuvable.");

    /// <summary>
    /// Empreinte de l'exe en cours : sert de référence pour les mises à jour
    /// différentielles (calculée une fois, mise en cache).
    /// </summary>
    static readonly Lazy<string?> EmpreinteDeLExe = new(() =>
    {
        // Lazy keeps the result even when it is null. An unreadable exe is not hashed again while
        // the process lives, and differential updates stay off.
        try { return DifferentielLauncher.Empreinte(ExePath); }
        catch (Exception ex)
        {
            Log.Info($"Empreinte de l'exe illisible ({ex.Message}) : pas de difference tentee.");
            return null;
        }
    });

    private static string CheminPrepare => Path.Combine(Paths.UpdateDir, PendingName);

    /// <summary>
    /// Télécharge le nouvel exécutable pendant que le joueur joue, pour qu'il soit
    /// installé plus tard sans attente. Un fichier déjà préparé et conforme n'est pas
    /// retéléchargé.
    /// </summary>
    public async Task PreparerAsync(LauncherManifest manifest, Func<long> debitPermis, CancellationToken ct = default)
    {
        var pending = CheminPrepare;
        try
        {
            // Déjà préparé (et la nouvelle version toujours annoncée) : on ne le
            // retélécharge pas à chaque passe.
            if (await Task.Run(() => Correspond(manifest, pending), ct))
            {
                Log.Info($"Launcher {manifest.LauncherVersion} deja telecharge : verifie, rien a retelecharger.");
                return;
            }
            // The progress sink ignores reports, so background preparation shows nothing in the
            // UI.
            await DownloadAndVerifyAsync(manifest, pending,
                new Progress<UpdateProgress>(_ => { }), ct, debitPermis);
        }
        catch
        {
            // Any failure, cancellation included, removes the partial or rejected file, so the
            // next pass starts from scratch.
            TryDelete(pending);
            throw;
        }
    }

    /// <summary>
    /// Installe immédiatement un launcher préparé, puis relance.
    /// </summary>
    public async Task<bool> AppliquerPrepareAsync(
        LauncherManifest manifest,
        Func<PlaceALaRelance> placeALaRelance,
        CancellationToken ct = default)
    {
        var pending = CheminPrepare;
        try
        {
            // If nothing was prepared this returns false without logging.
            if (!File.Exists(pending)) return false;
            // Size and hash are checked again at install time. A mismatch goes to the catch below,
            // which deletes the file.
            if (!await Task.Run(() => Correspond(manifest, pending), ct))
                throw new InvalidOperationException("Launcher préparé : taille ou empreinte incorrecte.");

            // Once the new process is started, SwapAndRestartAsync ends this one with
            // Environment.Exit.
            await SwapAndRestartAsync(pending, manifest.LauncherVersion, placeALaRelance);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Application du launcher prepare echouee", ex);
            TryDelete(pending);
            return false;
        }
    }

    /// <summary>
    /// Branche le launcher préparé à la place de l'exe, sans le relancer : la
    /// prochaine ouverture prend la nouvelle version. Retourne false s'il n'y a rien à
    /// faire (rien de préparé, ou déjà à jour).
    /// </summary>
    public bool AppliquerALaFermeture(LauncherManifest manifest)
    {
        var pending = CheminPrepare;
        try
        {
            // Unlike AppliquerPrepareAsync, this also requires NeedsUpdate. A prepared file that
            // is not newer is left in place and not swapped.
            if (!File.Exists(pending) || !NeedsUpdate(manifest))
                return false;
            // Hashing runs synchronously here because this path runs during shutdown.
            if (!Correspond(manifest, pending))
                throw new InvalidOperationException("Launcher préparé : taille ou empreinte incorrecte.");

            // No restart follows. The running image stays loaded, and the .old file it leaves is
            // removed by CleanupPreviousVersion on the next start.
            Echanger(pending);
            Log.Info($"Launcher {manifest.LauncherVersion} installe a la fermeture : il servira au prochain lancement.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Installation du launcher prepare a la fermeture echouee", ex);
            TryDelete(pending);
            return false;
        }
    }

    /// <summary>
    /// Supprime l'ancien exécutable (`.old`) laissé par un échange précédent.
    /// </summary>
    public static void CleanupPreviousVersion()
    {
        try
        {
            var old = ExePath + OldSuffix;
            if (File.Exists(old))
            {
                File.Delete(old);
            }
        }
        catch (Exception ex)
        {
            // Toujours verrouillé juste après un échange : on retentera au prochain démarrage.
            Log.Info($"Ancienne version pas encore supprimable : {ex.Message}");
        }
    }

    /// <summary>
    /// Télécharge vers <paramref name="dest"/> et vérifie taille puis empreinte SHA-256.
    /// Écrit dans le dossier de mise à jour, jamais sur l'exécutable en cours.
    /// </summary>
    public async Task DownloadAndVerifyAsync(
        LauncherManifest manifest,
        string dest,
        IProgress<UpdateProgress> progress,
        CancellationToken ct = default,
        Func<long>? debitPermis = null)
    {
        // The destination's own folder is created as well, since dest may lie outside the standard
        // folders.
        Paths.EnsureDirectories();
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        // Empreinte connue du nouvel exe : on tente la forme différentielle (à partir de
        // l'exe courant), puis l'exe compressé, avant le téléchargement complet.
        progress.Report(new UpdateProgress(GameLauncher.Ui.Loc.T("statut.majlauncher.telechargement"), 0, false));
        // Light forms are tried only when the manifest carries a well-formed hash, so the rebuilt
        // file can be checked against it.
        if (DifferentielLauncher.EstUneEmpreinte(manifest.LauncherSha256))
        {
            var actuel = await Task.Run(() => EmpreinteDeLExe.Value, ct);
            // A null address skips the differential form and goes straight to the compressed one.
            // This includes the case where the running exe could not be hashed.
            var adresseDiff = DifferentielLauncher.AdresseDuDifferentiel(manifest.LauncherUrl, actuel, manifest.LauncherSha256);
            var appliquee = adresseDiff is not null
                && await EssayerUneFormeLegereAsync("difference", adresseDiff, ExePath,
                       manifest, dest, progress, ct, debitPermis);
            if (appliquee) return;

            // The compressed form is rebuilt with no reference file.
            if (await EssayerUneFormeLegereAsync("exe compresse",
                    DifferentielLauncher.AdresseCompressee(manifest.LauncherUrl),
                    null, manifest, dest, progress, ct, debitPermis))
                return;
        }

        // The full download comes last. It uses the same size and hash check, and its failure
        // reaches the caller.
        await DownloadAsync(manifest.LauncherUrl, dest, manifest.LauncherSize, progress, ct, debitPermis);
        await VerifierAsync(manifest, dest, ct);
    }

    /// <summary>
    /// Tente une forme légère (différentielle ou complète compressée) : télécharge,
    /// reconstitue l'exe, vérifie. Retourne false si la forme est absente ou inutilisable —
    /// le repli sur le fichier intégral prend le relais, sans que ça soit une erreur.
    /// </summary>
    async Task<bool> EssayerUneFormeLegereAsync(
        string forme, string adresse, string? reference,
        LauncherManifest manifest, string dest, IProgress<UpdateProgress> progress,
        CancellationToken ct, Func<long>? debitPermis)
    {
        // A temporary file next to dest. The finally below always removes it.
        var compresse = dest + ".zst";
        var chrono = Stopwatch.StartNew();
        try
        {
            // Passing 0 as expected size means progress is shown only if the server sends
            // Content-Length.
            await DownloadAsync(adresse, compresse, 0, progress, ct, debitPermis);
            var octets = new FileInfo(compresse).Length;
            // The rebuilt exe is capped at the announced size, or at 1L << 30 = 1 073 741 824
            // bytes when the manifest gives none.
            var tailleMax = manifest.LauncherSize > 0 ? manifest.LauncherSize : TailleMaxRebatie;
            await Task.Run(() => DifferentielLauncher.Rebatir(reference, compresse, dest, tailleMax), ct);
            await VerifierAsync(manifest, dest, ct);
            // Shown in MiB: 3 145 728 bytes prints as 3.00.
            Log.Info($"Launcher {manifest.LauncherVersion} : {forme}, {octets / 1048576.0:0.00} Mo telecharges au lieu de {manifest.LauncherSize / 1048576.0:0} Mo ({chrono.ElapsedMilliseconds} ms).");
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation is rethrown, after the partial exe is removed. A
            // cancellation not tied to ct lands in the generic catch and moves on to the next
            // form.
            TryDelete(dest);
            throw;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 means this form is not published, so it is logged at info level only.
            Log.Info($"Launcher : pas de {forme} sur le serveur, forme suivante.");
        }
        catch (Exception ex)
        {
            // Corrupt data, the size cap or a hash mismatch become a warning, so the next form or
            // the full download still runs.
            Log.Warn($"Launcher : {forme} inutilisable ({ex.Message}), forme suivante.");
        }
        finally
        {
            TryDelete(compresse);
        }

        // Reached only on the fallback paths. A rejected or partly rebuilt exe is cleared before
        // the next form writes to the same path.
        TryDelete(dest);
        return false;
    }

    static async Task VerifierAsync(LauncherManifest manifest, string dest, CancellationToken ct)
    {
        // A size of 0 or less skips the size check, and an empty hash skips the hash check. A
        // manifest with neither accepts any file.
        if (manifest.LauncherSize > 0 && new FileInfo(dest).Length != manifest.LauncherSize)
            throw new InvalidOperationException("Taille du launcher telecharge incorrecte.");

        if (!string.IsNullOrWhiteSpace(manifest.LauncherSha256))
        {
            var actual = await ComputeSha256Async(dest, ct);
            // ComputeSha256Async returns lowercase and the comparison ignores case, so the
            // manifest may give the hash in either case.
            if (!string.Equals(actual, manifest.LauncherSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Empreinte du launcher invalide.\nAttendu {manifest.LauncherSha256}\nObtenu  {actual}");
        }
    }

    /// <summary>
    /// Same rules as VerifierAsync, but synchronous, and it returns false instead of throwing.
    /// </summary>
    static bool Correspond(LauncherManifest manifest, string fichier)
    {
        if (!File.Exists(fichier)) return false;
        if (manifest.LauncherSize > 0 && new FileInfo(fichier).Length != manifest.LauncherSize)
            return false;
        if (string.IsNullOrWhiteSpace(manifest.LauncherSha256))
            return true;
        using var stream = File.OpenRead(fichier);
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        return string.Equals(hash, manifest.LauncherSha256, StringComparison.OrdinalIgnoreCase);
    }

    async Task DownloadAsync(
        string url,
        string dest,
        long expectedSize,
        IProgress<UpdateProgress> progress,
        CancellationToken ct,
        Func<long>? debitPermis = null)
    {
        var chrono = Stopwatch.StartNew();
        var limiteur = new LimiteurDeDebit();
        // Headers only, so the body is streamed chunk by chunk instead of being buffered whole.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // A non-success status throws HttpRequestException with StatusCode set. The 404 filter in
        // EssayerUneFormeLegereAsync depends on this.
        response.EnsureSuccessStatusCode();

        // Content-Length wins over expectedSize. When both are 0, no percentage is reported.
        var total = response.Content.Headers.ContentLength ?? expectedSize;
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        // File.Create truncates a file left by an earlier attempt.
        await using var target = File.Create(dest);

        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            // done / total gives the percentage: 40 960 of 81 920 bytes reports 50.0.
            done += read;
            // The allowed rate is read on every chunk, so a change applies mid-download. Without a
            // delegate, 0 is passed.
            var temporisation = limiteur.Consommer(read, debitPermis?.Invoke() ?? 0, chrono.Elapsed);
            // The delay honours ct, so cancelling does not wait out the throttle.
            if (temporisation > TimeSpan.Zero)
                await Task.Delay(temporisation, ct);
            // Progression seulement quand la taille est connue.
            if (total > 0)
                progress.Report(new UpdateProgress(
                    GameLauncher.Ui.Loc.T("statut.majlauncher.telechargement"),
                    done * 100.0 / total, false, null, -1, -1, true));
        }
    }

    /// <summary>
    /// Échange le nouvel exécutable : l'ancien attrape un suffixe `.old`, le nouveau
    /// prend sa place. Renommer un exécutable en cours d'utilisation est permis par
    /// Windows, le remplacer ne l'est pas — d'où le double nom.
    /// En cas d'échec du second déplacement, on remet l'ancien en place.
    /// Retourne le chemin de l'exécutable.
    /// </summary>
    private static string Echanger(string pending)
    {
        var exe = ExePath;
        // Exécutable actuel : renommage autorisé même pendant l'exécution.
        var old = exe + OldSuffix;
        // If an .old file is still locked, this throws before anything moves, and the current exe
        // stays in place.
        if (File.Exists(old)) File.Delete(old);
        File.Move(exe, old);
        // If the second move fails, the catch puts .old back only when the exe path is still free,
        // then rethrows the original error.
        try
        {
            File.Move(pending, exe);
        }
        catch
        {
            // Roll back so the launcher still exists for the next attempt.
            if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe);
            throw;
        }
        return exe;
    }

    private async Task SwapAndRestartAsync(string pending, string version,
        Func<PlaceALaRelance> placeALaRelance)
    {
        // The swap happens first, so the process started below runs the new file from the usual
        // path.
        var exe = Echanger(pending);
        Log.Info("Launcher mis a jour, relance.");

        // La nouvelle instance démarre à la place demandée : zone de notification ou réduite.
        var info = new ProcessStartInfo(exe) { UseShellExecute = true };
        info.ArgumentList.Add(ArgumentRelais);
        var place = placeALaRelance();
        // Ecran adds nothing beyond ArgumentRelais.
        if (place == PlaceALaRelance.Zone) info.ArgumentList.Add(StartupShortcut.ArgumentDemarrage);
        else if (place == PlaceALaRelance.Reduite) info.ArgumentList.Add(ArgumentReduit);

        // Fenêtre visible : on attend que le nouveau launcher signale la sienne avant de
        // fermer celle-ci.
        var fenetreVisible = place == PlaceALaRelance.Ecran;
        // The handle exists before the new process starts, ready before that process can signal
        // it.
        EventWaitHandle? signal = fenetreVisible ? RelaisDeFenetre.Preparer(App.NomDuSignalDeFenetre) : null;
        try
        {
            var process = Process.Start(info);
            // Le nouveau launcher prend le relais tout de suite : libérer le verrou
            // maintenant évite la fenêtre « déjà lancé » pendant le signal.
            App.LibererLeVerrouPourRelais();
            try
            {
                // A handler failure is only logged and does not stop the restart.
                AvantDeLaisserLaPlace?.Invoke(this, new RelanceImminente(fenetreVisible, version));
            }
            catch (Exception ex)
            {
                Log.Warn($"Relance : preparation de la fenetre impossible ({ex.Message}).");
            }
            if (signal is not null)
            {
                var chrono = Stopwatch.StartNew();
                // The wait lasts at most RelaisDeFenetre.AttenteMaximale. Either outcome is only
                // logged, and the exit follows.
                var affichee = await RelaisDeFenetre.AttendreAsync(signal, process, RelaisDeFenetre.AttenteMaximale);
                if (affichee)
                    Log.Info($"Relance : fenetre du nouveau launcher affichee apres {chrono.Elapsed.TotalSeconds:0.0} s.");
                else
                    Log.Warn($"Relance : la fenetre du nouveau launcher n'a rien signale en {chrono.Elapsed.TotalSeconds:0} s.");
            }

            // Environment.Exit skips pending finally blocks. The Dispose below runs only when an
            // exception occurs before this line.
            Environment.Exit(0);
        }
        finally
        {
            signal?.Dispose();
        }
    }

    private static async Task<string> ComputeSha256Async(string file, CancellationToken ct)
    {
        await using var stream = File.OpenRead(file);
        var hash = await SHA256.HashDataAsync(stream, ct);
        // Lowercase hex, e.g. "ab12…"; VerifierAsync compares it ignoring case.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        // A failed delete is only logged, so callers carry on.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { Log.Warn($"Nettoyage impossible : {path} ({ex.Message})"); }
    }
}
