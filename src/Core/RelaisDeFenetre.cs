using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher.Core;

/// <summary>
/// Signal partagé entre le launcheur et le jeu, pour cacher le launcheur au moment où la fenêtre du
/// jeu apparaît.
/// </summary>
public static class RelaisDeFenetre
{
    /// <summary>Attente au plus longue avant d'abandonner et de laisser apparaître la fenêtre du jeu telle quelle.</summary>
    public static readonly TimeSpan AttenteMaximale = TimeSpan.FromSeconds(60);

    /// <summary>Crée le signal côté launcheur. L'appelant le libère lui-même.</summary>
    public static EventWaitHandle Preparer(string nom) =>
        new(false, EventResetMode.ManualReset, nom);

    /// <summary>
    /// Attend le signal en tâche de fond : l'interface doit pouvoir continuer à s'animer pendant l'attente.
    /// </summary>
    /// <param name="suivant">
    /// Processus lancé, dont on suit l'arrêt pour ne pas attendre jusqu'au bout le signal d'un exécutable
    /// qui est déjà parti. On laisse tout de même à un dernier signal le temps d'arriver.
    /// </param>
    public static Task<bool> AttendreAsync(EventWaitHandle signal, Process suivant, TimeSpan delai) =>
        Task.Run(() =>
        {
            var depart = Stopwatch.StartNew();
            while (depart.Elapsed < delai)
            {
                if (signal.WaitOne(TimeSpan.FromMilliseconds(250)))
                    return true;
                if (SuivantTermine(suivant))
                    return signal.WaitOne(0);
            }
            return false;
        });

    /// <summary>Signalé par le jeu au moment de créer sa fenêtre. Sans effet si rien n'attend.</summary>
    public static void Signaler(string nom)
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(nom, out var signal))
                return;
            using (signal)
                signal.Set();
        }
        catch
        {
            // Simple confort : sans le signal, le launcheur met seulement un peu plus longtemps à laisser
            // la place.
        }
    }

    private static bool SuivantTermine(Process suivant)
    {
        if (suivant is null)
            return false;
        try { return suivant.HasExited; }
        catch { return false; }
    }
}
