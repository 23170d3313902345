using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GameLauncher.Core;

/// <summary>La réponse d'un appel à la boutique : la cause d'un échec, ou les données lues.</summary>
public sealed record Reponse<T>(IssueBoutique Issue, T? Donnees)
{
    /// <summary>
    /// When Ok is true, callers may read Donnees without a null check, as CatalogueAsync does.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, nameof(Donnees))]
    public bool Ok => Issue == IssueBoutique.Ok && Donnees is not null;
}

/// <summary>
/// La boutique du site vue du launcher : l'état des packs, le catalogue du jeu, les achats en Ogrines,
/// les factures en crypto-monnaie et les bons d'achat. Un achat n'est crédité que sur la parole du site.
/// </summary>
public sealed class BoutiqueService
{
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Numbers sent by the site as strings are still read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private readonly LauncherConfig _config;
    private readonly HttpClient _http;
    /// <summary>
    /// The catalogue cache is keyed by language, and every access goes through a lock on it.
    /// </summary>
    private readonly Dictionary<string, CatalogueBoutique> _catalogues = new();

    public BoutiqueService(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    private string Racine => _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/";

    /// <summary>L'adresse complète d'un chemin du site (le code du téléphone, une image).</summary>
    public string AdresseDuSite(string chemin) => _config.WebsiteUrl.TrimEnd('/') + "/" + chemin.TrimStart('/');

    public Task<Reponse<EtatBoutique>> EtatAsync(string langue, CancellationToken ct)
        => AppelerAsync<EtatBoutique>(HttpMethod.Get, "boutique?langue=" + langue, null, ct);

    /// <summary>Le dernier catalogue lu dans cette langue, sans appel.</summary>
    public CatalogueBoutique? CatalogueConnu(string langue)
    {
        lock (_catalogues) return _catalogues.GetValueOrDefault(langue);
    }

    /// <summary>Le catalogue ; la même instance que le connu quand le site dit qu'il n'a pas changé.</summary>
    public async Task<Reponse<CatalogueBoutique>> CatalogueAsync(string langue, CancellationToken ct)
    {
        var connu = CatalogueConnu(langue);
        var reponse = await AppelerAsync<CatalogueBoutique>(HttpMethod.Get, "boutique/catalogue?langue=" + langue, null, ct, connu?.Etiquette);
        // A 304 comes back as Ok with no data and is answered with the known catalogue. With no
        // known catalogue, a bodiless Ok falls through the next line and is returned with Ok
        // false.
        if (reponse.Issue == IssueBoutique.Ok && reponse.Donnees is null && connu != null)
            return new Reponse<CatalogueBoutique>(IssueBoutique.Ok, connu);   // 304
        if (!reponse.Ok) return reponse;
        // If the site sends the full body with the same tag, the old instance is kept, so callers
        // can compare by reference. An empty tag never matches.
        if (connu != null && connu.Etiquette is { Length: > 0 } etiquette && etiquette == reponse.Donnees.Etiquette)
            return new Reponse<CatalogueBoutique>(IssueBoutique.Ok, connu);
        lock (_catalogues) _catalogues[langue] = reponse.Donnees;
        return reponse;
    }

    /// <summary>Une image du site déjà chargée, sans appel.</summary>
    public ImageSource? VignetteDuCache(string chemin)
    {
        if (string.IsNullOrWhiteSpace(chemin)) return null;
        lock (Vignettes.Connues) return Vignettes.Connues.GetValueOrDefault(chemin);
    }

    /// <summary>En maquette, les images viennent de là plutôt que du site.</summary>
    public Func<string, ImageSource?>? ImagesLocales { get; set; }

    /// <summary>Une image du site (chemin relatif, <c>/media/...</c>), gardée pour la suite ; null si elle ne se lit pas.</summary>
    public async Task<ImageSource?> VignetteAsync(string chemin, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(chemin)) return null;
        // Local images take precedence over the cache and are never stored in it.
        if (ImagesLocales is { } locales) return locales(chemin);
        if (VignetteDuCache(chemin) is { } connue) return connue;
        try
        {
            var octets = await _http.GetByteArrayAsync(AdresseDuSite(chemin), ct);
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit. Freeze lets the shared cached image be
            // used from any thread.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(octets);
            image.EndInit();
            image.Freeze();
            // Two concurrent loads of one path both download, and the last one stored wins.
            lock (Vignettes.Connues) Vignettes.Connues[chemin] = image;
            return image;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Warn($"Boutique : image « {chemin} » illisible — {ex.Message}");
            return null;
        }
    }

    /// <summary>Achète un article ; la clé d'idempotence fait d'un nouvel essai le même achat.</summary>
    public Task<Reponse<ReponseAchat>> AcheterAsync(int articleId, int quantite, string cle, string langue)
        => AppelerAsync<ReponseAchat>(HttpMethod.Post, "boutique/acheter", new { articleId, quantite, cle, langue }, default);

    /// <summary>Envoie un achat sur un serveur de jeu.</summary>
    public Task<Reponse<ReponseEnvoiAchat>> EnvoyerAsync(int achatId, int serveurId)
        => AppelerAsync<ReponseEnvoiAchat>(HttpMethod.Post, $"boutique/achats/{achatId}/envoyer", new { serveur = serveurId }, default);

    /// <summary>Le joueur quitte l'écran de paiement : le site peut libérer la facture ouverte.</summary>
    public Task QuitterLePaiementAsync() => AppelerAsync<object>(HttpMethod.Post, "boutique/paiement/quitter", new { }, default);

    /// <summary>Ouvre (ou retrouve) la facture d'un pack dans ce moyen de paiement.</summary>
    public Task<Reponse<ReponseFacture>> FactureAsync(int packId, string moyen, string langue, CancellationToken ct)
        => AppelerAsync<ReponseFacture>(HttpMethod.Post, "boutique/facture", new { packId, moyen, langue }, ct);

    /// <summary>L'état d'une facture.</summary>
    public Task<Reponse<ReponseFacture>> SuiviFactureAsync(string reference, string langue, CancellationToken ct)
        => AppelerAsync<ReponseFacture>(HttpMethod.Get, $"boutique/facture/{Uri.EscapeDataString(reference)}?langue={langue}", null, ct);

    /// <summary>Ouvre la facture d'un bon on-chain : l'adresse où le bon sera encaissé.</summary>
    public Task<Reponse<ReponseFacture>> BonAsync(string langue, CancellationToken ct)
        => AppelerAsync<ReponseFacture>(HttpMethod.Post, "boutique/bon", new { langue }, ct);

    /// <summary>Ouvre la liaison avec le téléphone qui lira le bon Lightning.</summary>
    public Task<Reponse<LiaisonTelephone>> LiaisonBonAsync(string langue, CancellationToken ct)
        => AppelerAsync<LiaisonTelephone>(HttpMethod.Post, "boutique/bon/liaison", new { langue }, ct);

    /// <summary>Ce que le téléphone a transmis pour ce jeton.</summary>
    public Task<Reponse<ReleveTelephone>> ReleverBonAsync(string jeton, CancellationToken ct)
        => AppelerAsync<ReleveTelephone>(HttpMethod.Get, "boutique/bon/liaison/" + Uri.EscapeDataString(jeton), null, ct);

    /// <summary>Ce que vaut le bon lu, selon le site.</summary>
    public Task<Reponse<DevisDuBon>> DevisBonAsync(DemandeDeRetrait demande, CancellationToken ct)
        => AppelerAsync<DevisDuBon>(HttpMethod.Post, "boutique/bon/devis",
            new { sats = demande.Sats, minimumSats = demande.MinimumSats, hote = demande.Hote }, ct);

    /// <summary>La facture Lightning du site, du montant du bon.</summary>
    public Task<Reponse<ReponseFacture>> FactureBonAsync(long sats, string langue, CancellationToken ct)
        => AppelerAsync<ReponseFacture>(HttpMethod.Post, "boutique/bon/facture", new { sats, langue }, ct);

    /// <summary>Rapporte au site la réponse du portefeuille du bon.</summary>
    public Task RetourBonAsync(string reference, RetourDuBon retour, CancellationToken ct)
        => AppelerAsync<RetourBonSite>(HttpMethod.Post, $"boutique/bon/facture/{Uri.EscapeDataString(reference)}/retour",
            new { accepte = retour.Accepte, statut = retour.Statut, extrait = retour.Extrait }, ct);

    /// <summary>Les images déjà lues, à part : le service se charge sans WPF tant qu'aucune image n'est demandée.</summary>
    private static class Vignettes
    {
        /// <summary>
        /// The cache is static, so every BoutiqueService instance shares it.
        /// </summary>
        public static readonly Dictionary<string, ImageSource> Connues = new();
    }

    /// <summary>
    /// Un appel au site. Hors réseau : <see cref="IssueBoutique.HorsLigne"/> ; 401/403 ou renvoi vers la
    /// connexion : <see cref="IssueBoutique.SansSession"/> ; boutique fermée (404, 503) :
    /// <see cref="IssueBoutique.Indisponible"/>. Une réponse 304 rend Ok sans données.
    /// </summary>
    private async Task<Reponse<T>> AppelerAsync<T>(HttpMethod methode, string chemin, object? corps, CancellationToken ct, string? etiquette = null)
        where T : class
    {
        // With no website configured, every call returns HorsLigne without a request.
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl))
            return new Reponse<T>(IssueBoutique.HorsLigne, null);
        try
        {
            // The linked source cancels on the caller's token or after Delai, whichever comes
            // first.
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(Delai);
            using var requete = new HttpRequestMessage(methode, Racine + chemin);
            if (corps != null) requete.Content = JsonContent.Create(corps);
            // Existing quotes are trimmed first, so "abc" and abc both go out as "abc".
            if (etiquette is { Length: > 0 }) requete.Headers.TryAddWithoutValidation("If-None-Match", "\"" + etiquette.Trim('"') + "\"");
            using var reponse = await _http.SendAsync(requete, delai.Token);

            // Order matters here. 304 is not a success code, so it must match before the generic
            // non-success arm.
            var issue = reponse.StatusCode switch
            {
                HttpStatusCode.NotModified => IssueBoutique.Ok,
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => IssueBoutique.SansSession,
                HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable => IssueBoutique.Indisponible,
                _ when !reponse.IsSuccessStatusCode => IssueBoutique.HorsLigne,
                // le site renvoie vers sa page de connexion quand la session manque
                _ when reponse.RequestMessage?.RequestUri is { } fin && !fin.AbsolutePath.Contains("/api/launcher/") => IssueBoutique.SansSession,
                _ => IssueBoutique.Ok,
            };
            if (issue != IssueBoutique.Ok || reponse.StatusCode == HttpStatusCode.NotModified)
            {
                if (issue != IssueBoutique.Ok) Log.Warn($"Boutique « {chemin} » : HTTP {(int)reponse.StatusCode} ({issue}).");
                return new Reponse<T>(issue, null);
            }
            var donnees = await reponse.Content.ReadFromJsonAsync<T>(JsonOpts, delai.Token);
            // A JSON body of null counts as offline.
            return new Reponse<T>(donnees is null ? IssueBoutique.HorsLigne : IssueBoutique.Ok, donnees);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn($"Boutique « {chemin} » impossible : {ex.Message}");
            return new Reponse<T>(IssueBoutique.HorsLigne, null);
        }
    }
}
