using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher.Core;

/// <summary>L'encyclopedie du site, dans la langue demandee, ou lue depuis les fichiers poses
/// avec l'application.</summary>
public sealed class WikiService
{
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(15);
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly LauncherConfig _config;
    private readonly HttpClient _http;
    private bool _injoignable;

    public WikiService(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    // ── Depuis le site ──
    /// <summary>Lit /api/launcher/wiki dans la langue demandee. null hors-ligne ou si le site
    /// repond en erreur.</summary>
    public async Task<WikiDocument?> LireAsync(string langue, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl)) return null;

        try
        {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(Delai);

            string url = _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/wiki?langue=" + Uri.EscapeDataString(langue);
            using var reponse = await _http.GetAsync(url, delai.Token);

            // Un panne du site ne doit pas noyer le launcher dans ses journaux.
            if (!reponse.IsSuccessStatusCode)
            {
                if (!_injoignable) Log.Warn($"Wiki : le site rend HTTP {(int)reponse.StatusCode}.");
                _injoignable = true;
                return null;
            }

            var document = await reponse.Content.ReadFromJsonAsync<WikiDocument>(JsonOpts, delai.Token);
            _injoignable = false;
            return document;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            if (!_injoignable) Log.Warn("Wiki : site injoignable — " + ex.Message);
            _injoignable = true;
            return null;
        }
    }

    /// <summary>Chemin relatif d'une image du wiki sur le site.</summary>
    public static string CheminImage(string nom) =>
        "/api/launcher/wiki/image/" + Uri.EscapeDataString(nom);

    // ── Depuis les fichiers poses avec l'application ──

    /// <summary>Le meme document, lu sans reseau depuis le fichier json de la langue dans le
    /// dossier donne.</summary>
    public static async Task<WikiDocument?> LireLaMaquetteAsync(string dossier, string langue, CancellationToken ct = default)
    {
        string fichier = Path.Combine(dossier, langue + ".json");
        if (!File.Exists(fichier)) return null;

        await using var flux = File.OpenRead(fichier);
        return await JsonSerializer.DeserializeAsync<WikiDocument>(flux, JsonOpts, ct);
    }
}
