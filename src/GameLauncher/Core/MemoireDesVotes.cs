using System.IO;
using System.Text.Json;

namespace GameLauncher.Core;

/// <summary>
/// Les votes déjà annoncés au joueur, gardés le temps que la mise à jour du launcher le relance
/// (<c>--relais</c>) : le launcher relancé ne les annonce pas une seconde fois.
/// </summary>
public static class MemoireDesVotes
{
    /// <summary>Au-delà, la mémoire ne parle plus du même moment : elle est ignorée.</summary>
    private static readonly TimeSpan Validite = TimeSpan.FromMinutes(10);

    private sealed record Memoire(DateTime Le, List<string> Cles);

    /// <summary>Écrit les votes annoncés, juste avant de passer la main à la mise à jour.</summary>
    public static void Enregistrer(string chemin, IEnumerable<string> cles, DateTime maintenant)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
            File.WriteAllText(chemin, JsonSerializer.Serialize(new Memoire(maintenant, cles.ToList())));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Votes annoncés non gardés : " + e.Message);
        }
    }

    /// <summary>Relit les votes annoncés et efface la mémoire : elle ne sert qu'une fois. Vide si elle
    /// manque, est illisible ou date de plus de dix minutes.</summary>
    public static HashSet<string> Reprendre(string chemin, DateTime maintenant)
    {
        try
        {
            if (!File.Exists(chemin)) return [];
            var texte = File.ReadAllText(chemin);
            File.Delete(chemin);
            var memoire = JsonSerializer.Deserialize<Memoire>(texte);
            var age = maintenant - (memoire?.Le ?? DateTime.MinValue);
            return memoire != null && age >= TimeSpan.Zero && age <= Validite ? memoire.Cles.ToHashSet() : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn("Votes annoncés illisibles : " + e.Message);
            return [];
        }
    }
}
