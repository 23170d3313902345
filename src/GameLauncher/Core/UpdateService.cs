using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Ui;

namespace GameLauncher.Core;

/// <summary>
/// Keeps the local copy of the game in sync with the mirror declared in the configuration.
///
/// The mirror exposes:
///   - a version file     : short build identifier, the single source of truth for "a new build exists"
///   - a manifest         : the list of files with their path, MD5 and size
///   - the files          : requested by relative path
///
/// Every downloaded file must match its manifest entry's MD5; anything stale is deleted so the game folder is an exact mirror.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Forwards every report straight to a delegate, on the thread that reports it.
    /// </summary>
    private sealed class RelaisDeProgression<T>(Action<T> relais) : IProgress<T>
    {
        public void Report(T value)
        {
            relais(value);
        }
    }

    private readonly LauncherConfig config;
    private readonly HttpClient http;

    private const int MaxAttempts = 3;

    public UpdateService(LauncherConfig config, HttpClient http)
    {
        this.config = config;
        this.http = http;
    }

    /// <param name="deep">
    /// Full verification: every local file is re-hashed and compared against the manifest, which also catches
    /// corruption passed off as up-to-date. Slow — an MD5 over the whole install — but it only
    /// downloads what is actually wrong.
    /// </param>
    public async Task<UpdateResult> RunAsync(IProgress<UpdateProgress> progress, bool deep = false, CancellationToken ct = default)
    {
        // The TS client path is self-contained. None of the manifest logic below runs for it.
        if (config.ClientTsActif)
            return await RunClientTsAsync(progress, deep, ct).ConfigureAwait(false);

        Paths.EnsureDirectories();

        progress.Report(new UpdateProgress(Loc.T("statut.maj.version"), 0, true));
        var remoteVersion = (await DownloadTextAsync(config.VersionUrl, ct).ConfigureAwait(false)).Trim();

        progress.Report(new UpdateProgress(Loc.T("statut.maj.manifeste"), 0, true));
        var remote = Manifest.Parse(await DownloadTextAsync(config.ManifestUrl, ct).ConfigureAwait(false));
        var local = Manifest.Load(Paths.LocalManifest);

        // A local manifest whose content was never verified is not trusted: one full pass re-reads the disk.
        var localManifestUnproven = local.Count > 0 && !local.ContenuVerifie;
        var deepVerification = deep || localManifestUnproven;

        Log.Info($"Manifeste serveur : {remote.Count} entrees, local : {local.Count}" +
                 (deep ? " (verification profonde)." : localManifestUnproven ? " (manifeste local d'avant la verification des MD5 : relecture unique du disque)." : "."));

        progress.Report(new UpdateProgress(Loc.T("statut.maj.fichiers"), 0, true));
        // Starting at -1 makes the first call, at 0 %, report.
        var lastPercent = -1;
        var toUpdate = remote.DiffAgainst(local, Paths.Root, deepVerification, (checkedCount, total, path) =>
        {
            // Only report on whole-percent changes: this may fire tens of thousands of times.
            var percent = total > 0 ? (int)(checkedCount * 100.0 / total) : 0;
            if (percent == lastPercent)
                return;
            lastPercent = percent;
            progress.Report(new UpdateProgress(Loc.F("statut.maj.verification", checkedCount, total, Path.GetFileName(path)), percent, false));
        }, ct);

        // Nothing to fetch means the remote manifest describes the disk, so it becomes the local
        // manifest as is.
        if (toUpdate.Count == 0)
        {
            File.WriteAllText(Paths.LocalVersion, remoteVersion);
            remote.Save(Paths.LocalManifest);
            progress.Report(new UpdateProgress(Loc.T("statut.ajour"), 100, false));
            return new UpdateResult(true, 0, 0, new List<string>());
        }

        Log.Info($"{toUpdate.Count} fichier(s) a mettre a jour.");

        // A file that fails to download this pass must be re-checked next time, not silently accepted.
        // Confirmed updates are written out every few files (below) rather than once, so that an interrupted
        // update does not throw away everything already downloaded.
        var downloadSet = new HashSet<string>(
            toUpdate.Where(e => !e.IsDeletion).Select(e => Manifest.NormalizePath(e.Path)),
            StringComparer.OrdinalIgnoreCase);
        var confirmed = new Manifest();
        // The starting point is the server entries that needed no download. Deletions are left
        // out, so removed files drop out of the saved manifest.
        foreach (var entry in remote.Entries.Where(e => !e.IsDeletion))
        {
            if (!downloadSet.Contains(Manifest.NormalizePath(entry.Path)))
                confirmed.Add(entry);
        }
        var failed = new List<string>();
        var updated = 0;
        var deleted = 0;

        // Deletions go first.
        var totalBytes = toUpdate.Where(e => !e.IsDeletion).Sum(e => e.Size);
        long doneBytes = 0;

        foreach (var entry in toUpdate.Where(e => e.IsDeletion))
        {
            ct.ThrowIfCancellationRequested();
            // A path that resolves outside the root is skipped and not counted as deleted.
            var aSupprimer = CheminDansRacine(entry.TargetPath);
            if (aSupprimer is null)
            {
                Log.Warn($"Chemin hors du dossier du jeu ignore : {entry.TargetPath}");
                continue;
            }
            TryDelete(aSupprimer);
            deleted++;
        }

        var aTelecharger = toUpdate.Where(e => !e.IsDeletion).ToList();
        // Example: 0 becomes 1 worker and 40 becomes 16.
        var parallelism = Math.Clamp(config.TelechargementsSimultanes, 1, 16);
        // The relay gets a fresh budget on every run.
        Volatile.Write(ref _echecsDuRelais, 0);
        Log.Info($"{aTelecharger.Count} fichier(s) a telecharger, {parallelism} a la fois.");

        // Several downloads run at once. The confirmed manifest and the counters the workers share go through one lock.
        var verrou = new Lock();
        var termines = 0;
        var dernierRapport = Environment.TickCount64;
        const int RapportCommeMinimum = 250; // milliseconds between two interface updates from the workers

        void Rapporter(string fichier, bool forcer)
        {
            var maintenant = Environment.TickCount64;
            var precedent = Interlocked.Read(ref dernierRapport);
            if (!forcer && maintenant - precedent < RapportCommeMinimum)
                return;
            // Only one worker wins each 250 ms window. A worker whose swap loses to another does
            // not report.
            if (!forcer && Interlocked.CompareExchange(ref dernierRapport, maintenant, precedent) != precedent)
                return;
            // A forced report always goes through and restarts the window.
            if (forcer)
                Interlocked.Exchange(ref dernierRapport, maintenant);

            var descendus = Interlocked.Read(ref doneBytes);
            var finis = Volatile.Read(ref termines);
            progress.Report(new UpdateProgress(
                Loc.F("statut.maj.fichier", Math.Min(finis + 1, aTelecharger.Count), aTelecharger.Count, fichier),
                totalBytes > 0 ? descendus * 100.0 / totalBytes : finis * 100.0 / Math.Max(1, aTelecharger.Count),
                false, fichier, descendus, totalBytes, true));
        }

        async ValueTask TelechargerUn(ManifestEntry entry, CancellationToken jeton)
        {
            var target = CheminDansRacine(entry.TargetPath);
            var fichier = NomCourt(entry.TargetPath);

            Rapporter(fichier, false);

            if (target is null)
                Log.Error($"Chemin hors du dossier du jeu : {entry.TargetPath}.");

            var dejaCompte = 0L;
            var ok = target is not null && await FetchFileAsync(entry, target, jeton, ecrits =>
            {
                // 'ecrits' counts the decompressed bytes received so far for this file.
                var progression = Math.Min(ecrits, entry.Size);
                var nouveaute = progression - dejaCompte;
                if (nouveaute <= 0)
                    return;
                dejaCompte = progression;
                Interlocked.Add(ref doneBytes, nouveaute);
                Rapporter(fichier, false);
            }).ConfigureAwait(false);

            // The workers share confirmed, failed and the counters. Saving inside the same lock
            // keeps Save from seeing a half-added entry.
            lock (verrou)
            {
                if (ok)
                {
                    updated++;
                    confirmed.Add(entry);
                }
                else
                {
                    failed.Add(entry.TargetPath);
                    Log.Error($"Echec definitif sur {entry.TargetPath}.");
                }

                termines++;
                // Every 25th completion writes the manifest, so an interrupted run keeps what is
                // already verified.
                if (termines % 25 == 0)
                    confirmed.Save(Paths.LocalManifest);
            }

            // Whatever happened, the bytes of this file are now accounted for: received in full if it arrived,
            // given up on if it did not.
            var rattrape = entry.Size - dejaCompte;
            if (rattrape != 0)
                Interlocked.Add(ref doneBytes, rattrape);

            Rapporter(fichier, false);
        }

        // If ct fires, this throws and the final save below is skipped. Only the periodic saves
        // survive.
        await Parallel.ForEachAsync(aTelecharger,
            new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = ct },
            TelechargerUn).ConfigureAwait(false);

        // Forced, so the last state shows even if it falls inside the throttle window.
        if (aTelecharger.Count > 0)
            Rapporter(NomCourt(aTelecharger[^1].TargetPath), true);

        // This captures whatever finished since the last multiple of 25. Failed files are absent,
        // so the next diff selects them again.
        confirmed.Save(Paths.LocalManifest);

        // Only advance the version marker once everything is on disk.
        if (failed.Count == 0 && remoteVersion.Length > 0)
            File.WriteAllText(Paths.LocalVersion, remoteVersion);

        progress.Report(new UpdateProgress(failed.Count == 0 ? Loc.T("statut.maj.terminee") : Loc.F("statut.maj.echecs", failed.Count), 100, false));
        return new UpdateResult(false, updated, deleted, failed);
    }

    /// <summary>How many times a file may be turned away by a full server before those refusals count as failed attempts.</summary>
    private const int RefusMax = 150;

    // Shared client for the TS client mirror.
    private static readonly Lazy<HttpClient> HttpClientTs = new(() => MiseAJourClientTs.NouveauClientHttp(Marque.Actuelle.NomDeFichier + "Launcher"));
    /// <summary>
    /// Combined with RefusMax, this sets the longest wait on a full server.
    /// </summary>
    private static readonly TimeSpan PauseSurRefus = TimeSpan.FromSeconds(2);

    /// <summary>
    /// No data at all within this long reads as a stuck transfer rather than a slow one and aborts the request.
    /// </summary>
    private static readonly TimeSpan DelaiInactivite = TimeSpan.FromSeconds(30);

    private async Task<bool> FetchFileAsync(ManifestEntry entry, string target, CancellationToken ct, Action<long>? surOctets = null)
    {
        // The relay first, when one is configured. After too many failures in a row it is switched off for the rest of the run.
        var relais = config.RelaisDuJeu;
        // The relay gets a single attempt and a success resets the count, so only consecutive
        // failures switch it off.
        if (relais is not null && Volatile.Read(ref _echecsDuRelais) < EchecsDuRelaisMax)
        {
            var depuisRelais = await TirerAsync(AnnonceDuRelais.Client(relais), AnnonceDuRelais.UrlFlash(relais, entry.Path, entry.Md5),
                                                entry, target, essais: 1, ct, surOctets).ConfigureAwait(false);
            if (depuisRelais)
            {
                Volatile.Write(ref _echecsDuRelais, 0);
                return true;
            }

            // The count equals the limit exactly once, so the warning is logged once. Workers
            // already past the check may still try the relay.
            if (Interlocked.Increment(ref _echecsDuRelais) == EchecsDuRelaisMax)
                Log.Warn("Relais du jeu : trop d'échecs d'affilée, le reste passe par le chemin habituel.");
        }

        // The mirror URL is formed by plain concatenation, so UpdateBaseUrl must end with the
        // separator the paths expect.
        return await TirerAsync(http, config.UpdateBaseUrl + entry.Path, entry, target, essais: MaxAttempts, ct, surOctets).ConfigureAwait(false);
    }

    /// <summary>
    /// One file from one address, with the given number of attempts for that source alone.
    /// </summary>
    private async Task<bool> TirerAsync(HttpClient client, string url, ManifestEntry entry, string target, int essais,
                                        CancellationToken ct, Action<long>? surOctets)
    {
        var refus = 0; // Refusals by a full server: not a failure of this file and not counted against it.
        for (var attempt = 1; attempt <= essais; attempt++)
        {
            // Data lands in a side file and replaces the target only after the MD5 matches, so the
            // target never holds unverified bytes.
            var temp = target + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                // An inactivity timeout on top of the caller's token: a transfer that stops sending never throws on its own and the whole update freezes.
                using var inactivite = CancellationTokenSource.CreateLinkedTokenSource(ct);
                inactivite.CancelAfter(DelaiInactivite);
                var jeton = inactivite.Token;

                // The server gzips every file it serves. Decompress while streaming so the MD5 check sees the original bytes.
                await using (var response = await client.GetStreamAsync(url, jeton).ConfigureAwait(false))
                await using (var gzip = new System.IO.Compression.GZipStream(response, System.IO.Compression.CompressionMode.Decompress))
                await using (var output = File.Create(temp))
                {
                    // 81920 bytes stays under the 85,000-byte large-object heap threshold.
                    var buffer = new byte[81920];
                    var ecrits = 0L;
                    int lus;
                    while ((lus = await gzip.ReadAsync(buffer, jeton).ConfigureAwait(false)) > 0)
                    {
                        // Re-arming after every chunk makes the 30 s limit mean "time since the
                        // last data", not "total transfer time".
                        inactivite.CancelAfter(DelaiInactivite);
                        // The write is bound only to the caller's token, so the inactivity timer
                        // covers network reads and not disk writes.
                        await output.WriteAsync(buffer.AsMemory(0, lus), ct).ConfigureAwait(false);
                        ecrits += lus;
                        surOctets?.Invoke(ecrits);
                    }
                }

                var md5 = Manifest.ComputeMd5(temp);
                if (!md5.Equals(entry.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warn($"MD5 incorrect pour {entry.Path} (essai {attempt}/{essais}) : {md5} != {entry.Md5}.");
                    TryDelete(temp);
                    continue;
                }

                // Replacing a read-only target with File.Move fails, so the flag is cleared first.
                ClearReadOnly(target);
                File.Move(temp, target, overwrite: true);
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                TryDelete(temp);
                throw;
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.TooManyRequests && essais > 1 && refus < RefusMax)
            {
                // Not this file's fault: the server is full. Wait for a slot without spending one of the file's attempts.
                if (++refus == 1)
                    Log.Info($"Serveur plein pour {entry.Path} : attente d'une place.");
                // Undoing the increment makes a 429 cost no attempt. Since refus stops at
                // RefusMax, a file waits at most 150 × 2 s = 300 s for a slot before refusals
                // count as failures. With essais 1 (the relay), the filter fails, so a full relay
                // counts as an ordinary relay failure.
                attempt--;
                await Task.Delay(PauseSurRefus, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn($"Echec sur {entry.Path} (essai {attempt}/{essais}) : {(ex is OperationCanceledException ? "plus rien reçu" : ex.Message)}");
                TryDelete(temp);
                if (attempt < essais)
                    await Task.Delay(500 * attempt, ct).ConfigureAwait(false);
            }
        }

        return false;
    }

    /// <summary>
    /// Relay failures in a row after which the relay is no longer tried for the rest of the run.
    /// </summary>
    private const int EchecsDuRelaisMax = 5;
    private int _echecsDuRelais;

    private async Task<string> DownloadTextAsync(string url, CancellationToken ct)
    {
        await using var stream = await http.GetStreamAsync(url, ct).ConfigureAwait(false);
        // The version and manifest may be served gzip-compressed as well: detect by magic bytes.
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, ct).ConfigureAwait(false);
        buffer.Position = 0;

        // 0x1F 0x8B is the gzip header. GetBuffer reads it without copying the stream.
        if (buffer.Length >= 2 && buffer.GetBuffer()[0] == 0x1F && buffer.GetBuffer()[1] == 0x8B)
        {
            buffer.Position = 0;
            await using var gzip = new System.IO.Compression.GZipStream(buffer, System.IO.Compression.CompressionMode.Decompress);
            using var reader = new StreamReader(gzip);
            return await reader.ReadToEndAsync(ct).ConfigureAwait(false);
        }

        buffer.Position = 0;
        using var plain = new StreamReader(buffer);
        return await plain.ReadToEndAsync(ct).ConfigureAwait(false);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            ClearReadOnly(path);
            File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Warn($"Suppression impossible : {path} ({ex.Message})");
        }
    }

    /// <summary>
    /// Game assets are marked read-only, which makes File.Move fail with UnauthorizedAccess.
    /// Clear the flag before replacing or deleting.
    /// </summary>
    private static void ClearReadOnly(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var attrs = File.GetAttributes(path);
            if (attrs.HasFlag(FileAttributes.ReadOnly))
                File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
        }
        catch
        {
            // Best-effort: a genuinely locked file will still fail downstream and be retried next update.
        }
    }

    /// <summary>
    /// Returns the target path of the first entry whose local file cannot be opened for write (i.e. the game still holds it).
    /// </summary>
    public static string? FindLockedFile(IEnumerable<ManifestEntry> entries)
    {
        foreach (var entry in entries.Where(e => !e.IsDeletion))
        {
            var path = CheminDansRacine(entry.TargetPath);
            if (path is null || !File.Exists(path)) continue;
            try
            {
                // Opening for write with FileShare.None fails with IOException while another
                // process holds the file.
                using (File.Open(path, FileMode.Open, FileAccess.Write, FileShare.None)) { }
            }
            catch (IOException) { return entry.TargetPath; }
            catch (UnauthorizedAccessException) when (File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly)) { }
            catch (UnauthorizedAccessException) { return entry.TargetPath; }
        }
        return null;
    }

    /// <summary>The version stamped on the local copy, trimmed — "" when there is none or it could not be read.</summary>
    public string LireVersionLocale()
    {
        try
        {
            if (config.ClientTsActif)
                return MiseAJourClientTs.VersionInstallee(Paths.Resolve(config.ClientTsDossier)) ?? "";
            return File.Exists(Paths.LocalVersion) ? File.ReadAllText(Paths.LocalVersion).Trim() : "";
        }
        catch (Exception ex)
        {
            Log.Warn("Version locale illisible : " + ex.Message);
            return "";
        }
    }

    /// <summary>The version the server currently publishes, trimmed — or null when it could not be reached.</summary>
    public async Task<string?> TryFetchRemoteVersionAsync(CancellationToken ct = default)
    {
        try
        {
            if (config.ClientTsActif)
            {
                using var requete = new HttpRequestMessage(HttpMethod.Get, config.ClientTsUrl + FormatClientTs.CheminDuManifeste);
                MiseAJourClientTs.JoindreLAcces(requete, config.JetonClientTs);
                using var reponse = await HttpClientTs.Value.SendAsync(requete, ct).ConfigureAwait(false);
                // A non-success status throws here and ends up as null below.
                reponse.EnsureSuccessStatusCode();
                return FormatClientTs.LireManifeste(await reponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Version;
            }
            return (await DownloadTextAsync(config.VersionUrl, ct).ConfigureAwait(false)).Trim();
        }
        catch (Exception ex)
        {
            // An unreachable server is expected now and then; the caller has nothing to act on differently.
            Log.Warn("Version distante illisible : " + ex.Message);
            return null;
        }
    }

    // --- Client TS : chemin dédié ------------------------------------------------------------------------------

    private async Task<UpdateResult> RunClientTsAsync(IProgress<UpdateProgress> progress, bool deep, CancellationToken ct)
    {
        Paths.EnsureDirectories();
        var racine = Paths.Resolve(config.ClientTsDossier);
        progress.Report(new UpdateProgress(Loc.T("statut.maj.version"), 0, true));
        Log.Info($"Client TS : vérification de {racine}{(deep ? " (réparation : relecture du disque)" : "")}.");

        try
        {
            var bilan = await MiseAJourClientTs.MettreAJourAsync(new OptionsClientTs
            {
                Racine = racine,
                Base = new Uri(config.ClientTsUrl),
                Http = HttpClientTs.Value,
                Relais = config.RelaisDuJeu is { } relais ? new SourceDuRelais(AnnonceDuRelais.BaseClientTs(relais), AnnonceDuRelais.Client(relais)) : null,
                Reparer = deep,
                Journal = Log.Info,
                Acces = config.JetonClientTs,
                Progression = new RelaisDeProgression<ProgressionClientTs>(p => progress.Report(EnProgression(p))),
            }, ct).ConfigureAwait(false);

            if (bilan.Recuperation is not RecuperationClientTs.Aucune)
                Log.Info($"Client TS : pose interrompue reprise au démarrage ({bilan.Recuperation}).");
            Log.Info($"Client TS : version {bilan.Version}, {(bilan.DejaAJour ? "à jour" : $"{bilan.Ecrits} fichier(s) posé(s), {bilan.Supprimes} retiré(s), {bilan.OctetsTelecharges / 1_048_576.0:0.0} Mo reçus")}.");
            progress.Report(new UpdateProgress(Loc.T(bilan.DejaAJour ? "statut.ajour" : "statut.maj.terminee"), 100, false));
            return new UpdateResult(bilan.DejaAJour, bilan.Ecrits, bilan.Supprimes, new List<string>());
        }
        // A locked install is expected state, not a crash: the pass is reported as interrupted.
        catch (ErreurDeMiseAJour ex) when (ex.Raison is RaisonDEchec.Verrou)
        {
            Log.Warn($"Client TS : passe interrompue ({ex.Raison}) : {ex.Message}");
            return new UpdateResult(false, 0, 0, new List<string> { ex.Message });
        }
    }

    private static UpdateProgress EnProgression(ProgressionClientTs p)
    {
        if (p.Etape != EtapeClientTs.Telechargement)
        {
            return new UpdateProgress(Loc.T(p.Etape == EtapeClientTs.Manifeste ? "statut.maj.manifeste" : "statut.maj.fichiers"), 0, true);
        }

        // Le préfixe "assets/" n'est pas affiché.
        var fichier = p.Famille?.StartsWith(FormatClientTs.DossierDesAssets, StringComparison.Ordinal) == true ? p.Famille[FormatClientTs.DossierDesAssets.Length..]
                                                                                                              : p.Famille ?? "";
        // Falls back to batches when no byte total is known. The Min below keeps overshoot from
        // showing above 100.
        var pourcent = p.OctetsPrevus > 0
            ? p.Octets * 100.0 / p.OctetsPrevus
            : p.LotsFaits * 100.0 / Math.Max(1, p.LotsPrevus);
        return new UpdateProgress(
            Loc.F("statut.maj.fichier", Math.Min(p.LotsFaits + 1, Math.Max(1, p.LotsPrevus)), Math.Max(1, p.LotsPrevus), fichier),
            Math.Min(100, pourcent), false, fichier, p.Octets, p.OctetsPrevus, true);
    }

    /// <summary>
    /// The full local path of a manifest path under the game root, or null when it would resolve outside the root.
    /// </summary>
    private static string? CheminDansRacine(string cheminRelatif)
    {
        // An empty Root means the current directory.
        var racine = Path.GetFullPath(string.IsNullOrEmpty(Paths.Root) ? "." : Paths.Root);
        // GetFullPath folds "..", so a manifest path climbing out of the root shows up in the
        // prefix test.
        var complet = Path.GetFullPath(Path.Combine(racine, cheminRelatif.Replace('/', '\\')));
        // The trailing separator keeps a root of C:\Game from matching C:\GameOther\x.
        var prefixe = Path.EndsInDirectorySeparator(racine) ? racine : racine + Path.DirectorySeparatorChar;
        return complet.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase) ? complet : null;
    }

    private static string NomCourt(string chemin)
    {
        var morceaux = chemin.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Example: "a/b/c.dat" gives "b/c.dat". A single segment comes back unchanged, with its
        // original separators.
        return morceaux.Length >= 2 ? morceaux[^2] + "/" + morceaux[^1] : chemin;
    }
}
