/*
 * Client for the site's launcher API. GET reads fetch encyclopedia filters, search pages, item
 * sheets, workshop state and share-code previews, and POST writes change the workshop cart and its
 * lists. Every request builds its address through Url, which rereads the config on each call, and
 * is bounded by a 20-second timeout linked to the caller's token. Reads go through LireAsync into
 * typed classes; writes go through PosterAsync, whose raw JSON body the public methods reduce to a
 * bool, a ResultatListe or a string. Failures are logged and returned as null or false instead of
 * exceptions.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>L'encyclopédie et l'atelier dans la fenêtre du jeu — l'<b>API du site</b>
/// sous <c>/api/launcher/</c>.</summary>
public sealed class EncyclopedieService
{
    /// <summary>
    /// Used only by LireAsync: case-insensitive names let camelCase JSON fill PascalCase
    /// properties, and numbers written as strings are accepted.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Upper bound for each request, body reading included; each request method links it with the
    /// caller's token.
    /// </summary>
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(20);
    private readonly LauncherConfig _config;

    private readonly HttpClient _http;

    /// <summary>
    /// Session cache for FiltresAsync. Only a non-null result sticks, so a failed read is retried
    /// on the next call.
    /// </summary>
    private FiltresEncyclopedie? _filtres;

    public EncyclopedieService(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    /// <summary>Les listes des menus, dans la langue ouverte — null = API muette.
    /// Mises en cache le temps de la session.</summary>
    public async Task<FiltresEncyclopedie?> FiltresAsync(CancellationToken ct = default)
    {
        if (_filtres is not null)
        {
            return _filtres;
        }

        // The query carries the language open at the first successful load; later calls return the
        // cached lists whatever the current language.
        _filtres = await LireAsync<FiltresEncyclopedie>($"encyclopedie/filtres?langue={Langue()}", ct);
        return _filtres;
    }

    /// <summary>Une page de la recherche — null = l'API n'a pas répondu (réseau ou erreur).</summary>
    public Task<ResultatRecherche?> ChercherAsync(CriteresRecherche criteres, CancellationToken ct = default)
    {
        // Language and both level bounds are always present; each optional filter below is added
        // only when set.
        var query = new List<string>
        {
            $"langue={Langue()}",
            $"niveauMin={criteres.NiveauMin.ToString(CultureInfo.InvariantCulture)}",
            $"niveauMax={criteres.NiveauMax.ToString(CultureInfo.InvariantCulture)}",
        };

        if (!string.IsNullOrWhiteSpace(criteres.Texte))
        {
            query.Add("texte=" + Uri.EscapeDataString(criteres.Texte.Trim()));
        }

        // Lifted comparison: a null id, like zero or a negative one, compares false and is left
        // out, so Value is only read when there is one.
        if (criteres.TypeId > 0)
        {
            query.Add("type=" + criteres.TypeId.Value.ToString(CultureInfo.InvariantCulture));
        }

        if (criteres.CategorieId > 0)
        {
            query.Add("categorie=" + criteres.CategorieId.Value.ToString(CultureInfo.InvariantCulture));
        }

        if (!string.IsNullOrWhiteSpace(criteres.Panoplie))
        {
            query.Add("panoplie=" + Uri.EscapeDataString(criteres.Panoplie.Trim()));
        }

        if (criteres.Tri > 0)
        {
            query.Add("tri=" + criteres.Tri.Value.ToString(CultureInfo.InvariantCulture));
        }

        if (criteres.AvecEtheres)
        {
            query.Add("avecEtheres=true");
        }

        if (criteres.Effets.Count > 0)
        {
            // Example: Effets {12: 50, 7: 3} gives 12:50,7:3 in the dictionary's enumeration
            // order, then percent-encoded as a single value.
            var codes = string.Join(",", criteres.Effets.Select(e =>
                e.Key.ToString(CultureInfo.InvariantCulture) + ":" + e.Value.ToString(CultureInfo.InvariantCulture)));
            query.Add("effets=" + Uri.EscapeDataString(codes));
        }

        return LireAsync<ResultatRecherche>("encyclopedie/objets?" + string.Join("&", query), ct);
    }

    /// <summary>La fiche d'un objet — null = l'API a refusé ou n'a pas répondu.</summary>
    public Task<FicheEncyclopedie?> FicheAsync(int itemId, CancellationToken ct = default)
        => LireAsync<FicheEncyclopedie>(
            $"encyclopedie/objet/{itemId}?langue={Langue()}", ct);

    /// <summary>L'atelier — null = API muette.</summary>
    public Task<EtatAtelier?> AtelierAsync(bool avecStock, int? liste = null, CancellationToken ct = default)
        => LireAsync<EtatAtelier>(
            $"atelier?langue={Langue()}&avecStock={(avecStock ? "true" : "false")}" +
            (liste is { } l ? "&liste=" + l.ToString(CultureInfo.InvariantCulture) : ""), ct);

    /// <summary>Ajoute une ligne au panier — vrai = écrit, faux = l'API a dit non ou
    /// n'a pas répondu. On ne relit pas l'état.</summary>
    public async Task<bool> PoserLigneAsync(int itemId, int quantite,
        bool? decompose = null, bool absolu = false, int? liste = null, CancellationToken ct = default)
    {
        try
        {
            // Linked source that cancels when the caller cancels or after Delai. Either way the
            // OperationCanceledException lands in the catch below and the method returns false.
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(Delai);
            // Null decompose and liste are still written, as JSON null, under PostAsJsonAsync's
            // default serializer settings.
            using var reponse = await _http.PostAsJsonAsync(Url("atelier/ligne"),
                new { itemId, quantite, decompose, absolu, liste }, delai.Token);
            if (!reponse.IsSuccessStatusCode)
            {
                Log.Warn($"Atelier : ligne refusee (HTTP {(int)reponse.StatusCode}).");
                return false;
            }

            // Parsed without PosterAsync's empty-body fallback, so an empty or non-JSON reply
            // throws and is reported as false.
            var resultat = await reponse.Content.ReadFromJsonAsync<JsonElement>(delai.Token);
            // Counts as written unless the reply says ajoute: false; a missing ajoute or any other
            // value counts as success. A body that is not a JSON object makes TryGetProperty
            // throw, which also yields false.
            return !resultat.TryGetProperty("ajoute", out var ajoute)
                || ajoute.ValueKind != JsonValueKind.False;
        }
        catch (Exception ex)
        {
            Log.Warn("Atelier : ligne impossible — " + ex.Message);
            return false;
        }
    }

    /// <summary>Vide le panier.</summary>
    public async Task<bool> ViderAsync(int? liste = null, CancellationToken ct = default)
        => (await PosterAsync("atelier/vider", new { liste }, ct)) is not null;

    /// <summary>Crée une liste ; le résultat porte l'id (ou la raison du refus).</summary>
    public async Task<ResultatListe?> CreerListeAsync(string nom, CancellationToken ct = default)
        => Resultat(await PosterAsync("atelier/listes", new { nom }, ct));

    /// <summary>
    /// These bool methods only check that PosterAsync returned something, meaning a success status
    /// and a parseable body; the body's content is ignored.
    /// </summary>
    public async Task<bool> RenommerListeAsync(int liste, string nom, CancellationToken ct = default)
        => (await PosterAsync($"atelier/listes/{liste}/renommer", new { nom }, ct)) is not null;

    public async Task<ResultatListe?> DupliquerListeAsync(int liste, string nom, CancellationToken ct = default)
        => Resultat(await PosterAsync($"atelier/listes/{liste}/dupliquer", new { nom }, ct));

    public async Task<bool> SupprimerListeAsync(int liste, CancellationToken ct = default)
        => (await PosterAsync($"atelier/listes/{liste}/supprimer", new { }, ct)) is not null;

    /// <summary>Génère le code de partage — null si le site a refusé.</summary>
    public async Task<string?> PartagerListeAsync(int liste, CancellationToken ct = default)
        => (await PosterAsync($"atelier/listes/{liste}/partager", new { }, ct))
            is { } corps && corps.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;

    public async Task<bool> NePlusPartagerAsync(int liste, CancellationToken ct = default)
        => (await PosterAsync($"atelier/listes/{liste}/ne-plus-partager", new { }, ct)) is not null;

    /// <summary>Le contenu d'un code — null = l'API a refusé ou n'a pas répondu.</summary>
    public Task<ApercuListe?> ApercuDuCodeAsync(string code, CancellationToken ct = default)
        => LireAsync<ApercuListe>("atelier/code/" + Uri.EscapeDataString(code.Trim()) + $"?langue={Langue()}", ct);

    /// <summary>Suit un code collé.</summary>
    public async Task<ResultatListe?> SuivreLeCodeAsync(string code, CancellationToken ct = default)
        => Resultat(await PosterAsync("atelier/code/" + Uri.EscapeDataString(code.Trim()) + "/suivre", new { }, ct));

    public async Task<bool> RetirerUnMembreAsync(int liste, int membre, CancellationToken ct = default)
        => (await PosterAsync($"atelier/listes/{liste}/membres/{membre}/retirer", new { }, ct)) is not null;

    /// <summary>
    /// Builds a ResultatListe from a posted reply. id is kept only when it is a JSON number and
    /// raison only when it is a string, each otherwise null. A failed post gives null, while a
    /// reply of {} gives a ResultatListe with both fields null.
    /// </summary>
    private static ResultatListe? Resultat(JsonElement? reponse)
        => reponse is { } r
            ? new ResultatListe(
                r.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt32() : null,
                r.TryGetProperty("raison", out var raison) && raison.ValueKind == JsonValueKind.String
                    ? raison.GetString() : null)
            : null;

    /// <summary>POST JSON — null devant le réseau ou un statut d'erreur ; un corps vide
    /// se lit comme un objet vide.</summary>
    private async Task<JsonElement?> PosterAsync(string chemin, object corps, CancellationToken ct)
    {
        try
        {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(Delai);
            using var reponse = await _http.PostAsJsonAsync(Url(chemin), corps, delai.Token);
            if (!reponse.IsSuccessStatusCode)
            {
                Log.Warn($"Atelier : {chemin} rend HTTP {(int)reponse.StatusCode}.");
                return null;
            }

            // Read as text first so an empty or whitespace-only body can become {} before parsing;
            // a body that is not JSON makes Parse throw and ends as null.
            var texte = await reponse.Content.ReadAsStringAsync(delai.Token);
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(texte) ? "{}" : texte);
            // Clone copies the root out of the document, which is disposed when the method
            // returns; without it the caller would hold an element of a disposed document.
            return document.RootElement.Clone();
        }
        catch (Exception ex)
        {
            Log.Warn("Atelier : " + chemin + " impossible — " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Shared GET: a non-success status or any exception, timeout and caller cancellation included,
    /// becomes null after a warning.
    /// </summary>
    private async Task<T?> LireAsync<T>(string chemin, CancellationToken ct) where T : class
    {
        try
        {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(Delai);
            using var reponse = await _http.GetAsync(Url(chemin), delai.Token);
            if (!reponse.IsSuccessStatusCode)
            {
                // Only the path before '?' is logged, so query values such as search text stay out
                // of the log.
                Log.Warn($"Encyclopedie : {chemin.Split('?')[0]} rend HTTP {(int)reponse.StatusCode}.");
                return null;
            }

            // A JSON null body deserializes to null, which callers cannot tell apart from a
            // failure.
            return await reponse.Content.ReadFromJsonAsync<T>(JsonOpts, delai.Token);
        }
        catch (Exception ex)
        {
            Log.Warn("Encyclopedie : " + chemin.Split('?')[0] + " injoignable — " + ex.Message);
            return null;
        }
    }

    /// <summary>La langue ouverte dans la fenêtre.</summary>
    private static string Langue() => GameLauncher.Ui.Loc.Code;

    /// <summary>L'adresse du site est relue à chaque appel.</summary>
    private string Url(string chemin) => _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/" + chemin;
}
