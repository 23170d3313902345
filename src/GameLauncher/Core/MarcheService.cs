using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// Le marché du serveur, tel que le site l'analyse (<c>/api/launcher/marche</c>). Le dernier tableau reçu
/// est gardé sur le disque, une copie par langue : la vue le sert tout de suite, puis le remplace par
/// celui du site. Rien n'est envoyé : le marché se lit, il ne s'achète ni ne se vend d'ici.
/// </summary>
public sealed class MarcheService
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(20);

    private readonly LauncherConfig _config;
    private readonly HttpClient _http;

    public MarcheService(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    /// <summary>Le dernier tableau gardé sur le disque pour la langue du launcher, et l'heure où il a été
    /// reçu. <c>null</c> sans tableau lisible.</summary>
    public (TableauMarche Tableau, DateTime RecuLe)? DernierConnu()
    {
        var chemin = Fichier(Langue());
        return Lire(chemin) is { } tableau ? (tableau, File.GetLastWriteTime(chemin)) : null;
    }

    /// <summary>Le tableau du site, gardé sur le disque pour la prochaine ouverture. <c>null</c> si le site
    /// ne répond pas : le dernier tableau connu reste alors celui du disque.</summary>
    public async Task<TableauMarche?> RafraichirAsync(CancellationToken ct = default)
    {
        var langue = Langue();
        try
        {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(Delai);
            using var reponse = await _http.GetAsync(
                _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/marche?langue=" + langue, delai.Token);
            if (!reponse.IsSuccessStatusCode)
            {
                Log.Warn($"Marché : le site rend HTTP {(int)reponse.StatusCode}.");
                return null;
            }
            var json = await reponse.Content.ReadAsStringAsync(delai.Token);
            var tableau = JsonSerializer.Deserialize<TableauMarche>(json, JsonOpts);
            if (tableau is null) return null;

            // Écrit à côté puis remplacé d'un coup : une coupure ne laisse jamais un tableau à moitié écrit.
            var chemin = Fichier(langue);
            Directory.CreateDirectory(Paths.DataDir);
            File.WriteAllText(chemin + ".tmp", json);
            File.Move(chemin + ".tmp", chemin, overwrite: true);
            return tableau;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception e)
        {
            Log.Warn("Marché : site injoignable — " + e.Message);
            return null;
        }
    }

    /// <summary>Un tableau écrit dans un fichier (le disque, ou les données de l'aperçu). <c>null</c> si le
    /// fichier manque ou s'il est illisible.</summary>
    public static TableauMarche? Lire(string chemin)
    {
        if (!File.Exists(chemin)) return null;
        try { return JsonSerializer.Deserialize<TableauMarche>(File.ReadAllText(chemin), JsonOpts); }
        catch (Exception e)
        {
            Log.Warn($"Marché : {chemin} illisible — {e.Message}");
            return null;
        }
    }

    private static string Fichier(string langue) => Path.Combine(Paths.DataDir, "marche-" + langue + ".json");

    // Les libellés du tableau viennent du site, dans la langue du launcher.
    private static string Langue() => Ui.Loc.Code;
}
