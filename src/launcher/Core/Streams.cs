using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using GameLauncher.Ui;

namespace GameLauncher.Core;

/// <summary>
/// Streams des partenaires configurés dans l'administration Web et publiés sur la vitrine.
/// Aucun saisissage en double, la source de vérité reste l'administration.
/// </summary>
/// <param name="Nom">Libellé affiché sur le bouton.</param>
/// <param name="Adresse">Lien absolu ouvert dans le navigateur.</param>
/// <param name="EnDirect">La chaîne diffuse-t-elle en ce moment ?</param>
/// <param name="Image">Aperçu de la chaîne, vide s'il n'y en a pas.</param>
/// <param name="Langues">Langues diffusées sur la chaîne, vide si inconnues.</param>
/// <param name="Chaine">Identifiant brut de la chaîne, s'il est fourni.</param>
/// <param name="Logo">Photo de profil de la chaîne, si elle est fournie.</param>
public sealed record StreamPartenaire(
    [property: JsonPropertyName("nom")] string Nom,
    [property: JsonPropertyName("adresse")] string Adresse,
    [property: JsonPropertyName("enDirect")] bool EnDirect,
    [property: JsonPropertyName("image")] string Image,
    [property: JsonPropertyName("langues")] IReadOnlyList<string> Langues,
    [property: JsonPropertyName("chaine")] string? Chaine = null,
    [property: JsonPropertyName("logo")] string? Logo = null);

/// <param name="EnDirect">Nombre de streams actuellement en direct.</param>
public sealed record StreamsPublics(
    [property: JsonPropertyName("enDirect")] int EnDirect,
    [property: JsonPropertyName("streams")] IReadOnlyList<StreamPartenaire> Streams);

/// <summary>
/// Récupère les streams mis en avant par les partenaires, depuis le serveur Web du lanceur.
/// </summary>
public sealed class StreamsService
{
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(10);

    private LauncherConfig _config;
    private HttpClient _http;
    private bool _injoignable;

    public StreamsService(LauncherConfig config, HttpClient http)
    {
        _config = config; _http = http;
    }

    /// <summary>
    /// <b>Les streams partenaires publiés sur la vitrine Web</b>, depuis l'API du lanceur
    /// (<c>/api/launcher/streams</c>), filtrés sur les chaînes Kick.
    /// </summary>
    /// <returns><c>null</c> quand aucune adresse Web n'est configurée ou que la source reste
    /// injoignable.</returns>
    public async Task<StreamsPublics?> GetAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl)) return null;
        using var cs = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cs.CancelAfter(Delai);
        try
        {
            var reponse = await _http.GetFromJsonAsync<StreamsPublics>(
                _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/streams", cs.Token);
            _injoignable = false;

            // Filet côté client : un serveur resté sur l'ancienne vitrine pourrait livrer autre chose que
            // du Kick — le tri est rejoué ici sur l'adresse, pas seulement sur la foi du flag envoyé.
            var retenus = (reponse?.Streams ?? [])
                .Where(s => !string.IsNullOrWhiteSpace(s.Nom) && s.Adresse != null && s.Adresse.StartsWith("https://kick.com/", StringComparison.Ordinal))
                .ToList();

            return new StreamsPublics(retenus.Count(s => s.EnDirect), retenus);
        }
        catch (Exception ex)
        {
            // Seul le premier échec d'une série est signalé, pas chaque nouvelle tentative.
            if (!_injoignable) Log.Warn($"Streams injoignables : {ex.Message}");
            _injoignable = true;
            return null;
        }
    }
}
