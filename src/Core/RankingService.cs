using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher.Core;

/// <summary>Classements et blasons d'un serveur, obtenus depuis le site. Même façon de faire que les actualités
/// (<see cref="NewsService"/>) : <c>HttpClient</c> privé, repli sur le dernier exemplaire conservé.</summary>
public sealed class RankingService
{
    private readonly LauncherConfig config;
    private readonly HttpClient http;

    /// <summary>Sérialisation commune du cache et des propriétés en minuscules venues du site.</summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>Temps de fraîcheur appliqué aux réponses sans indication explicite du site.</summary>
    private static readonly TimeSpan FraicheurParDefaut = TimeSpan.FromMinutes(5);

    /// <summary>Limites du temps de fraîcheur, quel que soit ce que dit le serveur.</summary>
    private static readonly TimeSpan FraicheurMinimale = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan FraicheurMaximale = TimeSpan.FromHours(2);

    /// <summary>Décalage aléatoire ajouté à chaque péremption, pour que les postes qui démarrent ensemble ne
    /// se succèdent pas sur le site.</summary>
    private static readonly TimeSpan EtalementMaximal = TimeSpan.FromSeconds(60);

    /// <summary>État propre à un serveur : un classement, son ETag et l'heure à laquelle il périme.</summary>
    private sealed class EtatServeur
    {
        public Rankings Memoire;
        public EntityTagHeaderValue Etag;
        public DateTime PerimeLeUtc = DateTime.MinValue;
        public bool EstFrais => Memoire is not null && DateTime.UtcNow < PerimeLeUtc;
    }

    /// <summary>Un état par serveur, pour que l'interrogation en arrière-plan n'écrase pas le cache
    /// du serveur consulté à l'écran.</summary>
    private readonly ConcurrentDictionary<ushort, EtatServeur> _etats = new();

    public RankingService(LauncherConfig config, HttpClient http)
    {
        this.config = config;
        this.http = http;
    }

    /// <summary>Verrous par serveur, pour que les vérifications périodiques ne s'empilent pas quand le site
    /// met du temps à répondre.</summary>
    private readonly ConcurrentDictionary<ushort, SemaphoreSlim> _verrous = new();

    /// <summary>Fichier de cache du classement d'<paramref name="serverId"/>.</summary>
    private static string CachePath(ushort serverId)
        => Path.Combine(Paths.UpdateDir, $"rankings-{serverId}.cache.json");

    /// <summary>Adresse de la liste des serveurs, dérivée du site.</summary>
    private static string ServersUrl(LauncherConfig config)
        => config.WebsiteUrl.TrimEnd('/') + "/api/launcher/servers";

    /// <summary>État du classement de <paramref name="serverId"/> (mémoire), créé au premier accès.</summary>
    private EtatServeur EtatDe(ushort serverId) => _etats.GetOrAdd(serverId, _ => new EtatServeur());

    /// <summary>Vrai si le dernier classement connu du serveur est encore jugé frais.</summary>
    public bool EstFrais(ushort serverId) => EtatDe(serverId).EstFrais;

    /// <summary>Liste des serveurs pour lesquels le site publie un classement.
    /// <c>null</c> si le site ne répond pas.</summary>
    public async Task<IReadOnlyList<RankingServerInfo>> GetServeursAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(config.WebsiteUrl))
            return null;
        try
        {
            var reponse = await http.GetFromJsonAsync<RankingServersResponse>(
                ServersUrl(config), JsonOpts, ct);
            return reponse?.Servers;
        }
        catch (Exception ex)
        {
            Log.Warn("Liste des serveurs injoignable : " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Classements du serveur donné, depuis le site, avec repli sur son cache en cas d'erreur. <c>null</c> si aucun
    /// exemplaire n'est disponible.
    /// </summary>
    /// <param name="force">Vrai pour aller voir le site sans se fier au cache de mémoire.</param>
    public async Task<Rankings> GetAsync(ushort serverId, bool force = false, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(config.RankingsUrl))
            return null;

        var etat = EtatDe(serverId);

        // Court-circuit sans verrou : la lecture d'une date et d'une référence est sûre, et l'appel fréquent
        // pour ne rien faire n'a pas à faire la queue derrière une vérification en cours.
        if (!force && etat.EstFrais)
            return etat.Memoire;

        // Un verrou par serveur, pour le réseau uniquement : sans lui, des interrogations qui se croisent
        // lancent plusieurs appels quand le site est lent ou en panne, et peuvent écraser un résultat frais par
        // un repli sur cache plus ancien. La vérification se refait à l'intérieur du verrou : un concurrent
        // qui venait de remplir le cache est alors repris tel quel.
        var verrou = _verrous.GetOrAdd(serverId, _ => new SemaphoreSlim(1, 1));
        await verrou.WaitAsync(ct);
        try
        {
            if (!force && etat.EstFrais)
                return etat.Memoire;
            try
            {
                // Identifiant du serveur dans l'adresse.
                var url = config.RankingsUrl + "?serverId="
                    + serverId.ToString(CultureInfo.InvariantCulture);
                using var requete = new HttpRequestMessage(HttpMethod.Get, url);

                if (etat.Memoire is not null && etat.Etag is not null)
                    requete.Headers.IfNoneMatch.Add(etat.Etag);

                using var reponse = await http.SendAsync(requete, ct);

                // 304 : le classement en mémoire est toujours valable, simplement resservi.
                if (reponse.StatusCode == HttpStatusCode.NotModified && etat.Memoire is not null)
                {
                    ArmerLaFraicheur(etat, reponse);
                    return etat.Memoire;
                }

                // 404 : ce serveur n'a plus de classement ; son état est oublié, sans repli sur le cache.
                if (reponse.StatusCode == HttpStatusCode.NotFound)
                {
                    _etats.TryRemove(serverId, out _);
                    return null;
                }

                reponse.EnsureSuccessStatusCode();
                var frais = await reponse.Content.ReadFromJsonAsync<Rankings>(JsonOpts, ct);
                if (frais is not null)
                {
                    etat.Memoire = frais;
                    etat.Etag = reponse.Headers.ETag;
                    ArmerLaFraicheur(etat, reponse);
                    TrySaveCache(serverId, frais);
                    return frais;
                }
                // Corps vide : on retombe sur le repli.
            }
            catch (Exception ex)
            {
                Log.Warn($"Classements (serveur {serverId}) injoignables, tentative de cache : {ex.Message}");
            }
            return etat.Memoire ??= TryLoadCache(serverId);
        }
        finally
        {
            verrou.Release();
        }
    }

    /// <summary>Détermine quand ce classement doit être considéré comme périmé : d'après <c>max-age</c> de la
    /// réponse, borné dans une fourchette raisonnable, avec un écart aléatoire ajouté.</summary>
    private static void ArmerLaFraicheur(EtatServeur etat, HttpResponseMessage reponse)
    {
        var age = reponse.Headers.CacheControl?.MaxAge ?? FraicheurParDefaut;
        if (age < FraicheurMinimale)
            age = FraicheurMinimale;
        else if (age > FraicheurMaximale)
            age = FraicheurMaximale;
        age += TimeSpan.FromSeconds(Random.Shared.NextDouble() * EtalementMaximal.TotalSeconds);
        etat.PerimeLeUtc = DateTime.UtcNow + age;
    }

    /// <summary>Adresse, côté site, du blason décrit par l'apparence donnée (fond, motif et leurs couleurs).
    /// <c>null</c> si l'apparence est absente ou si l'adresse du site n'est pas renseignée.</summary>
    public string UrlDuBlason(RankingEmblem emblem)
    {
        if (emblem is null || string.IsNullOrWhiteSpace(config.WebsiteUrl))
            return null;
        var racine = config.WebsiteUrl.TrimEnd('/');
        var ci = CultureInfo.InvariantCulture;
        return $"{racine}/embed/blason"
             + $"?fond={emblem.BackgroundShape.ToString(ci)}"
             + $"&fondCouleur={emblem.BackgroundColor.ToString(ci)}"
             + $"&motif={emblem.SymbolShape.ToString(ci)}"
             + $"&motifCouleur={emblem.SymbolColor.ToString(ci)}";
    }

    /// <summary>Image du blason. <c>null</c> en cas d'erreur.</summary>
    public async Task<byte[]> BlasonAsync(RankingEmblem emblem, CancellationToken ct = default)
    {
        var url = UrlDuBlason(emblem);
        if (url is null)
            return null;
        var quoi = $"fond {emblem.BackgroundShape}, motif {emblem.SymbolShape}";
        try
        {
            using var response = await http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warn($"Blason ({quoi}) : le site repond {(int)response.StatusCode}.");
                return null;
            }

            var type = response.Content.Headers.ContentType?.MediaType;
            if (type is not null && !type.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn($"Blason ({quoi}) : reponse de type {type}, ignoree.");
                return null;
            }

            return await response.Content.ReadAsByteArrayAsync(ct);
        }
        catch (Exception ex)
        {
            Log.Warn($"Blason ({quoi}) indisponible : " + ex.Message);
            return null;
        }
    }

    private static void TrySaveCache(ushort serverId, Rankings rankings)
    {
        try
        {
            Paths.EnsureDirectories();
            File.WriteAllText(CachePath(serverId), JsonSerializer.Serialize(rankings, JsonOpts));
        }
        catch (Exception ex)
        {
            Log.Warn($"Cache des classements (serveur {serverId}) non écrit : {ex.Message}");
        }
    }

    private static Rankings TryLoadCache(ushort serverId)
    {
        try
        {
            var path = CachePath(serverId);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Rankings>(File.ReadAllText(path), JsonOpts);
        }
        catch (Exception ex)
        {
            Log.Warn($"Cache des classements (serveur {serverId}) illisible : {ex.Message}");
        }
        return null;
    }
}

/// <summary>Accès au fichier des réglages de l'écran côté jeu, avec l'état local de l'interface.</summary>
/// <remarks>
/// Les changements arrivent vite, le plus souvent en rafale sur un curseur : l'enregistrement n'est donc
/// envoyé qu'après une courte attente sans nouveau changement.
/// </remarks>
public sealed class ReglageurEcran
{
    private readonly EcranStreamService service;
    private CancellationTokenSource _envoi;

    /// <summary>Mode maquette : rien n'est envoyé au service.</summary>
    public bool Maquette { get; set; }

    public ReglageurEcran(EcranStreamService service)
    {
        this.service = service;
    }

    public EcranStream Etat { get; private set; }

    public event Action Change;
    public event Action<string> Erreur;

    /// <summary>Récupère les réglages du compte. Faux hors ligne ou si le serveur est injoignable.</summary>
    public async Task<bool> ChargerAsync()
    {
        if (Maquette)
            return Etat != null;   // Le Poser déjà reçu, s'il y en eut un.
        var (etat, _) = await service.LireAsync();
        if (etat is null)
            return false;
        Etat = etat;
        Change?.Invoke();
        return true;
    }

    /// <summary>Applique un état venu du jeu lui-même.</summary>
    public void Poser(EcranStream etat)
    {
        Etat = etat;
        Change?.Invoke();
    }

    /// <summary>Modifie un réglage, rafraîchit l'interface aussitôt, et envoie plus tard.</summary>
    public void Modifier(Action<ReglagesEcran> retouche)
    {
        if (Etat is null)
            return;
        retouche(Etat.Reglages);
        Change?.Invoke();
        if (Maquette)
            return;   // Hors ligne, le Change suffit à rafraîchir l'interface.

        _envoi?.Cancel();
        var cts = _envoi = new CancellationTokenSource();
        var copie = Etat.Reglages.Copie();   // Figé ici : la suite pourra encore changer.
        _ = EnvoyerPlusTardAsync(copie, cts.Token);
    }

    /// <remarks>
    /// Au plus un enregistrement par 500 ms de curseur déplacé : chaque nouveau changement annule l'attente
    /// en cours.
    /// </remarks>
    private async Task EnvoyerPlusTardAsync(ReglagesEcran reglages, CancellationToken ct)
    {
        try { await Task.Delay(AttenteAvantEnvoi, ct); }
        catch (TaskCanceledException) { return; }
        var souci = await service.EnregistrerAsync(reglages);
        if (souci is not null)
            Erreur?.Invoke(souci);
    }

    /// <summary>Affiche un écran maintenant (ou bientôt). Retourne le souci éventuel.</summary>
    public async Task<string> AfficherAsync(string ecran)
    {
        if (Etat is null)
            return "ecran.err.compte";
        var r = Etat.Reglages;
        var heure = ecran == "bientot"
            ? ProchaineHeure(r.HeureBientot, DateTime.Now)
            : null;
        var souci = Maquette
            ? null
            : await service.AfficherAsync(
                ecran,
                ecran == "bientot" ? r.MinutesBientot : null,
                fin: heure);
        if (souci is null)
        {
            Etat.Affiche = ecran;
            Change?.Invoke();
        }
        return souci;
    }

    /// <summary>Prochaine occurrence de l'heure donnée (<c>HH:mm</c>), en heure locale : jamais dans le
    /// passé, donc demain dès qu'elle est déjà venue. <c>null</c> si l'heure est illisible.</summary>
    public static DateTime? ProchaineHeure(string heure, DateTime maintenantLocal)
    {
        if (heure is not { Length: 5 } || heure[2] != ':'
            || !int.TryParse(heure[..2], out var h) || !int.TryParse(heure[3..], out var m)
            || h is < 0 or > 23 || m is < 0 or > 59)
        {
            return null;
        }
        var j = maintenantLocal.Date.AddHours(h).AddMinutes(m);
        if (j <= maintenantLocal)
            j = j.AddDays(1);

        return DateTime.SpecifyKind(j, DateTimeKind.Local);
    }

    /// <summary>Demande une nouvelle adresse aléatoire au service.</summary>
    public async Task<string> NouvelleAdresseAsync()
    {
        if (Etat is null || Maquette)
            return Etat is null ? "ecran.err.compte" : null;
        var (souci, adresse) = await service.NouvelleAdresseAsync();
        if (souci is null && adresse is not null)
        {
            Etat.Adresse = adresse;
            Change?.Invoke();
        }
        return souci;
    }

    /// <summary>Essaie le bandeau à venir (<c>bientot</c>) ou un paysage déjà distribué (<c>paysage</c>).</summary>
    public async Task<string> TesterAsync(string quoi)
    {
        return Maquette ? null : await service.TesterAsync(quoi);
    }

    /// <summary>Envoie le fond personnalisé.</summary>
    public async Task<string> EnvoyerFondAsync(byte[] octets)
    {
        if (Maquette)
            return null;
        var (souci, fond) = await service.EnvoyerFondAsync(octets);
        if (souci is null && Etat is not null)
        {
            Etat.Fond = fond;
            Change?.Invoke();
        }
        return souci;
    }

    /// <summary>Attente sans nouveau changement avant d'envoyer l'enregistrement (voir <see cref="Modifier"/>).</summary>
    private static readonly TimeSpan AttenteAvantEnvoi = TimeSpan.FromMilliseconds(500);
}
