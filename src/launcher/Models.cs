using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// Un gain de tirage et les objets qu'il contient.
/// </summary>
public sealed class GainDeTirage
{
    [JsonPropertyName("tirage")]
    public string Tirage { get; set; } = "";

    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("ogrines")]
    public int Ogrines { get; set; }

    /// <summary>
    /// A default of 1 only applies when the property is absent. An explicit 0 in the JSON stays 0.
    /// </summary>
    [JsonPropertyName("quantite")]
    public int Quantite { get; set; } = 1;

    [JsonPropertyName("itemId")]
    public int? ItemId { get; set; }

    [JsonPropertyName("nomObjet")]
    public string? NomObjet { get; set; }

    /// <summary>
    /// If the property is missing, this stays at DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("aReclamerAvant")]
    public DateTime AReclamerAvant { get; set; }

    /// <summary>
    /// An explicit JSON null replaces this empty list with null.
    /// </summary>
    [JsonPropertyName("objets")]
    public List<ObjetDeTirage> Objets { get; set; } = new();
}

/// <summary>Un objet d'un gain de tirage.</summary>
public sealed class ObjetDeTirage
{
    [JsonPropertyName("itemId")]
    public int ItemId { get; set; }

    [JsonPropertyName("nom")]
    public string? Nom { get; set; }

    [JsonPropertyName("quantite")]
    public int Quantite { get; set; } = 1;
}

/// <summary>Liaison du compte avec Discord, ses gains et ses serveurs.</summary>
public sealed class DiscordState
{
    /// <summary>Rien encore lu du site : un état neuf, sans liaison ni gain connus.</summary>
    public static DiscordState Inconnu => new();

    [JsonPropertyName("lie")]
    public bool Lie { get; set; }

    [JsonPropertyName("nomDiscord")]
    public string? NomDiscord { get; set; }

    [JsonPropertyName("liaisonDisponible")]
    public bool LiaisonDisponible { get; set; }

    [JsonPropertyName("gains")]
    public List<GainDeTirage> Gains { get; set; } = new();

    [JsonPropertyName("serveurs")]
    public List<ServeurCadeau> Serveurs { get; set; } = new();
}

public sealed class LienDiscord
{
    [JsonPropertyName("disponible")]
    public bool Disponible { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }
}

/// <summary>
/// Ménage des dossiers d'extraction .NET laissés par le lanceur dans le dossier temporaire.
/// </summary>
public static class DossiersTemporaires
{
    /// <summary>
    /// Supprime les dossiers que le lanceur a extraits sous ses propres noms — jamais par un motif
    /// large : <c>%TEMP%\.net</c> est fréquenté par d'autres hôtes .NET. Les extractions en service
    /// dans ce processus sont épargnées.
    /// </summary>
    /// <param name="toutes">Visiter toutes les instances connues, sans délai de grâce (désinstallation).</param>
    /// <returns>Les octets rendus.</returns>
    public static long NettoyerExtractions(bool toutes)
    {
        long rendu = 0L;
        try
        {
            // This is the same override the .NET single-file host reads. When it is unset it
            // returns null, which the check below treats like an empty value.
            string racine = Environment.GetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR");
            if (string.IsNullOrWhiteSpace(racine))
            {
                racine = Path.Combine(Path.GetTempPath(), ".net");
            }
            // The in-use set is built before anything is deleted, so a folder loaded by this
            // process is never deleted.
            HashSet<string> aLepargner = ExtractionsEnService(racine);

            // Hors désinstallation, seules les instances dont un module est chargé ici sont visitées.
            string[] instances = toutes
                ? NomsDuLauncher
                : aLepargner.Select(dossier => Path.GetFileName(Path.GetDirectoryName(dossier))).Distinct().ToArray();
            foreach (string instance in instances)
            {
                string dossierInstance = Path.Combine(racine, instance);
                if (!Directory.Exists(dossierInstance))
                {
                    continue;
                }
                foreach (string dossierVersion in Directory.EnumerateDirectories(dossierInstance))
                {
                    // Both sides are full paths and the set ignores case, so "C:\TEMP" and
                    // "c:\temp" match.
                    if (aLepargner.Contains(Path.GetFullPath(dossierVersion)))
                    {
                        continue;
                    }
                    // Une session toute récente peut encore utiliser son extraction : hors
                    // désinstallation, seuls les dossiers vieux d'une heure sont supprimés.
                    if (!toutes && Directory.GetLastWriteTimeUtc(dossierVersion) > DateTime.UtcNow.AddHours(-1))
                    {
                        continue;
                    }
                    // The size is measured before deletion and counted only if the whole recursive
                    // delete succeeds. A partial delete frees space that is not counted.
                    long taille = Taille(dossierVersion);
                    try
                    {
                        Directory.Delete(dossierVersion, recursive: true);
                        rendu += taille;
                    }
                    catch
                    {
                        // Encore utilisé par une autre session : il partira une autre fois.
                    }
                }
                // The instance folder is removed only during uninstall and only when empty. The
                // delete is non-recursive.
                if (toutes && !Directory.EnumerateFileSystemEntries(dossierInstance).Any())
                {
                    Directory.Delete(dossierInstance);
                }
            }
        }
        catch
        {
            // Un ménage qui échoue n'a jamais le droit de gêner la mise à jour ou la désinstallation.
        }
        // If the outer catch fires partway through, the bytes freed before the failure are still
        // returned.
        return rendu;
    }

    /// <summary>
    /// Only these two instance names are visited during uninstall. No other folder under the root
    /// is touched.
    /// </summary>
    private static readonly string[] NomsDuLauncher = [Marque.Actuelle.NomDeFichier, "GameLauncher"];

    /// <summary>
    /// Les dossiers d'extraction d'où ce processus a chargé des modules : le chemin d'un module sous
    /// la racine commence par <c>{instance}/{version}/</c>.
    /// </summary>
    private static HashSet<string> ExtractionsEnService(string racine)
    {
        HashSet<string> extractions = new(StringComparer.OrdinalIgnoreCase);
        // The trailing separator stops a root like "...\.net" from matching modules under
        // "...\.netx".
        string prefixe = Path.GetFullPath(racine).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using System.Diagnostics.Process processus = System.Diagnostics.Process.GetCurrentProcess();
        foreach (System.Diagnostics.ProcessModule module in processus.Modules)
        {
            string chemin = module.FileName;
            if (string.IsNullOrEmpty(chemin) || !chemin.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The parts are instance, version, then the file path. With fewer than three, the
            // module sits directly in the instance folder and is ignored.
            string[] morceaux = chemin[prefixe.Length..].Split(Path.DirectorySeparatorChar);
            if (morceaux.Length >= 3)
            {
                // The path is rebuilt from racine so it has the same form as the folders
                // enumerated later.
                extractions.Add(Path.GetFullPath(Path.Combine(racine, morceaux[0], morceaux[1])));
            }
        }
        return extractions;
    }

    private static long Taille(string dossier)
    {
        try
        {
            EnumerationOptions options = new() { RecurseSubdirectories = true, IgnoreInaccessible = true };
            // Unreadable entries are skipped, and any other failure gives 0. The count can only
            // come out low; it never throws.
            return new DirectoryInfo(dossier).EnumerateFiles("*", options).Sum(fichier => fichier.Length);
        }
        catch
        {
            return 0L;
        }
    }
}

public sealed class VoteListing
{
    [JsonPropertyName("cle")]
    public string Cle { get; set; } = "";

    [JsonPropertyName("nom")]
    public string Nom { get; set; } = "";

    [JsonPropertyName("ogrines")]
    public int Ogrines { get; set; }

    /// <summary>Le vote sur ce site compte double.</summary>
    [JsonPropertyName("doubl")]
    public bool Double { get; set; }

    /// <summary>Délai avant de pouvoir encaisser le vote sur ce site.</summary>
    [JsonPropertyName("attenteSecondes")]
    public int AttenteSecondes { get; set; }

    /// <summary>Le vote sur ce site passe par le navigateur du système.</summary>
    [JsonPropertyName("navigateurSysteme")]
    public bool NavigateurSysteme { get; set; }
}

/// <summary>
/// Un palier de votes : son seuil et sa valeur.
/// </summary>
public sealed class Palier
{
    [JsonPropertyName("a")]
    public decimal A { get; set; }

    [JsonPropertyName("valeur")]
    public int Valeur { get; set; }

    [JsonIgnore]
    public string? Libelle { get; set; }
}

public sealed class PaliersState
{
    [JsonPropertyName("compte")]
    public decimal Compte { get; set; }

    [JsonPropertyName("seuils")]
    public List<Palier> Seuils { get; set; } = new();

    /// <summary>Date de remise à zéro du compte, s'il y en a une.</summary>
    [JsonPropertyName("remiseAZero")]
    public DateTime? RemiseAZero { get; set; }

    /// <summary>Au moins deux seuils.</summary>
    [JsonIgnore]
    public bool Valide => Seuils.Count >= 2;

    /// <summary>Le palier le plus haut atteint, et 0 s'il n'y en a pas.</summary>
    [JsonIgnore]
    public int ValeurAtteinte
        => Seuils.Where(s => Compte >= s.A).OrderBy(s => s.A).LastOrDefault()?.Valeur ?? 0;
}

public sealed class VoteState
{
    /// <summary>Faux quand le vote n'est pas disponible : l'état est alors vide.</summary>
    [JsonPropertyName("disponible")]
    public bool Disponible { get; set; }

    [JsonPropertyName("listings")]
    public List<VoteListing> Listings { get; set; } = new();

    /// <summary>
    /// There is no initializer, so this stays null when the JSON omits it.
    /// </summary>
    [JsonPropertyName("paliers")]
    public PaliersState Paliers { get; set; }

    /// <summary>
    /// A default of 1 only applies when the property is absent.
    /// </summary>
    [JsonPropertyName("coupDePouce")]
    public int CoupDePouce { get; set; } = 1;

    [JsonPropertyName("multiplicateur")]
    public int Multiplicateur { get; set; }

    [JsonPropertyName("dernierJourOperation")]
    public int DernierJourOperation { get; set; }

    /// <summary>
    /// Le multiplicateur à afficher : celui du site s'il dépasse 1, sinon 2 quand le site n'en donne
    /// pas et qu'un vote compte double, et 1 autrement.
    /// </summary>
    [JsonIgnore]
    public int MultiplicateurAffiche => Multiplicateur > 1 ? Multiplicateur
        : Multiplicateur == 0 && Listings.Any(x => x.Double) ? 2
        : 1;
}

public sealed class EarnState
{
    [JsonPropertyName("vote")]
    public VoteState Vote { get; set; } = new();
}

public sealed class VoteClaimResult
{
    [JsonPropertyName("resultat")]
    public string Resultat { get; set; } = "";

    [JsonPropertyName("ogrines")]
    public int Ogrines { get; set; }
}
