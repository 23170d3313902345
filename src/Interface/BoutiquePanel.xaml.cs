/*
 * Builds the store panel's home slides, category doors and category pages in code. Diapo assembles
 * one home slide from a DiapoAccueil and the catalogue. PoserPortes stacks one clickable door per
 * category. PoserRubrique hides the home, stops the slide rotation and fills the category page
 * with tiles: a flat grid, or titled grids through PoserSections when any article carries a server
 * section. Door clicks and category slide buttons call Ouvrir, while an offer slide's button
 * raises ArticleChoisi. PoserPortes and PoserRubrique read _catalogue once into a local and stop,
 * after clearing their containers, when it is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Boutique réécrite façon store : sous-barre catégories, accueil en diapos,
/// et une page par clic qui remplace brutalement l'accueil (portes nettes
/// maison, tuiles d'articles façon magasin du jeu).
/// </summary>
public partial class BoutiquePanel : UserControl
{
    /// <summary>
    /// Une diapositive de l'accueil : pack éditorial, tournante du jour ou
    /// week-end à -50%. Fond en filigrane, packs à gauche, textes à droite,
    /// compte à rebours et bouton dans la colonne d'action.
    /// </summary>
    private Grid Diapo(DiapoAccueil diapo, CatalogueBoutique catalogue)
    {
        // Two columns: the visual at a fixed width first, then the text panel taking the remaining
        // space.
        var grille = new Grid();
        var colonneVisuel = new ColumnDefinition { Width = new GridLength(LargeurVisuel) };
        grille.ColumnDefinitions.Add(colonneVisuel);
        // On each resize the visual gets the slide width minus LargeurTexteMin, clamped between
        // 160 and LargeurVisuel, so the text column keeps LargeurTexteMin until the visual reaches
        // its 160 floor.
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Largeurs fixes (prix, bouton) : quand la diapo se rétrécit le visuel
        // cède d'abord, puis c'est le prix qui passe sous le bouton.
        grille.SizeChanged += (_, e) => colonneVisuel.Width = new GridLength(
            Math.Clamp(e.NewSize.Width - LargeurTexteMin, 160, LargeurVisuel));

        // Only "offre" slides look up an article; if ArticleDe finds none, offre stays null and
        // the slide falls back to the pack thumbnails and to diapo.Titre.
        ArticleBoutique? offre = diapo.Genre == "offre"
            ? ArticleDe(diapo.Article) : null;
        var visuelFond = new Grid { ClipToBounds = true };
        if (!string.IsNullOrWhiteSpace(diapo.Fond))
        {
            // A background image is added only for a non-blank Fond; the mask keeps it fully
            // opaque over the left 70% of the width and fades it to transparent at the right edge.
            Image imageFond = ImageDistante(diapo.Fond)!;
            imageFond.Stretch = Stretch.UniformToFill; // rognée, jamais étirée
            // Le bord droit (les textes) tombe progressivement.
            imageFond.OpacityMask = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new GradientStop(Colors.Black, 0),
                    new GradientStop(Colors.Black, 0.7),
                    new GradientStop(Colors.Transparent, 1),
                },
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
            visuelFond.Children.Add(imageFond);
        }
        else
        {
            // Sans image : la lueur de marque, comme les portes de rubrique.
            visuelFond.Background = new RadialGradientBrush(
                System.Windows.Media.Color.FromArgb(64, 1, 130, 249),
                Colors.Transparent);
        }
        if (offre is not null)
        {
            // The banner is requested at 214 and wrapped in a DownOnly Viewbox, so it can shrink
            // to fit the column but is never scaled above that size.
            Image banniere = ImageDistante(offre.Vignette, 214)!;
            banniere.Effect = new DropShadowEffect
            {
                BlurRadius = 16,
                ShadowDepth = 7,
                Direction = 270,
                Opacity = 0.45,
            };
            visuelFond.Children.Add(new Viewbox
            {
                // Dézoomée pour ne rogner ni les oreilles ni les décos.
                StretchDirection = StretchDirection.DownOnly,
                Margin = new Thickness(MargeDiapo, 0, MargeDiapo, 0),
                Child = banniere,
            });
        }
        else
        {
            var packs = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Ids that ArticleDe cannot resolve are dropped by OfType before Take, so up to three
            // resolvable thumbnails still show even if earlier ids are unknown.
            foreach (ArticleBoutique article in diapo.Vignettes
                .Select(i => ArticleDe(i))
                .OfType<ArticleBoutique>()
                .Take(3))
            {
                // L'écart vit sur l'image.
                var vue = ImageDistante(article.Vignette, 104)!;
                // Only images after the first get a 12-unit left margin, so spacing appears
                // between images and never before the first.
                vue.Margin = new Thickness(packs.Children.Count == 0 ? 0 : 12, 0, 0, 0);
                vue.Effect = new DropShadowEffect
                {
                    BlurRadius = 12,
                    ShadowDepth = 6,
                    Direction = 270,
                    Opacity = 0.45,
                };
                packs.Children.Add(vue);
            }
            visuelFond.Children.Add(new Viewbox
            {
                StretchDirection = StretchDirection.DownOnly,
                Margin = new Thickness(MargeDiapo),
                Child = packs,
            });
        }
        // Added without a column setting, so the visual sits in column 0, under the fixed-width
        // visual column.
        grille.Children.Add(visuelFond);

        // Textes à droite, étroite colonne d'action (ruban, prix, bouton), un
        // séparateur fin entre les deux, et le reste est de l'air.
        var panneau = new Grid { Margin = new Thickness(MargeDiapo, 0, MargeDiapo, 0) };
        // Five columns: text (star), a MargeDiapo gap, the 1-unit separator, another gap, then the
        // fixed LargeurAction action column that holds the countdown and button.
        panneau.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panneau.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(MargeDiapo) });
        panneau.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        panneau.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(MargeDiapo) });
        panneau.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LargeurAction) });
        Grid.SetColumn(panneau, 1);
        grille.Children.Add(panneau);

        var separateur = new Border
        {
            Margin = new Thickness(0, EcartPacks, 0, EcartPacks),
        };
        // A resource reference rather than a fixed brush, so the separator follows a change of the
        // "Stroke" resource.
        separateur.SetResourceReference(Border.BackgroundProperty, "Stroke");
        Grid.SetColumn(separateur, 2);
        panneau.Children.Add(separateur);

        var textes = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        panneau.Children.Add(textes);
        // True for every genre except "tournante", including "offre" and "week_end".
        bool promoClair = diapo.Genre != "tournante";
        // For an offer, the slide title becomes the overline while the large title below shows the
        // article name; "week_end" and every other genre use localized overlines.
        string surtitre = diapo.Genre switch
        {
            "offre" => diapo.Titre,
            "week_end" => Loc.T("boutique.jeu.surtitre.weekend"),
            _ => Loc.T("boutique.jeu.surtitre.tournante"),
        };
        // Upper-cased with Formats.Culture; for non-tournante slides the s_promoClair brush set
        // just after replaces the colour requested here.
        var texteSurtitre = Texte(
            surtitre.ToUpper(Formats.Culture),
            promoClair ? "TextMuted" : "AccentLight", 11, FontWeights.ExtraBold, "FontBody", true);
        if (promoClair)
        {
            texteSurtitre.Foreground = s_promoClair;
        }
        textes.Children.Add(texteSurtitre);
        // Shows the offer's name when there is one, otherwise the slide title; both minimum sizes
        // are set to 14.
        NomEntier sousTitre = NomEntier.Creer(
            offre?.Nom ?? diapo.Titre, "TextStrong", 25, FontWeights.Bold,
            "FontDisplay");
        sousTitre.TailleMinSurUneLigne = 14;
        sousTitre.TailleMin = 14;
        sousTitre.Alignement = TextAlignment.Center;
        sousTitre.Margin = new Thickness(0, 4, 0, 0);
        textes.Children.Add(sousTitre);
        var ligneInfo = Texte("", "TextMuted", 13, null, "FontBody", true);
        ligneInfo.Margin = new Thickness(0, 4, 0, 0);
        // Offer: its type, then " · " and the effects summary in the Success colour only when that
        // summary is non-empty. "week_end": a fixed text. Any other genre: a text built from the
        // end date.
        if (offre is not null)
        {
            ligneInfo.Inlines.Add(new Run(TypeDe(offre, catalogue)));
            string effets = EffetsEnBref(offre, catalogue);
            if (effets is { Length: > 0 })
            {
                ligneInfo.Inlines.Add(new Run(" · " + effets)
                {
                    Foreground = (Brush)FindResource("Success"),
                });
            }
        }
        else if (diapo.Genre == "week_end")
        {
            ligneInfo.Text = Loc.T("boutique.jeu.weekend.sous");
        }
        else
        {
            // The end time is converted to the server zone and formatted "dddd", giving the full
            // weekday name in Formats.Culture.
            ligneInfo.Text = Loc.F("boutique.jeu.tournante.sous",
                HeureServeur.VersZone(diapo.FinUtc).ToString("dddd", Formats.Culture));
        }
        textes.Children.Add(ligneInfo);

        // Prix, barré si l'article est réduit.
        if (offre is not null)
        {
            // The struck-through price is passed only when the article is Reduit; otherwise null.
            StackPanel prix = PrixArticle(offre.Prix,
                offre.Reduit ? offre.PrixBarre : null, HauteurRuban,
                offre.PourcentAffiche, true);
            prix.Margin = new Thickness(0, 14, 0, 0);
            textes.Children.Add(prix);
        }
        else if (diapo.Genre == "week_end" && diapo.Pourcent is > 0)
        {
            // Reached only for "week_end" slides with no offer and a Pourcent above zero; a null
            // Pourcent fails the `is > 0` pattern, so no badge is shown.
            Border badge = Badge(diapo.Pourcent.Value, true, false);
            badge.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            badge.Margin = new Thickness(0, 14, 0, 0);
            textes.Children.Add(badge);
        }

        // Compte à rebours et action dans leur propre colonne, centrés.
        var actionBas = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actionBas, 4);
        panneau.Children.Add(actionBas);

        // The label and countdown appear only when Fin is positive; otherwise the action column
        // holds just the button.
        if (diapo.Fin > 0)
        {
            actionBas.Children.Add(Texte(
                diapo.LibelleFin, "TextMuted", 11.5, null, "FontBody", true));
            StackPanel decompte = Decompte(diapo.FinUtc, promoClair, true);
            decompte.Margin = new Thickness(0, 8, 0, EcartPacks);
            actionBas.Children.Add(decompte);
        }

        // "tournante" slides get the secondary style, and all others the primary. Label: "buy" for
        // an offer, otherwise the slide's Bouton text, or a default text when that is blank.
        var bouton = new Button
        {
            Style = (Style)FindResource(diapo.Genre == "tournante"
                ? "BoutonSecondaire" : "BoutonPrincipal"),
            Height = 40,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Content = offre is not null ? Loc.T("boutique.jeu.acheter")
                : string.IsNullOrWhiteSpace(diapo.Bouton)
                    ? Loc.T("boutique.jeu.voirselection") : diapo.Bouton,
        };
        // An offer click raises ArticleChoisi and stops there. Otherwise the button opens the
        // slide's category if Rubrique is set, and does nothing when it is not.
        bouton.Click += (_, _) =>
        {
            if (offre is not null)
            {
                ArticleChoisi?.Invoke(this, offre);
                return;
            }
            if (diapo.Rubrique is { } rubrique)
            {
                Ouvrir(rubrique);
            }
        };
        actionBas.Children.Add(bouton);

        return grille;
    }

    // ---- Portes des rubriques (accueil) --------------------------------

    /// <summary>Portes des rubriques de l'accueil, une par ligne.</summary>
    private void PoserPortes(List<int> rubriques)
    {
        // Children and rows are cleared on every call, so rebuilding does not stack new rows onto
        // old ones.
        Portes.Children.Clear();
        Portes.RowDefinitions.Clear();
        CatalogueBoutique? catalogue = _catalogue;
        if (catalogue is null)
        {
            return;
        }

        // Each category gets a star row, preceded by a fixed EcartPacks gap row from the second
        // one on. For n categories this gives 2n−1 rows.
        for (int i = 0; i < rubriques.Count; i++)
        {
            if (i > 0)
            {
                Portes.RowDefinitions.Add(new RowDefinition { Height = new GridLength(EcartPacks) });
            }
            Portes.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            int rubrique = rubriques[i];
            // An unknown category id yields an empty name rather than an exception.
            string nom = catalogue.Categories
                .FirstOrDefault(c => c.Id == rubrique)?.Nom ?? "";
            // Articles without a thumbnail are left out, so they feed neither the door images nor
            // the lots test below.
            List<ArticleBoutique> articles = catalogue.Articles
                .Where(a => a.Categorie == rubrique && !string.IsNullOrWhiteSpace(a.Vignette))
                .ToList();

            // The first door gets a stronger, more saturated glow than the ones below it.
            var lueur = i == 0
                ? System.Windows.Media.Color.FromArgb(82, 1, 130, 249)
                : System.Windows.Media.Color.FromArgb(66, 63, 160, 255);
            var carte = new Grid
            {
                Background = new RadialGradientBrush(lueur, Colors.Transparent)
                {
                    Center = new System.Windows.Point(0.18, 0.5),
                    GradientOrigin = new System.Windows.Point(0.18, 0.5),
                    RadiusX = 0.7,
                    RadiusY = 1.2,
                },
            };
            // Image column fixed at 112, text column taking the rest, chevron column sized to its
            // content.
            carte.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            carte.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            carte.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            carte.Children.Add(ImagesDeLaPorte(articles));

            var textes = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 6, 0),
            };
            textes.Children.Add(Texte(nom, "TextStrong", 18, FontWeights.Bold, "FontDisplay", false));
            // The "lots" line appears as soon as one article with a thumbnail in the category has
            // at least one lot.
            if (articles.Any(a => a.Lots.Count > 0))
            {
                textes.Children.Add(Texte(
                    Loc.T("boutique.jeu.porte.lots"), "TextMuted", 12.5, null, "FontBody", false));
            }
            Grid.SetColumn(textes, 1);
            carte.Children.Add(textes);

            var chevron = new System.Windows.Shapes.Path
            {
                Data = Icones.Geometrie(TraceChevron),
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                StrokeThickness = 2,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            chevron.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TextMuted");
            Grid.SetColumn(chevron, 2);
            carte.Children.Add(chevron);

            var bordure = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Child = carte,
                SnapsToDevicePixels = true,
            };
            bordure.SetResourceReference(Border.BackgroundProperty, "BgPanel");

            // rubrique is a local declared inside the loop, so each door's click handler captures
            // its own category id.
            Grid porte = CarteSurvolable(bordure, s_bordureRepos, 14, () => Ouvrir(rubrique),
                3);
            // The door goes into the star row just added. Example: for i = 1 the rows are star,
            // gap, star, so Count − 1 = 2.
            Grid.SetRow(porte, Portes.RowDefinitions.Count - 1);
            Portes.Children.Add(porte);
        }
    }

    /// <summary>Images de l'accueil de la porte : la première trône au-dessus.</summary>
    private FrameworkElement ImagesDeLaPorte(List<ArticleBoutique> articles)
    {
        var zone = new Canvas
        {
            Width = 104, // trois images larges, la première nette devant
            Height = 96,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };

        void Poser(ArticleBoutique article, double taille, double x, double y)
        {
            Image image = ImageDistante(article.Vignette, taille)!;
            image.Effect = new DropShadowEffect
            {
                BlurRadius = 10,
                ShadowDepth = 5,
                Direction = 270,
                Opacity = 0.45,
            };
            Canvas.SetLeft(image, x);
            Canvas.SetTop(image, y);
            zone.Children.Add(image);
        }

        // With three or more articles, the second and third are drawn small at the bottom, and the
        // first is added last at 70, so it renders in front. With one or two, only the first is
        // shown at 92. With none, the canvas stays empty.
        if (articles.Count >= 3)
        {
            Poser(articles[1], HauteurBandeCadeau, 0, 32);
            Poser(articles[2], HauteurBandeCadeau, 44, 32);
            Poser(articles[0], 70, 17, 2);
        }
        else if (articles.Count > 0)
        {
            Poser(articles[0], 92, 6, 2);
        }
        return zone;
    }

    // ---- Rubrique (remplace tout, comme le jeu) ------------------------

    private void PoserRubrique(int rubrique)
    {
        // The category page replaces the home outright, and the slide rotation is stopped while
        // the home is hidden.
        AccueilJeu.Visibility = Visibility.Collapsed;
        RubriqueJeu.Visibility = Visibility.Visible;
        _rotationDiapos?.Stop();

        // Cleared before the catalogue check, so a null catalogue leaves an empty page with no
        // title.
        RubriqueEntete.Children.Clear();
        Articles.Children.Clear();
        CatalogueBoutique? catalogue = _catalogue;
        if (catalogue is null)
        {
            return;
        }

        string nom = catalogue.Categories
            .FirstOrDefault(c => c.Id == rubrique)?.Nom ?? "";
        var titre = Texte(nom, "TextStrong", 21, FontWeights.Bold, "FontDisplay", false);
        titre.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        titre.VerticalAlignment = VerticalAlignment.Center;
        titre.Margin = new Thickness(0, 0, 14, 0);
        RubriqueEntete.Children.Add(titre);

        // Pastilles de décompte de la rubrique (week-end ou produit offert).
        DiapoAccueil? weekEnd = catalogue.WeekEnd(rubrique);
        // A week-end pill, with its percentage, is shown when the category has one. At most one
        // more pill follows: the category's tournante, or else its rotation.
        if (weekEnd is not null)
        {
            RubriqueEntete.Children.Add(PuceDecompte(weekEnd.LibelleFin, weekEnd.FinUtc, true, weekEnd.Pourcent));
        }
        DiapoAccueil? tournante = catalogue.Tournante(rubrique);
        if (tournante is not null)
        {
            RubriqueEntete.Children.Add(PuceDecompte(tournante.LibelleFin, tournante.FinUtc, false, null));
        }
        else if (catalogue.Rotation(rubrique) is { } promoRubrique)
        {
            RubriqueEntete.Children.Add(
                PuceDecompte(promoRubrique.LibelleFin, promoRubrique.FinUtc, false, null));
        }

        List<ArticleBoutique> articles = catalogue.Articles
            .Where(a => a.Categorie == rubrique).ToList();

        // Sections pilotées par le serveur : une grille par section. Sans
        // sections, la grille habituelle reste.
        bool serveurClasse = articles.Any(a => !string.IsNullOrEmpty(a.Section));
        // A single article with a section is enough to switch the whole category to the sectioned
        // layout; articles without a section are grouped under an empty title.
        if (serveurClasse)
        {
            PoserSections(articles);
            return;
        }
        // PoserSections replaces the scroll content with its own panel, so the flat layout clears
        // the section grids and puts Articles back as content.
        _grillesSections.Clear();
        if (!ReferenceEquals(DefilementArticles.Content, Articles))
        {
            DefilementArticles.Content = Articles;
        }
        foreach (ArticleBoutique article in articles)
        {
            FrameworkElement tuile = Tuile(article, 128, 2);
            tuile.Margin = new Thickness(0, 0, EcartPacks, EcartPacks);
            Articles.Children.Add(tuile);
        }
    }

    /// <summary>Articles classés par zones serveur, grille par section.</summary>
    private void PoserSections(List<ArticleBoutique> articles)
    {
        // The new panel copies Articles' margin, and each grid its column count, so the sectioned
        // layout lines up with the flat one.
        _grillesSections.Clear();
        var contenu = new StackPanel
        {
            Margin = Articles.Margin,
            VerticalAlignment = VerticalAlignment.Top,
        };
        UniformGrid? grille = null;
        string? sectionCourante = null;
        foreach (ArticleBoutique article in articles)
        {
            // A new title and grid start whenever the section differs from the previous article's,
            // so non-adjacent runs repeat. Example: sections A, B, A give three titles. Two null
            // sections compare equal.
            if (grille is null || !string.Equals(article.Section, sectionCourante))
            {
                sectionCourante = article.Section;
                contenu.Children.Add(TitreSection(
                    sectionCourante ?? "", premier: grille is null));
                grille = new UniformGrid
                {
                    Columns = Articles.Columns,
                    VerticalAlignment = VerticalAlignment.Top,
                };
                // Each grid is recorded in _grillesSections, which PoserRubrique clears again when
                // it uses the flat layout.
                _grillesSections.Add(grille);
                contenu.Children.Add(grille);
            }
            FrameworkElement tuile = Tuile(article, 128, 2);
            tuile.Margin = new Thickness(0, 0, EcartPacks, EcartPacks);
            grille.Children.Add(tuile);
        }
        DefilementArticles.Content = contenu;
    }

    /// <summary>Titre de zone : police de marque et filet fin jusqu'au bord.</summary>
    private FrameworkElement TitreSection(string titre, bool premier)
    {
        // The right margin equals the tiles' right margin (EcartPacks), so the rule ends where the
        // tiles end.
        var ligne = new Grid
        {
            Margin = new Thickness(0, premier ? 0 : 6, EcartPacks, 10),
        };
        ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var libelle = Texte(titre, "TextStrong", 15, FontWeights.Bold, "FontDisplay", false);
        libelle.VerticalAlignment = VerticalAlignment.Center;
        ligne.Children.Add(libelle);
        // Placed in the star column and stretched horizontally, so the 1-unit rule runs from the
        // title to the right edge.
        var filet = new Border
        {
            Height = 1,
            Margin = new Thickness(EcartPacks, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        filet.SetResourceReference(Border.BackgroundProperty, "Stroke");
        Grid.SetColumn(filet, 1);
        ligne.Children.Add(filet);
        return ligne;
    }
}
