/*
 * Builds the wiki tab: a searchable list of pages grouped under section headers on the left, and
 * the selected page drawn on the right from its blocks. Configurer must run first; until then
 * AfficherAsync returns without doing anything. AfficherAsync reads the document for the current
 * language, or a local mock in preview, then rebuilds the list through ConstruireLaListe and
 * reopens the page whose key was last open. The entries live in _groupes, which Filtrer walks to
 * hide buttons whose precomputed corpus lacks the search text. Page images come from the cache
 * delegate or load in the background, under a token that is cancelled when another page opens or
 * the view is cleared.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui;

// L'onglet « Wiki » : la liste des pages à gauche, la page ouverte à droite.
//
// Le changement de langue rappelle AfficherAsync, qui recharge le document de la bonne
// langue et remonte à la même page (cle partagée entre les langues).
public partial class WikiVue : UserControl
{
    // Espacement de lecture : paragraphes et listes à 1,55.
    private const double InterligneTexte = 21.7;  // 14 px × 1,55
    /// <summary>
    /// Used only for a first-block paragraph. With LineStackingStrategy.BlockLineHeight every line
    /// gets exactly this height, whatever the font's own metrics.
    /// </summary>
    private const double InterligneIntro = 23.25; // 15 px × 1,55

    /// <summary>
    /// Stays null until Configurer, and AfficherAsync returns at once while it is null.
    /// </summary>
    private WikiService? _service;
    /// <summary>
    /// Loads an image by path under a cancellation token; PoserLImageAsync does nothing while this
    /// is null.
    /// </summary>
    private Func<string, CancellationToken, Task<ImageSource?>>? _icones;
    private Func<string, ImageSource?>? _iconesDuCache;
    /// <summary>
    /// Set together with _langue: both hold the last document read successfully and its language,
    /// and both are reset to null when a read fails.
    /// </summary>
    private WikiDocument? _document;
    /// <summary>
    /// Compared with Loc.Code to decide whether the document must be read again.
    /// </summary>
    private string? _langue;
    /// <summary>
    /// Key of the last opened page. A rebuild, for example after a language change, looks for this
    /// key to reopen the same page. A failed read does not clear it.
    /// </summary>
    private string? _pageOuverte;
    /// <summary>
    /// Blocks re-entry: a call that arrives while a read is running returns at once. The language
    /// check after the finally block then catches up with any change.
    /// </summary>
    private bool _lectureEnCours;

    // Les images de la page en cours, annulées dès qu'on en ouvre une autre.
    private CancellationTokenSource? _imagesDeLaPage;

    /// <summary>
    /// One group per section, in display order. ConstruireLaListe fills it, ViderLaVue empties it,
    /// and Toutes flattens it.
    /// </summary>
    private readonly List<GroupeDeLaListe> _groupes = new List<GroupeDeLaListe>();

    public WikiVue()
    {
        InitializeComponent();
        // Runs after InitializeComponent, because the named XAML elements exist only from then on.
        PoserLesTextes();
    }

    /// <summary>
    /// Also called by Retraduire, so the fixed texts follow a language change.
    /// </summary>
    private void PoserLesTextes()
    {
        InviteRecherche.Text = Loc.T("wiki.chercher");
        AucunePage.Text = Loc.T("wiki.aucun");
    }

    /// <param name="iconesDuCache">Rend l'image si elle est déjà en mémoire, null sinon.</param>
    public void Configurer(
        WikiService service,
        Func<string, CancellationToken, Task<ImageSource?>> icones,
        Func<string, ImageSource?> iconesDuCache)
    {
        // The two image delegates are read later by Image and PoserLImageAsync, so they must be
        // set before any list or page is built.
        _service = service;
        _icones = icones;
        _iconesDuCache = iconesDuCache;
    }

    /// <summary>
    /// Charge les pages pour la langue en cours puis construit la liste. Une première
    /// visite affiche le message de chargement le temps de la lecture.
    /// </summary>
    public async Task AfficherAsync()
    {
        // Nothing to read with: either not configured yet, or a read is already running.
        if (_service is null || _lectureEnCours)
        {
            return;
        }
        // Already loaded in the current language, so a repeat call leaves the list, the search and
        // the open page untouched.
        if (_document is not null && _langue == Loc.Code)
        {
            return;
        }

        _lectureEnCours = true;
        // Captured before the await so that _langue records the language actually read, even if
        // Loc.Code changes while the read runs.
        var langue = Loc.Code;
        try
        {
            // The loading message appears only when nothing is shown yet; on a language reload the
            // old list stays visible during the read.
            if (_document is null)
            {
                MontrerUnMessage(Loc.T("encyclopedie.chargement"));
            }

            // L'aperçu peut lire une maquette locale à la place du service.
            var document = App.IsPreview && App.PreviewWikiContenu is { } maquette
                ? await WikiService.LireLaMaquetteAsync(maquette, langue)
                : await _service.LireAsync(langue);

            // On a failed read the state goes back to empty. A null _langue makes the next call
            // read again, and a null _document stops the post-read language check from looping.
            if (document is null)
            {
                _document = null;
                _langue = null;
                ViderLaVue();
                MontrerUnMessage(Loc.T("encyclopedie.injoignable.liste"));
                return;
            }

            _document = document;
            _langue = langue;
            // ConstruireLaListe clears the old list and page first, so the message can be hidden
            // as soon as the new list exists.
            ConstruireLaListe();
            Message.Visibility = Visibility.Collapsed;

            // L'aperçu peut choisir la page de départ, la recherche et le défilement ;
            // sinon la page déjà ouverte, ou la première de la liste.
            var depart = App.PreviewWikiPage ?? _pageOuverte;
            // Example: if the page with key "forge" was open and the new document still has that
            // key, it reopens. Otherwise the first entry in list order opens. With no pages at
            // all, choisie is null and the right side stays empty.
            var choisie = Toutes().FirstOrDefault(e => e.Page.Cle == depart) ?? Toutes().FirstOrDefault();
            if (choisie is not null)
            {
                OuvrirLaPage(choisie);
            }
            if (App.PreviewWikiRecherche is { } recherche)
            {
                ChampRecherche.Text = recherche;
            }
            if (App.PreviewWikiBas)
            {
                // Queued at Loaded priority so it runs after layout has measured the new page; an
                // immediate call would scroll against the old extent.
                Dispatcher.BeginInvoke(Defilement.ScrollToEnd, System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }
        finally
        {
            // Cleared in finally, so an exception during the read does not block every later call.
            _lectureEnCours = false;
        }

        // La langue a changé pendant la lecture : une nouvelle passe reconstruit pour la
        // langue courante.
        if (_document is not null && _langue != Loc.Code)
        {
            // The flag is already cleared at this point, so this pass reads the document again for
            // the new language.
            await AfficherAsync();
        }
    }

    // Langue changée à chaud : les titres et les corps viennent du document de la langue,
    // donc tout se refait. AfficherAsync recharge la bonne langue et remonte à la page
    // ouverte (la cle de l'entrée sélectionnée, partagée d'une langue à l'autre).
    public void Retraduire()
    {
        // The fixed texts change at once. The list and the page follow when AfficherAsync
        // finishes, and that task is not awaited.
        PoserLesTextes();
        // Before any document is loaded there is nothing to rebuild; the first AfficherAsync call
        // will read in the current language.
        if (_document is not null)
        {
            _ = AfficherAsync();
        }
    }

    private IEnumerable<Entree> Toutes()
    {
        // Yields entries in list order, which decides the fallback page in AfficherAsync.
        return _groupes.SelectMany(g => g.Entrees);
    }

    private void MontrerUnMessage(string texte)
    {
        Message.Text = texte;
        Message.Visibility = Visibility.Visible;
    }

    private void ViderLaVue()
    {
        // Cancels the pending image loads of the open page before its elements are dropped. The
        // source itself is replaced on the next OuvrirLaPage.
        _imagesDeLaPage?.Cancel();
        _groupes.Clear();
        Liste.Children.Clear();
        Page.Children.Clear();
    }

    // --- La liste à gauche : un titre de rubrique, puis ses pages ---
    private void ConstruireLaListe()
    {
        ViderLaVue();

        // Only called after AfficherAsync has set _document, which the null-forgiving operator
        // relies on.
        foreach (var rubrique in _document!.Rubriques)
        {
            var entete = new TextBlock
            {
                Text = rubrique.Titre.ToUpperInvariant(),
                FontFamily = Ressource<FontFamily>("FontDisplay"),
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = Pinceau("TextFaint"),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = _groupes.Count == 0 ? new Thickness(8, 2, 8, 4) : new Thickness(8, 10, 8, 4),
            };
            Liste.Children.Add(entete);
            var groupe = new GroupeDeLaListe(entete, new List<Entree>());

            foreach (var page in rubrique.Pages)
            {
                var bouton = BoutonDe(page);
                // The corpus is built once per page here, so each keystroke in Filtrer costs only
                // a substring test.
                var entree = new Entree(bouton, page, rubrique, Corpus(page));
                // The lambda captures this entree, so each button opens its own page.
                bouton.Click += (_, _) => OuvrirLaPage(entree);
                groupe.Entrees.Add(entree);
                Liste.Children.Add(bouton);
            }
            _groupes.Add(groupe);
        }
        // Applies the search text already in the field, so a search typed before a language change
        // still filters the new list.
        Filtrer();
    }

    private ToggleButton BoutonDe(WikiPage page)
    {
        // List icons load with CancellationToken.None: they belong to the list, not to a page, so
        // opening another page must not cancel them.
        var icone = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(7),
            Background = Pinceau("BgElevated"),
            Child = Image(page.Image, 28, CancellationToken.None),
        };

        var titre = new TextBlock
        {
            Text = page.Titre,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Column 2 sits after the 34 px icon column and the 10 px gap; the icon stays in the
        // default column 0.
        Grid.SetColumn(titre, 2);

        var contenu = new Grid();
        contenu.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        contenu.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        contenu.ColumnDefinitions.Add(new ColumnDefinition());
        contenu.Children.Add(icone);
        contenu.Children.Add(titre);

        // A ToggleButton so that the open page shows as checked; OuvrirLaPage sets IsChecked on
        // every entry.
        return new ToggleButton
        {
            Style = Ressource<Style>("EntreeWiki"),
            Content = contenu,
            ToolTip = page.Titre,
        };
    }

    /// <summary>Le texte de la recherche : le titre de la page et le texte de ses blocs,
    /// sans les marques de mise en valeur, normalisé.</summary>
    private static string Corpus(WikiPage page)
    {
        // Gathers the title, paragraph text, list items, column titles and every cell's text of
        // each block, joined with spaces.
        var morceaux = new List<string> { page.Titre };
        foreach (var bloc in page.Blocs)
        {
            morceaux.Add(bloc.Texte);
            morceaux.AddRange(bloc.Elements);
            morceaux.AddRange(bloc.Colonnes.Select(c => c.Titre));
            morceaux.AddRange(bloc.Lignes.SelectMany(l => l).Select(c => c.Texte));
        }
        // The "**" marks are removed before Briques.Plat, which Filtrer also applies to the search
        // text, so both sides are compared in the same form. Example: title "Forge" and a
        // paragraph "Use **iron**" give "Forge Use iron" before Plat.
        return Briques.Plat(string.Join(' ', morceaux).Replace("**", string.Empty, StringComparison.Ordinal));
    }

    // --- Recherche : masque les pages qui ne correspondent pas, sans rien reconstruire ---
    private void Recherche_Change(object sender, TextChangedEventArgs e)
    {
        // Every change of the search text filters the existing buttons again; no element is
        // rebuilt.
        Filtrer();
    }

    private void Filtrer()
    {
        // Tests the raw text, so a field holding only spaces hides the prompt while still matching
        // every page after Trim.
        InviteRecherche.Visibility = ChampRecherche.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var mots = Briques.Plat(ChampRecherche.Text.Trim());
        var total = 0;
        foreach (var groupe in _groupes)
        {
            var visibles = 0;
            foreach (var entree in groupe.Entrees)
            {
                // The whole query is one ordinal substring, not separate words: "iron forge"
                // matches only where that exact sequence appears in the corpus.
                var montree = mots.Length == 0 || entree.Corpus.Contains(mots, StringComparison.Ordinal);
                entree.Bouton.Visibility = montree ? Visibility.Visible : Visibility.Collapsed;
                visibles += montree ? 1 : 0;
            }
            // Tout replié → son titre de rubrique aussi, pour ne pas laisser un en-tête seul.
            groupe.Titre.Visibility = visibles > 0 ? Visibility.Visible : Visibility.Collapsed;
            total += visibles;
        }
        // Shown only when there are groups and none of them is visible; an empty or failed
        // document leaves it hidden.
        AucunePage.Visibility = _groupes.Count > 0 && total == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- La page à droite ---
    private void OuvrirLaPage(Entree entree)
    {
        // Cancels the previous page's image loads before a new source is made, so late images
        // never land on a page that is gone.
        _imagesDeLaPage?.Cancel();
        _imagesDeLaPage = new CancellationTokenSource();
        var ct = _imagesDeLaPage.Token;
        // Remembered so that AfficherAsync can reopen this page after a rebuild.
        _pageOuverte = entree.Page.Cle;
        foreach (var e in Toutes())
        {
            // A ToggleButton flips its own state before Click, so clicking the open page would
            // uncheck it; this loop checks it again. Records compare by value, hence
            // ReferenceEquals to match this exact entry.
            e.Bouton.IsChecked = ReferenceEquals(e, entree);
        }

        Page.Children.Clear();
        Page.Children.Add(Entete(entree, ct));

        for (var i = 0; i < entree.Page.Blocs.Count; i++)
        {
            var bloc = entree.Page.Blocs[i];
            // Blocks of any type other than the four named ones are drawn as paragraphs. Only such
            // a paragraph at index 0 gets the intro style.
            Page.Children.Add(bloc.Type switch
            {
                // Un bloc « titre » est un titre de section, pas le titre de la page.
                "titre" => TitreDeSection(bloc.Texte),
                "liste" => Liste_(bloc.Elements, false),
                "etapes" => Liste_(bloc.Elements, true),
                "tableau" => Tableau(bloc, ct),
                _ => Paragraphe(bloc.Texte, i == 0),
            });
        }

        // A new page always starts at its top, whatever the scroll position of the previous one.
        Defilement.ScrollToTop();
    }

    // L'en-tête de la page : la vignette, le nom de la rubrique et le titre.
    private FrameworkElement Entete(Entree entree, CancellationToken ct)
    {
        // The 60 px image in a 76 px box loads under the page token, so it is cancelled along with
        // the page.
        var vignette = new Border
        {
            Width = 76,
            Height = 76,
            CornerRadius = new CornerRadius(12),
            Background = Pinceau("BgElevated"),
            BorderBrush = Pinceau("StrokeStrong"),
            BorderThickness = new Thickness(1),
            Child = Image(entree.Page.Image, 60, ct),
        };

        // Le nom de la rubrique en pastille, sur fond d'accent doux.
        var pastille = new Border
        {
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(10, 3, 10, 3),
            CornerRadius = new CornerRadius(999),
            Background = Pinceau("AccentDoux"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = entree.Rubrique.Titre.ToUpperInvariant(),
                FontFamily = Ressource<FontFamily>("FontDisplay"),
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = Pinceau("AccentLight"),
                TextWrapping = TextWrapping.NoWrap,
            },
        };

        // Kept on one line with an ellipsis; the full title stays in the list button's tooltip.
        var titre = new TextBlock
        {
            Text = entree.Page.Titre,
            Margin = new Thickness(0, 8, 0, 0),
            FontFamily = Ressource<FontFamily>("FontDisplay"),
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = Pinceau("TextStrong"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var bloc = new StackPanel { Children = { vignette, pastille, titre } };
        // The bottom line of this border separates the header from the page body.
        return new Border
        {
            Padding = new Thickness(0, 0, 0, 18),
            BorderBrush = Pinceau("Stroke"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = bloc,
        };
    }

    /// <summary>
    /// Un paragraphe en un seul TextBlock ; le premier bloc de la page est mis en avant.
    /// </summary>
    private TextBlock Paragraphe(string texte, bool intro)
    {
        // Example: the intro uses 15 px with a 23.25 line height; other paragraphs use 14 px with
        // 21.7.
        var paragraphe = Texte(texte, intro ? 15 : 14, intro ? InterligneIntro : InterligneTexte);
        // The extra 16 px top margin spaces the intro away from the header's bottom line.
        paragraphe.Margin = intro ? new Thickness(0, 16, 0, 10) : new Thickness(0, 0, 0, 10);
        if (intro)
        {
            paragraphe.Foreground = Pinceau("TextStrong");
        }
        return paragraphe;
    }

    private TextBlock TitreDeSection(string texte)
    {
        return new TextBlock
        {
            Text = texte,
            Margin = new Thickness(0, 22, 0, 8),
            FontFamily = Ressource<FontFamily>("FontDisplay"),
            FontSize = 15.5,
            FontWeight = FontWeights.Bold,
            Foreground = Pinceau("AccentLight"),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
    }

    // --- Listes : puce ronde ou numéro, puis le texte ---
    private StackPanel Liste_(IReadOnlyList<string> elements, bool numerotee)
    {
        var pile = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        for (var i = 0; i < elements.Count; i++)
        {
            // The last row has no bottom margin, so the stack's own 10 px margin is the only gap
            // below the list.
            var ligne = new Grid { Margin = new Thickness(0, 0, 0, i == elements.Count - 1 ? 0 : 6) };
            // Numbers such as "10." need more width than a dot: 24 px against 18 px.
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(numerotee ? 24 : 18) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition());

            if (numerotee)
            {
                // Same font size and line height as the item text, so the number sits on the same
                // line box as the text's first line.
                var numero = new TextBlock
                {
                    Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".",
                    FontSize = 14,
                    LineHeight = InterligneTexte,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    FontWeight = FontWeights.Bold,
                    Foreground = Pinceau("AccentLight"),
                };
                ligne.Children.Add(numero);
            }
            else
            {
                // With a 21.7 px line, a top margin of 8 plus half the 6 px dot puts its centre at
                // 11 px, close to the middle of the first line (10.85 px).
                var puce = new System.Windows.Shapes.Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = Pinceau("Accent"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(3, 8, 0, 0),
                };
                ligne.Children.Add(puce);
            }

            var texte = Texte(elements[i], 14, InterligneTexte);
            Grid.SetColumn(texte, 1);
            ligne.Children.Add(texte);
            pile.Children.Add(ligne);
        }
        return pile;
    }

    // --- Tableau : en-tête, puis lignes séparées par un trait ---
    private Border Tableau(WikiBloc bloc, CancellationToken ct)
    {
        var grille = new Grid();
        var colonnes = bloc.Colonnes.Count;
        for (var c = 0; c < colonnes; c++)
        {
            // Every column except the last sizes to its content; the last takes the remaining
            // width.
            grille.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = c == colonnes - 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto,
            });
        }

        grille.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 is the header, with a line under it.
        PoserLeTrait(grille, 0, colonnes);

        for (var c = 0; c < colonnes; c++)
        {
            var entete = new TextBlock
            {
                Text = bloc.Colonnes[c].Titre.ToUpperInvariant(),
                Margin = new Thickness(12, 10, 12, 10),
                FontFamily = Ressource<FontFamily>("FontDisplay"),
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = Pinceau("TextMuted"),
                TextWrapping = TextWrapping.NoWrap,
                HorizontalAlignment = bloc.Colonnes[c].Centre ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            };
            Placer(grille, entete, 0, c);
        }

        for (var r = 0; r < bloc.Lignes.Count; r++)
        {
            grille.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Each row but the last gets a line, so the final row does not draw a second edge
            // against the table border. Example: 3 rows use grid rows 0 to 3, with lines in rows
            // 0, 1 and 2.
            if (r < bloc.Lignes.Count - 1)
            {
                PoserLeTrait(grille, r + 1, colonnes);
            }
            for (var c = 0; c < colonnes; c++)
            {
                // Cells are read by column index, so each row must hold at least as many cells as
                // there are columns.
                Placer(grille, Cellule(bloc.Lignes[r][c], bloc.Colonnes[c].Centre, c == 0, ct), r + 1, c);
            }
        }

        return new Border
        {
            Margin = new Thickness(0, 4, 0, 10),
            Background = Pinceau("BgSubtle"),
            BorderBrush = Pinceau("Stroke"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = grille,
        };
    }

    /// <summary>
    /// The line is a border with only a bottom edge across all columns. It is added before that
    /// row's cells, so it is drawn beneath them.
    /// </summary>
    private void PoserLeTrait(Grid grille, int rangee, int colonnes)
    {
        var trait = new Border
        {
            BorderBrush = Pinceau("Stroke"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        Grid.SetRow(trait, rangee);
        Grid.SetColumnSpan(trait, colonnes);
        grille.Children.Add(trait);
    }

    private static void Placer(Grid grille, UIElement element, int rangee, int colonne)
    {
        Grid.SetRow(element, rangee);
        Grid.SetColumn(element, colonne);
        grille.Children.Add(element);
    }

    /// <summary>
    /// The cell forms are tried in order: an image with its name, then a set of groups, then plain
    /// text.
    /// </summary>
    private FrameworkElement Cellule(WikiCellule cellule, bool centre, bool premiere, CancellationToken ct)
    {
        var marge = new Thickness(12, 8, 12, 8);

        // Une cellule avec image : l'icône, puis le nom.
        if (cellule.Image is { } chemin)
        {
            // Icon size by kind: "grand-monstre" 56 px, "monstre" 40 px, any other 26 px. Both
            // monster kinds also get a stronger, semi-bold name.
            var grand = cellule.Genre == "grand-monstre";
            var monstre = grand || cellule.Genre == "monstre";
            var nom = new TextBlock
            {
                Text = cellule.Texte,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13.5,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Pinceau(monstre ? "TextStrong" : "TextMain"),
                FontWeight = monstre ? FontWeights.SemiBold : FontWeights.Normal,
            };
            var ligne = new DockPanel
            {
                Margin = marge,
                VerticalAlignment = VerticalAlignment.Center,
                LastChildFill = true,
            };
            var icone = Image(chemin, grand ? 56 : monstre ? 40 : 26, ct);
            DockPanel.SetDock(icone, Dock.Left);
            ligne.Children.Add(icone);
            ligne.Children.Add(nom);
            return ligne;
        }

        // Une cellule à plusieurs groupes : un texte par groupe.
        if (cellule.Groupes is { } groupes)
        {
            // A WrapPanel lets the groups move onto further lines when the column is narrow.
            var pile = new WrapPanel { Margin = marge, VerticalAlignment = VerticalAlignment.Center };
            foreach (var groupe in groupes)
            {
                pile.Children.Add(new TextBlock
                {
                    Text = groupe,
                    Margin = new Thickness(0, 2, 16, 2),
                    FontSize = 13.5,
                    Foreground = Pinceau("TextMain"),
                    TextWrapping = TextWrapping.NoWrap,
                });
            }
            return pile;
        }

        var texte = Texte(cellule.Texte, 13.5, InterligneTexte);
        texte.Margin = marge;
        texte.VerticalAlignment = VerticalAlignment.Center;
        if (centre)
        {
            texte.TextAlignment = TextAlignment.Center;
            texte.FontWeight = FontWeights.Bold;
            texte.Foreground = Pinceau("TextStrong");
            // Des chiffres alignés sur une même largeur.
            texte.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
        }
        // The first column is sized to its content, and NoWrap makes it take the full width of its
        // text.
        if (premiere)
        {
            texte.TextWrapping = TextWrapping.NoWrap;
        }
        return texte;
    }

    /// <summary>
    /// Texte avec mise en valeur : ce qui est écrit **ainsi** passe en gras.
    /// </summary>
    private TextBlock Texte(string texte, double taille, double interligne)
    {
        var bloc = new TextBlock
        {
            FontSize = taille,
            LineHeight = interligne,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = Pinceau("TextMain"),
            TextWrapping = TextWrapping.Wrap,
        };
        // Text between pairs of marks sits at odd indexes. Example: "a **b** c" splits into "a ",
        // "b", " c", and only "b" is bold. An unmatched mark, as in "a **b", makes everything
        // after it bold.
        var morceaux = texte.Split("**");
        for (var i = 0; i < morceaux.Length; i++)
        {
            var run = new Run(morceaux[i]);
            if (i % 2 == 1)
            {
                run.FontWeight = FontWeights.Bold;
                run.Foreground = Pinceau("TextStrong");
            }
            bloc.Inlines.Add(run);
        }
        return bloc;
    }

    // --- Les images, lues en arrière-plan si elles ne sont pas en mémoire ---
    private Image Image(string nom, double cote, CancellationToken ct)
    {
        // Dans l'aperçu, les images viennent du dossier de la maquette.
        var chemin = App.IsPreview && App.PreviewWikiContenu is { } maquette
            ? Path.Combine(maquette, "images", nom)
            : WikiService.CheminImage(nom);
        // A cached image is set at once, so no load starts and the image does not flicker.
        var image = new Image
        {
            Width = cote,
            Height = cote,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Source = _iconesDuCache?.Invoke(chemin),
        };
        // Images are scaled down to between 26 and 60 px, where the default scaling shows jagged
        // edges.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        if (image.Source is null)
        {
            // Not awaited: the element is returned now and its Source is filled in whenever the
            // load completes.
            _ = PoserLImageAsync(image, chemin, ct);
        }
        return image;
    }

    private async Task PoserLImageAsync(Image cible, string chemin, CancellationToken ct)
    {
        if (_icones is null)
        {
            return;
        }
        try
        {
            // Assigned after the await, which resumes on the UI thread, since the await runs
            // without ConfigureAwait.
            cible.Source = await _icones(chemin, ct);
        }
        catch (OperationCanceledException)
        {
            // On a quitté la page : l'image reste simplement absente.
        }
    }

    private Brush Pinceau(string cle)
    {
        return Ressource<Brush>(cle);
    }

    // Les ressources du thème actif ; une clé manquante lève une exception.
    private T Ressource<T>(string cle) where T : class
    {
        // FindResource searches this element's tree and then the application resources, so a theme
        // change can provide different brushes.
        return (T)FindResource(cle);
    }

    /// <summary>
    /// Corpus holds the normalized search text computed once by Corpus.
    /// </summary>
    private sealed record Entree(ToggleButton Bouton, WikiPage Page, WikiRubrique Rubrique, string Corpus);

    /// <summary>
    /// Titre is the section header, hidden by Filtrer when none of its entries is visible.
    /// </summary>
    private sealed record GroupeDeLaListe(TextBlock Titre, List<Entree> Entrees);
}
