using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using GameLauncher.Ui;

namespace GameLauncher.Core;

/// <summary>La session ouverte, telle que le site la décrit.</summary>
public sealed class SessionLauncher
{
    [JsonPropertyName("pseudo")] public string? Nickname { get; set; }
    /// <summary>Le compte n'a pas encore choisi de pseudo : la porte le lui demande.</summary>
    [JsonPropertyName("sansPseudo")] public bool SansPseudo { get; set; }
    [JsonPropertyName("solde")] public long? Solde { get; set; }
    [JsonPropertyName("clientTs")] public AccesClientTs? ClientTs { get; set; }
}

/// <summary>
/// La session de l'utilisateur auprès du site (<c>/api/launcher/auth/...</c>) : connexion, reprise avec l'appareil
/// enregistré sur ce poste, déconnexion, choix du pseudo, changement du mot de passe. C'est le client du launcher,
/// pas un service d'authentification : le site décide de tout.
/// </summary>
public sealed class LauncherSession
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private static readonly string[] RefusConnusDuPseudo = ["reserve", "interdit", "identifiant", "proche", "pris"];

    private readonly LauncherConfig _config;
    private readonly HttpClient _http;
    private readonly object _verrou = new();
    private Task<SessionResult>? _repriseEnCours;

    public LauncherSession(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    /// <summary>L'appareil que le site a reconnu ici à la dernière connexion : il rouvre la session sans mot de passe.</summary>
    private static string FichierAppareil => Path.Combine(Paths.DataDir, "appareil.json");

    /// <summary>Un appareil est enregistré sur ce poste : le launcher peut s'ouvrir sans la porte, même hors ligne.</summary>
    public static bool AppareilEnregistre => LireAppareil() is { Jeton.Length: > 0 };

    /// <summary>La session ouverte, ou null.</summary>
    public SessionLauncher? Current { get; private set; }

    public bool IsSignedIn => Current is not null;

    /// <summary>Le pseudo gardé avec l'appareil : connu avant toute réponse du site.</summary>
    public string? PseudoHorsLigne => LireAppareil()?.Pseudo is { Length: > 0 } pseudo ? pseudo : null;

    /// <summary>La session s'ouvre, se ferme ou change (pseudo, solde).</summary>
    public event EventHandler? Changed;

    /// <summary>Le site ne reconnaît plus l'appareil : la porte doit se refermer.</summary>
    public event EventHandler? SessionRefusee;

    /// <summary>Connexion avec l'identifiant et le mot de passe ; l'appareil est enregistré si le site l'accepte.</summary>
    public async Task<SessionResult> SignInAsync(string identifiant, string motDePasse, CancellationToken ct = default)
    {
        var (code, reponse) = await AppelerAsync("connexion", new
        {
            identifiant,
            motDePasse,
            empreintes = EmpreintesMachine.Lire(),
            nom = Environment.MachineName,
            lang = Loc.Code,
        }, ct);
        switch (code)
        {
            case HttpStatusCode.OK when reponse?.Session is { } session && reponse.Appareil is { Length: > 0 } jeton:
                EcrireAppareil(new Appareil { Jeton = jeton, Pseudo = session.SansPseudo ? null : session.Nickname });
                Ouvrir(session);
                Log.Info("Connexion : session ouverte, appareil enregistre.");
                return SessionResult.Ok;
            case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                return SessionResult.BadCredentials;
            case HttpStatusCode.TooManyRequests:
                return SessionResult.TooManyAttempts;
            default:
                return SessionResult.Offline;
        }
    }

    /// <summary>
    /// Rouvre la session avec l'appareil enregistré. Un appareil refusé par le site est oublié et
    /// <see cref="SessionRefusee"/> est levé. Les demandes simultanées partagent la même reprise.
    /// </summary>
    public Task<SessionResult> ReprendreAsync(CancellationToken ct = default)
    {
        lock (_verrou)
        {
            if (_repriseEnCours is { IsCompleted: false } enCours)
                return enCours;
            return _repriseEnCours = ReprendreUneFoisAsync(ct);
        }
    }

    /// <summary>Pour <see cref="RepriseDeSession"/> : vrai si la session perdue a pu être rouverte.</summary>
    public async Task<bool> ReprendreApresPerteAsync(CancellationToken ct) =>
        await ReprendreAsync(ct) == SessionResult.Ok;

    private async Task<SessionResult> ReprendreUneFoisAsync(CancellationToken ct)
    {
        var appareil = LireAppareil();
        if (appareil?.Jeton is not { Length: > 0 } jeton)
            return SessionResult.NoDevice;

        var (code, reponse) = await AppelerAsync("reprise", new
        {
            appareil = jeton,
            empreintes = EmpreintesMachine.Lire(),
            lang = Loc.Code,
        }, ct);
        switch (code)
        {
            case HttpStatusCode.OK when reponse?.Session is { } session:
                EcrireAppareil(new Appareil
                {
                    Jeton = reponse.Appareil is { Length: > 0 } nouveau ? nouveau : jeton,
                    Pseudo = session.SansPseudo ? null : session.Nickname,
                });
                Ouvrir(session);
                Log.Info("Session reprise avec l'appareil enregistre.");
                return SessionResult.Ok;
            case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                Log.Warn("Session refusee par le site : l'appareil est oublie.");
                OublierAppareil();
                Fermer();
                SessionRefusee?.Invoke(this, EventArgs.Empty);
                return SessionResult.BadCredentials;
            default:
                return SessionResult.Offline;
        }
    }

    /// <summary>Déconnexion : le site oublie l'appareil, ce poste aussi, même si le site ne répond pas.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        if (LireAppareil()?.Jeton is { Length: > 0 } jeton)
            await AppelerAsync("deconnexion", new { appareil = jeton }, ct);
        OublierAppareil();
        Fermer();
        Log.Info("Deconnexion : appareil oublie.");
    }

    /// <summary>
    /// Le refus que le pseudo mérite avant même de le montrer au site (la fin de la clé <c>pseudo.refus.*</c>),
    /// ou null : 3 à 30 lettres, chiffres ou tirets, commence par une lettre, tiret ni au bord ni doublé.
    /// </summary>
    public static string? RefusLocalDuPseudo(string pseudo)
    {
        if (pseudo.Length < 3) return "court";
        if (pseudo.Length > 30) return "long";
        if (!pseudo.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')) return "caractere";
        if (pseudo.StartsWith('-') || pseudo.EndsWith('-') || pseudo.Contains("--")) return "tiret";
        if (!char.IsAsciiLetter(pseudo[0])) return "lettre";
        return null;
    }

    /// <summary>Le site dit si le pseudo est libre : null s'il l'est, sinon la fin de la clé <c>pseudo.refus.*</c>.</summary>
    public Task<string?> VerifierLePseudoAsync(string pseudo, CancellationToken ct = default) =>
        PseudoAsync("pseudo/verifier", pseudo, ct);

    /// <summary>Pose le pseudo du compte : null s'il est pris, sinon la fin de la clé <c>pseudo.refus.*</c>.</summary>
    public async Task<string?> ChoisirLePseudoAsync(string pseudo, CancellationToken ct = default)
    {
        var refus = await PseudoAsync("pseudo", pseudo, ct);
        if (refus is null && Current is { } session)
        {
            session.Nickname = pseudo;
            session.SansPseudo = false;
            if (LireAppareil() is { } appareil)
                EcrireAppareil(appareil with { Pseudo = pseudo });
            Changed?.Invoke(this, EventArgs.Empty);
        }
        return refus;
    }

    private async Task<string?> PseudoAsync(string route, string pseudo, CancellationToken ct)
    {
        if (RefusLocalDuPseudo(pseudo) is { } local)
            return local;
        var (code, reponse) = await AppelerAsync(route, new { pseudo }, ct);
        if (code != HttpStatusCode.OK || reponse?.Resultat is not { } resultat)
            return "injoignable";
        var refus = resultat.ToLowerInvariant();
        return refus == "libre" ? null : RefusConnusDuPseudo.Contains(refus) ? refus : "interdit";
    }

    /// <summary>Le solde connu ailleurs (un achat, un crédit) remplace celui de la session.</summary>
    public void MettreAJourSolde(long solde)
    {
        if (Current is not { } session || session.Solde == solde)
            return;
        session.Solde = solde;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Change le mot de passe ; ce poste reste connecté, le site déconnecte les autres.</summary>
    public async Task<ResultatMotDePasse> ChangerLeMotDePasseAsync(string actuel, string nouveau, CancellationToken ct)
    {
        var (code, reponse) = await AppelerAsync("motdepasse", new { actuel, nouveau }, ct);
        return code switch
        {
            HttpStatusCode.OK when Enum.TryParse<ResultatMotDePasse>(reponse?.Resultat, out var resultat) => resultat,
            HttpStatusCode.TooManyRequests => ResultatMotDePasse.TropDeTentatives,
            0 or >= HttpStatusCode.InternalServerError => ResultatMotDePasse.Indisponible,
            _ => ResultatMotDePasse.Echec,
        };
    }

    private void Ouvrir(SessionLauncher session)
    {
        Current = session;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Fermer()
    {
        if (Current is null)
            return;
        Current = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Un appel à <c>/api/launcher/auth/{route}</c> : son statut (0 si le site ne répond pas) et sa réponse.</summary>
    private async Task<(HttpStatusCode Code, ReponseAuth? Reponse)> AppelerAsync(string route, object corps, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl))
            return (0, null);
        try
        {
            using var reponse = await _http.PostAsJsonAsync(
                _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/auth/" + route, corps, ct);
            if (!reponse.IsSuccessStatusCode)
            {
                Log.Warn($"Session « {route} » : HTTP {(int)reponse.StatusCode}.");
                return (reponse.StatusCode, null);
            }
            return (reponse.StatusCode, await reponse.Content.ReadFromJsonAsync<ReponseAuth>(JsonOpts, ct));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            Log.Warn($"Session « {route} » injoignable : {ex.Message}");
            return (0, null);
        }
    }

    private static Appareil? LireAppareil()
    {
        try
        {
            return File.Exists(FichierAppareil)
                ? JsonSerializer.Deserialize<Appareil>(File.ReadAllText(FichierAppareil), JsonOpts)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warn("Appareil enregistre illisible : " + ex.Message);
            return null;
        }
    }

    private static void EcrireAppareil(Appareil appareil)
    {
        try
        {
            Directory.CreateDirectory(Paths.DataDir);
            File.WriteAllText(FichierAppareil, JsonSerializer.Serialize(appareil, JsonOpts));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Appareil non enregistre : " + ex.Message);
        }
    }

    private static void OublierAppareil()
    {
        try { File.Delete(FichierAppareil); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Appareil non oublie : " + ex.Message);
        }
    }

    private sealed record Appareil
    {
        [JsonPropertyName("jeton")] public string? Jeton { get; init; }
        [JsonPropertyName("pseudo")] public string? Pseudo { get; init; }
    }

    private sealed class ReponseAuth
    {
        [JsonPropertyName("resultat")] public string? Resultat { get; set; }
        [JsonPropertyName("appareil")] public string? Appareil { get; set; }
        [JsonPropertyName("session")] public SessionLauncher? Session { get; set; }
    }
}
