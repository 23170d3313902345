/*
 * Talks to the website's launcher API about an anti-theft shield tied to this machine's
 * fingerprints: it reads the shield state, asks for and checks a code, turns the shield off,
 * removes a registered computer and arms it. Every call POSTs a JSON body built fresh for that
 * call to the configured site under "/api/launcher/", then reads the reply into one of the small
 * response classes declared here. A missing URL, a non-success status or any exception all give
 * null, so callers must treat null as "no answer".
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Ui;

namespace GameLauncher.Core;

public sealed class OrdinateurBouclier
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("nom")] public string? Nom { get; set; }
    [JsonPropertyName("declareLe")] public DateTime DeclareLe { get; set; }
    [JsonPropertyName("vuLe")] public DateTime? VuLe { get; set; }
    [JsonPropertyName("celuiCi")] public bool CeluiCi { get; set; }
}

public sealed class BouclierState
{
    [JsonPropertyName("actif")] public bool Actif { get; set; }
    [JsonPropertyName("posteDeConfiance")] public bool PosteDeConfiance { get; set; }
    /// <summary>
    /// Stays 5 when the reply omits the field.
    /// </summary>
    [JsonPropertyName("maxOrdinateurs")] public int MaxOrdinateurs { get; set; } = 5;
    [JsonPropertyName("ordinateurs")] public List<OrdinateurBouclier> Ordinateurs { get; set; } = new();
    [JsonPropertyName("discordLie")] public bool DiscordLie { get; set; }
    [JsonPropertyName("nomDiscord")] public string? NomDiscord { get; set; }
    [JsonPropertyName("codeEnAttente")] public bool CodeEnAttente { get; set; }
}

public sealed class ReponseCodeBouclier
{
    [JsonPropertyName("resultat")] public string Resultat { get; set; } = "";
    [JsonPropertyName("envoye")] public bool Envoye { get; set; }
    /// <summary>
    /// Stays 15 when the reply omits the field.
    /// </summary>
    [JsonPropertyName("minutes")] public int Minutes { get; set; } = 15;
    [JsonPropertyName("nomDiscord")] public string? NomDiscord { get; set; }
}

public sealed class ReponseValidationBouclier
{
    [JsonPropertyName("resultat")] public string Resultat { get; set; } = "";
    [JsonPropertyName("valide")] public bool Valide { get; set; }
}

public sealed class ReponseRetraitBouclier
{
    [JsonPropertyName("resultat")] public string Resultat { get; set; } = "";
    [JsonPropertyName("fait")] public bool Fait { get; set; }
}

/// <summary>Le bouclier antivol : ses empreintes, l’envoi du code, sa validation.</summary>
public sealed class BouclierService
{
    /// <summary>
    /// Reply fields match their names regardless of letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly LauncherConfig _config;
    private readonly HttpClient _http;
    /// <summary>
    /// Optional second client; only ArmerAsync uses it.
    /// </summary>
    private readonly HttpClient? _httpIPv4;

    public BouclierService(LauncherConfig config, HttpClient http, HttpClient? httpIPv4 = null)
    {
        _config = config;
        _http = http;
        _httpIPv4 = httpIPv4;
    }

    public Task<BouclierState?> LireAsync(CancellationToken ct = default) =>
        AppelerAsync<BouclierState>("bouclier", Corps(), ct);

    public Task<ReponseCodeBouclier?> DemanderLeCodeAsync(CancellationToken ct = default) =>
        AppelerAsync<ReponseCodeBouclier>("bouclier/code", Corps(), ct);

    public Task<ReponseValidationBouclier?> ValiderAsync(string code, CancellationToken ct = default) =>
        AppelerAsync<ReponseValidationBouclier>("bouclier/valider", Corps(code), ct);

    public Task<ReponseRetraitBouclier?> DesactiverAsync(CancellationToken ct = default) =>
        AppelerAsync<ReponseRetraitBouclier>("bouclier/desactiver", Corps(), ct);

    public Task<ReponseRetraitBouclier?> RetirerAsync(int ordinateurId, CancellationToken ct = default) =>
        AppelerAsync<ReponseRetraitBouclier>($"bouclier/ordinateur/{ordinateurId}/retirer", Corps(), ct);

    public async Task ArmerAsync(CancellationToken ct = default)
    {
        // The IPv4 client is tried first and wins only with a non-null body; a failure, or a reply
        // body that is JSON null, sends a second request through the default client.
        if (_httpIPv4 != null && await AppelerAsync<object>(_httpIPv4, "bouclier/armer", Corps(), ct) != null)
        {
            return;
        }
        await AppelerAsync<object>(_http, "bouclier/armer", Corps(), ct);
    }

    /// <summary>
    /// Fingerprints, machine name and UI language are read again on every call; only ValiderAsync
    /// passes a code.
    /// </summary>
    private static object Corps(string? code = null) => new
    {
        empreintes = EmpreintesMachine.Lire(),
        nom = Environment.MachineName,
        lang = Loc.Code,
        code,
    };

    private async Task<T?> AppelerAsync<T>(string chemin, object corps, CancellationToken ct) where T : class
        => await AppelerAsync<T>(_http, chemin, corps, ct);

    private async Task<T?> AppelerAsync<T>(HttpClient client, string chemin, object corps, CancellationToken ct) where T : class
    {
        // With no site configured, no request is made and nothing is logged; this check is also
        // what makes the null-forgiving use in Url hold.
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl))
        {
            return null;
        }
        try
        {
            using HttpResponseMessage reponse = await client.PostAsJsonAsync(Url(chemin), corps, ct);
            // A refused status is logged with its numeric code and then treated like any other
            // failure.
            if (!reponse.IsSuccessStatusCode)
            {
                Log.Warn($"Bouclier « {chemin} » refusé : HTTP {(int)reponse.StatusCode}");
                return null;
            }
            // A body of JSON null also gives null here.
            return await reponse.Content.ReadFromJsonAsync<T>(JsonOpts, ct);
        }
        catch (Exception ex)
        {
            Log.Warn($"Bouclier « {chemin} » impossible : {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Trailing slashes on the base are trimmed, so a base ending in "/" still gives a single slash
    /// before "api/launcher/".
    /// </summary>
    private string Url(string chemin) => _config.WebsiteUrl!.TrimEnd('/') + "/api/launcher/" + chemin;
}

/// <summary>Le premier achat : s’il ouvre droit à une remise, son pourcentage, son multiplicateur et la raison.</summary>
public sealed class PremierAchat
{
    /// <summary>
    /// Fields absent from the reply stay false, 0 or null; the multiplier arrives as text, not a
    /// number.
    /// </summary>
    [JsonPropertyName("eligible")] public bool Eligible { get; set; }
    [JsonPropertyName("pourcent")] public int Pourcent { get; set; }
    [JsonPropertyName("multiplicateur")] public string? Multiplicateur { get; set; }
    [JsonPropertyName("raison")] public string? Raison { get; set; }
}
