/*
 * Parses and registers links of the brand's URL scheme. Lire maps the host of the first link
 * argument to a page, LireCode pulls a code from the path, and CodeVersNombre and NombreVersCode
 * convert such codes to and from numbers. Enregistrer writes the per-user registry entries that
 * make the shell start the executable with the link as its argument, and Retirer deletes them.
 */
using GameLauncher.Ui;
using Microsoft.Win32;

namespace GameLauncher.Core;

/// <summary>
/// Les liens du protocole de la marque : l'hôte désigne la page demandée, le
/// chemin peut porter un code.
/// </summary>
public static class ProtocoleLauncher
{
    private const string AlphabetDesCodes = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static string Schema => Marque.Actuelle.Protocole;
    private static string Prefixe => Schema + ":";

    public static PageDemandee Lire(string[] arguments)
    {
        foreach (var argument in arguments)
        {
            // Only the first argument that starts with the scheme prefix counts, and the match
            // ignores case.
            if (argument == null || !argument.StartsWith(Prefixe, StringComparison.OrdinalIgnoreCase)) continue;

            // For example, the prefix followed by //boutique/ABC?x is trimmed of slashes and
            // spaces to boutique/ABC?x, then cut at the first / ? or # to boutique, giving
            // Boutique; unknown hosts give Aucune.
            var hote = argument[Prefixe.Length..].Trim('/', ' ');
            var barre = hote.IndexOfAny(['/', '?', '#']);
            if (barre >= 0) hote = hote[..barre];
            return hote.ToLowerInvariant() switch
            {
                "parrainage" => PageDemandee.Parrainage,
                "abonnement" => PageDemandee.Abonnement,
                "encyclopedie" => PageDemandee.Encyclopedie,
                "boutique" => PageDemandee.Boutique,
                "grimoire" => PageDemandee.Grimoire,
                "compte" => PageDemandee.Compte,
                "aide" => PageDemandee.Aide,
                _ => PageDemandee.Aucune,
            };
        }
        return PageDemandee.Aucune;
    }

    public static string? LireCode(string[] arguments)
    {
        foreach (var argument in arguments)
        {
            if (argument == null || !argument.StartsWith(Prefixe, StringComparison.OrdinalIgnoreCase)) continue;

            var lien = argument[Prefixe.Length..].Trim('/', ' ');
            var barre = lien.IndexOf('/');
            if (barre < 0) return null;
            // Everything after the first slash is uppercased and stripped of characters outside
            // the alphabet. For example, b7k-9mq2 becomes B7K9MQ2, seven characters, which passes
            // the 6 to 12 check.
            var code = new string([.. lien[(barre + 1)..].ToUpperInvariant().Where(c => AlphabetDesCodes.Contains(c))]);
            return code.Length is < 6 or > 12 ? null : code;
        }
        return null;
    }

    /// <summary>
    /// Les codes se lisent en base 32 dans 23456789ABCDEFGHJKLMNPQRSTUVWXYZ,
    /// avec un 1 de tête pour ne pas perdre les chiffres nuls en route.
    /// </summary>
    public static long CodeVersNombre(string code)
    {
        if (string.IsNullOrEmpty(code) || code.Length > 12) return 0;

        // Twelve digits at most keep the value under 2^61, well inside a long. For 222222 the
        // value goes 1, 32, 1024 and so on up to 32^6 = 1073741824; without the leading 1 it would
        // be 0.
        long nombre = 1;
        foreach (var c in code)
        {
            var chiffre = AlphabetDesCodes.IndexOf(c);
            if (chiffre < 0) return 0;
            nombre = nombre * 32 + chiffre;
        }
        return nombre;
    }

    public static string? NombreVersCode(long nombre)
    {
        if (nombre <= 1) return null;

        var chiffres = new Stack<char>();
        while (nombre > 1)
        {
            chiffres.Push(AlphabetDesCodes[(int)(nombre % 32)]);
            nombre /= 32;
            if (chiffres.Count > 12) return null; // plus de douze caractères : jamais un code
        }
        // The loop stops once only the leading 1 remains, and the stack yields the most
        // significant digit first, so 1073741824 turns back into 222222. Fewer than six digits
        // give null.
        return nombre == 1 && chiffres.Count >= 6 ? new string([.. chiffres]) : null;
    }

    public static SousOngletBoutique? SousOngletDe(PageDemandee page) => page switch
    {
        PageDemandee.Abonnement => SousOngletBoutique.Jeu,
        PageDemandee.Boutique => SousOngletBoutique.Ogrines,
        _ => null,
    };

    public static void Enregistrer(string executable)
    {
        if (string.IsNullOrWhiteSpace(executable)) return;

        // The shell puts the full link where %1 stands; quoting both parts keeps paths and links
        // that contain spaces intact.
        var commande = "\"" + executable + "\" \"%1\"";
        try
        {
            using var cle = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Schema);
            if (cle == null) return;
            cle.SetValue(null, "URL:" + Marque.Actuelle.Nom);
            // The empty URL Protocol value is what marks the key as a URL scheme.
            cle.SetValue("URL Protocol", string.Empty);
            using var icone = cle.CreateSubKey("DefaultIcon");
            icone?.SetValue(null, "\"" + executable + "\",0");
            using var action = cle.CreateSubKey(@"shell\open\command");
            // The command is rewritten and logged only when it differs, so repeated calls with the
            // same path change nothing.
            if (action != null && action.GetValue(null) as string != commande)
            {
                action.SetValue(null, commande);
                Log.Info($"Protocole {Schema}:// inscrit sur {executable}.");
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Protocole " + Schema + ":// non inscrit : " + ex.Message);
        }
    }

    /// <summary>Le protocole de cette marque.</summary>
    public static void Retirer()
    {
        // Passing false means a missing key is not an error, and any other exception is swallowed.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + Schema, false); } catch { }
    }
}
