using System.IO;

namespace GameLauncher.Core;

/// <summary>Une langue proposée par le lanceur.</summary>
public sealed record LangueJeu(string Code, string Nom, string Drapeau, string Binds);

/// <summary>
/// Les langues du jeu, le drapeau devant leur nom, et le pont avec le client :
/// pose <c>lang.current</c> dans <c>config.xml</c>, et la paire langue/clavier
/// dans <c>config-lang-fr.xml</c>.
/// </summary>
public static class ClientLanguage
{
    /// <summary>Code par défaut. Le français est le texte de référence, aussi sûr en repli.</summary>
    public const string CodeParDefaut = "fr";

    /// <summary>
    /// Un identifiant de texte au moins égal à celui-ci montre que le fichier
    /// porte de vrais textes.
    /// </summary>
    private const int PremierTextePropre = 1_000_000;

    /// <summary>Le code à proposer au client : la langue de l'OS si le jeu l'a, <c>fr</c> sinon.</summary>
    public static string LangueDuSysteme()
    {
        var code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Disponibles.Any(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))
            ? code.ToLowerInvariant()
            : CodeParDefaut;
    }

    /// <summary>La langue demandée, ou le français si elle est inconnue.</summary>
    public static LangueJeu Resoudre(string? code)
        => Disponibles.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))
           ?? Disponibles[0];

    /// <summary>Le fichier de la langue est-il là ?</summary>
    public static bool FichierPresent(string appDir, string code)
        => File.Exists(CheminDuFichier(appDir, code));

    /// <summary>
    /// Le fichier est-il là <em>et</em> plein de vrais textes ?
    /// </summary>
    public static bool FichierComplet(string appDir, string code)
    {
        var chemin = CheminDuFichier(appDir, code);
        if (!File.Exists(chemin)) return false;

        // Le français sert de référence : il est tenu pour complet.
        if (code == Disponibles[0].Code) return true;

        try
        {
            using var f = File.OpenRead(chemin);
            Span<byte> ent = stackalloc byte[4];
            f.ReadExactly(ent);
            f.Position = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(ent);
            f.ReadExactly(ent);
            var table = new byte[System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(ent)];
            f.ReadExactly(table);

            // 9 octets — identifiant (4), position (4), drapeau ; 13 quand le
            // drapeau est posé.
            for (int o = 0; o + 9 <= table.Length;)
            {
                var id = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(table.AsSpan(o));
                if (id >= PremierTextePropre) return true;
                o += table[o + 4] != 0 ? 13 : 9;
            }
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                    or ArgumentException or OverflowException)
        {
            // Illisible : on le suppose complet.
            Log.Warn($"Fichier de langue « {code} » illisible ({e.Message}) : suppose complet.");
            return true;
        }
    }

    private static string CheminDuFichier(string appDir, string code)
        => Path.Combine(appDir, "data", "i18n", "i18n_" + code + ".d2i");

    /// <summary>
    /// Dans quel état est le texte du jeu, pour une langue donnée — de quoi
    /// bâtir le message qui dit au joueur POURQUOI il retombe en français.
    /// </summary>
    public static EtatLangue Diagnostiquer(string appDir, string code)
    {
        // Pas de dossier i18n : rien à en dire.
        if (!Directory.Exists(Path.Combine(appDir, "data", "i18n"))) return EtatLangue.Disponible;
        if (FichierPresent(appDir, code))
            return FichierComplet(appDir, code) ? EtatLangue.Disponible : EtatLangue.Incomplete;

        // Le manifeste dit quels fichiers le serveur expose : s'il ne nomme
        // pas celui-ci, c'est sa publication qui n'a pas suivi.
        var man = Manifest.Load(Paths.LocalManifest);
        if (man.Count == 0) return EtatLangue.Manquante;
        var attendu = Path.GetRelativePath(Paths.Root, CheminDuFichier(appDir, code));
        return man.Find(attendu) is null ? EtatLangue.NonPubliee : EtatLangue.Manquante;
    }

    /// <summary>
    /// Pose la langue choisie dans les fichiers de config du client.
    /// N'écrit QUE ces lignes-là (jamais le reste de la config locale du joueur,
    /// réglages d'affichage compris) et ne touche pas au disque si la valeur y
    /// est déjà.
    /// </summary>
    public static bool Appliquer(string appDir, string code)
    {
        var lang = Resoudre(code);
        if (lang != Disponibles[0])
        {
            var etat = Diagnostiquer(appDir, lang.Code);
            // Une langue absente ou tronquée : c'est le français qu'on garde,
            // et le message dit pourquoi.
            if (etat != EtatLangue.Disponible)
            {
                Log.Warn(etat switch
                {
                    EtatLangue.NonPubliee => $"Fichier de langue « {lang.Code} » absent du client, et le serveur de mise a jour ne le " +
                        $"propose pas encore : le jeu sera lance en {Disponibles[0].Nom} jusqu'a sa publication.",
                    // Le serveur l'expose, le client ne l'a pas.
                    EtatLangue.Manquante => $"Fichier de langue « {lang.Code} » absent du client alors que le serveur le propose : le " +
                        $"jeu sera lance en {Disponibles[0].Nom}. Une verification des fichiers devrait le ramener.",
                    // Présent mais sans vrais textes.
                    _ => $"Fichier de langue « {lang.Code} » pas encore complete par les textes du serveur : " +
                        $"le jeu sera lance en {Disponibles[0].Nom} jusqu'a la mise a jour du client."
                });
                lang = Disponibles[0];
            }
        }

        var change = false;

        // 1) config.xml — la langue.
        var xml = Path.Combine(appDir, "config.xml");
        change |= RemplacerEntree(xml, "lang.current", lang.Code);

        // 2) config-lang-fr.xml — langue et clavier.
        var langFr = Path.Combine(appDir, "config-lang-fr.xml");
        var voulu = new System.Text.StringBuilder()
            .AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>")
            .AppendLine("<LangFile>")
            .AppendLine($"\t<entry key=\"binds.current\">{lang.Binds}</entry>")
            .AppendLine($"\t<entry key=\"lang.current\">{lang.Code}</entry>")
            .AppendLine("</LangFile>")
            .ToString();
        if (!File.Exists(langFr) || File.ReadAllText(langFr) != voulu)
        {
            File.WriteAllText(langFr, voulu, new System.Text.UTF8Encoding(false));
            change = true;
        }

        if (change) Log.Info($"Langue du client posee sur « {lang.Code} » (clavier {lang.Binds}).");
        return change;
    }

    /// <summary>Le code de langue sauvegardé dans la config du client, ou <c>null</c>.</summary>
    public static string? LangueActuelle(string appDir)
    {
        var xml = Path.Combine(appDir, "config.xml");
        if (!File.Exists(xml)) return null;
        var m = System.Text.RegularExpressions.Regex.Match(
            File.ReadAllText(xml),
            @"<entry\s+key=""lang\.current""\s*>([^<]*)</entry>");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <returns><c>true</c> si le fichier a été réécrit.</returns>
    private static bool RemplacerEntree(string chemin, string cle, string valeur)
    {
        if (!File.Exists(chemin))
        {
            Log.Warn("Configuration du client absente : " + chemin);
            return false;
        }
        var contenu = File.ReadAllText(chemin);
        var motif = @"(<entry\s+key=""" + System.Text.RegularExpressions.Regex.Escape(cle) + @"""\s*>)([^<]*)(</entry>)";
        var m = System.Text.RegularExpressions.Regex.Match(contenu, motif);
        if (!m.Success)
        {
            Log.Warn($"Entree « {cle} » introuvable dans {Path.GetFileName(chemin)} — langue non posee.");
            return false;
        }
        if (m.Groups[2].Value.Trim() == valeur) return false; // rien à faire
        File.WriteAllText(chemin, System.Text.RegularExpressions.Regex.Replace(contenu, motif, "${1}" + valeur + "${3}"),
            new System.Text.UTF8Encoding(false));
        return true;
    }

    /// <summary>
    /// Les langues du jeu, le drapeau devant leur nom. Le français en premier :
    /// c'est aussi la langue de repli.
    /// </summary>
    public static readonly LangueJeu[] Disponibles =
    [
        new("fr", "Français", "🇫🇷", "frFR"),
        new("en", "English", "🇬🇧", "enUS"),
        new("es", "Español", "🇪🇸", "esES"),
        new("it", "Italiano", "🇮🇹", "itIT"),
        new("pt", "Português", "🇵🇹", "ptBR"),
    ];
}
