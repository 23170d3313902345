/*
 * Connects the launcher to the website's grimoire API under "/api/launcher/" over a shared
 * HttpClient and maps the replies onto the types declared here. Lookups go through LireAsync
 * (GET). Calculations that send a build go through EnvoyerAsync (POST with a typed reply). Save,
 * delete, share and workshop actions go through PosterAsync, whose raw JSON Resultat turns into a
 * ResultatGrimoire. Each helper limits a request to twenty seconds together with the caller's
 * token and returns null on an HTTP error or an exception. Classes and sets are cached in memory
 * by launcher language, so changing the language fetches them again.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

public sealed class SortsGrimoire
{
    public TourGrimoire? Tour { get; set; }
    public ArmeGrimoire? Arme { get; set; }
    public string? NoteSadida { get; set; }
    public List<SortGrimoire> Sorts { get; set; } = [];
    public List<AutreSortGrimoire> Autres { get; set; } = [];
}

public sealed class ResumeBuild
{
    public int Id { get; set; }
    public int Classe { get; set; }
    public bool Feminin { get; set; }
    public int Niveau { get; set; }
    public bool Partage { get; set; }
    public string? Code { get; set; }
    public string Nom { get; set; } = "";
}

public sealed class MesBuilds
{
    /// <summary>
    /// A missing "max" in the reply leaves 60, because the deserializer keeps the initializer value
    /// for properties it does not find.
    /// </summary>
    public int Max { get; set; } = 60;
    public List<ResumeBuild> Builds { get; set; } = [];
}

public sealed class BuildEnregistre
{
    public int Id { get; set; }
    public bool Partage { get; set; }
    public string? Code { get; set; }
    public string Nom { get; set; } = "";
    public BuildGrimoire Build { get; set; } = new();
}

public sealed class ApercuBuild
{
    public bool Trouve { get; set; }
    public int Classe { get; set; }
    public bool Feminin { get; set; }
    public int Niveau { get; set; }
    public BuildGrimoire? Build { get; set; }
    public string Nom { get; set; } = "";
    public List<PieceDePanoplie> Pieces { get; set; } = [];
}

/// <summary>
/// Resultat fills Id from "id" or, failing that, from "liste". Ajoutees is 0 when the reply has no
/// usable "ajoutees".
/// </summary>
public sealed record ResultatGrimoire(int? Id, string? Code, string? Raison, int Ajoutees = 0);

/// <summary>Texte lu tel quel, nombre lu comme nombre.</summary>
internal sealed class TexteOuNombre : JsonConverter<string>
{
    /// <summary>
    /// A number that fits a long is written without decimals, for example 42 becomes "42". Any
    /// other number goes through double in invariant culture, so 1.5 becomes "1.5" and never "1,5".
    /// Any other token gives null.
    /// </summary>
    public override string? Read(ref Utf8JsonReader lecteur, Type type, JsonSerializerOptions options) => lecteur.TokenType switch
    {
        JsonTokenType.String => lecteur.GetString(),
        JsonTokenType.Number => lecteur.TryGetInt64(out long entier) ? entier.ToString(CultureInfo.InvariantCulture) : lecteur.GetDouble().ToString(CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>
    /// Always writes a JSON string, so a value read from the number 42 goes back out as "42".
    /// </summary>
    public override void Write(Utf8JsonWriter ecrivain, string? valeur, JsonSerializerOptions options) => ecrivain.WriteStringValue(valeur);
}

/// <summary>
/// Le Grimoire du site, joint depuis le launcher — pour un joueur qui n'a pas le site ouvert.
/// Mêmes concepts que le site : une feuille de personnage, une planche d'emplacements,
/// des choix d'objets, des jets de caractéristiques, des panoplies, des sorts. Les règles
/// sont chez le serveur : le code ici ne fait qu'acheminer les données et les montrer.
/// </summary>
public sealed class GrimoireService
{
    /// <summary>
    /// Matching ignores case, so the server's lowercase names fill the PascalCase properties.
    /// Quoted numbers such as "12" are accepted for int fields.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// The linked token also covers reading the body, so the limit spans the whole exchange and not
    /// only the headers.
    /// </summary>
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(20);

    private LauncherConfig _config;
    private readonly HttpClient _http;
    /// <summary>
    /// Cached together with the language it was fetched in (_classesLangue). A language change
    /// makes ClassesAsync call the server again.
    /// </summary>
    private ClassesGrimoire? _classes;
    private string? _classesLangue;
    /// <summary>
    /// One entry per set and language. Nothing here removes entries.
    /// </summary>
    private readonly Dictionary<(int Id, string Langue), PanoplieComplete> _panoplies = [];

    public GrimoireService(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    public async Task<ClassesGrimoire?> ClassesAsync(CancellationToken ct = default)
    {
        // A failed fetch leaves _classes null, so this test fails and the next call retries.
        if (_classes != null && _classesLangue == Langue())
            return _classes;
        _classes = await LireAsync<ClassesGrimoire>("grimoire/classes?langue=" + Langue(), ct);
        _classesLangue = Langue();
        return _classes;
    }

    public Task<FeuilleGrimoire?> CalculerAsync(BuildGrimoire build, CancellationToken ct = default)
        => EnvoyerAsync<FeuilleGrimoire>("grimoire/calcul?langue=" + Langue(), new { build }, ct);

    public Task<ChoixGrimoire?> ChoixAsync(BuildGrimoire build, int emplacement, string? texte, bool portable, string? tri, bool montures, CancellationToken ct = default)
        => EnvoyerAsync<ChoixGrimoire>("grimoire/choix?langue=" + Langue(), new { build, emplacement, texte = string.IsNullOrWhiteSpace(texte) ? null : texte.Trim(), portable, tri, montures }, ct);

    public Task<JetsGrimoire?> JetsAsync(BuildGrimoire build, int emplacement, CancellationToken ct = default)
        => EnvoyerAsync<JetsGrimoire>("grimoire/jets?langue=" + Langue(), new { build, emplacement }, ct);

    public async Task<PanoplieComplete?> PanoplieAsync(int id, CancellationToken ct = default)
    {
        (int, string) cle = (id, Langue());
        if (_panoplies.TryGetValue(cle, out PanoplieComplete? pano))
            return pano;
        PanoplieComplete? lue = await LireAsync<PanoplieComplete>("grimoire/panoplie/" + Nombre(id) + "?langue=" + Langue(), ct);
        // Only successful reads are cached, so a failure is retried on the next request.
        if (lue != null)
            _panoplies[cle] = lue;
        return lue;
    }

    public Task<SortsGrimoire?> SortsAsync(BuildGrimoire build, CancellationToken ct = default)
        => EnvoyerAsync<SortsGrimoire>("grimoire/sorts?langue=" + Langue(), new { build }, ct);

    public Task<MesBuilds?> BuildsAsync(CancellationToken ct = default)
        => LireAsync<MesBuilds>("grimoire/builds?langue=" + Langue(), ct);

    public Task<BuildEnregistre?> ChargerAsync(int id, CancellationToken ct = default)
        => LireAsync<BuildEnregistre>("grimoire/builds/" + Nombre(id) + "?langue=" + Langue(), ct);

    public async Task<ResultatGrimoire?> EnregistrerAsync(int? id, string nom, BuildGrimoire build, bool? partage = null, CancellationToken ct = default)
        => Resultat(await PosterAsync("grimoire/builds", new { id, nom, build, partage }, ct));

    public async Task<bool> SupprimerAsync(int id, CancellationToken ct = default)
        => (await PosterAsync("grimoire/builds/" + Nombre(id) + "/supprimer", new { }, ct)) != null;

    public async Task<string?> PartagerAsync(int id, CancellationToken ct = default)
        => Resultat(await PosterAsync("grimoire/builds/" + Nombre(id) + "/partager", new { }, ct))?.Code;

    public async Task<bool> NePlusPartagerAsync(int id, CancellationToken ct = default)
        => (await PosterAsync("grimoire/builds/" + Nombre(id) + "/ne-plus-partager", new { }, ct)) != null;

    public Task<ApercuBuild?> CodeAsync(string code, CancellationToken ct = default)
        => LireAsync<ApercuBuild>("grimoire/code/" + Uri.EscapeDataString(code.Trim()) + "?langue=" + Langue(), ct);

    public async Task<ResultatGrimoire?> EnvoyerALAtelierAsync(BuildGrimoire build, string nom, int? liste, bool seulManque, CancellationToken ct = default)
        => Resultat(await PosterAsync("grimoire/atelier?langue=" + Langue(), new { build, nom, liste, seulManque }, ct));

    private static ResultatGrimoire? Resultat(JsonElement? reponse)
    {
        // A null from PosterAsync means the request failed. It stays null and is not turned into
        // an empty result.
        if (reponse is not JsonElement json)
            return null;
        return new ResultatGrimoire(
            Entier(json, "id") ?? Entier(json, "liste"),
            json.TryGetProperty("code", out JsonElement c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null,
            json.TryGetProperty("raison", out JsonElement r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null,
            Entier(json, "ajoutees") ?? 0);
    }

    private static int? Entier(JsonElement json, string nom)
        => json.TryGetProperty(nom, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int n) ? n : null;

    private async Task<T?> EnvoyerAsync<T>(string chemin, object corps, CancellationToken ct) where T : class
    {
        try
        {
            using CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source is cancelled either by the caller or after Delai, whichever comes
            // first.
            delai.CancelAfter(Delai);
            using HttpResponseMessage reponse = await _http.PostAsJsonAsync(Url(chemin), corps, delai.Token);
            if (!reponse.IsSuccessStatusCode)
            {
                // Split('?') drops the query from the log, so "grimoire/calcul?langue=…" is logged
                // as "grimoire/calcul".
                Log.Warn($"Grimoire : {chemin.Split('?')[0]} rend HTTP {(int)reponse.StatusCode}.");
                return null;
            }
            // A body of JSON null gives null, the same as a failure.
            return await reponse.Content.ReadFromJsonAsync<T>(JsonOpts, delai.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception e)
        {
            Log.Warn("Grimoire : " + chemin.Split('?')[0] + " impossible — " + e.Message);
            return null;
        }
    }

    /// <summary>Les actions rendent le JSON brut : l'identifiant, le code de partage ou la raison.</summary>
    private async Task<JsonElement?> PosterAsync(string chemin, object corps, CancellationToken ct)
    {
        try
        {
            using CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(Delai);
            using HttpResponseMessage reponse = await _http.PostAsJsonAsync(Url(chemin), corps, delai.Token);
            if (!reponse.IsSuccessStatusCode)
            {
                Log.Warn($"Grimoire : {chemin.Split('?')[0]} rend HTTP {(int)reponse.StatusCode}.");
                return null;
            }
            // The body is read as text and not as a typed reply, because callers only take a few
            // fields from it.
            string contenu = await reponse.Content.ReadAsStringAsync(delai.Token);
            using JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(contenu) ? "{}" : contenu);
            // Clone is required because the JsonDocument is disposed when the method returns, and
            // the uncloned root would then be unusable.
            return doc.RootElement.Clone();
        }
        catch (Exception e)
        {
            // Unlike EnvoyerAsync, a cancellation by the caller is logged here too. Malformed JSON
            // also ends up here.
            Log.Warn("Grimoire : " + chemin.Split('?')[0] + " impossible — " + e.Message);
            return null;
        }
    }

    private async Task<T?> LireAsync<T>(string chemin, CancellationToken ct) where T : class
    {
        try
        {
            using CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(Delai);
            using HttpResponseMessage reponse = await _http.GetAsync(Url(chemin), delai.Token);
            if (!reponse.IsSuccessStatusCode)
            {
                Log.Warn($"Grimoire : {chemin.Split('?')[0]} rend HTTP {(int)reponse.StatusCode}.");
                return null;
            }
            return await reponse.Content.ReadFromJsonAsync<T>(JsonOpts, delai.Token);
        }
        catch (Exception e)
        {
            // Same handling as EnvoyerAsync, but here a cancellation by the caller is also logged.
            Log.Warn("Grimoire : " + chemin.Split('?')[0] + " injoignable — " + e.Message);
            return null;
        }
    }

    /// <summary>Les nombres du chemin en invariant.</summary>
    private static string Nombre(int n) => n.ToString(CultureInfo.InvariantCulture);

    // Les textes voyagent dans la langue du launcher.
    private static string Langue() => Ui.Loc.Code;

    /// <summary>
    /// TrimEnd removes trailing slashes, so a website URL written with or without a trailing "/"
    /// yields a single "/" before "api/launcher/". WebsiteUrl is read on every call.
    /// </summary>
    private string Url(string chemin) => _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/" + chemin;
}
