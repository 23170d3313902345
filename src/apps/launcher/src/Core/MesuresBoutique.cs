/*
 * Queues store-usage events (page views, gestures, presence) and posts them in batches to the
 * website's measures endpoint. Page, gesture and presence calls all go through Poser, which skips
 * events in preview mode or while Connecte returns false, caps the queue and starts an early send
 * once a batch is full. A timer also calls EnvoyerAsync every 20 seconds. An interlocked flag lets
 * only one send run at a time, and one lock guards both the queue and the debounce state.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>Instrumente la Boutique du Launcher.</summary>
public sealed class MesuresBoutique
{
    private static readonly TimeSpan Cadence = TimeSpan.FromSeconds(20);
    /// <summary>
    /// A repeat of the same page path within this window is ignored.
    /// </summary>
    private static readonly TimeSpan AntiRebond = TimeSpan.FromSeconds(2);
    private const int TailleLot = 25;
    /// <summary>
    /// Once the queue holds this many events, new ones are dropped rather than queued.
    /// </summary>
    private const int FileMax = 200;
    private readonly LauncherConfig _config;
    private readonly HttpClient _http;
    private readonly Func<string> _langue;
    private readonly Timer _minuterie;
    private readonly Lock _verrou = new();
    private readonly List<Evenement> _file = [];
    private string? _dernierePage;
    private DateTime _derniereLe;
    /// <summary>
    /// Holds 1 while a send is running and 0 otherwise; it is changed only through Interlocked.
    /// </summary>
    private int _envoiEnCours;

    /// <summary>
    /// Defaults to false, so nothing is queued until a caller assigns a real check.
    /// </summary>
    public Func<bool> Connecte { get; set; } = () => false;

    public MesuresBoutique(LauncherConfig config, HttpClient http, Func<string> langue)
    {
        _config = config;
        _http = http;
        _langue = langue;
        // The first tick comes after one full period, not at construction.
        _minuterie = new Timer(_ => _ = EnvoyerAsync(), null, Cadence, Cadence);
    }

    public void Onglet() => Page("/launcher/boutique");

    public void SousOnglet(Ui.SousOngletBoutique partie)
        => Page(partie == Ui.SousOngletBoutique.Jeu ? "/launcher/boutique/jeu" : "/launcher/boutique/ogrines");

    /// <summary>
    /// Negative ids are clamped to zero; for example, -3 gives ".../categorie/0".
    /// </summary>
    public void Categorie(int id) => Page("/launcher/boutique/jeu/categorie/" + Math.Max(0, id));

    public void Infobulle(int articleId) => Page("/launcher/boutique/jeu/article/" + articleId);

    public void PackChoisi(int packId) => Geste("pack_choisi", packId);

    public void ConfirmationOuverte(int articleId) => Geste("article_confirme", articleId);

    public void ConfirmationAnnulee(int articleId) => Geste("article_annule", articleId);

    public void Presence()
        => Poser(new Evenement("presence", null, "boutique_present", null));

    public void Sortie(bool envoyer = true)
    {
        Poser(new Evenement("presence", null, "boutique_quittee", null));
        if (envoyer)
        {
            _ = EnvoyerAsync();
        }
    }

    private void Page(string chemin)
    {
        lock (_verrou)
        {
            var maintenant = DateTime.UtcNow;
            // For example, the same path twice 1.5 s apart records only the first, but 2.5 s apart
            // records both.
            if (chemin == _dernierePage && maintenant - _derniereLe < AntiRebond)
            {
                return;
            }

            _dernierePage = chemin;
            _derniereLe = maintenant;
        }

        Poser(new Evenement("page", chemin, null, null));
    }

    private void Geste(string etape, int id)
    {
        // Ids of zero or less produce no event.
        if (id > 0)
        {
            Poser(new Evenement("geste", null, etape, id));
        }
    }

    private void Poser(Evenement evenement)
    {
        if (App.IsPreview || !Connecte())
        {
            return;
        }

        var lotPlein = false;
        lock (_verrou)
        {
            if (_file.Count >= FileMax)
            {
                return;
            }

            _file.Add(evenement);
            // The send starts outside the lock, after 25 events have accumulated.
            lotPlein = _file.Count >= TailleLot;
        }

        if (lotPlein)
        {
            _ = EnvoyerAsync();
        }
    }

    public async Task EnvoyerAsync()
    {
        // Exchange returns the previous value, so a 1 means another send already holds the flag.
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl)
            || Interlocked.Exchange(ref _envoiEnCours, 1) == 1)
        {
            return;
        }

        try
        {
            List<Evenement> lot;
            lock (_verrou)
            {
                if (_file.Count == 0)
                {
                    return;
                }

                // Takes up to 50 events from the front, which keeps the queue order across
                // batches.
                lot = _file.Take(50).ToList();
                _file.RemoveRange(0, lot.Count);
            }

            using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var reponse = await _http.PostAsJsonAsync(
                _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/boutique/mesures",
                new { langue = _langue(), evenements = lot },
                delai.Token).ConfigureAwait(false);
        }
        catch
        {
            // Les mesures ne doivent jamais bloquer ou ralentir la boutique.
        }
        finally
        {
            // Runs on every exit path, including the empty-queue return, so later sends are not
            // blocked.
            Interlocked.Exchange(ref _envoiEnCours, 0);
        }
    }

    public sealed record Evenement(
        [property: JsonPropertyName("genre")] string Genre,
        [property: JsonPropertyName("chemin")] string? Chemin,
        [property: JsonPropertyName("etape")] string? Etape,
        [property: JsonPropertyName("id")] int? Id);
}
