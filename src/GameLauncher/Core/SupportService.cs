/*
 * Talks to the site's support endpoints for the signed-in account. Reads (the ticket list, one
 * ticket) go through LireAsync and return a value plus a RefusSupport. Sends (open, reply, close)
 * go through EnvoyerAsync and return a ReponseSupport built from the site's result word. Both
 * first pass the HTTP response to Refus, which turns a 401 or a landing on the login page into
 * NonConnecte and any other failure status into Injoignable. Formulaire builds the multipart body
 * from the message and images, and OuvrirAsync adds the category, the subject and the Contexte
 * text.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>Un message d'un ticket : du joueur, de l'équipe, ou du système (ferme, rouvert, prise).</summary>
public sealed class MessageTicket
{
    [JsonPropertyName("auteur")] public string Auteur { get; set; } = "";
    [JsonPropertyName("texte")] public string Texte { get; set; } = "";
    [JsonPropertyName("le")] public DateTime Le { get; set; }
    [JsonPropertyName("images")] public List<ImageTicket> Images { get; set; } = [];
}

/// <summary>Un ticket avec sa conversation. Le lire le marque lu.</summary>
public sealed class TicketDetail
{
    [JsonPropertyName("ticket")] public TicketResume Ticket { get; set; } = new();
    [JsonPropertyName("messages")] public List<MessageTicket> Messages { get; set; } = [];
}

/// <summary>Une image choisie par le joueur, à joindre à une demande ou à une réponse.</summary>
public sealed record ImageJointe(string Nom, byte[] Octets);

/// <summary>La réponse du site à un envoi : le refus éventuel, la limite qu'il cite, l'image refusée.</summary>
public sealed record ReponseSupport(RefusSupport Refus, int Max = 0, string? Nom = null, string? Reference = null)
{
    /// <summary>
    /// Only Aucun counts as success; any other value is a refusal, with Max, Nom and Reference
    /// carrying what the site cited.
    /// </summary>
    public bool Ok => Refus == RefusSupport.Aucun;
}

/// <summary>Les demandes d'aide du compte (<c>/api/launcher/support/...</c>) : liste, lecture, nouvelle demande, réponse, fermeture.</summary>
public sealed class SupportService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly LauncherConfig _config;
    private readonly HttpClient _http;

    public SupportService(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    private string Racine => _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/support";

    public Task<(List<TicketResume>? Tickets, RefusSupport Refus)> ListerAsync(CancellationToken ct = default) =>
        LireAsync<List<TicketResume>>("/tickets", ct);

    /// <summary>Le ticket et sa conversation ; le site le marque lu.</summary>
    public Task<(TicketDetail? Ticket, RefusSupport Refus)> LireTicketAsync(string reference, CancellationToken ct = default) =>
        LireAsync<TicketDetail>("/tickets/" + Uri.EscapeDataString(reference), ct);

    /// <summary>Ouvre une demande ; les informations du poste et la fin du journal sont jointes.</summary>
    public Task<ReponseSupport> OuvrirAsync(CategorieTicket categorie, string sujet, string message,
        IReadOnlyList<ImageJointe> images, CancellationToken ct = default)
    {
        var corps = Formulaire(message, images);
        // The category is sent as its integer value, not its name.
        corps.Add(new StringContent(((int)categorie).ToString()), "categorie");
        corps.Add(new StringContent(sujet), "sujet");
        corps.Add(new StringContent(Contexte()), "contexte");
        return EnvoyerAsync("/tickets", corps, ct);
    }

    public Task<ReponseSupport> RepondreAsync(string reference, string message, IReadOnlyList<ImageJointe> images,
        CancellationToken ct = default) =>
        EnvoyerAsync("/tickets/" + Uri.EscapeDataString(reference) + "/messages", Formulaire(message, images), ct);

    /// <summary>
    /// Closing posts no body; EnvoyerAsync accepts a null content.
    /// </summary>
    public Task<ReponseSupport> FermerAsync(string reference, CancellationToken ct = default) =>
        EnvoyerAsync("/tickets/" + Uri.EscapeDataString(reference) + "/fermer", null, ct);

    /// <summary>Ce qui part avec chaque demande : version, système, langue, puis la fin du journal.</summary>
    private static string Contexte()
    {
        var lignes = new List<string>
        {
            "Launcher " + typeof(SupportService).Assembly.GetName().Version,
            Environment.OSVersion.VersionString,
            "Langue " + Ui.Loc.Code,
        };
        try
        {
            if (File.Exists(Paths.LogFile))
            {
                // ReadWrite sharing lets the file be read while the logger may still hold it open
                // for writing. An IOException here only leaves the log out of the request.
                using var flux = new FileStream(Paths.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var lecteur = new StreamReader(flux);
                // Splitting on \n and trimming \r handles both line endings. A file that ends in a
                // newline yields an empty last line, which counts among the 200 kept.
                lignes.AddRange(lecteur.ReadToEnd().Split('\n').TakeLast(200).Select(l => l.TrimEnd('\r')));
            }
        }
        catch (IOException ex)
        {
            Log.Warn("Journal non joint a la demande : " + ex.Message);
        }
        return string.Join("\n", lignes);
    }

    private static MultipartFormDataContent Formulaire(string message, IReadOnlyList<ImageJointe> images)
    {
        // Every image goes under the same "images" field, with its name as the file name; an empty
        // list sends the message alone.
        var corps = new MultipartFormDataContent { { new StringContent(message), "message" } };
        foreach (var image in images)
            corps.Add(new ByteArrayContent(image.Octets), "images", image.Nom);
        return corps;
    }

    private async Task<(T? Valeur, RefusSupport Refus)> LireAsync<T>(string chemin, CancellationToken ct) where T : class
    {
        try
        {
            using var reponse = await _http.GetAsync(Racine + chemin, ct);
            // Refus runs before the body is read, so a login page or an error page is never parsed
            // as JSON.
            if (Refus(reponse) is { } refus)
                return (null, refus);
            // A body of JSON null returns a null value together with Aucun.
            return (await reponse.Content.ReadFromJsonAsync<T>(JsonOpts, ct), RefusSupport.Aucun);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            Log.Warn($"Support « {chemin} » injoignable : {ex.Message}");
            return (null, RefusSupport.Injoignable);
        }
    }

    private async Task<ReponseSupport> EnvoyerAsync(string chemin, HttpContent? corps, CancellationToken ct)
    {
        try
        {
            // The form is disposed once the post ends, whether it succeeds or throws.
            using (corps)
            using (var reponse = await _http.PostAsync(Racine + chemin, corps, ct))
            {
                if (Refus(reponse) is { } refus)
                    return new ReponseSupport(refus);
                var lu = await reponse.Content.ReadFromJsonAsync<ReponseEnvoi>(JsonOpts, ct);
                if (lu is null)
                    return new ReponseSupport(RefusSupport.Injoignable);
                // A result word that names no member, including an empty one, becomes Injoignable,
                // so an unknown reply reads as a failure.
                var issue = Enum.TryParse<RefusSupport>(lu.Resultat, out var r) ? r : RefusSupport.Injoignable;
                return new ReponseSupport(issue, lu.Max, lu.Nom, lu.Reference);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            Log.Warn($"Support « {chemin} » injoignable : {ex.Message}");
            return new ReponseSupport(RefusSupport.Injoignable);
        }
    }

    /// <summary>Le refus que dit la réponse elle-même : la session perdue (401, ou la page de connexion), ou un échec.</summary>
    private static RefusSupport? Refus(HttpResponseMessage reponse)
    {
        // When the client follows a redirect, the response's request URI is the page reached, so a
        // request sent on to "/compte/connexion" with status 200 still counts as NonConnecte.
        if (reponse.StatusCode == HttpStatusCode.Unauthorized
            || (reponse.RequestMessage?.RequestUri?.AbsolutePath ?? "").StartsWith("/compte/connexion", StringComparison.OrdinalIgnoreCase))
            return RefusSupport.NonConnecte;
        // Any other non-2xx status, such as 500, is logged with its code and reported as
        // Injoignable.
        if (!reponse.IsSuccessStatusCode)
        {
            Log.Warn($"Support : HTTP {(int)reponse.StatusCode}.");
            return RefusSupport.Injoignable;
        }
        return null;
    }

    /// <summary>
    /// This is the shape of a send reply; EnvoyerAsync copies it into a ReponseSupport.
    /// </summary>
    private sealed class ReponseEnvoi
    {
        [JsonPropertyName("resultat")] public string Resultat { get; set; } = "";
        [JsonPropertyName("max")] public int Max { get; set; }
        [JsonPropertyName("nom")] public string? Nom { get; set; }
        [JsonPropertyName("reference")] public string? Reference { get; set; }
    }
}
