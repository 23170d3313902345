/*
 * Fetches the harvest state from the website's launcher endpoint and maps the JSON onto records
 * for servers, steps and souls. GetAsync builds the URL from the configured site address, the UI
 * language code and an optional server id. It answers null instead of throwing whenever the site
 * can't supply a usable payload. The records derive soul counts from their lists: each step counts
 * its souls by state, and the overall state sums those counts across steps. A flag kept across
 * calls logs one warning per run of failures, and a success resets it.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

// Miroir de /api/launcher/moisson : un contrat pur (pas de WPF).

public sealed record AmeDeMoisson(
    [property: JsonPropertyName("monstre")] int Monstre,
    [property: JsonPropertyName("nom")] string Nom,
    [property: JsonPropertyName("etat")] EtatDAme Etat,
    [property: JsonPropertyName("image")] string? Image);

public sealed record EtapeDeMoisson(
    [property: JsonPropertyName("numero")] int Numero,
    [property: JsonPropertyName("courante")] bool Courante,
    [property: JsonPropertyName("passee")] bool Passee,
    [property: JsonPropertyName("ames")] List<AmeDeMoisson> Ames,
    [property: JsonPropertyName("autres")] List<string> Autres)
{
    /// <summary>Âmes effectivement rendues (exclut celles en réserve).</summary>
    public int Rendues => Ames.Count(x => x.Etat == EtatDAme.Rendue);

    /// <summary>Âmes placées en réserve.</summary>
    public int EnReserve => Ames.Count(x => x.Etat == EtatDAme.EnReserve);

    // Acquise quand TOUTES les âmes sont rendues ; une étape vide ne peut être "finie" que
    // si le site l'atteste explicitement (Passee).
    public bool Finie => Ames.Count > 0 ? Rendues == Ames.Count : Passee;
}

public sealed record DofusDeMoisson(
    [property: JsonPropertyName("nom")] string Nom,
    [property: JsonPropertyName("image")] string? Image);

public sealed record ServeurDeMoisson(
    [property: JsonPropertyName("id")] ushort Id,
    [property: JsonPropertyName("nom")] string Nom);

/// <summary>
/// Every field after Disponible has a default, so a reply that leaves them out still deserializes.
/// </summary>
public sealed record EtatDeMoisson(
    [property: JsonPropertyName("disponible")] bool Disponible,
    [property: JsonPropertyName("aucunPersonnage")] bool AucunPersonnage = false,
    [property: JsonPropertyName("serveur")] ushort Serveur = 0,
    [property: JsonPropertyName("serveurs")] List<ServeurDeMoisson>? Serveurs = null,
    [property: JsonPropertyName("quete")] string? Quete = null,
    [property: JsonPropertyName("commencee")] bool Commencee = false,
    [property: JsonPropertyName("terminee")] bool Terminee = false,
    [property: JsonPropertyName("dofus")] DofusDeMoisson? Dofus = null,
    [property: JsonPropertyName("etapes")] List<EtapeDeMoisson>? Etapes = null)
{
    /// <summary>Nombre total d'âmes de la moisson.</summary>
    public int Total => Etapes?.Sum(x => x.Ames.Count) ?? 0;

    /// <summary>Âmes déjà rendues.</summary>
    public int Rendues => Etapes?.Sum(x => x.Rendues) ?? 0;

    /// <summary>Âmes en réserve.</summary>
    public int EnReserve => Etapes?.Sum(x => x.EnReserve) ?? 0;

    /// <summary>Âmes encore à capturer (les seules bonnes à chasser).</summary>
    public int ACapturer => Total - Rendues - EnReserve;
}

/// <summary>
/// ACapturer above is what remains after rendered and reserved souls: with Total 10, Rendues 4 and
/// EnReserve 2 it gives 4.
/// </summary>
public sealed class MoissonService
{
    /// <summary>
    /// Bounds the whole exchange, because the same token is passed to both the request and the body
    /// read.
    /// </summary>
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(15);
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        // Accepter les nombres quotés (PHP).
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private readonly LauncherConfig _config;
    private readonly HttpClient _http;
    /// <summary>
    /// True after a failure and false after a success, so a string of failures logs only its first
    /// warning.
    /// </summary>
    private bool _injoignable;

    public MoissonService(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    /// <summary>null si le site est injoignable ou si le payload est invalide.</summary>
    public async Task<EtatDeMoisson?> GetAsync(ushort? serveur = null, CancellationToken ct = default)
    {
        // With no site configured, nothing is requested and the caller gets the same null as for
        // an unreachable site.
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl))
            return null;

        try
        {
            // Linking means either the caller's token or the timeout cancels the request. The
            // resulting exception is caught below and also yields null.
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(Delai);

            // Trailing slashes are trimmed so the path joins cleanly. The serveur parameter is
            // added only when an id was passed.
            var url = _config.WebsiteUrl.TrimEnd('/')
                      + "/api/launcher/moisson?langue=" + Ui.Loc.Code
                      + (serveur is ushort id ? $"&serveur={id}" : string.Empty);

            using var reponse = await _http.GetAsync(url, delai.Token);
            if (!reponse.IsSuccessStatusCode)
            {
                if (!_injoignable)
                    Log.Warn($"Moisson : le site rend HTTP {(int)reponse.StatusCode}.");
                _injoignable = true;
                return null;
            }

            // Reset before the body is read, so a JSON error right after a success still logs its
            // warning in the catch.
            _injoignable = false;
            return await reponse.Content.ReadFromJsonAsync<EtatDeMoisson>(JsonOpts, delai.Token);
        }
        catch (Exception ex)
        {
            // Covers network errors, timeouts, cancellation and malformed JSON alike.
            if (!_injoignable)
                Log.Warn("Moisson : site injoignable — " + ex.Message);
            _injoignable = true;
            return null;
        }
    }
}
