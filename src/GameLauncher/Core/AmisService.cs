using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// Le résultat d'un ajout ou d'un blocage : le refus éventuel, le compte
/// concerné et son pseudo, et si une amitié a été remplacée.
/// </summary>
public sealed record ResultatRelationAmis(
    RefusAmis Refus, int CompteId = 0, string? Pseudo = null, bool ARemplaceUneAmitie = false)
{
    public bool Ok => Refus == RefusAmis.Aucun;
}

/// <summary>
/// <para>Les messages entre amis, vus du client :</para>
/// <para><see cref="EtatAsync"/> ;<br/>
/// <see cref="ConversationAsync"/> ;<br/>
/// <see cref="EcrireAsync"/> ;<br/>
/// <see cref="MarquerLuAsync"/> ;<br/>
/// <see cref="ChercherAsync"/> ;<br/>
/// <see cref="AjouterAsync"/> ;<br/>
/// <see cref="BloquerAsync"/> ;<br/>
/// <see cref="RetirerAsync"/> ;<br/>
/// <see cref="DefinirOuvertureAsync"/> ;<br/>
/// <see cref="AnnoncerFermetureAsync"/>.</para>
/// </summary>
public sealed class AmisService
{
    // Le serveur répond en camelCase (`compteId`, `nonLus`, `aRemplaceUneAmitie`…) ;
    // la désérialisation insensible à la casse suffit donc, et les propriétés
    // portent le nom naturel du C#.
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly LauncherConfig _config;
    private readonly HttpClient _http;

    public AmisService(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    private string Racine => _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/messagerie";

    /// <summary>
    /// <para>L'état de la messagerie depuis l'horodatage <paramref name="depuis"/>.
    /// <see langword="null"/> si l'état n'a pas pu être lu (réseau tombé,
    /// réponse en erreur…).</para>
    /// </summary>
    public async Task<EtatAmis?> EtatAsync(long depuis, CancellationToken ct = default)
    {
        try
        {
            using var reponse = await _http.GetAsync($"{Racine}?depuis={depuis}", ct);
            if (!reponse.IsSuccessStatusCode) return null;
            return await reponse.Content.ReadFromJsonAsync<EtatAmis>(JsonOpts, ct);
        }
        catch (Exception exception) when (Attendue(exception, ct))
        {
            return null;
        }
    }

    /// <summary>
    /// <para>Une page de messages de la conversation avec <paramref name="compteId"/>.
    /// <paramref name="avant"/>, s'il est donné, limite la page aux messages
    /// antérieurs à cet horodatage.
    /// <see langword="null"/> si la conversation n'a pas pu être lue.</para>
    /// </summary>
    public async Task<List<MessageAmi>?> ConversationAsync(
        int compteId, long? avant = null, CancellationToken ct = default)
    {
        try
        {
            var adresse = avant is null
                ? $"{Racine}/conversation/{compteId}"
                : $"{Racine}/conversation/{compteId}?avant={avant.Value}";

            using var reponse = await _http.GetAsync(adresse, ct);
            if (!reponse.IsSuccessStatusCode) return null;

            var page = await reponse.Content.ReadFromJsonAsync<PageConversation>(JsonOpts, ct);
            return page?.Messages ?? [];
        }
        catch (Exception exception) when (Attendue(exception, ct))
        {
            return null;
        }
    }

    /// <summary>
    /// <para>Envoie un message, en désignant la personne par son identifiant
    /// (<paramref name="compteId"/>) ou par son pseudo
    /// (<paramref name="pseudo"/>).</para>
    /// </summary>
    public async Task<ResultatEnvoiAmis> EcrireAsync(
        int? compteId, string? pseudo, string texte, CancellationToken ct = default)
    {
        try
        {
            using var reponse = await _http.PostAsJsonAsync(
                Racine + "/ecrire", new { compteId, pseudo, texte }, ct);

            if (reponse.StatusCode == HttpStatusCode.Unauthorized)
                return new ResultatEnvoiAmis(RefusAmis.NonConnecte);
            if (!reponse.IsSuccessStatusCode)
                return new ResultatEnvoiAmis(RefusAmis.Injoignable);

            var corps = await reponse.Content.ReadFromJsonAsync<ReponseEnvoi>(JsonOpts, ct);
            if (corps is null) return new ResultatEnvoiAmis(RefusAmis.Injoignable);

            return new ResultatEnvoiAmis(Lire(corps.Resultat), corps.CompteId, corps.Message);
        }
        catch (Exception exception) when (Attendue(exception, ct))
        {
            return new ResultatEnvoiAmis(RefusAmis.Injoignable);
        }
    }

    /// <summary>
    /// <para>Marque la conversation lue jusqu'au message daté de
    /// <paramref name="jusquA"/>. Renvoie le nombre de non-lus indiqué par
    /// le serveur, ou <see langword="null"/> si l'appel a échoué.</para>
    /// </summary>
    public async Task<int?> MarquerLuAsync(
        int compteId, long jusquA, CancellationToken ct = default)
    {
        try
        {
            using var reponse = await _http.PostAsJsonAsync(
                Racine + "/lu", new { compteId, jusquA }, ct);

            if (!reponse.IsSuccessStatusCode) return null;
            var corps = await reponse.Content.ReadFromJsonAsync<ReponseLu>(JsonOpts, ct);
            return corps?.NonLus;
        }
        catch (Exception exception) when (Attendue(exception, ct))
        {
            return null;
        }
    }

    /// <summary>
    /// <para>Cherche le compte du pseudo tapé, avant un <em>Ajouter</em> ou un
    /// <em>Bloquer</em>. <see langword="null"/> si la recherche a échoué.</para>
    /// </summary>
    public async Task<RechercheAmi?> ChercherAsync(string pseudo, CancellationToken ct = default)
    {
        try
        {
            using var reponse = await _http.GetAsync(
                Racine + "/chercher?pseudo=" + Uri.EscapeDataString(pseudo), ct);

            if (!reponse.IsSuccessStatusCode) return null;
            return await reponse.Content.ReadFromJsonAsync<RechercheAmi>(JsonOpts, ct);
        }
        catch (Exception exception) when (Attendue(exception, ct))
        {
            return null;
        }
    }

    /// <summary>
    /// <para>Ajoute en ami le compte désigné par <paramref name="pseudo"/>.</para>
    /// </summary>
    public Task<ResultatRelationAmis> AjouterAsync(string pseudo, CancellationToken ct = default)
        => PoserRelationAsync("ami", pseudo, ct);

    /// <summary>
    /// Bloque le compte désigné par <paramref name="pseudo"/>.
    /// </summary>
    public Task<ResultatRelationAmis> BloquerAsync(string pseudo, CancellationToken ct = default)
        => PoserRelationAsync("bloquer", pseudo, ct);

    // Le serveur dit en mots ce qui a compté : c'est lui qui connaît les
    // pseudos, les limites et les fuseaux, pas le client.
    private async Task<ResultatRelationAmis> PoserRelationAsync(
        string route, string pseudo, CancellationToken ct)
    {
        try
        {
            using var reponse = await _http.PostAsJsonAsync(Racine + "/" + route,
                new { pseudo }, ct);

            if (reponse.StatusCode == HttpStatusCode.Unauthorized)
                return new ResultatRelationAmis(RefusAmis.NonConnecte);
            if (!reponse.IsSuccessStatusCode)
                return new ResultatRelationAmis(RefusAmis.Injoignable);

            var corps = await reponse.Content.ReadFromJsonAsync<ReponseRelation>(JsonOpts, ct);
            return corps is null
                ? new ResultatRelationAmis(RefusAmis.Injoignable)
                : new ResultatRelationAmis(Lire(corps.Resultat), corps.CompteId, corps.Pseudo,
                                           corps.ARemplaceUneAmitie);
        }
        catch (Exception exception) when (Attendue(exception, ct))
        {
            return new ResultatRelationAmis(RefusAmis.Injoignable);
        }
    }

    /// <summary>
    /// Retire un ami ou un bloqué, désigné par son identifiant.
    /// <see langword="false"/> si l'opération a échoué.
    /// </summary>
    public async Task<bool> RetirerAsync(int compteId, CancellationToken ct = default)
    {
        try
        {
            using var reponse = await _http.DeleteAsync($"{Racine}/relation/{compteId}", ct);
            return reponse.IsSuccessStatusCode;
        }
        catch (Exception exception) when (Attendue(exception, ct))
        {
            return false;
        }
    }

    /// <summary>
    /// Dit qui peut vous écrire. <see langword="false"/> si l'opération a échoué.
    /// </summary>
    public async Task<bool> DefinirOuvertureAsync(
        OuvertureMessagerie ouverture, CancellationToken ct = default)
    {
        try
        {
            using var reponse = await _http.PostAsJsonAsync(Racine + "/ouverture",
                new { ouverture = ouverture.ToString() }, ct);

            return reponse.IsSuccessStatusCode;
        }
        catch (Exception exception) when (Attendue(exception, ct))
        {
            return false;
        }
    }

    /// <summary>
    /// <para>Annonce la fermeture au serveur. Best effort : un échec attendu
    /// est ignoré.</para>
    /// </summary>
    public async Task AnnoncerFermetureAsync(CancellationToken ct = default)
    {
        try
        {
            using var reponse = await _http.PostAsJsonAsync(Racine + "/fermeture", new { }, ct);
            _ = reponse.IsSuccessStatusCode;
        }
        catch (Exception exception) when (Attendue(exception, ct))
        {
        }
    }

    // Résultats échangés en clair avec le site ; `Aucun` veut dire que tout s'est bien passé.
    private static RefusAmis Lire(string resultat) => resultat switch
    {
        "Aucun"          => RefusAmis.Aucun,
        "PseudoInconnu"  => RefusAmis.PseudoInconnu,
        "SoiMeme"        => RefusAmis.SoiMeme,
        "Vide"           => RefusAmis.Vide,
        "Sanctionne"     => RefusAmis.Sanctionne,
        "VousAvezBloque" => RefusAmis.VousAvezBloque,
        "VousEtesBloque" => RefusAmis.VousEtesBloque,
        "AmisSeulement"  => RefusAmis.AmisSeulement,
        "Ferme"          => RefusAmis.Ferme,
        "TropVite"       => RefusAmis.TropVite,
        "SansReponse"    => RefusAmis.SansReponse,
        "DejaPresente"   => RefusAmis.DejaPresente,
        "CarnetPlein"    => RefusAmis.CarnetPlein,
        _                => RefusAmis.Injoignable,
    };

    private static bool Attendue(Exception exception, CancellationToken ct)
        => exception is HttpRequestException or TaskCanceledException
                     or OperationCanceledException or JsonException or InvalidOperationException
           || ct.IsCancellationRequested;

    private sealed class PageConversation
    {
        [JsonPropertyName("messages")] public List<MessageAmi> Messages { get; set; } = [];
    }

    private sealed class ReponseEnvoi
    {
        [JsonPropertyName("resultat")] public string Resultat { get; set; } = "";
        [JsonPropertyName("compteId")] public int CompteId { get; set; }
        [JsonPropertyName("message")] public MessageAmi? Message { get; set; }
    }

    private sealed class ReponseRelation
    {
        [JsonPropertyName("resultat")] public string Resultat { get; set; } = "";
        [JsonPropertyName("compteId")] public int CompteId { get; set; }
        [JsonPropertyName("pseudo")] public string? Pseudo { get; set; }
        [JsonPropertyName("aRemplaceUneAmitie")] public bool ARemplaceUneAmitie { get; set; }
    }

    private sealed class ReponseLu
    {
        [JsonPropertyName("nonLus")] public int NonLus { get; set; }
    }
}
