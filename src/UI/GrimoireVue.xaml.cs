/*
 * Builds the grimoire screen: shared frozen brushes, a signed bonus gap for display, and parts of
 * the GrimoireVue control. MontrerLeCalculAsync cancels any earlier calculation and gets a sheet
 * from the service, or a canned one in preview. It stores that sheet in _feuille, lays out stats
 * and sheet, then calls PoserLaPoupeeAsync for slots, sets and the class picture, and finally
 * reloads spells or choices when those modes are active. OuvrirLEcranDApercu drives the control
 * straight to one screen named by the preview setting, reusing the same click handlers and openers
 * the player triggers.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;
using QRCoder;

namespace GameLauncher.Ui;

/// <summary>La teinte se trouve ici.</summary>
internal static class TeintesGrimoire
{
    /// <summary>
    /// Freezing makes each brush immutable, so one static instance can be shared by every element
    /// that uses it; a malformed colour string would throw here, during static initialisation of
    /// the class.
    /// </summary>
    private static Brush Geler(string teinte)
    {
        SolidColorBrush pinceau = new((Color)ColorConverter.ConvertFromString(teinte));
        pinceau.Freeze();
        return pinceau;
    }

    /// <summary>
    /// Plus and Moins colour positive and negative gaps through Ecart.Couleur.
    /// </summary>
    public static readonly Brush Plus = Geler("#FF34D399");
    public static readonly Brush Moins = Geler("#FFF26D6D");
    public static readonly Brush Fort = Geler("#FFF7F3E3");
    public static readonly Brush Pale = Geler("#FF55638F");
    public static readonly Brush Attenue = Geler("#FF8E9CC4");
    public static readonly Brush Reste = Geler("#FF6FD8FF");

    /// <summary>
    /// These five back Element: the four listed codes get their own brush, icon and name key, and
    /// any other code falls to Neutre.
    /// </summary>
    public static readonly Brush Terre = Geler("#FFD9A866");
    public static readonly Brush Feu = Geler("#FFFF8A5C");
    public static readonly Brush Eau = Geler("#FF6CC4FF");
    public static readonly Brush Air = Geler("#FF7ED7A2");
    public static readonly Brush Neutre = Geler("#FFB4C1E2");

    /// <summary>L'élément d'un sort : son nom, son icône et le pinceau qui le teinte.</summary>
    public static (Brush Teinte, string Icone, string Nom) Element(int element) => element switch
    {
        96 => (Eau, "chance", "element.eau"),
        97 => (Terre, "strength", "element.terre"),
        98 => (Air, "agility", "element.air"),
        99 => (Feu, "intelligence", "element.feu"),
        _ => (Neutre, "neutral", "element.neutre"),
    };
}

/// <summary>L'écart à afficher d'un bonus.</summary>
internal readonly record struct Ecart(int Valeur)
{
    /// <summary>Le texte, signé, sans zéro : c'est ce qu'on dit d'un bonus.</summary>
    public string Texte => Valeur switch
    {
        > 0 => "+" + Valeur.ToString("N0", Formats.Culture),
        < 0 => "−" + (-Valeur).ToString("N0", Formats.Culture),
        _ => "",
    };

    /// <summary>
    /// A zero gap gets Moins here, but it never shows: Visibilite collapses it and Texte is empty.
    /// </summary>
    public Brush Couleur => Valeur > 0 ? TeintesGrimoire.Plus : TeintesGrimoire.Moins;
    public Visibility Visibilite => Valeur != 0 ? Visibility.Visible : Visibility.Collapsed;
}
public partial class GrimoireVue : UserControl
{
    /// <summary>
    /// Ouvre directement l'écran que l'aperçu demande, pour le montrer tel que le joueur le voit.
    /// </summary>
    private async void OuvrirLEcranDApercu()
    {
        // A null or unlisted screen name matches no case and leaves the control as it is.
        switch (App.PreviewGrimoireEcran)
        {
            case "choix":
                await OuvrirLeChoixAsync(Numero("coiffe"));
                // On essaie le troisième candidat de la liste.
                _essaiVoulu = ListeChoix.ItemsSource is IEnumerable<CandidatVue> choix
                    ? choix.Skip(2).FirstOrDefault()?.Id
                    : null;
                // _essaiVoulu stays null when there are fewer than three candidates or the list
                // holds another type, and that null is what MontrerEssaiAsync receives.
                await MontrerEssaiAsync(_essaiVoulu);
                break;
            case "arme":
                await OuvrirLeChoixAsync(Numero("arme"));
                break;
            case "montures":
                await OuvrirLeChoixAsync(Numero("familier"));
                // The click handler runs with synthetic arguments only after the pet-slot choice
                // is open, so the mounts appear inside that choice.
                Montures_Click(ChoixMontures, new RoutedEventArgs(ButtonBase.ClickEvent));
                break;
            case "sorts":
                Mode_Click(ModeSorts, new RoutedEventArgs());
                break;
            case "identite":
                OuvrirLIdentite(false);
                break;
            case "nouveau":
                OuvrirLIdentite(true);
                break;
            case "builds":
                Builds_Click(PuceBuild, new RoutedEventArgs());
                break;
            case "partage":
                Partager_Click(BoutonPartager, new RoutedEventArgs());
                break;
            case "envoi":
                Envoyer_Click(BoutonEnvoyer, new RoutedEventArgs());
                break;
            case "jets":
                await OuvrirLesJetsAsync(Numero("coiffe"), CasesDroite);
                break;
            case "code":
                // The code overlay gets a fixed sample code, which LireLeCodeAsync then reads.
                OuvrirLeCalqueDuCode("H3RP 9KWD");
                await LireLeCodeAsync();
                break;
            case "panoplie":
                // Nothing opens unless a sheet is loaded and has at least one set.
                if (_feuille?.Panoplies.FirstOrDefault() is { } panoplie)
                    await OuvrirLaPanoplieAsync(panoplie.Id);
                break;
            case "bulle":
                // The first button found in the right-hand cases is used, and only if its data is
                // a CaseVue with a tooltip.
                if (Descendants<Button>(CasesDroite).FirstOrDefault() is { } bouton
                    && bouton.DataContext is CaseVue { Bulle: { } bulle })
                    _bulle.Entrer(bouton, bulle);
                break;
        }
    }

    /// <summary>Ouvre les jets de la pièce posée à cet emplacement, sous l'ancre donnée.</summary>
    private async Task OuvrirLesJetsAsync(int emplacement, UIElement ancre)
    {
        _jetsEmplacement = emplacement;
        var piece = _feuille?.Pieces.FirstOrDefault(p => p.Emplacement == emplacement);
        // With no sheet or no piece in that slot, the title falls back to the slot's label.
        TitreJets.Text = Loc.F("grimoire.jets.titre", piece?.Nom ?? Libelle(emplacement));
        await ChargerLesJetsAsync();
        PopupJets.PlacementTarget = ancre;
        // The popup sits 250 units to the left of its anchor.
        PopupJets.HorizontalOffset = -250d;
        PopupJets.IsOpen = true;

        // Le popup se place au chargement : sans ce coup d'œil, il reste tassé dans un coin
        // tant qu'il n'a pas été rouvert.
        await Dispatcher.InvokeAsync(() => PopupJets.HorizontalOffset += 0, DispatcherPriority.Loaded);
        // The second pass waits until the dispatcher is idle, after the Loaded pass has run.
        await Dispatcher.InvokeAsync(() => PopupJets.HorizontalOffset += 0, DispatcherPriority.ContextIdle);
    }

    /// <summary>Pose les cases, les panoplies et l'illustration de la classe d'une feuille.</summary>
    private async Task PoserLaPoupeeAsync(FeuilleGrimoire feuille)
    {
        // ToDictionary throws on a repeated slot, so a sheet must hold at most one piece per slot.
        var pieces = feuille.Pieces.ToDictionary(p => p.Emplacement);
        var refusees = feuille.Refusees.ToHashSet();
        // Each case is built from its key with the same piece and refusal lookups.
        CaseVue Case(string cle) => CaseDuBuild(cle, feuille, pieces, refusees);
        bool EstLaClasse(ClasseGrimoire classe) => classe.Id == _build.Classe;

        // The three lists are kept so PoserLesIconesAsync can fill every case in one call.
        var gauche = Gauche.Select(Case).ToList();
        var droite = Droite.Select(Case).ToList();
        var dofus = Dofus.Select(Case).ToList();
        CasesGauche.ItemsSource = gauche;
        CasesDroite.ItemsSource = droite;
        CasesDofus.ItemsSource = dofus;

        // Une panoplie d'une seule pièce ne donne rien : on ne montre que les autres.
        CartesPanoplies.ItemsSource = feuille.Panoplies
            .Where(x => x.Pieces > 1)
            .OrderByDescending(x => x.Pieces)
            .ThenBy(x => x.Nom, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => new CartePanoplieVue
            {
                Id = x.Id,
                Nom = x.Nom,
                Compte = Loc.F("grimoire.panoplie.pieces", x.Pieces, x.Total),
                Morceaux = Morceaux(x.Pieces, x.Total),
                Bonus = x.Bonus.Select(PastilleBonusVue.Depuis).ToList(),
            })
            .ToList();

        // classe is null when no class list is loaded or none matches the build's class.
        var classe = _classes?.Classes.FirstOrDefault(EstLaClasse);
        // Female builds prefer the female picture and fall back to the default one.
        var chemin = CheminDeMaquette(_build.Feminin
            ? classe?.IllustrationFeminine ?? classe?.Illustration
            : classe?.Illustration);
        // The cache is tried first; if there is no cache delegate, the picture is cleared with
        // null.
        PoserLIllustration(_iconesDuCache?.Invoke(chemin));

        // Icons load after the cached picture is shown, so the picture does not wait for them.
        await PoserLesIconesAsync([.. gauche, .. droite, .. dofus]);

        // Sans image en cache, on va la chercher.
        if (Illustration.Source == null && _icones != null && chemin != null)
            PoserLIllustration(await _icones(chemin, CancellationToken.None));
    }

    /// <summary>Recalcule le build et pose la feuille que le calcul nous rend.</summary>
    private async Task MontrerLeCalculAsync()
    {
        // The previous source is cancelled, so a slower earlier call sees its token cancelled and
        // returns without drawing.
        _calcul?.Cancel();
        var calcul = _calcul = new CancellationTokenSource();
        var annulation = calcul.Token;
        // Preview uses a canned sheet instead of calling the service.
        FeuilleGrimoire? feuille = App.IsPreview
            ? Maquette<FeuilleGrimoire>("calcul")
            : await _service.CalculerAsync(_build, annulation);

        // On ne montre que le résultat du dernier calcul demandé.
        if (annulation.IsCancellationRequested)
            return;
        // A null sheet means the service could not be reached; _feuille keeps the previous sheet.
        if (feuille == null)
        {
            NoteCentre.Text = Loc.T("grimoire.injoignable");
            return;
        }

        _feuille = feuille;
        // The centre note is cleared except in spells mode.
        NoteCentre.Text = _mode == "sorts" ? Loc.T("grimoire.sorts.note") : string.Empty;
        PoserLesCaracs(feuille, null);
        PoserLaFeuille(feuille, null, null);

        await PoserLaPoupeeAsync(feuille);
        // Spells and choices reload only after the new sheet and doll are in place.
        if (_mode == "sorts")
            await ChargerLesSortsAsync();
        if (_choix.HasValue)
            await ChargerLesChoixAsync();
    }
}
