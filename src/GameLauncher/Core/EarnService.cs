/*
 * Wraps the website's launcher API, whose addresses are built by joining WebsiteUrl and
 * "/api/launcher/". Read calls for the earn programme, referral, gifts, streamer space, Kick
 * status and live chat go through LireAsync, which returns the parsed body together with a reason
 * for success or failure. Each action POSTs its own request and catches its own exceptions, so a
 * failure comes back as null, false or a translation key rather than an exception. Several calls
 * use EstUneDemandeDeConnexion to tell a login page apart from a real API reply. The only state is
 * the injected config and HttpClient, and calls need no particular order.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// Ce que le launcher lit et demande au site : le programme d'ogrines, le parrainage, les cadeaux,
/// Discord, Kick, les votes et l'espace streamer.
/// </summary>
public sealed class EarnService
{
    /// <summary>
    /// Read on every call through Url, so the current WebsiteUrl of this config object is what each
    /// request uses.
    /// </summary>
    private LauncherConfig _config;

    /// <summary>
    /// Supplied by the caller and never disposed here; its cookies, headers and redirect behaviour
    /// decide what EstUneDemandeDeConnexion sees.
    /// </summary>
    private HttpClient _http;

    /// <summary>
    /// Shared by most reads so that "ok" and "Ok" bind alike. The calls that omit it fall back to
    /// the ReadFromJsonAsync web defaults, which are also case-insensitive.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Keeps both references exactly as given, with no null check and no request made at
    /// construction.
    /// </summary>
    public EarnService(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    /// <summary>
    /// Drops the reason from LireEtatAsync, so a caller cannot tell "not logged in" from
    /// "unreachable"; use LireEtatAsync when that difference matters.
    /// </summary>
    public async Task<EarnState?> GetAsync(CancellationToken ct = default(CancellationToken))
    {
        return (await LireEtatAsync(ct)).Valeur;
    }

    public Task<LectureResultat<EarnState?>> LireEtatAsync(CancellationToken ct = default(CancellationToken))
    {
        return LireAsync<EarnState>("earn", "Programme d'ogrines", ct);
    }

    public async Task<ParrainageState?> GetParrainageAsync(CancellationToken ct = default(CancellationToken))
    {
        return (await LireAsync<ParrainageState>("parrainage", "Parrainage", ct)).Valeur;
    }

    public async Task<CadeauxState?> GetCadeauxAsync(CancellationToken ct = default(CancellationToken))
    {
        return (await LireAsync<CadeauxState>("cadeaux", "Cadeaux", ct)).Valeur;
    }

    public async Task<EspaceStreamerReponse?> GetEspaceStreamerAsync(CancellationToken ct = default(CancellationToken))
    {
        return (await LireAsync<EspaceStreamerReponse>("streamer", "Espace streamer", ct)).Valeur;
    }

    /// <summary>
    /// Où en est le compte Kick du joueur. Null si le site ne répond pas.
    /// </summary>
    public async Task<EtatConnexionKick?> GetConnexionKickAsync(CancellationToken ct = default(CancellationToken))
    {
        // The path contains a slash and is passed through as is, giving
        // ".../api/launcher/diffusion/kick".
        return (await LireAsync<EtatConnexionKick>("diffusion/kick", "Connexion Kick", ct)).Valeur;
    }

    /// <summary>
    /// Demande au site une nouvelle autorisation pour lier le compte Kick.
    /// </summary>
    public async Task<DemandeConnexionKick?> DemanderConnexionKickAsync(CancellationToken ct = default(CancellationToken))
    {
        // Every failure, whether an HTTP error, a login page or an exception, gives the same
        // "streams.chat.err.reseau" key, so the caller always gets a non-null object when
        // something goes wrong.
        try
        {
            using HttpResponseMessage reponse = await _http.PostAsync(Url("diffusion/kick/connexion"), null, ct);
            // A 200 reply that is really the login page would otherwise reach the JSON reader and
            // fail there; catching it here keeps it on the same error path as an HTTP failure.
            if (!reponse.IsSuccessStatusCode || EstUneDemandeDeConnexion(reponse))
            {
                return new DemandeConnexionKick { Message = "streams.chat.err.reseau" };
            }
            return await reponse.Content.ReadFromJsonAsync<DemandeConnexionKick>(JsonOpts, ct);
        }
        catch (Exception e)
        {
            Log.Warn("Connexion Kick non demandée : " + e.Message);
            return new DemandeConnexionKick { Message = "streams.chat.err.reseau" };
        }
    }

    /// <summary>Délie le compte Kick du joueur.</summary>
    public async Task<bool> DelierKickAsync(CancellationToken ct = default(CancellationToken))
    {
        try
        {
            using HttpResponseMessage reponse = await _http.PostAsync(Url("diffusion/kick/deconnexion"), null, ct);
            // Success needs both a 2xx status and a JSON reply from an /api/ address; a redirect
            // to a login page that answers 200 still counts as false.
            return reponse.IsSuccessStatusCode && !EstUneDemandeDeConnexion(reponse);
        }
        catch (Exception e)
        {
            Log.Warn("Compte Kick non délié : " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Le chat d'un live, vu depuis le site. <paramref name="apres"/> sert à ne recevoir que ce qui est
    /// arrivé depuis le dernier passage.
    /// </summary>
    public async Task<ChatDuLive> LireChatAsync(string chaine, long apres, CancellationToken ct = default(CancellationToken))
    {
        // The channel name is escaped, so a name containing "/" or "?" stays a single path
        // segment, while apres is written as a plain number in the query string.
        return (await LireAsync<ChatDuLive>($"streams/{Uri.EscapeDataString(chaine)}/chat?apres={apres}", "Chat du live", ct)).Valeur;
    }

    /// <summary>
    /// Écrit un message dans le chat d'un live. Renvoie la clé du message d'erreur, ou null s'il est
    /// passé.
    /// </summary>
    public async Task<string?> EcrireChatAsync(string chaine, string message, CancellationToken ct = default(CancellationToken))
    {
        // The anonymous object is serialized as {"message": ...}. The result is null on success,
        // the site's own message key when it sets ok to false, or the network key when the body is
        // missing or the request fails.
        try
        {
            using HttpResponseMessage reponse = await _http.PostAsJsonAsync(Url("streams/" + Uri.EscapeDataString(chaine) + "/chat"), new { message }, ct);
            if (!reponse.IsSuccessStatusCode || EstUneDemandeDeConnexion(reponse))
            {
                return "streams.chat.err.reseau";
            }
            EnvoiDuChat? resultat = await reponse.Content.ReadFromJsonAsync<EnvoiDuChat>(JsonOpts, ct);
            // Example: {"ok":false,"message":"x"} gives "x"; {"ok":false} gives the network key;
            // {"ok":true} gives null.
            return (resultat == null || !resultat.Ok) ? (resultat?.Message ?? "streams.chat.err.reseau") : null;
        }
        catch (Exception e)
        {
            Log.Warn("Message du chat non envoyé : " + e.Message);
            return "streams.chat.err.reseau";
        }
    }

    /// <summary>Écrit un code cadeau sur le site. Null si le site ne répond pas.</summary>
    public async Task<CodeCadeauResultat?> UtiliserCodeCadeauAsync(string code, ushort? serveur, string langue, CancellationToken ct = default(CancellationToken))
    {
        try
        {
            // The server parameter is only added for a value above zero. With serveur null or 0
            // the query ends after langue; with serveur 3 it ends with "&serveur=3".
            string chemin = "code-cadeau?code=" + Uri.EscapeDataString(code) + "&langue=" + Uri.EscapeDataString(langue) + ((serveur.HasValue && serveur.Value > 0) ? $"&serveur={serveur}" : string.Empty);
            using HttpResponseMessage reponse = await _http.PostAsync(Url(chemin), null, ct);
            // Checked before EnsureSuccessStatusCode so that a 401 gives a usable "session" result
            // instead of falling into the catch and returning null.
            if (EstUneDemandeDeConnexion(reponse))
            {
                return new CodeCadeauResultat { Statut = "Invalid", Message = "codecadeau.err.session" };
            }
            // Any other non-2xx status throws here and is turned into null by the catch below.
            reponse.EnsureSuccessStatusCode();
            return await reponse.Content.ReadFromJsonAsync<CodeCadeauResultat>(JsonOpts, ct);
        }
        catch (Exception e)
        {
            Log.Warn("Code cadeau non envoyé : " + e.Message);
            return null;
        }
    }

    /// <summary>Crée un code de monnaie en mode streamer. Renvoie un message d'erreur si le site refuse.</summary>
    public async Task<string?> CreerCodeMonnaieAsync(int montant, CancellationToken ct = default(CancellationToken))
    {
        try
        {
            using HttpResponseMessage reponse = await _http.PostAsync(Url($"streamer/codes/monnaie?montant={montant}"), null, ct);
            if (!reponse.IsSuccessStatusCode || EstUneDemandeDeConnexion(reponse))
            {
                return "streamer.creer.err.reseau";
            }
            CreationCodeResultat? resultat = await reponse.Content.ReadFromJsonAsync<CreationCodeResultat>(JsonOpts, ct);
            // Same rule as EcrireChatAsync: null means the site accepted, otherwise its message
            // key or the default one. The amount is not checked on this side.
            return (resultat == null || !resultat.Ok) ? (resultat?.Message ?? "streamer.creer.err.reseau") : null;
        }
        catch (Exception e)
        {
            Log.Warn("Code de monnaie de l'espace streamer non créé : " + e.Message);
            return "streamer.creer.err.reseau";
        }
    }

    /// <summary>Enlève un code créé pour l'espace streamer.</summary>
    public async Task<string?> SupprimerCodeMonnaieAsync(int codeId, CancellationToken ct = default(CancellationToken))
    {
        // Uses the same reply shape, CreationCodeResultat, and the same error key as code
        // creation.
        try
        {
            using HttpResponseMessage reponse = await _http.PostAsync(Url($"streamer/codes/{codeId}/supprimer"), null, ct);
            if (!reponse.IsSuccessStatusCode || EstUneDemandeDeConnexion(reponse))
            {
                return "streamer.creer.err.reseau";
            }
            CreationCodeResultat? resultat = await reponse.Content.ReadFromJsonAsync<CreationCodeResultat>(JsonOpts, ct);
            return (resultat == null || !resultat.Ok) ? (resultat?.Message ?? "streamer.creer.err.reseau") : null;
        }
        catch (Exception e)
        {
            Log.Warn("Code de monnaie de l'espace streamer non supprimé : " + e.Message);
            return "streamer.creer.err.reseau";
        }
    }

    /// <summary>Envoie le logo de l'espace streamer : octets d'image bruts.</summary>
    public async Task<string?> EnvoyerLogoStreamerAsync(byte[] octets, string type, CancellationToken ct = default(CancellationToken))
    {
        try
        {
            using ByteArrayContent contenu = new ByteArrayContent(octets);
            // The MediaTypeHeaderValue constructor rejects a malformed type by throwing; that
            // exception is caught below and gives the logo error key.
            contenu.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(type);
            using HttpResponseMessage reponse = await _http.PostAsync(Url("streamer/logo"), contenu, ct);
            if (!reponse.IsSuccessStatusCode || EstUneDemandeDeConnexion(reponse))
            {
                return "streamer.logo.err.reseau";
            }
            CreationCodeResultat? resultat = await reponse.Content.ReadFromJsonAsync<CreationCodeResultat>(JsonOpts, ct);
            return (resultat == null || !resultat.Ok) ? (resultat?.Message ?? "streamer.logo.err.reseau") : null;
        }
        catch (Exception e)
        {
            Log.Warn("Logo de l'espace streamer non envoyé : " + e.Message);
            return "streamer.logo.err.reseau";
        }
    }

    /// <summary>Marque un code de l'espace streamer comme donné ou pas encore donné.</summary>
    public async Task<bool> MarquerCodeDonneAsync(int codeId, bool donne, CancellationToken ct = default(CancellationToken))
    {
        // The flag is written as lowercase "true" or "false" in the query rather than with
        // bool.ToString, which would give "True" or "False".
        try
        {
            using HttpResponseMessage reponse = await _http.PostAsync(Url($"streamer/codes/{codeId}/donne?donne={(donne ? "true" : "false")}"), null, ct);
            return reponse.IsSuccessStatusCode && !EstUneDemandeDeConnexion(reponse);
        }
        catch (Exception e)
        {
            Log.Warn("Code de l'espace streamer non marqué : " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// quoi is only used in log lines. The reason tells the caller why Valeur is empty: Injoignable
    /// when there is no site address or any error occurs, PasConnecte for a login page, Ok
    /// otherwise.
    /// </summary>
    private async Task<LectureResultat<T>> LireAsync<T>(string chemin, string quoi, CancellationToken ct)
    {
        // Without a configured site no request is sent, and the result is reported as unreachable
        // rather than as not logged in.
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl))
        {
            return new LectureResultat<T>(default(T), RaisonLecture.Injoignable);
        }
        try
        {
            using HttpResponseMessage reponse = await _http.GetAsync(Url(chemin), ct);
            // Pas encore connecté : le site renvoie vers sa page de connexion.
            if (EstUneDemandeDeConnexion(reponse))
            {
                Log.Info(quoi + " : le site demande une connexion (session pas encore ouverte).");
                return new LectureResultat<T>(default(T), RaisonLecture.PasConnecte);
            }
            // Runs after the login check, so a 401 gives PasConnecte, whereas for example a 500
            // throws here and ends as Injoignable. A caller's cancellation is also caught and
            // reported as Injoignable.
            reponse.EnsureSuccessStatusCode();
            return new LectureResultat<T>(await reponse.Content.ReadFromJsonAsync<T>(JsonOpts, ct), RaisonLecture.Ok);
        }
        catch (Exception e)
        {
            Log.Warn(quoi + " injoignable : " + e.Message);
            return new LectureResultat<T>(default(T), RaisonLecture.Injoignable);
        }
    }

    /// <summary>
    /// Returns true for a 401, for a final address outside /api/, or for a declared non-JSON
    /// content type. A reply with no content type at all counts as an API reply.
    /// </summary>
    private static bool EstUneDemandeDeConnexion(HttpResponseMessage reponse)
    {
        if (reponse.StatusCode == HttpStatusCode.Unauthorized) return true;
        Uri? adresseRecue = reponse.RequestMessage?.RequestUri;
        // RequestMessage.RequestUri holds the address reached after any redirects. A redirect to
        // the site's login page therefore leaves the /api/ path, which this check expects to start
        // the path, as Url produces when WebsiteUrl has no path of its own.
        if (adresseRecue != null && !adresseRecue.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal)) return true;
        string? type = reponse.Content.Headers.ContentType?.MediaType;
        // Example: "text/html" gives true, while "application/json" and "application/problem+json"
        // give false.
        return type != null && !type.Contains("json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the Kick and streamer calls, this one does not look for a login page. A 2xx reply
    /// whose body cannot be read as JSON throws in ReadFromJsonAsync and gives null through the
    /// catch.
    /// </summary>
    public async Task<EnvoiCadeau?> EnvoyerCadeauAsync(int palier, int serveurId, CancellationToken ct = default(CancellationToken))
    {
        try
        {
            using HttpResponseMessage reponse = await _http.PostAsync(Url($"cadeaux/{palier}/serveur/{serveurId}"), null, ct);
            if (!reponse.IsSuccessStatusCode)
            {
                Log.Warn($"Envoi du cadeau {palier} refusé : HTTP {(int)reponse.StatusCode}");
                return null;
            }
            return await reponse.Content.ReadFromJsonAsync<EnvoiCadeau>(JsonOpts, ct);
        }
        catch (Exception e)
        {
            Log.Warn($"Envoi du cadeau {palier} impossible : {e.Message}");
            return null;
        }
    }

    public async Task<DiscordState?> GetDiscordAsync(CancellationToken ct = default(CancellationToken))
    {
        // Checked here because GetFromJsonAsync is called directly instead of through LireAsync.
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl)) return null;
        try
        {
            // GetFromJsonAsync throws on a non-2xx status, so a refusal or a 401 ends in the catch
            // as null, with no distinction between the two.
            return await _http.GetFromJsonAsync<DiscordState>(Url("discord"), JsonOpts, ct);
        }
        catch (Exception e)
        {
            Log.Warn("État Discord injoignable : " + e.Message);
            return null;
        }
    }

    public async Task<LienDiscord?> DemanderLeLienDiscordAsync(CancellationToken ct = default(CancellationToken))
    {
        try
        {
            using HttpResponseMessage reponse = await _http.PostAsync(Url("discord/lier"), null, ct);
            if (!reponse.IsSuccessStatusCode)
            {
                Log.Warn($"Lien Discord refusé : HTTP {(int)reponse.StatusCode}");
                return null;
            }
            return await reponse.Content.ReadFromJsonAsync<LienDiscord>(JsonOpts, ct);
        }
        catch (Exception e)
        {
            Log.Warn("Lien Discord impossible : " + e.Message);
            return null;
        }
    }

    /// <summary>Délie le compte Discord, en joignant les empreintes de la machine.</summary>
    public async Task<bool> DelierDiscordAsync(CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage reponse = await _http.PostAsJsonAsync(Url("discord/delier"),
                new { fingerprints = EmpreintesMachine.Lire() }, ct);
            // The log line shows the status code even when the cause is a login page, which may
            // then read as a 200.
            if (!reponse.IsSuccessStatusCode || EstUneDemandeDeConnexion(reponse))
            {
                Log.Warn($"Déliaison Discord refusée : HTTP {(int)reponse.StatusCode}");
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            Log.Warn("Déliaison Discord impossible : " + e.Message);
            return false;
        }
    }

    /// <summary>Envoie un gain sur le serveur indiqué.</summary>
    public async Task<EnvoiCadeau?> EnvoyerGainAsync(int gainId, int serveurId, CancellationToken ct = default(CancellationToken))
    {
        try
        {
            using HttpResponseMessage reponse = await _http.PostAsync(Url($"gains/{gainId}/serveur/{serveurId}"), null, ct);
            if (!reponse.IsSuccessStatusCode)
            {
                Log.Warn($"Envoi du gain {gainId} refusé : HTTP {(int)reponse.StatusCode}");
                return null;
            }
            return await reponse.Content.ReadFromJsonAsync<EnvoiCadeau>(JsonOpts, ct);
        }
        catch (Exception e)
        {
            Log.Warn($"Envoi du gain {gainId} impossible : {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Demande au site l'adresse où voter pour le site de vote <paramref name="cle"/>. Null si le site
    /// refuse ou ne répond pas.
    /// </summary>
    public async Task<string?> StartVoteAsync(string cle, CancellationToken ct = default(CancellationToken))
    {
        try
        {
            using HttpResponseMessage reponse = await _http.PostAsync(Url("vote/" + Uri.EscapeDataString(cle) + "/start"), null, ct);
            if (!reponse.IsSuccessStatusCode) { Log.Warn($"Vote ({cle}) : le site repond {(int)reponse.StatusCode}."); return null; }
            // Read as a raw JsonElement, so only the "url" property matters. If the root is not an
            // object, or "url" is not a string or null, TryGetProperty or GetString throws and the
            // catch returns null.
            JsonElement resultat = await reponse.Content.ReadFromJsonAsync<JsonElement>(ct);
            return resultat.TryGetProperty("url", out JsonElement adresse) ? adresse.GetString() : null;
        }
        catch (Exception e) { Log.Warn("Ouverture du vote impossible : " + e.Message); return null; }
    }

    /// <summary>
    /// L'état du compte du joueur connecté. Null si le site ne répond pas ou refuse.
    /// </summary>
    public async Task<EtatCompte?> GetCompteAsync(CancellationToken ct = default(CancellationToken))
    {
        try
        {
            using HttpResponseMessage reponse = await _http.GetAsync(Url("account"), ct);
            // The bare catch swallows every exception, including cancellation, and writes no log,
            // so null covers refusal, network failure and cancellation alike.
            return reponse.IsSuccessStatusCode ? await reponse.Content.ReadFromJsonAsync<EtatCompte>(ct) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Le relais du jeu annoncé par le site, vérifié avec la clé de la fabrication et un défi neuf.
    /// Null si aucune clé n'est connue, si le site ne répond pas ou si l'annonce ne se vérifie pas.
    /// </summary>
    public async Task<RelaisDuJeu?> GetRelaisDuJeuAsync(CancellationToken ct = default)
    {
        string cleServeur = Marque.Fabrication.CleAnnonceRelais;
        // Without a known key no request is sent at all.
        if (string.IsNullOrEmpty(cleServeur)) return null;
        // A fresh challenge is made for each call. Only an exact 200 is accepted, and the filter
        // below returns null for every exception except a cancellation requested through ct, which
        // is rethrown to the caller.
        try
        {
            string defi = AnnonceDuRelais.NouveauDefi();
            using HttpResponseMessage reponse = await _http.GetAsync(Url("relais?defi=" + defi), ct);
            if (reponse.StatusCode != HttpStatusCode.OK) return null;
            return AnnonceDuRelais.Verifier(cleServeur, defi, await reponse.Content.ReadFromJsonAsync<ReponseRelais>(ct));
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// Demande au site si le vote du joueur pour le site de vote <paramref name="cle"/> est compté.
    /// </summary>
    public async Task<VoteClaimResult?> ClaimVoteAsync(string cle, CancellationToken ct = default(CancellationToken))
    {
        // A cancellation requested by the caller returns null silently, while other errors,
        // including timeouts, are logged first.
        try
        {
            using HttpResponseMessage reponse = await _http.PostAsync(Url("vote/" + Uri.EscapeDataString(cle) + "/claim"), null, ct);
            return reponse.IsSuccessStatusCode ? await reponse.Content.ReadFromJsonAsync<VoteClaimResult>(JsonOpts, ct) : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
        catch (Exception e)
        {
            Log.Warn("Vérification du vote impossible : " + e.Message);
            return null;
        }
    }

    private string Url(string chemin)
    {
        return _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/" + chemin;
    }

    /// <summary>
    /// The shared reply shape for creating and deleting codes and for uploading the logo: a success
    /// flag plus an optional message key.
    /// </summary>
    private sealed class CreationCodeResultat
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
