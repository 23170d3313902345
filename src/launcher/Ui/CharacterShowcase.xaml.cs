using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// L’aperçu des personnages de la page d’accueil.
///
/// Le moteur que le site embarque déjà dessine les apparences dans un canvas, mais ce canvas
/// appartient à une page web : il ne passe pas dans un <c>ImageSource</c>. Ce contrôle
/// possède donc, dans la fenêtre, sa propre mini-page — sur la même adresse, les mêmes
/// ressources et la même version du moteur — qu’il charge sans l’afficher, et qui lui renvoie
/// chaque personnage prêt à peindre. Aucune duplication de la logique du moteur.
///
/// Les images reçues sont gardées en mémoire et sur le disque ; le navigateur invisible se
/// ferme après un moment sans calcul.
/// </summary>
public partial class CharacterShowcase : UserControl
{
    // ── Mesure des parties du personnage ─────────
    //
    // Le moteur que la page embarque connaît la géométrie exacte de chaque apparence composée
    // (échelle, dessin, sol) : aussitôt le rendu fait, la page l'envoie dans le même message
    // que l'image PNG. Ces valeurs sont produites côté client.

    /// <summary>
    /// Émis chaque fois qu'un personnage vient d'être rendu.
    /// </summary>
    public event EventHandler<ApparencePreteEventArgs>? ApparencePrete;

    /// <summary>
    /// Émis quand la capacité d'afficher bascule.
    /// </summary>
    public event EventHandler? IndisponibiliteChangee;

    // ── Le navigateur invisible et sa file d'attente ──────────────

    // Le navigateur n'est jamais montré : il occupe un coin minuscule de l'atelier.
    private const double AtelierWidth = 2d;
    private const double AtelierHeight = 2d;
    private const int LooksParPage = 3;

    private const string ScriptDuJournal =
        "(() => {\n" +
        "  const dire = (quoi) => {\n" +
        "    try { chrome.webview.postMessage(JSON.stringify({ journal: String(quoi) })); }\n" +
        "    catch { /* rien a faire : c'est deja le chemin de secours */ }\n" +
        "  };\n" +
        "  addEventListener('error', (e) => dire('erreur JS: ' + (e.message ?? e)));\n" +
        "  addEventListener('unhandledrejection', (e) => dire('promesse rejetee: ' + (e.reason?.message ?? e.reason)));\n" +
        "  const err = console.error;\n" +
        "  console.error = (...a) => { dire('console: ' + a.join(' ')); err(...a); };\n" +
        "\n" +
        "  // L'etat de WebGL est LA question quand un moteur PixiJS ne rend rien : on la\n" +
        "  // pose une fois, explicitement, au lieu de la deduire d'une absence d'image.\n" +
        "  try {\n" +
        "    const c = document.createElement('canvas');\n" +
        "    const gl = c.getContext('webgl2') ?? c.getContext('webgl');\n" +
        "    dire(gl ? 'webgl: ok (' + (gl.getParameter(gl.VERSION) ?? '?') + ')' : 'webgl: INDISPONIBLE');\n" +
        "  } catch (e) { dire('webgl: exception ' + e); }\n" +
        "})();";

    private TaskCompletionSource<bool>? _lotFini;
    private bool _fileEnCours;
    private string? _racineDuSite;
    private WebView2? _view;
    private bool _initialising;
    private string? _premierLook;
    private int _imagesRecues;
    private string? _versionRendu;
    private bool _menageFait;

    private readonly Dictionary<string, Apparence> _cache = new();
    private readonly Queue<string> _file = new();
    private readonly HashSet<string> _attendues = new();
    private readonly HashSet<string> _echecs = new();
    private string[] _lot = Array.Empty<string>();
    private readonly DispatcherTimer _repos = new() { Interval = ReposAvantFermeture };

    /// <summary>
    /// Pourquoi les aperçus ne peuvent pas être calculés, ou null quand tout va bien.
    /// </summary>
    public string? MessageIndisponible { get; private set; }

    /// <summary>
    /// La version du moteur de rendu : quand elle change, tout ce qui a été calculé (et tout
    /// ce qui a échoué) avec l'ancienne est oublié.
    /// </summary>
    public string? VersionRendu
    {
        get => _versionRendu;
        set
        {
            if (string.IsNullOrWhiteSpace(value) || value == _versionRendu) return;
            _versionRendu = value;
            _cache.Clear();
            _echecs.Clear();
        }
    }

    public CharacterShowcase()
    {
        InitializeComponent();
        _repos.Tick += (_, _) => FermerSiAuRepos();
    }

    private void FermerSiAuRepos()
    {
        _repos.Stop();
        if (_view is null || _fileEnCours || _initialising || _file.Count > 0) return;
        AbandonnerLeNavigateur();
        Log.Info($"Apercu : navigateur ferme apres {ReposAvantFermeture.TotalSeconds:0} s sans calcul ({_cache.Count} apparence(s) en cache).");
    }

    /// <summary>
    /// L'apparence déjà calculée pour ce look, en mémoire ou sur le disque ; null sinon.
    /// </summary>
    public Apparence? DepuisLeCache(string look)
    {
        if (string.IsNullOrWhiteSpace(look)) return null;
        if (_cache.TryGetValue(look, out var enMemoire)) return enMemoire;
        var surLeDisque = RelireDuDisque(look);
        if (surLeDisque is not null) _cache[look] = surLeDisque;
        return surLeDisque;
    }

    /// <summary>
    /// Met en file les looks qui ne sont ni en cache, ni déjà en échec, ni déjà attendus,
    /// et lance le calcul s'il ne tourne pas déjà.
    /// </summary>
    public void Preparer(string baseUrl, IEnumerable<string> looks)
    {
        if (!string.IsNullOrWhiteSpace(baseUrl)) _racineDuSite = baseUrl.TrimEnd('/');

        var ajoutes = 0;
        foreach (var look in looks)
        {
            if (string.IsNullOrWhiteSpace(look) || DepuisLeCache(look) is not null
                || _echecs.Contains(look) || !_attendues.Add(look)) continue;
            _file.Enqueue(look);
            ajoutes++;
        }

        if (ajoutes == 0 || _fileEnCours) return;
        if (string.IsNullOrWhiteSpace(_racineDuSite))
        {
            _file.Clear();
            _attendues.Clear();
            return;
        }
        _ = TraiterLaFileAsync();
    }

    public void Oublier()
    {
        _file.Clear();
        _attendues.Clear();
    }

    private async Task TraiterLaFileAsync()
    {
        _fileEnCours = true;
        _repos.Stop();
        try
        {
            if (!await EnsureViewAsync())
            {
                Oublier();
                return;
            }

            while (_file.Count > 0)
            {
                var lot = new List<string>(LooksParPage);
                while (lot.Count < LooksParPage && _file.Count > 0) lot.Add(_file.Dequeue());

                var reussi = await TraiterLeLotAvecReprise(lot);
                MemoriserLeResultat(lot);
                if (!reussi)
                {
                    DrainerEnEchecs();
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Apercu : file d'attente interrompue — " + ex.Message);
            DrainerEnEchecs();
        }
        finally
        {
            _fileEnCours = false;
            if (_view is not null) _repos.Start();
        }
    }

    private void MemoriserLeResultat(IEnumerable<string> lot)
    {
        foreach (var look in lot)
        {
            _attendues.Remove(look);
            if (!_cache.ContainsKey(look)) _echecs.Add(look);
        }
    }

    private void DrainerEnEchecs()
    {
        _file.Clear();
        foreach (var look in _attendues)
        {
            if (!_cache.ContainsKey(look)) _echecs.Add(look);
        }
        _attendues.Clear();
    }

    /// <summary>
    /// Calcule un lot ; en cas d'exception, repart une fois d'un navigateur neuf.
    /// </summary>
    private async Task<bool> TraiterLeLotAvecReprise(List<string> lot)
    {
        try
        {
            await CalculerLeLotAsync(lot);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Apercu : lot interrompu, nouvelle tentative — " + ex.Message);
        }

        AbandonnerLeNavigateur();
        if (!await EnsureViewAsync()) return false;

        try
        {
            await CalculerLeLotAsync(lot);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Apercu : lot definitivement en echec apres reprise — " + ex.Message);
            AbandonnerLeNavigateur();
            return false;
        }
    }

    private async Task CalculerLeLotAsync(List<string> lot)
    {
        _lot = lot.ToArray();
        _premierLook = lot.FirstOrDefault();
        _imagesRecues = 0;
        var lotFini = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _lotFini = lotFini;
        try
        {
            var requete = string.Join("&", lot.Select(x => "look=" + Uri.EscapeDataString(x)));
            var adresse = _racineDuSite + "/embed/perso?" + requete;
            Log.Info($"Apercu : {lot.Count} apparence(s) a calculer ({_cache.Count} en cache).");
            _view!.CoreWebView2.Navigate(adresse);

            if (await Task.WhenAny(lotFini.Task, Task.Delay(AttenteMaxParLot)) != lotFini.Task)
                Log.Warn($"Apercu : lot abandonne apres {AttenteMaxParLot.TotalSeconds:0} s ({_imagesRecues} image(s) recue(s)).");
        }
        finally
        {
            _lotFini = null;
            _lot = Array.Empty<string>();
        }
    }

    private async Task<bool> EnsureViewAsync()
    {
        if (_view is not null) return true;
        if (_initialising) return false;
        _initialising = true;

        WebView2? view = null;
        try
        {
            var environnement = await WebViewEnvironment.ObtenirAsync();
            if (environnement is null)
            {
                Indisponible(Loc.T("apercu.webview2"));
                return false;
            }

            view = new WebView2
            {
                Width = AtelierWidth,
                Height = AtelierHeight,
                DefaultBackgroundColor = System.Drawing.Color.Transparent
            };
            Canvas.SetLeft(view, 0d);
            Canvas.SetTop(view, 0d);
            Atelier.Children.Add(view);

            await view.EnsureCoreWebView2Async(environnement);
            var core = view.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.WebMessageReceived += OnWebMessage;
            view.NavigationCompleted += OnNavigationCompleted;

            // Tout ce que la page dit d'elle-même (erreurs, état de WebGL) finit dans le journal.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(ScriptDuJournal);

            _view = view;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Aperçu des personnages indisponible : " + ex.Message);
            Indisponible(Loc.T("apercu.machine"));
            RetirerLeNavigateur(view);
            return false;
        }
        finally
        {
            _initialising = false;
        }
    }

    /// <summary>
    /// Détache et détruit un navigateur, sans jamais échouer : chaque étape est tentée
    /// indépendamment des autres.
    /// </summary>
    private void RetirerLeNavigateur(WebView2? view)
    {
        if (view is null) return;

        try { view.NavigationCompleted -= OnNavigationCompleted; }
        catch { }

        try
        {
            if (view.CoreWebView2 is not null) view.CoreWebView2.WebMessageReceived -= OnWebMessage;
        }
        catch { }

        try
        {
            if (Atelier.Children.Contains(view)) Atelier.Children.Remove(view);
        }
        catch { }

        try { view.Dispose(); }
        catch { }
    }

    private void AbandonnerLeNavigateur()
    {
        var view = _view;
        _view = null;
        RetirerLeNavigateur(view);
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.TryGetWebMessageAsString());
            var racine = document.RootElement;

            if (racine.TryGetProperty("journal", out var journal))
            {
                Log.Info("Apercu [page] " + journal.GetString());
                return;
            }

            if (racine.TryGetProperty("fini", out _))
            {
                Log.Info($"Apercu : la page a fini d'assembler ({_imagesRecues} image(s)).");
                // Aucune image pour tout le lot : on redemande le premier pour savoir pourquoi.
                if (_imagesRecues == 0) _ = DiagnostiquerAsync();
                _lotFini?.TrySetResult(true);
                return;
            }

            if (racine.TryGetProperty("erreur", out var erreur))
            {
                var placeRefusee = racine.TryGetProperty("index", out var indexRefuse) && indexRefuse.TryGetInt32(out var numero)
                    ? numero.ToString()
                    : "?";
                Log.Warn("Apercu : rendu refuse pour la place " + placeRefusee + " — " + erreur.GetString());
                return;
            }

            if (!racine.TryGetProperty("index", out var index) || !racine.TryGetProperty("image", out var image)
                || !index.TryGetInt32(out var place)) return;

            var dataUrl = image.GetString();
            if (place < 0 || place >= _lot.Length || string.IsNullOrWhiteSpace(dataUrl)) return;

            const string marque = "base64,";
            var debut = dataUrl.IndexOf(marque, StringComparison.Ordinal);
            if (debut < 0) return;

            var png = Convert.FromBase64String(dataUrl.Substring(debut + marque.Length));
            var bitmap = Decoder(png);
            var geometrie = LireLaGeometrie(racine);
            _imagesRecues++;

            var look = _lot[place];
            var apparence = new Apparence(bitmap, geometrie);
            _cache[look] = apparence;
            EcrireSurLeDisque(look, png, geometrie);

            Log.Info($"Apercu : image recue pour la place {place} ({png.Length} octets{(geometrie is null ? ", sans geometrie" : string.Empty)}).");
            ApparencePrete?.Invoke(this, new ApparencePreteEventArgs(look, apparence));
        }
        catch (Exception ex)
        {
            Log.Warn("Image de personnage illisible : " + ex.Message);
        }
    }

    // ── Utilitaires ──────────────────────────────────────────────

    private string CleDe(string look)
    {
        // La version du rendu entre dans la clé, pour que l'image d'un ancien moteur ne soit
        // jamais servie pour un nouveau.
        var source = _versionRendu is null ? look : _versionRendu + "|" + look;
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return Convert.ToHexString(hash)[..32];
    }
    private Apparence? RelireDuDisque(string look)
    {
        if (!CacheDisqueActif) return null;
        try
        {
            FaireLeMenage();
            var cle = CleDe(look);
            var png = Path.Combine(DossierCache, cle + ".png");
            if (!File.Exists(png)) return null;
            var image = Decoder(File.ReadAllBytes(png));
            // La géométrie voyage à côté de l'image : une vignette peut ne pas en avoir.
            GeometrieApparence? geometrie = null;
            var json = Path.Combine(DossierCache, cle + ".json");
            if (File.Exists(json))
            {
                geometrie = JsonSerializer.Deserialize<GeometrieApparence>(File.ReadAllText(json), JsonGeometrie);
                if (geometrie is not null && !geometrie.EstExploitable) geometrie = null;
            }
            // Utilisée, elle redevient fraîche : ce qui sert aujourd'hui ne sera pas effacé par
            // le ménage.
            var maintenant = DateTime.UtcNow;
            File.SetLastWriteTimeUtc(png, maintenant);
            if (File.Exists(json)) File.SetLastWriteTimeUtc(json, maintenant);
            return new Apparence(image, geometrie);
        }
        catch (Exception ex)
        {
            // Un fichier illisible ne doit jamais empêcher de redessiner : on l'oublie et
            // c'est le calcul qui répond, comme s'il n'y avait rien en cache.
            Log.Warn("Apercu : image en cache illisible — " + ex.Message);
            return null;
        }
    }

    private void EcrireSurLeDisque(string look, byte[] png, GeometrieApparence? geometrie)
    {
        if (!CacheDisqueActif) return;
        try
        {
            Directory.CreateDirectory(DossierCache);
            var cle = CleDe(look);
            File.WriteAllBytes(Path.Combine(DossierCache, cle + ".png"), png);
            if (geometrie is not null)
                File.WriteAllText(Path.Combine(DossierCache, cle + ".json"), JsonSerializer.Serialize(geometrie, JsonGeometrie));
        }
        catch (Exception ex)
        {
            Log.Warn("Apercu : image non mise en cache — " + ex.Message);
        }
    }

    /// <summary>
    /// Une fois par session : efface les images plus vieilles que leur durée de vie, et les
    /// géométries restées sans image.
    /// </summary>
    private void FaireLeMenage()
    {
        if (_menageFait) return;
        _menageFait = true;
        try
        {
            if (!Directory.Exists(DossierCache)) return;

            var limite = DateTime.UtcNow - DureeDeVieSurLeDisque;
            var effacees = 0;
            foreach (var png in Directory.EnumerateFiles(DossierCache, "*.png"))
            {
                if (File.GetLastWriteTimeUtc(png) >= limite) continue;
                File.Delete(png);
                var json = Path.ChangeExtension(png, ".json");
                if (File.Exists(json)) File.Delete(json);
                effacees++;
            }

            foreach (var json in Directory.EnumerateFiles(DossierCache, "*.json"))
            {
                if (!File.Exists(Path.ChangeExtension(json, ".png"))) File.Delete(json);
            }

            if (effacees > 0)
                Log.Info($"Apercu : {effacees} image(s) de plus de {DureeDeVieSurLeDisque.TotalDays:0} jours effacee(s) du cache.");
        }
        catch (Exception ex)
        {
            Log.Warn("Apercu : menage du cache impossible — " + ex.Message);
        }
    }
}
