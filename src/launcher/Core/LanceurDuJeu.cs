using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using GameLauncher.Ui;

namespace GameLauncher.Core;

/// <summary>
/// Resultat d'une execution du jeu : code de sortie, duree, et surtout s'il a
/// cesse de repondre avant de sortir.
/// </summary>
public sealed record ExecutionDuJeu(int CodeDeSortie, TimeSpan Duree, DateTime SortieLeUtc,
                                    bool FigeALaSortie, int SecondesFige)
{
    /// Vrai si la surveillance n'a pas pu etre menee jusqu'au bout (le launcher
    /// s'est ferme alors que le jeu tournait) : la verdict est inconnu.
    public bool SurveillanceAbandonnee { get; init; }
}

/// <summary>Une sortie du jeu : son execution, et si le lanceur le relance.</summary>
public sealed class GameExitedEventArgs(ExecutionDuJeu execution, bool relance) : EventArgs
{
    public ExecutionDuJeu Execution { get; } = execution;
    public bool Relance { get; } = relance;
}

/// <summary>
/// Lanceur du client du jeu. Quand le moteur son tourne, le client recoit son
/// port via --reg-client-port.
///
/// Code de sortie :
///   RestartExitCode (42) -> redemarrage client, on relance en boucle ;
///   autre                -> fin de la session de jeu.
/// </summary>
public sealed class LanceurDuJeu
{
    private LauncherConfig _config;
    private Process? _game;
    private Process? _reg;
    private CancellationTokenSource? _watchCts;
    private const int MaxConfigRecovery = 2;
    private int _configRecoveryTries;

    /// <summary>
    /// A partir de quand un jeu qui ne repond plus « compte ». Sous ce seuil,
    /// c'est une pause normale dont on ne parle pas.
    /// </summary>
    public static readonly TimeSpan BlocageQuiCompte = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan CadenceDeVeille = TimeSpan.FromSeconds(5);

    public LanceurDuJeu(LauncherConfig config) => _config = config;

    public bool IsRunning => _game is { HasExited: false };

    public event EventHandler<GameExitedEventArgs>? GameExited;
    public event EventHandler? GameClosed;
    public event EventHandler? GameRestarting;

    /// <summary>
    /// Lance le client et reste bloque tant que le jeu tourne.
    /// <paramref name="beforeRestart"/> repare les fichiers (patch) entre deux
    /// instances quand le client demande un redemarrage.
    /// <paramref name="sound"/> est le moteur son interne ; on y dirige le client
    /// via --reg-client-port.
    /// </summary>
    public async Task RunAsync(SoundProxy? sound = null,
                               Func<Task>? beforeRestart = null,
                               CancellationToken ct = default)
    {
        if (_config.ClientTsActif)
        {
            await RunClientTsAsync(beforeRestart, ct);
            return;
        }

        var exe = Paths.Resolve(_config.GameExePath);
        if (!File.Exists(exe))
            throw new FileNotFoundException(Loc.F("statut.jeu.introuvable", exe), exe);

        int? soundClientPort = sound is { Started: true } ? sound.ClientPort : null;
        if (sound is { Started: true }) StartRegEngine(sound.RegPort);

        _watchCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _watchCts.Token;

        var appDir = Path.GetDirectoryName(exe)!;
        while (!token.IsCancellationRequested)
        {
            var repares = ConfigGuard.RestoreMissing(appDir);
            if (repares > 0)
                Log.Info($"{repares} fichier(s) de config client restaure(s) depuis la sauvegarde avant lancement.");
            ConfigGuard.Unprotect(appDir);

            // Langue choisie dans les reglages ; vide = le client choisit lui-meme.
            if (!string.IsNullOrWhiteSpace(_config.Language))
                ClientLanguage.Appliquer(appDir, _config.Language);

            Log.DiagFiles("avant lancement", appDir);

            var execution = await StartAndWaitAsync(exe, soundClientPort, token);
            var code = execution.CodeDeSortie;
            var reboot = code == _config.RestartExitCode;
            var configVidee = ConfigGuard.AnyMissing(appDir);

            Log.Diag($"Client sorti : code={code}, reboot={reboot}, configVidee={configVidee}, " +
                     $"duree={(int)execution.Duree.TotalSeconds}s, figeALaSortie={execution.FigeALaSortie}, " +
                     $"secondesFige={execution.SecondesFige}");
            Log.DiagFiles("apres sortie", appDir);

            // Un client sorti apres avoir vide sa config est relance, au plus
            // MaxConfigRecovery fois de suite.
            if (!configVidee) _configRecoveryTries = 0;
            var relanceDeRecuperation = !reboot && configVidee && _configRecoveryTries < MaxConfigRecovery
                                     && !token.IsCancellationRequested;
            if (relanceDeRecuperation)
            {
                _configRecoveryTries++;
                Log.Info($"Le client est sorti (code {code}) apres avoir vide sa config — " +
                         $"relance de recuperation {_configRecoveryTries}/{MaxConfigRecovery}.");
            }

            var doitRelancer = (reboot || relanceDeRecuperation) && !token.IsCancellationRequested;
            GameExited?.Invoke(this, new GameExitedEventArgs(execution, doitRelancer));

            if (!doitRelancer)
            {
                Log.Info($"Client termine (code {code}).");
                break;
            }

            if (reboot)
                Log.Info($"Le client a demande un redemarrage (code {code}), relance en cours.");
            GameRestarting?.Invoke(this, EventArgs.Empty);

            try { await Task.Delay(2500, token); }
            catch (OperationCanceledException) { break; }

            // Repare les fichiers manquants avant la relance (uniquement quand le
            // client demande un redemarrage, pas a la fermeture normale).
            if (beforeRestart is not null)
            {
                Log.Diag("Reparation avant relance (restauration des fichiers manquants)...");
                try { await beforeRestart(); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { Log.Warn("Reparation avant relance impossible : " + ex.Message); }
                Log.DiagFiles("apres reparation", appDir);
            }
        }

        StopRegEngine();
        GameClosed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Lance le client TS supervise (environnement, langue, relais, arguments du
    /// jeu). Code de redemarrage : on le relance.
    /// </summary>
    private async Task RunClientTsAsync(Func<Task>? beforeRestart, CancellationToken ct)
    {
        var exe = Paths.Resolve(_config.ClientTsExePath);
        if (!File.Exists(exe))
            throw new FileNotFoundException(Loc.F("statut.jeu.introuvable", exe), exe);

        _watchCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _watchCts.Token;

        while (!token.IsCancellationRequested)
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
            };
            psi.Environment["JEU_SUPERVISE"] = "1";
            // Un lancement nait du launcher, jamais d'un inherit d'une session
            // shell ou le binaire a servi de node en ligne de commande.
            psi.Environment.Remove("ELECTRON_RUN_AS_NODE");
            var quic = AccesClientTs.JetonQuicValide(_config.JetonQuic?.Invoke());
            if (quic is not null) psi.Environment["JEU_QUIC_JETON"] = quic;
            else psi.Environment.Remove("JEU_QUIC_JETON");
            if (!string.IsNullOrWhiteSpace(_config.Language))
                psi.ArgumentList.Add("--langue=" + _config.Language);
            if (_config.RelaisDuJeu is { } relais)
                psi.ArgumentList.Add("--relais=" + relais.Adresse);
            foreach (var arg in App.ArgumentsDuJeu)
                psi.ArgumentList.Add(arg);

            var execution = await StartAndWaitAsync(psi, token);
            var code = execution.CodeDeSortie;
            var doitRelancer = code == _config.RestartExitCode && !token.IsCancellationRequested;
            Log.Diag($"Client TS sorti : code={code}, reboot={doitRelancer}, " +
                     $"duree={(int)execution.Duree.TotalSeconds}s, figeALaSortie={execution.FigeALaSortie}, " +
                     $"secondesFige={execution.SecondesFige}");
            GameExited?.Invoke(this, new GameExitedEventArgs(execution, doitRelancer));

            if (!doitRelancer)
            {
                Log.Info($"Client TS termine (code {code}).");
                break;
            }
            Log.Info("Le client TS a demande un redemarrage (code 42), relance en cours.");
            GameRestarting?.Invoke(this, EventArgs.Empty);
            try { await Task.Delay(1000, token); }
            catch (OperationCanceledException) { break; }

            if (beforeRestart is not null)
            {
                try { await beforeRestart(); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { Log.Warn("Verification avant relance impossible : " + ex.Message); }
            }
        }
        GameClosed?.Invoke(this, EventArgs.Empty);
    }

    private Task<ExecutionDuJeu> StartAndWaitAsync(string exe, int? soundPort, CancellationToken ct)
    {
        var args = soundPort is int port ? $"--reg-client-port={port}" : string.Empty;
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        return StartAndWaitAsync(psi, ct);
    }

    /// <summary>
    /// Lance un client et renvoie son resultat : code de sortie, duree, et s'il
    /// a cesse de repondre avant de sortir.
    /// </summary>
    private async Task<ExecutionDuJeu> StartAndWaitAsync(ProcessStartInfo psi, CancellationToken ct)
    {
        _game = new Process { StartInfo = psi, EnableRaisingEvents = true };
        if (!_game.Start()) throw new InvalidOperationException("Impossible de lancer " + psi.FileName + ".");

        var args = psi.ArgumentList.Count > 0 ? string.Join(' ', psi.ArgumentList) : psi.Arguments;
        Log.Info($"Client demarre (pid {_game.Id}) {Regex.Replace(args, "password=[^&\\s]+", "password=***")}");

        var chrono = Stopwatch.StartNew();
        var veille = new Veille();
        using var finDeVeille = new CancellationTokenSource();
        var veilleur = Task.Run(() => VeillerAsync(_game.Id, veille, finDeVeille.Token));

        try
        {
            await _game.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            finDeVeille.Cancel();
            // Le launcher s'est ferme sous le jeu : on n'invente pas de verdict.
            return new ExecutionDuJeu(0, chrono.Elapsed, DateTime.UtcNow, false, 0)
            {
                SurveillanceAbandonnee = true,
            };
        }

        var sortieLe = DateTime.UtcNow;
        var duree = chrono.Elapsed;
        finDeVeille.Cancel();

        try { await veilleur; } catch { }

        TimeSpan cumul;
        bool figeALaSortie;
        lock (veille)
        {
            // Une sortie alors qu'il ne repondait plus : on le compte a ce moment-la.
            var depuis = veille.DebutBlocage is DateTime d ? sortieLe - d : TimeSpan.Zero;
            figeALaSortie = depuis >= BlocageQuiCompte;
            cumul = veille.Cumul + (figeALaSortie ? depuis : TimeSpan.Zero);
        }

        return new ExecutionDuJeu(_game.ExitCode, duree, sortieLe, figeALaSortie, (int)cumul.TotalSeconds);
    }

    /// <summary>
    /// Surveille la reactivite du jeu jusqu'a sa sortie : chaque blocage d'au
    /// moins <see cref="BlocageQuiCompte"/> est cumule.
    /// </summary>
    private static async Task VeillerAsync(int pid, Veille veille, CancellationToken ct)
    {
        Process? jeu = null;
        try
        {
            jeu = Process.GetProcessById(pid);
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(CadenceDeVeille, ct);

                jeu.Refresh();
                if (jeu.HasExited) break;

                var repond = jeu.Responding;
                var maintenant = DateTime.UtcNow;
                lock (veille)
                {
                    if (!repond)
                    {
                        veille.DebutBlocage ??= maintenant;
                        continue;
                    }

                    if (veille.DebutBlocage is DateTime debut)
                    {
                        var duree = maintenant - debut;
                        if (duree >= BlocageQuiCompte)
                        {
                            veille.Cumul += duree;
                            Log.Diag($"Le jeu n'a pas repondu pendant {(int)duree.TotalSeconds} s, puis est reparti.");
                        }
                        veille.DebutBlocage = null;
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Le gestionnaire de sortie du jeu fait foi : la veille n'en est qu'un releve.
            Log.Diag("Veille du jeu interrompue : " + ex.Message);
        }
        finally
        {
            jeu?.Dispose();
        }
    }

    private sealed class Veille
    {
        public DateTime? DebutBlocage;
        public TimeSpan  Cumul;
    }

    /// <summary>
    /// Demarre le moteur son interne. Le jeu s'y connecte via --reg-client-port.
    /// </summary>
    private void StartRegEngine(int regPort)
    {
        if (string.IsNullOrWhiteSpace(_config.RegExePath)) return;
        var reg = Paths.Resolve(_config.RegExePath);
        if (_reg is { HasExited: false }) return;   // deja lance : on reutilise

        if (!File.Exists(reg))
        {
            Log.Warn("Moteur son introuvable (" + reg + "), le jeu sera lance sans.");
            return;
        }

        try
        {
            _reg = Process.Start(new ProcessStartInfo(reg, $"--reg-engine-port={regPort}")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(reg)!,
                CreateNoWindow = true,
            });
            Log.Info($"Moteur son demarre (--reg-engine-port={regPort}).");
        }
        catch (Exception ex)
        {
            Log.Error("Demarrage du moteur son impossible", ex);
        }
    }

    private void StopRegEngine()
    {
        try
        {
            if (_reg is { HasExited: false })
            {
                _reg.Kill(entireProcessTree: true);
                Log.Info("Moteur son arrete.");
            }
        }
        catch (Exception ex) { Log.Warn("Arret du moteur son : " + ex.Message); }
        finally { _reg = null; }
    }

    /// <summary>Detache sans tuer le jeu (la fenetre du launcher se ferme mais le jeu reste joue).</summary>
    public void DetachAndStop()
    {
        _watchCts?.Cancel();
        StopRegEngine();
    }
}
