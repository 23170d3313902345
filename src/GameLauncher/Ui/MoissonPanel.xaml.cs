/*
 * Shows a character's soul-harvest quest progress and lets the user page through its steps.
 * Configurer supplies the service, the server selector and two image loaders. AfficherAsync then
 * fetches the state for the current server and hands it to Afficher, which shows a message, the
 * finished view with its Dofus, or the progress view with counters, a gauge and one selected step.
 * The selected step index and the cancellation source for its portraits are shared by Afficher,
 * Deplacer and PoserLEtape, so portraits still loading for a step the user left are dropped.
 * Maquette builds demo data for preview mode.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// L'onglet « L'éternelle moisson » : les âmes rendues, en réserve et à capturer du
/// personnage, étape par étape, ou le Dofus gagné une fois la quête finie.
/// </summary>
public partial class MoissonPanel : UserControl
{
    private MoissonService? _service;
    private Func<ushort?>? _serveur;
    /// <summary>
    /// _images loads with cancellation support, while _imagesDuCache is a synchronous lookup that
    /// PoserLImageAsync tries first.
    /// </summary>
    private Func<string, CancellationToken, Task<ImageSource?>>? _images;
    private Func<string, ImageSource?>? _imagesDuCache;
    private EtatDeMoisson? _etat;
    /// <summary>
    /// Index into _etat.Etapes of the step on screen. It is kept across refreshes of the same
    /// quest.
    /// </summary>
    private int _etape;
    /// <summary>
    /// Set once the tab has been shown, so a language change only re-fetches for a tab the user
    /// actually opened.
    /// </summary>
    private bool _demande;
    // Les portraits de l'étape montrée, annulés dès qu'on passe à une autre.
    private CancellationTokenSource? _portraits;

    public MoissonPanel()
    {
        InitializeComponent();
    }

    /// <summary>Le service, le serveur affiché, et le chargement des portraits et du Dofus
    /// (<paramref name="imagesDuCache"/> rend l'image sans attendre si elle est en mémoire).</summary>
    public void Configurer(MoissonService service, Func<ushort?> serveur,
        Func<string, CancellationToken, Task<ImageSource?>> images, Func<string, ImageSource?> imagesDuCache)
    {
        _service = service;
        _serveur = serveur;
        _images = images;
        _imagesDuCache = imagesDuCache;
    }

    /// <summary>L'onglet s'ouvre : la quête du serveur affiché est relue.</summary>
    public async Task AfficherAsync()
    {
        // Set before the early return, so a later language change still re-fetches even if this
        // call did nothing.
        _demande = true;
        if (_service is null || App.IsPreview) return;
        // Before Configurer, _serveur is null and the server argument passed is null.
        Afficher(await _service.GetAsync(_serveur?.Invoke()));
    }

    /// <summary>La langue a changé : les noms viennent du site, on relit ; la maquette se repose.</summary>
    public async Task RetraduireAsync()
    {
        // Preview has no service, so the cached demo state is redrawn instead, letting its Loc
        // strings switch language.
        if (App.IsPreview)
        {
            if (_etat is not null) Afficher(_etat);
            return;
        }
        if (_demande) await AfficherAsync();
    }

    /// <summary>L'état est déjà là : on l'affiche, sans lire.</summary>
    public void Poser(EtatDeMoisson etat) => Afficher(etat);

    private void Afficher(EtatDeMoisson? etat)
    {
        // On reste sur l'étape regardée tant que c'est la même quête sur le même serveur.
        bool memeQuete = _etat is not null && etat is not null && _etat.Serveur == etat.Serveur
            && (_etat.Etapes?.Count ?? 0) == (etat.Etapes?.Count ?? 0);
        // memeQuete compares the previous state with the new one before _etat is overwritten here.
        // The same server and the same step count count as the same quest, so a refresh from 3
        // steps to 3 steps keeps the user on the step they were viewing.
        _etat = etat;
        // Both main views are hidden up front; each branch below re-shows only its own view.
        Contenu.Visibility = Visibility.Collapsed;
        Finie.Visibility = Visibility.Collapsed;

        // Case order matters. A null or unavailable state wins over no character, which wins over
        // not started. A started or finished quest yields null and falls through.
        string? message = etat switch
        {
            null or { Disponible: false } => Loc.T("moisson.indisponible"),
            { AucunPersonnage: true } => Loc.T("moisson.aucunperso"),
            { Commencee: false, Terminee: false } => Loc.T("moisson.pascommencee"),
            _ => null,
        };
        Message.Text = message ?? string.Empty;
        Message.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        // Stops here for any message or a null state, leaving both main views collapsed.
        if (etat is null || message is not null) return;

        if (etat.Terminee)
        {
            DofusNom.Text = etat.Dofus?.Nom ?? string.Empty;
            // Cleared before loading so the previous Dofus image never lingers. No token is
            // passed, so this load is never cancelled.
            DofusImage.Source = null;
            if (etat.Dofus?.Image is { } image) _ = PoserLImageAsync(DofusImage, image, CancellationToken.None);
            FinieTitre.Text = Loc.T("moisson.finie");
            FinieNombre.Text = etat.Rendues.ToString("N0", CultureInfo.CurrentCulture);
            FinieAmes.Text = Loc.T("moisson.finie.ames");
            Finie.Visibility = Visibility.Visible;
            return;
        }

        Titre.Text = string.IsNullOrWhiteSpace(etat.Quete) ? Loc.T("compte.moisson") : etat.Quete;
        SousTitre.Text = Loc.F("moisson.soustitre", etat.Total);
        NombreRendues.Text = etat.Rendues.ToString("N0", CultureInfo.CurrentCulture);
        NombreReserve.Text = etat.EnReserve.ToString("N0", CultureInfo.CurrentCulture);
        NombreCapturer.Text = etat.ACapturer.ToString("N0", CultureInfo.CurrentCulture);
        NombreTotal.Text = etat.Total.ToString("N0", CultureInfo.CurrentCulture);
        LibelleRendues.Text = Loc.T("moisson.rendues");
        LibelleReserve.Text = Loc.T("moisson.reserve");
        LibelleCapturer.Text = Loc.T("moisson.capturer");
        LibelleTotal.Text = Loc.T("moisson.total");
        // Share of souls given back, guarded against a zero or negative total. For example, 45 of
        // 120 gives 0.375: the gauge splits into star widths 0.375 and 0.625, and the label shows
        // 37 after flooring.
        double part = etat.Total <= 0 ? 0 : (double)etat.Rendues / etat.Total;
        JaugeRendue.Width = new GridLength(part, GridUnitType.Star);
        JaugeRestante.Width = new GridLength(1 - part, GridUnitType.Star);
        Pourcentage.Text = Loc.F("moisson.pct", (int)Math.Floor(part * 100));

        TitreEtapes.Text = Loc.T("moisson.etapes");
        LegendeCapturer.Text = Loc.T("moisson.legende.capturer");
        LegendeCapturee.Text = Loc.T("moisson.legende.capturee");
        LegendeRendue.Text = Loc.T("moisson.legende.rendue");
        Precedente.ToolTip = Loc.T("moisson.precedente");
        Suivante.ToolTip = Loc.T("moisson.suivante");

        var etapes = etat.Etapes ?? [];
        // The step is re-picked when the quest changed or the kept index no longer fits the new
        // list.
        if (!memeQuete || _etape >= etapes.Count)
        {
            // L'étape en cours d'abord, sinon la première qui n'est pas finie.
            _etape = etapes.FindIndex(e => e.Courante);
            // FindIndex returns -1 when nothing matches, hence the fallbacks. With steps
            // [finished, finished, unfinished] and none current, index 2 is picked.
            if (_etape < 0) _etape = etapes.FindIndex(e => !e.Finie);
            // When every step is finished this selects the last one. For an empty list it gives 0,
            // which is never read because PoserLEtape returns early.
            if (_etape < 0) _etape = Math.Max(0, etapes.Count - 1);
        }
        BlocEtapes.Visibility = etapes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Contenu.Visibility = Visibility.Visible;
        PoserLEtape();
    }

    private void Precedente_Click(object sender, RoutedEventArgs e) => Deplacer(-1);
    private void Suivante_Click(object sender, RoutedEventArgs e) => Deplacer(+1);

    private void Deplacer(int pas)
    {
        var etapes = _etat?.Etapes;
        // Moves past either end are refused here too, so the buttons' disabled state is not the
        // only guard.
        if (etapes is null || _etape + pas < 0 || _etape + pas >= etapes.Count) return;
        _etape += pas;
        PoserLEtape();
    }

    private void PoserLEtape()
    {
        // Cancels the previous step's portrait loads before its tiles are cleared, so their
        // results are not applied.
        _portraits?.Cancel();
        Ames.Children.Clear();
        var etapes = _etat?.Etapes;
        if (etapes is null || etapes.Count == 0) return;
        // A new source for each displayed step; every tile of this step shares its token.
        _portraits = new CancellationTokenSource();
        var etape = etapes[_etape];

        NomEtape.Text = Loc.F("moisson.etape", etape.Numero);
        BadgeTexte.Text = etape.Finie ? Loc.T("moisson.badge.terminee")
            : etape.Courante ? Loc.T("moisson.badge.encours") : string.Empty;
        // The badge is hidden when the step is neither finished nor current, since its text is
        // then empty.
        Badge.Visibility = BadgeTexte.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        CompteEtape.Text = Loc.F("moisson.etape.compte", etape.Rendues, etape.Ames.Count);
        // The reserve count is appended only when positive, behind a separator so it follows the
        // count text.
        ReserveEtape.Text = etape.EnReserve > 0 ? " · " + Loc.F("moisson.etape.reserve", etape.EnReserve) : string.Empty;
        Precedente.IsEnabled = _etape > 0;
        Suivante.IsEnabled = _etape < etapes.Count - 1;
        Autres.ItemsSource = etape.Autres;

        // One tile per soul, in list order.
        foreach (var ame in etape.Ames)
            Ames.Children.Add(Tuile(ame, _portraits.Token));
    }

    /// <summary>Une âme : son portrait et son nom, bordés de la couleur de son état.</summary>
    private FrameworkElement Tuile(AmeDeMoisson ame, CancellationToken ct)
    {
        var portrait = new Image { Width = 56, Height = 56, Stretch = Stretch.Uniform };
        // Loading runs fire-and-forget. The tile is returned at once with an empty portrait that
        // fills in later.
        if (ame.Image is { } chemin) _ = PoserLImageAsync(portrait, chemin, ct);
        var nom = new TextBlock
        {
            Text = ame.Nom,
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 0),
        };
        nom.SetResourceReference(TextBlock.ForegroundProperty, "TextMain");
        var tuile = new Border
        {
            Width = 92,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1.5),
            ToolTip = ame.Nom,
            // Une âme encore à capturer reste en retrait.
            Opacity = ame.Etat == EtatDAme.ACapturer ? 0.55 : 1,
            Child = new StackPanel { Children = { portrait, nom } },
        };
        // Border colour by state: given back, in reserve, or the faint brush for anything else,
        // including ACapturer.
        tuile.SetResourceReference(Border.BorderBrushProperty, ame.Etat switch
        {
            EtatDAme.Rendue => "Success",
            EtatDAme.EnReserve => "AccentLight",
            _ => "TextFaint",
        });
        return tuile;
    }

    private async Task PoserLImageAsync(Image cible, string chemin, CancellationToken ct)
    {
        // The synchronous cache path comes first, so a cached portrait appears without any await.
        if (_imagesDuCache?.Invoke(chemin) is { } deja)
        {
            cible.Source = deja;
            return;
        }
        if (_images is null) return;
        try
        {
            var image = await _images(chemin, ct);
            // Cancellation is checked after the await as well, because the loader may finish
            // without throwing after the step changed.
            if (!ct.IsCancellationRequested) cible.Source = image;
        }
        catch (OperationCanceledException)
        {
            // On a changé d'étape : le portrait reste simplement absent.
        }
    }

    /// <summary>
    /// Une quête de démonstration pour l'aperçu : trois étapes, la deuxième en cours, ou la
    /// quête finie. Les portraits viennent du dossier <paramref name="portraits"/>
    /// ({monstre}.png), l'image du Dofus du fichier <paramref name="dofus"/>.
    /// </summary>
    public static EtatDeMoisson Maquette(bool finie, string? portraits, string? dofus)
    {
        // Local factory. When finie is true, every soul becomes Rendue regardless of the given
        // state. The portrait path is {portraits}/{monstre}.png, or null when no folder is given.
        AmeDeMoisson Ame(int monstre, string nom, EtatDAme etat) => new(monstre, nom, finie ? EtatDAme.Rendue : etat,
            string.IsNullOrWhiteSpace(portraits) ? null : System.IO.Path.Combine(portraits, monstre + ".png"));

        var etapes = new List<EtapeDeMoisson>
        {
            new(1, false, true,
            [
                Ame(101, "Bouftou", EtatDAme.Rendue),
                Ame(98, "Tofu", EtatDAme.Rendue),
                Ame(489, "Larve Bleue", EtatDAme.Rendue),
            ], []),
            new(2, !finie, finie,
            [
                Ame(134, "Arakne", EtatDAme.Rendue),
                Ame(48, "Pissenlit Diabolique", EtatDAme.EnReserve),
                Ame(52, "Moskito", EtatDAme.ACapturer),
                Ame(61, "Crâqueleur", EtatDAme.ACapturer),
            ], ["Rapporter les âmes à l'Assistante d'Otomaï."]),
            new(3, false, finie,
            [
                Ame(147, "Bouftou Royal", EtatDAme.ACapturer),
                Ame(232, "Wa Wabbit", EtatDAme.ACapturer),
            ], []),
        };
        // Commencee is true, so Afficher never shows the not-started message for the demo.
        // Terminee follows finie and selects the finished view.
        return new EtatDeMoisson(true, Serveur: 200, Quete: "L'éternelle moisson", Commencee: true, Terminee: finie,
            Dofus: new DofusDeMoisson("Dofus Argenté", dofus), Etapes: etapes);
    }
}
