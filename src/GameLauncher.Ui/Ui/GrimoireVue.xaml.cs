using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

public partial class GrimoireVue
{
    // --- Le code d'un build ---

    private void OuvrirUnCode_Click(object sender, RoutedEventArgs e)
    {
        PopupBuilds.IsOpen = false;
        OuvrirLeCalqueDuCode(null);
    }

    /// <summary>Le calque du code. On peut y arriver à vide (Mes builds) ou un code déjà saisi.</summary>
    private void OuvrirLeCalqueDuCode(string? code)
    {
        // The previous reading is cleared so a build from an earlier code can never be copied from
        // a freshly opened layer.
        _codeLu = null;
        _apercu = null;
        ChampCode.Text = code ?? "";
        CodeMessage.Visibility = Visibility.Collapsed;
        CodeApercu.Visibility = Visibility.Collapsed;
        BoutonOuvrirCopie.IsEnabled = false;
        CalqueCode.Visibility = Visibility.Visible;
        ChampCode.Focus();
    }

    /// <summary>Ouvre le calque du code déjà rempli et le lit tout de suite.
    /// Retourne quand la lecture est faite.</summary>
    public async Task OuvrirUnCodeAsync(string code)
    {
        // The screen is shown first so the code layer sits on top of it.
        await AfficherAsync();   // l'écran d'abord, puis le calque par-dessus
        OuvrirLeCalqueDuCode(code);
        await LireLeCodeAsync();
    }

    private async void ChampCode_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Marking the key as handled stops Enter from also reaching other handlers.
            e.Handled = true;
            await LireLeCodeAsync();
        }
    }

    private async void LireLeCode_Click(object sender, RoutedEventArgs e)
        => await LireLeCodeAsync();

    private async Task LireLeCodeAsync()
    {
        // Everything but letters and digits is dropped and the rest is upper-cased, so "ab-12 cd
        // 34" is read as "AB12CD34". Fewer than 6 characters left shows the "too short" message
        // without calling the service.
        var code = System.Text.RegularExpressions.Regex
            .Replace(ChampCode.Text ?? "", "[^A-Za-z0-9]", "")
            .ToUpperInvariant();
        if (code.Length < 6) { MontrerLeMessageDuCode(Loc.T("grimoire.code.court")); return; }

        var apercu = App.IsPreview
            ? Maquette<ApercuBuild>("code")
            : await _service.CodeAsync(code);

        // A null preview means the service could not be reached. This is kept apart from a reply
        // that found nothing.
        if (apercu is null) { MontrerLeMessageDuCode(Loc.T("grimoire.code.injoignable")); return; }
        // A found code with no build is treated like an unknown code.
        if (!apercu.Trouve || apercu.Build is null)
        {
            MontrerLeMessageDuCode(Loc.T("grimoire.code.introuvable"));
            return;
        }

        _codeLu = code;
        _apercu = apercu;

        CodeMessage.Visibility = Visibility.Collapsed;
        CodeApercu.Visibility = Visibility.Visible;
        BoutonOuvrirCopie.IsEnabled = true;

        ApercuTete.Source = Icones.TeteDeClasse(apercu.Classe, apercu.Feminin);
        ApercuNom.Text = apercu.Nom;
        ApercuDetail.Text = Loc.F("grimoire.code.detail", NomDeClasse(apercu.Classe), apercu.Niveau);

        var pieces = apercu.Pieces.Select(p => new ObjetApercuVue
        { Nom = p.Nom, CheminIcone = CheminDeMaquette(p.Icone) }).ToList();
        ApercuPieces.ItemsSource = pieces;
        await PoserLesIconesAsync(pieces);
    }

    private void MontrerLeMessageDuCode(string texte)
    {
        CodeMessage.Text = texte;
        CodeMessage.Visibility = Visibility.Visible;
        CodeApercu.Visibility = Visibility.Collapsed;
        BoutonOuvrirCopie.IsEnabled = false;
    }

    private async void OuvrirCopie_Click(object sender, RoutedEventArgs e)
    {
        var build = _apercu?.Build;
        if (build is null) return;

        // Le build lu, tel quel — l'identité avec, pour le reprendre, l'envoyer, le recopier.
        _build = build;
        // The copy has no id, no code and is not shared, so it is treated as a new build rather
        // than the one it was read from.
        _buildId = null;            // c'est une copie : elle est nouvelle
        _code = null;
        _partage = false;
        // _apercu cannot be null here because the build was taken from it.
        _nom = Loc.F("grimoire.code.nomcopie", _apercu!.Nom);

        FermerLesCalques();
        FermerLeChoix();
        Changer();
        // The timer is stopped and the calculation is awaited directly, so it shows now rather
        // than on a later tick.
        _minuteurCalcul.Stop();
        await MontrerLeCalculAsync();

        Annoncer(Loc.F("grimoire.code.ouvert", _apercu.Nom));
    }

    /// <summary>Un clic hors du panneau ferme le calque.</summary>
    private void Voile_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => FermerLesCalques();

    /// <summary>Un clic dans le panneau n'arrive pas jusqu'au fond.</summary>
    private void Panneau_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => e.Handled = true;

    private void FermerLesCalques_Click(object sender, RoutedEventArgs e) => FermerLesCalques();

    /// <summary>Ferme les calques d'identité, de code et de panoplie.</summary>
    private void FermerLesCalques()
    {
        CalqueIdentite.Visibility = Visibility.Collapsed;
        CalqueCode.Visibility = Visibility.Collapsed;
        CalquePanoplie.Visibility = Visibility.Collapsed;
    }

    /// <summary>Une annonce montrée depuis l'extérieur de la vue.</summary>
    public void MontrerUneAnnonce(string texte) => Annoncer(texte);

    private void Annoncer(string texte)
    {
        AnnonceTexte.Text = texte;
        Annonce.Visibility = Visibility.Visible;
        _minuteurAnnonce.Stop();
        // Stopping before starting restarts the countdown, so each new announcement gets the full
        // display time.
        _minuteurAnnonce.Start();
    }

    // --- Les icônes : elles descendent plus tard, chacune pose la sienne ---

    /// <summary>les lignes de la liste qui n'ont pas encore leur icône. D'abord dans le cache
    /// synchrone (instantané, pas de <c>Task</c> pour l'habillage du fil), puis en <c>Task</c>
    /// pour le téléchargement.</summary>
    private async Task PoserLesIconesAsync(IEnumerable<LigneAvecIcone> lignes)
    {
        var aTelecharger = new List<LigneAvecIcone>();
        foreach (var ligne in lignes)
        {
            // Lines that already have an icon, or have no path, are left alone.
            if (ligne.Icone is not null || string.IsNullOrWhiteSpace(ligne.CheminIcone)) continue;
            var enCache = _iconesDuCache?.Invoke(ligne.CheminIcone!);
            if (enCache is not null) ligne.Icone = enCache;
            else aTelecharger.Add(ligne);
        }

        // Without a downloader, the lines missing from the cache keep no icon. Downloads run one
        // after another, and each line gets its icon as soon as its own download ends.
        if (_icones is null) return;
        foreach (var ligne in aTelecharger)
            ligne.Icone = await _icones(ligne.CheminIcone!, CancellationToken.None);
    }

    // --- Utilitaires ---

    private static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth first: a child is yielded before its own descendants, and the tree is walked
        // lazily as the caller enumerates.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var enfant = VisualTreeHelper.GetChild(parent, i);
            if (enfant is T voulu) yield return voulu;
            foreach (var sous in Descendants<T>(enfant)) yield return sous;
        }
    }

    /// <summary>un fond de couleur, gelé.</summary>
    private static Brush Geler(string teinte)
    {
        var pinceau = new SolidColorBrush((Color)ColorConverter.ConvertFromString(teinte));
        // A frozen brush can no longer change, so it can be shared, even across threads.
        pinceau.Freeze();
        return pinceau;
    }

    // ============================================================
    //  LA MAQUETTE — truqueries pour capturer l'écran
    // ============================================================

    /// <summary>Lit <c>nom</c>.json dans le dossier des échantillons s'il y en a un. <c>null</c> sans
    /// dossier, si le fichier manque ou s'il est illisible.</summary>
    private static T? Maquette<T>(string nom) where T : class
    {
        var dossier = App.PreviewGrimoireEchantillons;
        // This returns null when there is no folder, no file or unreadable JSON. Only the last
        // case logs a warning.
        if (dossier is null) return null;
        var chemin = Path.Combine(dossier, nom + ".json");
        if (!File.Exists(chemin)) return null;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(chemin), JsonMaquette); }
        catch (Exception ex) { Log.Warn($"Maquette du Grimoire : {chemin} illisible — {ex.Message}"); return null; }
    }

    /// <summary>Le build de la maquette : classe 8, niveau 70, des points, des parchemins et des
    /// objets tirés de l'échantillon.</summary>
    private static BuildGrimoire BuildDeMaquette() => new()
    {
        Classe = 8,
        Niveau = 70,
        Points = new() { ["10"] = 215 },
        Parchemins = new() { ["10"] = 101, ["11"] = 101, ["12"] = 101 },
        Objets = new()
        {
            ["0"] = 2443, ["1"] = 2440, ["2"] = 7341, ["3"] = 2444,
            ["5"] = 2442, ["6"] = 2438, ["7"] = 2445,
            ["4"] = 2441, ["9"] = 972, ["10"] = 8072,
        },
    };

    /// <summary>En aperçu, le chemin de l'image dans l'échantillon, d'après l'id tiré du chemin
    /// serveur (sort, illustration ou objet). Sinon le chemin tel quel.</summary>
    private static string? CheminDeMaquette(string? chemin)
    {
        if (!App.IsPreview || string.IsNullOrWhiteSpace(chemin)) return chemin;
        // The id is the first run of digits before ".png". For example, ".../item-icons/2443.png"
        // becomes the objects folder's "2443.png", and a breed artwork "8.png" becomes
        // "artwork_8.png".
        var id = System.Text.RegularExpressions.Regex.Match(chemin, @"(\d+)\.png").Groups[1].Value;
        // With no id, or no matching sample folder, the server path is returned unchanged.
        if (id.Length == 0) return chemin;
        if (chemin.Contains("spell-icons", StringComparison.Ordinal)
            && App.PreviewIconesSorts is { } sorts) return Path.Combine(sorts, id + ".png");
        if (chemin.Contains("breed-artworks", StringComparison.Ordinal)
            && App.PreviewIllustrations is { } illustrations)
            return Path.Combine(illustrations, "artwork_" + id + ".png");
        if (chemin.Contains("item-icons", StringComparison.Ordinal)
            && App.PreviewIconesObjets is { } objets) return Path.Combine(objets, id + ".png");
        return chemin;
    }
}
