/*
 * Fetches the portal state of a server from the site and turns every failure into null. GetAsync
 * builds the portails URL from the interface language and an optional server id, limits the whole
 * exchange to Delai, and reads the body into EtatDesPortails. The _injoignable flag lives across
 * calls so that a run of failures is logged only once.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

// Miroir de /api/launcher/portails : un contrat pur (pas de WPF).

/// <summary>Un portail du Chemin des Mondes : sa dimension (1 à 3), s'il est ouvert, où, et
/// jusqu'à quand.</summary>
public sealed record Portail(
    [property: JsonPropertyName("dimension")] int Dimension,
    [property: JsonPropertyName("nom")] string Nom,
    [property: JsonPropertyName("ouvert")] bool Ouvert,
    [property: JsonPropertyName("zone")] string? Zone = null,
    [property: JsonPropertyName("x")] int? X = null,
    [property: JsonPropertyName("y")] int? Y = null,
    [property: JsonPropertyName("fermeLe")] DateTime? FermeLe = null,
    [property: JsonPropertyName("passagesRestants")] int? PassagesRestants = null,
    [property: JsonPropertyName("sprite")] string? Sprite = null,
    [property: JsonPropertyName("spriteHd")] string? SpriteHd = null);

/// <summary>L'état des portails d'un serveur. <see cref="Disponible"/> faux : le site n'a pas
/// pu lire le Chemin.</summary>
public sealed record EtatDesPortails(
    [property: JsonPropertyName("disponible")] bool Disponible,
    [property: JsonPropertyName("serveur")] ushort Serveur = 0,
    [property: JsonPropertyName("portails")] List<Portail>? Portails = null);

public sealed class PortailsService
{
    /// <summary>
    /// This limit covers both the request and the reading of the body; the caller's own token can
    /// still end them sooner.
    /// </summary>
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Names are matched without regard to case, and a number sent as a string, such as "3", reads
    /// like 3.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private readonly LauncherConfig _config;
    private readonly HttpClient _http;
    /// <summary>
    /// This is true after a failure and false after a success. Only the first failure of a run is
    /// logged, so five failed calls in a row write one warning.
    /// </summary>
    private bool _injoignable;

    public PortailsService(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    /// <summary>null si le site est injoignable ou si la réponse est illisible. Jamais levée.</summary>
    public async Task<EtatDesPortails?> GetAsync(ushort? serveur = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl))
            return null;

        try
        {
            // The source is linked to ct, then set to cancel after ten seconds. A cancellation
            // from either side lands in the catch below and gives null.
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(Delai);

            // With server 7 the query ends in "&serveur=7"; with no server, no server parameter is
            // sent at all.
            var url = _config.WebsiteUrl.TrimEnd('/')
                      + "/api/launcher/portails?langue=" + Ui.Loc.Code
                      + (serveur is ushort id ? $"&serveur={id}" : string.Empty);

            using var reponse = await _http.GetAsync(url, delai.Token);
            if (!reponse.IsSuccessStatusCode)
            {
                if (!_injoignable)
                    Log.Warn($"Portails : le site rend HTTP {(int)reponse.StatusCode}.");
                _injoignable = true;
                return null;
            }

            // A success re-arms the warning for the next failure. A body of JSON null still gives
            // null.
            _injoignable = false;
            return await reponse.Content.ReadFromJsonAsync<EtatDesPortails>(JsonOpts, delai.Token);
        }
        catch (Exception ex)
        {
            if (!_injoignable)
                Log.Warn("Portails : site injoignable — " + ex.Message);
            _injoignable = true;
            return null;
        }
    }
}
