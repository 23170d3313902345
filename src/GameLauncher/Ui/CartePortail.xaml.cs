using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>Un portail dans sa grille : une lueur, un sprite, un seul point de lumière (le coeur). Ouvert il brille et le sprite flotte ; fermé il s'estompe.</summary>
public partial class CartePortail : UserControl
{
    private static readonly Dictionary<int, (Color Lueur, Color Coeur)> Teintes = new()
    {
        [1] = (Color.FromArgb(166, 255, 200, 90), Color.FromRgb(255, 238, 194)),
        [2] = (Color.FromArgb(153, 150, 170, 255), Color.FromRgb(212, 242, 255)),
        [3] = (Color.FromArgb(153, 120, 230, 160), Color.FromRgb(216, 255, 244)),
    };
    private static readonly (Color Lueur, Color Coeur) Eteint = (Color.FromArgb(0, 85, 99, 143), Color.FromRgb(85, 99, 143));
    // Sous la demi-heure, le chrono passe à l'urgence.
    private static readonly TimeSpan Urgence = TimeSpan.FromMinutes(30);
    private const double OpaciteFermee = 0.55;

    private Func<string, CancellationToken, Task<ImageSource?>>? _sprites;
    private Func<string, ImageSource?>? _spritesDuCache;
    private string? _spriteAttendu;
    private bool _ouvert;
    private bool _anime;

    public CartePortail()
    {
        InitializeComponent();
        Animer.Brancher(this, () => { _anime = true; Animation(); }, () => { _anime = false; Animation(); });
    }

    /// <summary>Le rendu du sprite — fourni par la page, qui sait où il est. <paramref name="spritesDuCache"/> est l'instantané sans attendre.</summary>
    public void Configurer(Func<string, CancellationToken, Task<ImageSource?>>? sprites, Func<string, ImageSource?>? spritesDuCache = null)
    {
        _sprites = sprites;
        _spritesDuCache = spritesDuCache;
    }

    /// <summary>Remplit la carte avec un portail.</summary>
    public void Poser(Portail portail)
    {
        // This must be set before the call to Animation() below, which reads it to decide whether
        // to animate.
        _ouvert = portail.Ouvert;
        NomDimension.Text = portail.Nom; // la dimension qui donne son nom au portail
        var connue = Teintes.TryGetValue(portail.Dimension, out var t);
        // A closed portal of a known dimension loses its glow but keeps its dimension's heart
        // colour. An unknown dimension is entirely in the off colours.
        Teinter(portail.Ouvert && connue ? t : Eteint, connue ? t.Coeur : Eteint.Coeur);

        // Le fond occupe toute la tuile. L'image donne sa lumière de dimension.
        Fond.Source = connue ? ImagesVeillee.Charger($"dimension-{portail.Dimension}{(portail.Ouvert ? "" : "-ferme")}.jpg") : null;
        // This is not awaited: staleness is handled inside by comparing against _spriteAttendu.
        _ = PoserLeSpriteAsync(portail.SpriteHd ?? portail.Sprite);
        Sprite.Opacity = portail.Ouvert ? 1 : OpaciteFermee;
        // Fermé, le point de lumière s'estompe et la lueur ne brille plus.
        Repli.Opacity = portail.Ouvert ? 1 : OpaciteFermee;
        Lueur.Visibility = portail.Ouvert ? Visibility.Visible : Visibility.Collapsed;
        Animation();

        if (!portail.Ouvert)
        {
            ZoneTexte.Text = Loc.T("portails.ferme");
            PositionTexte.Visibility = Visibility.Collapsed;
            PoserLeChrono(Loc.T("portails.chrono.ferme"), Etat.Ferme);
            Tuile.ToolTip = Loc.T("portails.invite");
            // A closed card keeps only the invitation tooltip, with no position, chrono or detail.
            return;
        }
        ZoneTexte.Text = portail.Zone ?? string.Empty;
        PositionTexte.Text = portail.X is { } x && portail.Y is { } y ? Loc.F("portails.position", x.ToString(CultureInfo.CurrentCulture), y.ToString(CultureInfo.CurrentCulture)) : string.Empty;
        PositionTexte.Visibility = PositionTexte.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Le temps restant avant que la porte se referme. Le détail (passages restants) suit au survol.
        if (portail.FermeLe is { } fermeLe && fermeLe.ToUniversalTime() - DateTime.UtcNow is { } jusqua && jusqua > TimeSpan.Zero)
        {
            // For example, 1 h 05 shows "1" and "05". Under an hour, minutes are floored and at
            // least 1, so 20 s left still reads 1 minute.
            var temps = jusqua.TotalHours >= 1
                ? Loc.F("portails.chrono.heures", ((int)jusqua.TotalHours).ToString(CultureInfo.CurrentCulture), jusqua.Minutes.ToString("00", CultureInfo.CurrentCulture))
                : Loc.F("portails.chrono.minutes", Math.Max(1, (int)jusqua.TotalMinutes).ToString(CultureInfo.CurrentCulture));
            // Under 30 minutes the chip turns urgent.
            PoserLeChrono(temps, jusqua < Urgence ? Etat.Urgent : Etat.Ouvert);
        }
        else
        {
            PoserLeChrono(Loc.T("portails.ouvert"), Etat.Ouvert);
        }

        var detail = Detail(portail);
        var resume = string.Join(" · ", new[] { portail.Zone, PositionTexte.Text }.Where(ligne => !string.IsNullOrWhiteSpace(ligne)));
        var lignes = string.Join(Environment.NewLine, new[] { resume, detail }.Where(ligne => !string.IsNullOrWhiteSpace(ligne)));
        // A blank zone, position and detail give no tooltip at all rather than an empty one.
        Tuile.ToolTip = lignes.Length > 0 ? lignes : null;
    }

    /// <summary>Écrit le chrono — et sa couleur : normal, urgent (feu), fermé (discret).</summary>
    private void PoserLeChrono(string texte, Etat etat)
    {
        ChronoTexte.Text = texte;
        switch (etat)
        {
            case Etat.Urgent: // le feu : ce portail va bientôt se fermer
                var feu = new LinearGradientBrush(Color.FromRgb(255, 155, 122), Color.FromRgb(229, 83, 58), 90);
                feu.Freeze();
                Chrono.Background = feu;
                ChronoTexte.Foreground = Brushes.White;
                break;
            case Etat.Ferme: // gris, discret
                // A resource reference replaces the frozen brush that the urgent state set
                // locally, and it follows theme changes.
                Chrono.SetResourceReference(Border.BackgroundProperty, "ScrollThumb");
                ChronoTexte.SetResourceReference(TextBlock.ForegroundProperty, "TextMain");
                break;
            default: // ouvert : l'or du thème
                Chrono.SetResourceReference(Border.BackgroundProperty, "GradFeu");
                ChronoTexte.SetResourceReference(TextBlock.ForegroundProperty, "FeuInk");
                break;
        }
    }

    private enum Etat { Ouvert, Urgent, Ferme }

    /// <summary>La respiration du point de lumière et la flottaison du sprite — seulement le portail éveillé.</summary>
    private void Animation()
    {
        // Le décalage de départ procède de la colonne — pas d'aléa : la même grille s'offre la même danse.
        if (_anime && _ouvert)
        {
            // Animations already running are left alone. Refilling an awake card would otherwise
            // restart them and make the sprite jump.
            if (SpriteFlotte.HasAnimatedProperties) return;
            // The phase comes from the grid column: column 2 starts 1.4 s into the cycle, so
            // neighbours do not pulse in unison.
            var decalage = Grid.GetColumn(this) * 0.7;
            SpriteFlotte.BeginAnimation(TranslateTransform.YProperty, Animer.VaEtVient(0, -8, 4.4, decalage));
            LueurEchelle.BeginAnimation(ScaleTransform.ScaleXProperty, Animer.VaEtVient(0.94, 1.06, 3.6, decalage));
            LueurEchelle.BeginAnimation(ScaleTransform.ScaleYProperty, Animer.VaEtVient(0.94, 1.06, 3.6, decalage));
            Lueur.BeginAnimation(OpacityProperty, Animer.VaEtVient(OpaciteFermee, 1, 3.6, decalage));
        }
        else
        {
            SpriteFlotte.BeginAnimation(TranslateTransform.YProperty, null);
            LueurEchelle.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            LueurEchelle.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Lueur.BeginAnimation(OpacityProperty, null);
            // Clearing the animations brings back the local value, so the glow rests at a fixed
            // 0.8 instead of its last animated frame.
            Lueur.Opacity = 0.8;
        }
    }

    /// <summary>Place le sprite — sans attendre s'il est en cache. Absent : le point de lumière.</summary>
    private async Task PoserLeSpriteAsync(string? chemin)
    {
        // This is recorded before the cache check, so even a cache hit makes any load still
        // pending for the previous portal stale.
        _spriteAttendu = chemin;
        // Le cache d'abord, sans attendre un octet.
        if (_spritesDuCache?.Invoke(chemin!) is { } depuisLeCache) { MontrerLeSprite(depuisLeCache); return; }
        Sprite.Source = null;
        Repli.Visibility = Visibility.Visible;
        if (chemin is null || _sprites is null) return;
        var image = await _sprites(chemin, CancellationToken.None);
        // Only the most recent request may show its result. If the card was refilled while this
        // load was pending, a slower older image is dropped here so it cannot overwrite the newer
        // sprite.
        if (image is not null && string.Equals(_spriteAttendu, chemin, StringComparison.Ordinal)) MontrerLeSprite(image);
    }

    private void MontrerLeSprite(ImageSource image)
    {
        Sprite.Source = image;
        Repli.Visibility = Visibility.Collapsed; // le sprite remplace le point de lumière
    }

    /// <summary>Le détail au survol : « X passage(s) restant(s) · fermé dans 47 min ».</summary>
    private static string Detail(Portail portail)
    {
        var morceaux = new List<string>(2);
        if (portail.PassagesRestants is { } passages && passages > 0)
        {
            // Exactly one passage uses its own singular text.
            morceaux.Add(passages == 1 ? Loc.T("portails.passages.un") : Loc.F("portails.passages", passages.ToString(CultureInfo.CurrentCulture)));
        }
        if (portail.FermeLe is { } fermeLe && fermeLe.ToUniversalTime() - DateTime.UtcNow is { } jusqua && jusqua > TimeSpan.Zero)
        {
            // Une heure ou plus — sinon la minute, suffisante pour les durées courtes.
            morceaux.Add(jusqua.TotalHours >= 1
                ? Loc.F("portails.ferme.heures", ((int)jusqua.TotalHours).ToString(CultureInfo.CurrentCulture))
                : Loc.F("portails.ferme.minutes", Math.Max(1, (int)jusqua.TotalMinutes).ToString(CultureInfo.CurrentCulture)));
        }
        return string.Join(" · ", morceaux);
    }

    /// <summary>Le point de lumière et la lueur aux couleurs de la dimension — éteint, la lueur s'efface.</summary>
    private void Teinter((Color Lueur, Color Coeur) teinte, Color clair)
    {
        LueurCoeur.Color = teinte.Lueur;
        // The edge keeps the same RGB at zero alpha, so the gradient fades out without drifting
        // towards another hue.
        LueurBord.Color = Color.FromArgb(0, teinte.Lueur.R, teinte.Lueur.G, teinte.Lueur.B);
        RepliCoeur.Color = clair;
        RepliBord.Color = Color.FromArgb(255, 2, 10, 34);
        var anneau = new SolidColorBrush(clair);
        anneau.Freeze();
        RepliAnneau.Stroke = anneau;
    }
}
