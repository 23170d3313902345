using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// Discute avec la page « Écran de stream » du site : l'écran courant,
/// ses réglages, le tirage au sort et les médias qui vont avec.
/// </summary>
public sealed class EcranStreamService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Réponse de la lecture : l'écran courant peut être absent.</summary>
    private sealed class Lecture { public EcranStream? Ecran { get; set; } }

    private sealed class LectureDuTirage { public TirageStream? Tirage { get; set; } }

    private LauncherConfig _config;
    private HttpClient _http;

    public EcranStreamService(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    /// <summary>
    /// L'écran courant et, avec lui, le fait que le site a bien répondu.
    /// Un serveur injoignable ou une réponse qui n'est pas celle de l'API
    /// rend (null, false).
    /// </summary>
    public async Task<(EcranStream? Ecran, bool ReseauConnu)> LireAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl)) return (null, false);
        try
        {
            using var reponse = await _http.GetAsync(Url("streamer/ecran"), ct);
            if (!EstDuJson(reponse)) return (null, false);
            reponse.EnsureSuccessStatusCode();
            return ((await reponse.Content.ReadFromJsonAsync<Lecture>(Json, ct))?.Ecran, true);
        }
        catch (Exception ex)
        {
            Log.Warn($"Écran de stream injoignable : {ex.Message}");
            return (null, false);
        }
    }

    /// <summary>Enregistre les réglages de l'écran.</summary>
    public async Task<string?> EnregistrerAsync(ReglagesEcran reglages, CancellationToken ct = default)
        => (await PosterAsync("streamer/ecran", JsonContent.Create(reglages, options: Json), ct)).Erreur;

    /// <summary>
    /// Affiche un écran pendant un nombre de minutes choisi ou jusqu'à une
    /// fin donnée. Rend l'erreur, ou null si le site a accepté.
    /// </summary>
    public async Task<string?> AfficherAsync(string ecran, int? minutes,
        CancellationToken ct = default, DateTime? fin = null)
    {
        var chemin = $"streamer/ecran/affiche?ecran={Uri.EscapeDataString(ecran)}"
            + (minutes is { } m ? $"&minutes={m}" : "")
            + (fin is { } f ? "&fin=" + Uri.EscapeDataString(f.ToUniversalTime().ToString("o")) : "");
        return (await PosterAsync(chemin, null, ct)).Erreur;
    }

    /// <summary>
    /// Régénère le lien d'accès à l'écran de stream. Rend le message d'erreur
    /// ou, à défaut, le nouveau lien.
    /// </summary>
    public async Task<(string? Erreur, string? Adresse)> NouvelleAdresseAsync(CancellationToken ct = default)
        => await PosterAsync("streamer/ecran/nouvelle-adresse", null, ct);

    /// <summary>
    /// Le tirage en cours ; null si le site ne répond pas ou pas comme l'API.
    /// </summary>
    public async Task<TirageStream?> TirageAsync(CancellationToken ct = default)
    {
        try
        {
            using var reponse = await _http.GetAsync(Url("streamer/tirage"), ct);
            if (!reponse.IsSuccessStatusCode || !EstDuJson(reponse)) return null;
            return (await reponse.Content.ReadFromJsonAsync<LectureDuTirage>(Json, ct))?.Tirage;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn($"Tirage au sort illisible : {ex.Message}");
            return null;
        }
    }

    /// <summary>Lance un tirage avec son mot, son lot et sa durée en secondes.</summary>
    public async Task<string?> LancerTirageAsync(string mot, int lot, int secondes)
        => (await PosterAsync($"streamer/tirage/lancer?mot={Uri.EscapeDataString(mot)}&lot={lot}&secondes={secondes}", null, default)).Erreur;

    /// <summary>Envoie une action sur le tirage en cours.</summary>
    public async Task<string?> ActionDuTirageAsync(string action)
        => (await PosterAsync($"streamer/tirage/{action}", null, default)).Erreur;

    /// <summary>
    /// L'image d'hors-ligne rendue par le site avec les réglages donnés ;
    /// null si le site ne rend pas un JPEG.
    /// </summary>
    public async Task<byte[]?> ImageHorsLigneAsync(ReglagesEcran r, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl)) return null;
        var chemin = "streamer/image-hors-ligne?code=" + (r.ImageCode ? "true" : "false")
            + "&horaires=" + (r.ImageHoraires ? "true" : "false")
            + "&jours=" + Uri.EscapeDataString(r.JoursDeLive)
            + "&plages=" + Uri.EscapeDataString(r.PlagesDeLive);
        try
        {
            using var reponse = await _http.GetAsync(Url(chemin), ct);
            return reponse.IsSuccessStatusCode && reponse.Content.Headers.ContentType?.MediaType == "image/jpeg"
                ? await reponse.Content.ReadAsByteArrayAsync(ct) : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn($"Image hors ligne illisible : {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Envoie l'image de fond d'écran du streamer — JPEG reconnu à sa
    /// signature, PNG sinon. Rend l'erreur ou, à défaut, le nom du fichier reçu.
    /// </summary>
    public async Task<(string? Erreur, string? Nom)> EnvoyerFondAsync(byte[] octets, CancellationToken ct = default)
    {
        var contenu = new ByteArrayContent(octets);
        contenu.Headers.ContentType = new MediaTypeHeaderValue(octets is [0xFF, 0xD8, ..] ? "image/jpeg" : "image/png");
        return await PosterAsync("streamer/ecran/fond", contenu, ct);
    }

    /// <summary>Demande au site de jouer un aperçu.</summary>
    public async Task<string?> TesterAsync(string quoi, CancellationToken ct = default)
        => (await PosterAsync("streamer/ecran/tester?quoi=" + Uri.EscapeDataString(quoi), null, ct)).Erreur;

    /// <summary>
    /// Le POST des actions — rend le code d'erreur du site (ou
    /// « ecran.err.reseau ») ou, en cas de succès, l'adresse reçue.
    /// </summary>
    private async Task<(string? Erreur, string? Adresse)> PosterAsync(string chemin, HttpContent? contenu,
        CancellationToken ct)
    {
        try
        {
            using var reponse = await _http.PostAsync(Url(chemin), contenu, ct);
            if (!reponse.IsSuccessStatusCode || !EstDuJson(reponse)) return ("ecran.err.reseau", null);
            var lu = await reponse.Content.ReadFromJsonAsync<Resultat>(Json, ct);
            return lu is { Ok: true } ? (null, lu.Adresse) : (lu?.Message ?? "ecran.err.reseau", null);
        }
        catch (Exception ex)
        {
            Log.Warn($"Écran de stream : {chemin} non envoyé ({ex.Message}).");
            return ("ecran.err.reseau", null);
        }
        finally
        {
            contenu?.Dispose();
        }
    }

    /// <summary>
    /// Le corps reçu est-il celui de NOTRE API — et non une page d'erreur
    /// de l'hébergeur qu'on prendrait pour une réponse ? Un 401 ne compte pas.
    /// </summary>
    private static bool EstDuJson(HttpResponseMessage reponse)
        => reponse.StatusCode != HttpStatusCode.Unauthorized
            // Pas de /api/ : réponse d'un hôte de redirection, pas de notre site.
            && reponse.RequestMessage?.RequestUri?.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal) != false
            && reponse.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true;

    private string Url(string chemin) => _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/" + chemin;

    /// <summary>
    /// L'adresse du son numéro <paramref name="son"/> sur le site ; null si
    /// l'adresse du site est inconnue.
    /// </summary>
    public Uri? AdresseDuSon(int son)
        => string.IsNullOrWhiteSpace(_config.WebsiteUrl) ? null
            : new Uri($"{_config.WebsiteUrl.TrimEnd('/')}/media/ecran-stream/sons/{son}.mp3");

    /// <summary>Réponse d'un POST du site.</summary>
    private sealed class Resultat
    {
        public bool Ok { get; set; }
        public string? Message { get; set; }
        public string? Adresse { get; set; }
    }
}
