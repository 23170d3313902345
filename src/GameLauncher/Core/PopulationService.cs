using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>Le serveur de jeu vu du pied de page : ouvert ou en maintenance, et combien y jouent.</summary>
public sealed record PopulationPublique(
    [property: JsonPropertyName("enLigne")] bool EnLigne,
    [property: JsonPropertyName("joueurs")] int Joueurs);

/// <summary>Lit la population du serveur sur le site (GET <c>population</c>), sans session.</summary>
public sealed class PopulationService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly LauncherConfig _config;
    private readonly HttpClient _http;

    public PopulationService(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    /// <summary>La population du moment ; null si le site ne répond pas (on ne sait pas, ce qui n'est
    /// pas une maintenance).</summary>
    public async Task<PopulationPublique?> LireAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl)) return null;
        try
        {
            return await _http.GetFromJsonAsync<PopulationPublique>(
                _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/population", JsonOpts, ct);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException or NotSupportedException)
        {
            Log.Warn("Population injoignable : " + e.Message);
            return null;
        }
    }
}
