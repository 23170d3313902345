using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Repères des packs d'offre : vedette, visuels et noms courts.
/// </summary>
public static class PacksVeillee
{
    /// <summary>Étiquette du pack vedette.</summary>
    public const string Recommande = "recommande";
    /// <summary>Étiquette du pack meilleure valeur.</summary>
    public const string MeilleureValeur = "meilleure_valeur";

    /// <summary>Nombre de visuels d'offre.</summary>
    public const int VisuelsDOffre = 4;

    /// <summary>
    /// Visuel (1 à <see cref="VisuelsDOffre"/>) du pack de rang donné, du plus petit au plus grand :
    /// le plus grand reçoit le dernier visuel, les précédents descendent d'un cran, jamais sous le premier.
    /// </summary>
    public static int VisuelDOffre(int rang, int nombre)
        => System.Math.Clamp(VisuelsDOffre - (nombre - 1 - rang), 1, VisuelsDOffre);

    /// <summary>Position du pack vedette, -1 s'il n'y en a pas.</summary>
    public static int IndexVedette(IReadOnlyList<string> etiquettes)
    {
        // Only the first pack labelled as recommended counts.
        for (int i = 0; i < etiquettes.Count; i++)
            if (etiquettes[i] == Recommande) return i;
        return -1;
    }

    /// <summary>Nom court du pack, pour la monnaie de la marque actuelle.</summary>
    public static string NomCourt(string nom) => NomCourt(nom, Marque.Actuelle.MonnaiePluriel);

    /// <summary>
    /// Nom court du pack : la monnaie est retirée quand elle suit le nom (« … de / of … ») ou le précède.
    /// Sans correspondance, le nom est rendu tel quel.
    /// </summary>
    public static string NomCourt(string nom, string monnaie)
    {
        string texte = (nom ?? "").Trim();
        // The currency's words are escaped and joined by \s+, so any run of whitespace between
        // them still matches.
        string motifMonnaie = string.Join(@"\s+", monnaie.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries)
                                                .Select(Regex.Escape));
        foreach (Regex motif in new[]
        {
            // nom suivi de la monnaie
            new Regex("^(?<nom>.+?)\\s+(?:(?:de|di|do|da|of)\\s+|d['’]\\s*)" + motifMonnaie + "$",
                      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            // monnaie suivie du nom
            new Regex("^" + motifMonnaie + "\\s+(?<nom>.+)$",
                      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
        })
        {
            var m = motif.Match(texte);
            // A name that is empty after trimming doesn't count. The next pattern is tried
            // instead, then the whole text is returned.
            if (m.Success && m.Groups["nom"].Value.Trim() is { Length: > 0 } court)
                return court;
        }
        // The fallback is the trimmed name, or empty for a null name.
        return texte;
    }
}
