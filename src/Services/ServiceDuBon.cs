using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace GameLauncher.Core;

public sealed class LiaisonTelephone
{
    [System.Text.Json.Serialization.JsonPropertyName("resultat")]
    public string Resultat { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("chemin")]
    public string? Chemin { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("secondesRestantes")]
    public int SecondesRestantes { get; set; }

    /// <summary>Le jeton est le dernier champ du chemin reçu.</summary>
    public string? Jeton
    {
        get
        {
            string? chemin = Chemin;
            // With no '/' at all, LastIndexOf gives -1 and the whole path becomes the token. For
            // "/t/abc", the token is "abc".
            if (chemin is null || chemin.Length <= 3)
            {
                return null;
            }
            return chemin.Substring(chemin.LastIndexOf('/') + 1);
        }
    }
}

/// <summary>Le relevé d’une liaison par téléphone : l’étape du flux et le lien à ouvrir.</summary>
public sealed class ReleveTelephone
{
    [System.Text.Json.Serialization.JsonPropertyName("lien")]
    public string? Lien { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("etape")]
    public string Etape { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("secondesRestantes")]
    public int SecondesRestantes { get; set; }
}

public sealed class DevisDuBon
{
    [System.Text.Json.Serialization.JsonPropertyName("resultat")]
    public string Resultat { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("sats")]
    public long Sats { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("valeurEuros")]
    public decimal ValeurEuros { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("origs")]
    public long Origs { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("minimumEuros")]
    public decimal MinimumEuros { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("maximumEuros")]
    public decimal MaximumEuros { get; set; }
}

/// <summary>Sort de l’encaissement au portefeuille.</summary>
public sealed record RetourDuBon(bool Accepte, int Statut, string Extrait);

/// <summary>
/// Ce que demande le portefeuille à l’ouverture du bon, à renvoyer tel quel avec la facture pour se faire payer.
/// </summary>
public sealed record DemandeDeRetrait(Uri Callback, string K1, long MinimumMsat, long MaximumMsat, string Hote)
{
    /// <summary>Le plafond déclaré, ramené aux sats entiers.</summary>
    public long Sats => MaximumMsat / 1000;

    /// <summary>Le plancher déclaré en sats entiers, arrondi pour ne pas passer en dessous.</summary>
    public long MinimumSats => (MinimumMsat + 999) / 1000;

    /// <summary>Le bon tient-il dans sa propre fourchette ?</summary>
    public bool Encaissable => Sats > 0 && Sats * 1000 >= MinimumMsat;
}

/// <summary>
/// Ce que le portefeuille a tiré de l’adresse, dit clairement : un bon refusé n’est pas une reprise.
/// </summary>
public sealed record LectureDuBon(IssueLectureBon Issue, DemandeDeRetrait? Demande, string Raison);

/// <summary>
/// Le bon de retrait LNURL par lequel le rendu des points est touché : lu puis encaissé comme le ferait
/// un portefeuille Lightning.
/// </summary>
public static class ServiceDuBon
{
    public const string AgentNeutre = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) LnurlWithdraw/1.0";

    /// <summary>Suffit au compte d’un bon ; la borne empêche une réponse de remplir la mémoire.</summary>
    private const int TailleMaximumReponse = 64 * 1024;

    /// <summary>
    /// A single client is shared by every call for the lifetime of the process.
    /// </summary>
    private static readonly HttpClient Http = Creer();

    private static HttpClient Creer()
    {
        HttpClient client = new(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 3,
        })
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
        // TryAddWithoutValidation adds these headers without format checking and without throwing.
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", AgentNeutre);
        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
        return client;
    }

    /// <summary>
    /// Reçoit une adresse de portefeuille sans lui donner aveuglément la main sur l’ordinateur : seul le https
    /// convient, l’identifiant embarqué dans l’adresse est rejeté, le http n’est admis que pour une adresse .onion.
    /// </summary>
    public static Uri? AdresseAcceptable(string? adresse)
    {
        if (string.IsNullOrWhiteSpace(adresse) || adresse.Length > 2048)
        {
            return null;
        }
        if (!Uri.TryCreate(adresse, UriKind.Absolute, out Uri? lien))
        {
            return null;
        }
        if (lien.UserInfo.Length > 0 || lien.Host.Length == 0)
        {
            return null;
        }
        bool reseauDOnion = lien.Host.EndsWith(".onion", StringComparison.OrdinalIgnoreCase);
        // Plain http is allowed only for .onion hosts; every other host must use https.
        if (lien.Scheme != Uri.UriSchemeHttps && !(reseauDOnion && lien.Scheme == Uri.UriSchemeHttp))
        {
            return null;
        }
        return lien;
    }

    /// <summary>Tire du bon la fourchette que le portefeuille déclare, sans rien encaisser ici.</summary>
    public static async Task<LectureDuBon> LireAsync(Uri lien, CancellationToken ct)
    {
        (int statut, string corps) = await AppelerAsync(lien, ct);
        if (statut == 0)
        {
            return new LectureDuBon(IssueLectureBon.Injoignable, null, corps);
        }
        // The recorded host is that of the address read, not that of the callback.
        return Interpreter(corps, lien.Host);
    }

    /// <summary>Le texte brut d’une réponse du portefeuille, sans accès réseau ni écriture.</summary>
    public static LectureDuBon Interpreter(string corps, string hote)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(corps);
            JsonElement racine = doc.RootElement;
            if (racine.ValueKind != JsonValueKind.Object)
            {
                return new LectureDuBon(IssueLectureBon.PasUnBon, null, "reponse_illisible");
            }

            string? etat = Texte(racine, "status");
            // The ERROR status is checked before the tag, so an error reply without a tag is
            // reported as Refuse, not PasUnBon.
            if (etat is not null && string.Equals(etat, "ERROR", StringComparison.OrdinalIgnoreCase))
            {
                return new LectureDuBon(IssueLectureBon.Refuse, null, Texte(racine, "reason") ?? "");
            }
            string? genre = Texte(racine, "tag");
            if (!string.Equals(genre, "withdrawRequest", StringComparison.Ordinal))
            {
                return new LectureDuBon(IssueLectureBon.PasUnBon, null, genre ?? "sans_tag");
            }

            Uri? callback = AdresseAcceptable(Texte(racine, "callback"));
            string? k1 = Texte(racine, "k1");
            long? maximum = Nombre(racine, "maxWithdrawable");
            // The "is not > 0" test also rejects a missing maximum (null), as well as zero or
            // negative values.
            if (callback is null || k1 is null || k1.Length == 0 || maximum is not > 0)
            {
                return new LectureDuBon(IssueLectureBon.PasUnBon, null, "champs_manquants");
            }

            // A missing minimum counts as 0, so any positive amount up to the maximum is accepted.
            long minimum = Nombre(racine, "minWithdrawable") ?? 0;
            return new LectureDuBon(IssueLectureBon.Ok, new DemandeDeRetrait(callback, k1, minimum, maximum.Value, hote), "");
        }
        catch (JsonException)
        {
            return new LectureDuBon(IssueLectureBon.PasUnBon, null, "reponse_illisible");
        }
    }

    /// <summary>
    /// Transmet au portefeuille la facture jointe à la demande ; le retour dit si le bon a été encaissé.
    /// </summary>
    public static async Task<RetourDuBon> EncaisserAsync(DemandeDeRetrait demande, string facture, CancellationToken ct)
    {
        (int statut, string corps) = await AppelerAsync(AdresseDEncaissement(demande, facture), ct);
        // Status 0 means no HTTP response was received; the body then holds the exception type
        // name.
        if (statut == 0)
        {
            return new RetourDuBon(false, 0, corps);
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(corps);
            JsonElement racine = doc.RootElement;
            // Only "status":"OK" counts as acceptance; the HTTP status is returned but does not
            // decide the outcome.
            bool accepte = racine.ValueKind == JsonValueKind.Object
                && string.Equals(Texte(racine, "status"), "OK", StringComparison.OrdinalIgnoreCase);
            // The reason is cut to 200 characters by Court before being kept.
            return new RetourDuBon(accepte, statut, Court(racine.ValueKind == JsonValueKind.Object ? Texte(racine, "reason") ?? "" : ""));
        }
        catch (JsonException)
        {
            return new RetourDuBon(false, statut, "reponse_illisible");
        }
    }

    /// <summary>L’adresse d’encaissement du bon, la facture jointe à ce qu’il demandait.</summary>
    public static Uri AdresseDEncaissement(DemandeDeRetrait demande, string facture)
    {
        string separateur = string.IsNullOrEmpty(demande.Callback.Query) ? "?" : "&";
        return new Uri($"{demande.Callback.AbsoluteUri}{separateur}k1={Uri.EscapeDataString(demande.K1)}&pr={Uri.EscapeDataString(facture)}");
    }

    private static async Task<(int Statut, string Corps)> AppelerAsync(Uri adresse, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage reponse = await Http.GetAsync(adresse, HttpCompletionOption.ResponseHeadersRead, ct);
            await using Stream flux = await reponse.Content.ReadAsStreamAsync(ct);
            byte[] tampon = new byte[TailleMaximumReponse];
            int lus = 0;
            int n;
            // Reading stops once 64 KiB are filled, so a longer body is cut silently; the
            // truncated JSON then usually fails to parse and ends up as "reponse_illisible".
            while (lus < tampon.Length && (n = await flux.ReadAsync(tampon.AsMemory(lus), ct)) > 0)
            {
                lus += n;
            }
            // A non-2xx response still returns its body, which is then parsed like any other.
            return ((int)reponse.StatusCode, System.Text.Encoding.UTF8.GetString(tampon, 0, lus));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return (0, ex.GetType().Name);
        }
    }

    private static string? Texte(JsonElement objet, string nom)
    {
        return objet.TryGetProperty(nom, out JsonElement valeur) && valeur.ValueKind == JsonValueKind.String
            ? valeur.GetString()
            : null;
    }

    /// <summary>Un nombre entier, décimal arrondi vers le bas, ou écrit en texte.</summary>
    private static long? Nombre(JsonElement objet, string nom)
    {
        if (!objet.TryGetProperty(nom, out JsonElement valeur))
        {
            return null;
        }
        // Int64 is tried first so that large integers stay exact rather than going through
        // decimal.
        if (valeur.ValueKind == JsonValueKind.Number && valeur.TryGetInt64(out long entier))
        {
            return entier;
        }
        if (valeur.ValueKind == JsonValueKind.Number && valeur.TryGetDecimal(out decimal nombreDecimal))
        {
            // A decimal amount is floored, so 1500.9 msat is read as 1500.
            return (long)decimal.Floor(nombreDecimal);
        }
        // Invariant culture keeps the parsing of numbers sent as text independent of the machine's
        // locale.
        return valeur.ValueKind == JsonValueKind.String && long.TryParse(valeur.GetString(), CultureInfo.InvariantCulture, out long chaine)
            ? chaine
            : null;
    }

    private static string Court(string texte)
    {
        return texte.Length <= 200 ? texte : texte.Substring(0, 200);
    }
}
