using System.Net.Http;
using System.Net.Http.Json;

namespace GameLauncher.Core;

/// <summary>
/// Lit le manifeste du launcher (<c>launcher.json</c> sur l'hôte des mises à jour) : la version publiée
/// du launcher et son exécutable, les liens, les actualités et l'ouverture du client TS.
/// </summary>
public sealed class ManifestService(LauncherConfig config, HttpClient http)
{
    /// <summary>Le manifeste publié, ou null quand l'hôte est injoignable ou que la réponse est illisible.</summary>
    public async Task<LauncherManifest?> GetAsync(CancellationToken ct = default)
    {
        try
        {
            return await http.GetFromJsonAsync<LauncherManifest>(config.LauncherManifestUrl, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            Log.Warn("Manifeste du launcher illisible : " + ex.Message);
            return null;
        }
    }
}
