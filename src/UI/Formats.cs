using System.Globalization;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>Mise en forme des nombres et des montants : séparateur de milliers, et pour les montants
/// le symbole et les décimales de la langue affichée. Les espaces deviennent
/// insécables (ils tiennent l'écart fixe entre chiffres et symbole).</summary>
public static class Formats
{
    /// <summary>Culture de la langue *affichée* par l'application, pas celle de Windows.</summary>
    public static CultureInfo Culture => Loc.Code switch
    {
        "en" => CultureInfo.GetCultureInfo("en-IE"),
        "es" => CultureInfo.GetCultureInfo("es-ES"),
        "it" => CultureInfo.GetCultureInfo("it-IT"),
        "pt" => CultureInfo.GetCultureInfo("pt-PT"),
        _ => CultureInfo.GetCultureInfo("fr-FR")
    };

    /// <summary>Les espaces de groupage, fines comprises, deviennent insécables : un nombre ne se coupe pas sur deux lignes.</summary>
    public static string Nombre(long valeur) => valeur.ToString("N0", Culture).Replace(' ', '\u00A0').Replace('\u202F', '\u00A0');

    public static string Euros(decimal montant) => montant.ToString("C2", Culture).Replace(' ', '\u00A0');

    public static string EurosEntiers(decimal montant) => montant.ToString("C0", Culture).Replace(' ', '\u00A0');

    /// <summary>Date ramenée à la zone du serveur (HeureServeur), au format court ("3 avr. 2025") ; l'insécable
    /// empêche de couper la date en plein milieu.</summary>
    public static string DateCourte(DateTime valeurUtc)
        => HeureServeur.VersZone(valeurUtc).ToString("d MMM yyyy", Culture).Replace(' ', '\u00A0');

    /// <summary>Durée lisible : jours et heures, heures et minutes, ou minutes (au moins une).</summary>
    public static string Duree(TimeSpan duree)
    {
        if (duree < TimeSpan.Zero) duree = TimeSpan.Zero;
        // La phrase est en ressource, le pluriel restant *dans* la chaîne.
        if (duree.TotalDays >= 1) return Loc.F("boutique.duree.jours", (int)duree.TotalDays, duree.Hours);
        if (duree.TotalHours >= 1) return Loc.F("boutique.duree.heures", (int)duree.TotalHours, duree.Minutes);
        return Loc.F("boutique.duree.minutes", Math.Max(1, (int)duree.TotalMinutes));
    }
}
