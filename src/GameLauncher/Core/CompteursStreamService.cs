using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;

namespace GameLauncher.Core;

/// <summary>
/// Un compteur de l'écran de stream, tel que le site le rend.
/// </summary>
public sealed class CompteurStream
{
    /// <summary>« personnage », « succes » ou « manuel ».</summary>
    public string Genre { get; set; } = "";
    public int Id { get; set; }
    /// <summary>La fiche d'où le compteur a été lancé.</summary>
    public int RefId { get; set; }
    public string Nom { get; set; } = "";
    public string? Icone { get; set; }
    public int Valeur { get; set; }
    /// <summary>Portée d'affichage ; « live » par défaut.</summary>
    public string Portee { get; set; } = "live";
    public bool Visible { get; set; }
    /// <summary>Un compteur piloté à la main : + et − dans le lanceur.</summary>
    public bool Manuel => Genre == "manuel";
}

/// <summary>
/// Un succès ou un personnage trouvé, pour allumer un compteur.
/// </summary>
public sealed class TrouveStream
{
    public string Genre { get; set; } = "";
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string Info { get; set; } = "";
    public string Icone { get; set; } = "";
    public bool Deja { get; set; }
}

/// <summary>
/// Les compteurs de l'écran de stream, tenus par le site.
/// </summary>
public sealed class CompteursStreamService
{
    private LauncherConfig config;
    private HttpClient http;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public CompteursStreamService(LauncherConfig config, HttpClient http)
    {
        this.config = config;
        this.http = http;
    }

    /// <summary>
    /// Lit les compteurs de l'écran. Nul si le site ne répond pas.
    /// </summary>
    public async Task<List<CompteurStream>?> LireAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(config.WebsiteUrl)) return null;
        try
        {
            using var reponse = await http.GetAsync(Url("streamer/compteurs?langue=" + Uri.EscapeDataString(GameLauncher.Ui.Loc.Code)), ct);
            if (!reponse.IsSuccessStatusCode || !EstDuJson(reponse)) return null;
            var lecture = await reponse.Content.ReadFromJsonAsync<Lecture>(Json, ct);
            return lecture?.Compteurs ?? new();
        }
        catch (Exception e)
        {
            Log.Warn("Compteurs de l'écran de stream injoignables : " + e.Message);
            return null;
        }
    }

    /// <summary>Le nom et l'icône sont facultatifs : le site les prend sur la fiche lancée.</summary>
    public Task<string?> AjouterAsync(string genre, int refId, string? nom = null, string? iconeGenre = null, int iconeId = 0)
        => PosterAsync("streamer/compteurs", new { genre, refId, nom, iconeGenre, iconeId });
    public Task<string?> ModifierAsync(int id, bool? visible = null, string? portee = null, int? valeur = null, int? ajout = null)
        => PosterAsync("streamer/compteurs/" + id, new { visible, portee, valeur, ajout });
    public Task<string?> RemettreAZeroAsync(int id)
        => PosterAsync($"streamer/compteurs/{id}/zero", null);
    /// <summary>Retire le compteur.</summary>
    public Task<string?> RetirerAsync(int id)
        => PosterAsync($"streamer/compteurs/{id}/retirer", null);

    /// <summary>
    /// Les succès ou personnages portant ce nom.
    /// </summary>
    public async Task<List<TrouveStream>> ChercherAsync(string genre, string texte, CancellationToken ct = default)
    {
        try
        {
            using var reponse = await http.GetAsync(Url($"streamer/compteurs/chercher?genre={Uri.EscapeDataString(genre)}&texte={Uri.EscapeDataString(texte)}&langue={Uri.EscapeDataString(GameLauncher.Ui.Loc.Code)}"), ct);
            if (!reponse.IsSuccessStatusCode || !EstDuJson(reponse)) return [];
            var contenu = await reponse.Content.ReadFromJsonAsync<Recherche>(Json, ct);
            return contenu?.Resultats ?? [];
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Warn("Recherche de compteur impossible : " + e.Message);
            return [];
        }
    }

    private async Task<string?> PosterAsync(string chemin, object? corps)
    {
        using var contenu = corps is { } ? JsonContent.Create(corps, options: Json) : null;
        try
        {
            using var reponse = await http.PostAsync(Url(chemin), contenu);
            if (!reponse.IsSuccessStatusCode || !EstDuJson(reponse)) return "ecran.err.reseau";
            var resultat = await reponse.Content.ReadFromJsonAsync<Resultat>(Json);
            return resultat is { Ok: true } ? null : resultat?.Message ?? "ecran.err.reseau";
        }
        catch (Exception e)
        {
            Log.Warn($"Compteurs : {chemin} non envoyé ({e.Message}).");
            return "ecran.err.reseau";
        }
    }

    /// <summary>
    /// Vrai si la réponse est du JSON venu de l'API : ni un 401, ni une page
    /// HTML servie hors de <c>/api/</c> (maintenance, redirection).
    /// </summary>
    private static bool EstDuJson(HttpResponseMessage reponse)
        => reponse.StatusCode != HttpStatusCode.Unauthorized
           && reponse.RequestMessage?.RequestUri?.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal) != false
           && (reponse.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) ?? false);
    private string Url(string chemin) => config.WebsiteUrl.TrimEnd('/') + "/api/launcher/" + chemin;

    private sealed class Lecture
    {
        public List<CompteurStream>? Compteurs { get; set; }
        /// <summary>4 par défaut.</summary>
        public int MaxALEcran { get; set; } = 4;
    }

    private sealed class Recherche
    {
        public List<TrouveStream>? Resultats { get; set; }
    }

    private sealed class Resultat
    {
        public bool Ok { get; set; }
        public string? Message { get; set; }
    }
}
