/*
 * Builds the launcher's shop showcase from a catalogue. PoserCatalogue stores the catalogue and
 * settles which category and slide are current. PoserLaVitrine then rebuilds the category rail and
 * either the home view or one category. The home view stacks a hero of tabbed slides, up to two
 * category doors and a grid of tiles. The fields _catalogue, _categorie and _diapo, the card map
 * _cartes and the list _decomptes are shared across these calls. Category buttons go through
 * Ouvrir, while slide tabs only set _diapo and redraw the hero.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using GameLauncher.Core;
using Path = System.Windows.Shapes.Path;

namespace GameLauncher.Ui;

public partial class BoutiquePanel : UserControl
{
    private void PoserCatalogue(CatalogueBoutique catalogue)
    {
        PreparerLaVitrine();
        _catalogue = catalogue;
        MessageJeu.Visibility = Visibility.Collapsed;
        // Catégorie devenue fausse (catalogue refait) → l’accueil ; bancs : les rubriques choisies à la main.
        if (_categorie != CategorieALaUne && catalogue.Categories.All(c => c.Id != _categorie))
            _categorie = CategorieALaUne;
        // If the home view would show neither tiles nor slides, the category with the lowest Ordre
        // opens instead; with no categories at all the view stays on home.
        if (_categorie == CategorieALaUne && CasesDeLAccueil().Count == 0 && Diapos().Count == 0)
            _categorie = catalogue.Categories.OrderBy(c => c.Ordre).FirstOrDefault()?.Id ?? CategorieALaUne;
        // These overrides run in order, so the category of the App.BancArticle article wins over
        // the earlier choices, and in preview App.PreviewRubrique wins over that.
        if (App.BancArticle is int bancId &&
            catalogue.Articles.FirstOrDefault(a => a.Id == bancId) is ArticleBoutique banc)
            _categorie = banc.Categorie;
        if (App.IsPreview && App.PreviewRubrique is int rubriqueDuBanc &&
            catalogue.Categories.Any(c => c.Id == rubriqueDuBanc))
            _categorie = rubriqueDuBanc;
        // The upper bound never drops below zero: PreviewDiapo 5 with 3 slides gives 2, and with
        // no slides it gives 0.
        if (App.IsPreview && App.PreviewDiapo is int diapoDuBanc)
            _diapo = Math.Clamp(diapoDuBanc, 0, Math.Max(0, Diapos().Count - 1));
        // Catches an index left over from a previous catalogue that had more slides.
        if (_diapo >= Diapos().Count)
            _diapo = 0;
        // Must come after every adjustment of _categorie, because both the checked rail button and
        // the view that gets drawn read it.
        PoserLaVitrine();
        if (catalogue.Articles.Count == 0)
            Message(MessageJeu, Loc.T("boutique.jeu.vide"));
        // ApplicationIdle priority runs after pending layout work, so the cards that
        // PoserLaVitrine registers in _cartes exist when this looks one up.
        if (App.BancArticle is int articleDuBanc)
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => MontrerInfobulleDeBanc(articleDuBanc));
    }

    private void MontrerInfobulleDeBanc(int articleId)
    {
        // Quietly does nothing when there is no catalogue, when the article has no card in the
        // current view, or when the id is not in the catalogue.
        if (_catalogue is not { } catalogue || !_cartes.TryGetValue(articleId, out var carte)
            || catalogue.Articles.FirstOrDefault(a => a.Id == articleId) is not { } article)
            return;
        carte.BringIntoView();
        // With App.BancConfirmer the article is reported through ArticleChoisi instead of getting
        // a tooltip.
        if (App.BancConfirmer)
        {
            ArticleChoisi?.Invoke(this, article);
            return;
        }
        // A second idle deferral places the tooltip after BringIntoView has been processed. The
        // content is passed as a lambda, so it is only built when the tooltip asks for it.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
            _infobulle.MontrerSur(carte, () => InfobulleObjet.Contenu(article, catalogue), article));
    }

    /// <summary>Pose toute la vitrine : l’accueil, ou la rubrique choisie.</summary>
    private void PoserLaVitrine()
    {
        // The card map and countdown list are emptied before any element is rebuilt, and any open
        // tooltip is closed.
        _decomptes.Clear();
        _cartes.Clear();
        _infobulle.Fermer();
        _generationArticles++;
        PoserCategories();
        // A null category and CategorieALaUne both mean the home view.
        if (_categorie is null or CategorieALaUne)
            PoserAccueil();
        else
            PoserRubrique(_categorie.Value);
        ReglerLesMinuteurs();
    }

    /// <summary>Une diapo « offre » dont l’article manque au catalogue ne s’affiche pas.</summary>
    private List<DiapoAccueil> Diapos() =>
        _catalogue?.Accueil?.Diapos.Where(d => d.Genre != "offre" || ArticleDe(d.Article) is not null).ToList()
        ?? new();

    /// <summary>
    /// Returns null both for a null id and for an id with no matching article.
    /// </summary>
    private ArticleBoutique? ArticleDe(int? id) =>
        id is int i ? _catalogue?.Articles.FirstOrDefault(a => a.Id == i) : null;

    /// <summary>Les cases de l’accueil, puis les cases en plus (à défaut, les articles en vedette) : sans doublon, huit au plus.</summary>
    private List<ArticleBoutique> CasesDeLAccueil()
    {
        // Uses the Accueil lists whenever Accueil exists, even if both lists are empty; featured
        // articles only fill in when there is no Accueil.
        var cat = _catalogue;
        if (cat is null)
            return new();
        var a = cat.Accueil;
        var ids = (a != null
            ? a.Cases.Concat(a.CasesEnPlus)
            : cat.Articles.Where(x => x.Vedette).Select(x => x.Id)).ToList();
        // Distinct keeps first occurrences in order, and unknown ids are dropped. Cases [3,5] with
        // CasesEnPlus [5,9,42], where 42 is absent, gives 3, 5, 9 before the CasesMax cap.
        return ids.Distinct().Select(i => ArticleDe(i)).OfType<ArticleBoutique>().Take(CasesMax).ToList();
    }

    /// <summary>
    /// Only the first slide of genre "week_end" counts.
    /// </summary>
    private DiapoAccueil? WeekEnd() => Diapos().FirstOrDefault(d => d.Genre == "week_end");

    private void PoserCategories()
    {
        Categories.Children.Clear();
        if (_catalogue is null)
            return;
        // Home always comes first in the rail and never carries an image or a discount.
        Categories.Children.Add(BoutonCategorie(CategorieALaUne, Loc.T("boutique.jeu.accueil"), null, TraceAccueil));
        var week = WeekEnd();
        foreach (var categorie in _catalogue.Categories.OrderBy(c => c.Ordre))
        {
            // The first article of the category that has a thumbnail lends its picture to the
            // button.
            var photo = _catalogue.Articles.FirstOrDefault(a => a.Categorie == categorie.Id && !string.IsNullOrWhiteSpace(a.Vignette));
            // Only the category named by the weekend slide's Rubrique receives its Pourcent.
            Categories.Children.Add(BoutonCategorie(categorie.Id, categorie.Nom, photo?.Vignette, Icones.PourCategorie(categorie.Id, categorie.Nom),
                week?.Rubrique == categorie.Id ? week.Pourcent : null));
        }
    }

    /// <summary>Bouton du rail : une puce 22×22 (trace, ou image si la rubrique en a une), le nom, et le pourcentage du week-end s’il y en a un.</summary>
    private ToggleButton BoutonCategorie(int id, string nom, string? image, string trace, int? remise = null)
    {
        var contenu = new DockPanel { LastChildFill = true };
        Grid puce = new()          // 22×22
        {
            Width = 22, Height = 22, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        Path trait = new()
        {
            Style = (Style)FindResource("TraitIcone"),
            Data = Icones.Geometrie(trace),
            Width = 15,
            Height = 15,
            StrokeThickness = 1.6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        puce.Children.Add(trait);
        // Added after the stroke icon, so in the Grid the image is drawn on top of it.
        if (!string.IsNullOrWhiteSpace(image))
            puce.Children.Add(ImageDistante(image!, 22, trait));
        DockPanel.SetDock(puce, Dock.Left);
        contenu.Children.Add(puce);
        // le pourcentage de la rubrique en promotion ce week-end
        if (remise is int pourcent && pourcent > 0)
        {
            var pastille = Badge(pourcent, false, true);
            pastille.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(pastille, Dock.Right);
            contenu.Children.Add(pastille);
        }
        // Added last so that LastChildFill gives the name the width left between the chip and the
        // badge, trimmed with an ellipsis when too long.
        contenu.Children.Add(new TextBlock
        {
            Text = nom,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The home button is also checked when no category is set.
        ToggleButton bouton = new()
        {
            Style = (Style)FindResource("CategorieBouton"),
            Content = contenu,
            IsChecked = id == _categorie || (id == CategorieALaUne && _categorie is null),
            ToolTip = nom,
        };
        // Each handler captures its own id.
        bouton.Click += (_, _) => Ouvrir(id);
        return bouton;
    }

    /// <summary>Choisit la vue (-1 = accueil) ; une rubrique s’ouvre tout en haut.</summary>
    private void Ouvrir(int id)
    {
        // Opening the category that is already open still rebuilds the whole showcase.
        _categorie = id;
        PoserLaVitrine();
        // Home keeps its scroll position; only a category jumps back to the top.
        if (id != CategorieALaUne)
            DefilementArticles.ScrollToTop();
        Mesures?.Categorie(id);
    }

    /// <summary>L’accueil : les diapos en hero, deux portes de rubrique au plus, puis les cases.</summary>
    private void PoserAccueil()
    {
        AccueilJeu.Visibility = Visibility.Visible;
        RubriqueJeu.Visibility = Visibility.Collapsed;
        var diapos = Diapos();
        // Doors are kept only for categories that have at least one article, and then only the
        // first two: doors [4,7,9], with 7 empty, give 4 and 9.
        var portes = (_catalogue?.Accueil?.Portes ?? new())
            .Where(r => _catalogue!.Articles.Any(a => a.Categorie == r)).Take(2).ToList();
        var haut = diapos.Count > 0 || portes.Count > 0;
        HautAccueil.Visibility = haut ? Visibility.Visible : Visibility.Collapsed;
        // The upper block takes the star-sized row when it has content, otherwise the row shrinks
        // to Auto.
        RangeeHero.Height = haut ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        Hero.Visibility = diapos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // No doors gives width 0. Doors without slides take the whole width. Doors next to the
        // hero get a fixed 300.
        ColonnePortes.Width = portes.Count == 0 ? new GridLength(0) : diapos.Count == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(300);
        Portes.Margin = new Thickness(diapos.Count > 0 ? 14 : 0, 0, 0, 0);
        if (diapos.Count > 0)
            PoserHero();
        PoserPortes(portes);
        Cases.Children.Clear();
        var prevue = CasesDeLAccueil();
        TitreCases.Visibility = prevue.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Seven or more tiles switch to eight narrower columns with smaller tiles; six or fewer
        // use six columns.
        Cases.Columns = prevue.Count > 6 ? 8 : 6;
        bool serree = Cases.Columns > 6;
        foreach (var article in prevue)
        {
            var carte = serree ? Tuile(article, 104, 3) : Tuile(article, 118, 2);
            carte.Margin = new Thickness(0, 4, EcartPacks, 0);
            Cases.Children.Add(carte);
        }
        // Pads with empty borders up to the column count: 4 tiles in 6 columns get 2 fillers, 7
        // tiles in 8 get 1.
        for (int i = prevue.Count; i < Cases.Columns; i++)
            Cases.Children.Add(new Border());
    }

    private void PoserHero()
    {
        var diapos = Diapos();
        if (diapos.Count == 0 || _catalogue is not { } cat)
            return;
        // Tab clicks and catalogue changes can leave _diapo out of range, so it is clamped again
        // here.
        _diapo = Math.Clamp(_diapo, 0, diapos.Count - 1);
        // Only the hero's countdowns are dropped, since only the hero is rebuilt; the tile
        // countdowns stay.
        _decomptes.RemoveAll(d => d.Target is DecompteHero);
        Grid bloc = new();
        bloc.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
        bloc.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Border bande = new() { BorderThickness = new Thickness(0, 0, 0, 1) };
        bande.SetResourceReference(Border.BorderBrushProperty, "Stroke");
        // One row with one tab per slide, so the tabs share the width equally.
        UniformGrid onglets = new() { Rows = 1, Columns = diapos.Count };
        bande.Child = onglets;
        for (int k = 0; k < diapos.Count; k++)
            onglets.Children.Add(OngletDiapo(diapos[k], k));
        bloc.Children.Add(bande);
        var diapo = diapos[_diapo];
        var actu = Diapo(diapo, cat);
        Grid.SetRow(actu, 1);
        bloc.Children.Add(actu);
        if (Anime)
            actu.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(380)));
        Hero.Child = bloc;
        if (_rotationDiapos is { IsEnabled: true })
        {
            _rotationDiapos.Stop();                 // un clic relance la durée plutôt que d’empiler les virages
            _rotationDiapos.Start();
        }
    }

    /// <summary>Un onglet de diapo : un point ambre hors tournante, un trait vertical entre deux onglets, et sous l’actif un soulignement qui s’étire pendant la rotation.</summary>
    private FrameworkElement OngletDiapo(DiapoAccueil diapo, int rang)
    {
        // Active state comes from _diapo at build time, which is why every tab click rebuilds the
        // hero.
        bool actif = rang == _diapo;
        var contenu = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 16, 0),
        };
        contenu.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        contenu.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Every genre except "tournante" gets the amber dot.
        if (diapo.Genre != "tournante")
            contenu.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = s_promo, Margin = new Thickness(0, 1, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        var texte = Texte(diapo.Onglet, actif ? "TextStrong" : "TextMuted", 12.5, FontWeights.SemiBold, "FontBody", false);
        texte.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(texte, 1);
        contenu.Children.Add(texte);
        Grid onglet = new()
        {
            Background = Brushes.Transparent,           // toute la zone reste cliquable
            Cursor = Cursors.Hand,
        };
        onglet.Children.Add(contenu);
        // The first tab has no separator, so lines only appear between tabs.
        if (rang > 0)
        {
            Border separateur = new() { Width = 1, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 13, 0, 13) };
            separateur.SetResourceReference(Border.BackgroundProperty, "Stroke");
            onglet.Children.Add(separateur);
        }
        if (actif)
        {
            Border trait = new() { Height = 2, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(16, 0, 16, -1) };
            trait.SetResourceReference(Border.BackgroundProperty, "StrokeStrong");
            // The origin at the left edge makes the fill grow rightward as ScaleX goes from 0 to
            // 1.
            Border rempli = new() { RenderTransformOrigin = new Point(0, 0.5) };
            rempli.SetResourceReference(Border.BackgroundProperty, "AccentLight");
            ScaleTransform echelle = new(1, 1);
            rempli.RenderTransform = echelle;
            trait.Child = rempli;
            onglet.Children.Add(trait);
            // The stretch lasts DureeDiapo, so it fills as the rotation's turn comes due; without
            // rotation or animation the underline stays full at scale 1.
            if (Tourne() && Anime)
                echelle.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0, 1, DureeDiapo));
        }
        else
        {
            // Hover highlighting applies only to inactive tabs, since the active one is already
            // drawn in the strong colour.
            onglet.MouseEnter += (_, _) => texte.SetResourceReference(TextBlock.ForegroundProperty, "TextStrong");
            onglet.MouseLeave += (_, _) => texte.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        }
        onglet.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the event handled stops it from bubbling. Clicking the active tab still
            // rebuilds the hero and restarts the rotation timer.
            e.Handled = true;
            _diapo = rang;
            PoserHero();
        };
        return onglet;
    }
}
