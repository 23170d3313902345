/*
 * Kills every other process whose executable lies under one of the given folders, finding each
 * process's image path through the Win32 API rather than going by its name. CheminImage fetches
 * the path, EstDans tests it against each folder, and FermerCeuxDe reports each kill or failure
 * through the caller's callback.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GameLauncher.Core;

/// <summary>
/// Ferme des processus depuis leur dossier, pas leur nom. Le chemin vient du
/// système ; il faut le droit d'interroger le processus.
/// </summary>
public static class Processus
{
    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint acces, bool heriter, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint processus, int options, StringBuilder chemin, ref int taille);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    public static void FermerCeuxDe(IReadOnlyCollection<string> dossiers, Action<string> noter)
    {
        foreach (var processus in Process.GetProcesses())
        using (processus)
        {
            // Never kills the launcher itself, even if it runs from one of the folders.
            if (processus.Id == Environment.ProcessId) continue;

            var image = CheminImage(processus.Id);
            // Processes that cannot be opened or queried give a null path and are skipped without
            // a report.
            if (image == null || !dossiers.Any(dossier => EstDans(image, dossier))) continue;

            try
            {
                // Kill(true) takes the whole process tree. The wait is capped at five seconds and
                // its result is not checked.
                processus.Kill(true);
                processus.WaitForExit(5000);
                noter($"Fermé : {image} (pid {processus.Id}).");
            }
            catch (Exception e)
            {
                noter($"Non fermé : {image} ({e.Message}).");
            }
        }
    }

    public static bool EstDans(string chemin, string dossier)
    {
        if (string.IsNullOrEmpty(chemin) || string.IsNullOrEmpty(dossier)) return false;

        // The trailing separator keeps C:\Jeu from matching C:\Jeux\a.exe, and trimming first
        // avoids a doubled separator when the folder already ends with one.
        var dossierAvecSeparateur = Path.GetFullPath(dossier).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(chemin).StartsWith(dossierAvecSeparateur, StringComparison.OrdinalIgnoreCase);
    }

    private static string? CheminImage(int pid)
    {
        var processus = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (processus == IntPtr.Zero) return null;

        try
        {
            var chemin = new StringBuilder(1024);
            // Capacity is passed in characters, and the API overwrites taille with the length it
            // wrote. A path longer than the buffer makes the call fail and yields null.
            var taille = chemin.Capacity;
            return QueryFullProcessImageName(processus, 0, chemin, ref taille) ? chemin.ToString() : null;
        }
        finally
        {
            // The handle is closed on both success and failure.
            _ = CloseHandle(processus);
        }
    }
}
