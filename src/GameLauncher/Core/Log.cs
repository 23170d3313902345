using System.IO;
using System.Text;

namespace GameLauncher.Core;

/// <summary>
/// Journal du launcher, écrit dans <see cref="Paths.LogFile"/>. Une ligne par appel,
/// horodatée ; une écriture impossible ne doit jamais faire tomber le launcher.
/// </summary>
public static class Log
{
    private static readonly object Verrou = new();

    /// <summary>Journal diagnostique détaillé (réglage DiagnosticLog) : active Diag et DiagFiles.</summary>
    public static bool Diagnostic { get; set; }

    public static void Info(string message) => Ecrire("INFO", message);

    public static void Warn(string message) => Ecrire("WARN", message);

    public static void Error(string message, Exception? ex = null)
        => Ecrire("ERREUR", ex is null ? message : message + " : " + ex);

    /// <summary>Une ligne de diagnostic, seulement si le journal détaillé est actif.</summary>
    public static void Diag(string message)
    {
        if (Diagnostic) Ecrire("DIAG", message);
    }

    /// <summary>L'état des fichiers de config du client à une étape donnée (taille, date, lecture seule).</summary>
    public static void DiagFiles(string etape, string dossier)
    {
        if (!Diagnostic) return;
        var lignes = new StringBuilder($"Fichiers de config ({etape}) dans {dossier} :");
        try
        {
            var fichiers = Directory.Exists(dossier) ? Directory.GetFiles(dossier, "config*") : [];
            if (fichiers.Length == 0) lignes.Append(" aucun");
            foreach (var f in fichiers.Order())
            {
                var info = new FileInfo(f);
                lignes.Append($"\n    {info.Name} {info.Length} o, {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}"
                              + (info.IsReadOnly ? ", lecture seule" : ""));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            lignes.Append(" illisibles (" + e.Message + ")");
        }
        Ecrire("DIAG", lignes.ToString());
    }

    /// <summary>Journalise une panne sous un identifiant court, rendu pour être montré au joueur.</summary>
    public static string Incident(string message, Exception ex)
    {
        string identifiant = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        Error($"Incident {identifiant} : {message}", ex);
        return identifiant;
    }

    private static void Ecrire(string niveau, string message)
    {
        string ligne = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{niveau}] {message}{Environment.NewLine}";
        try
        {
            lock (Verrou)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Paths.LogFile)!);
                File.AppendAllText(Paths.LogFile, ligne);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Pas de journal : le launcher continue sans.
        }
    }
}
