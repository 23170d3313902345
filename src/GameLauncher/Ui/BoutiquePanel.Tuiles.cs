using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using GameLauncher.Core;

namespace GameLauncher.Ui;

public partial class BoutiquePanel
{
    /// <summary>Une puce arrondie « libellé + chrono » : la remise en pastille si elle existe, sinon
    /// une icône (horloge pour une promo, rotation sinon). Le chrono est décompté avec les autres.</summary>
    private Border PuceDecompte(string libelle, DateTime finUtc, bool promo, int? remise)
    {
        var ligne = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // A null, zero or negative discount falls back to the icon. The left padding chosen below
        // follows the same test, so the two must stay in step.
        if (remise is > 0)
        {
            var badge = Badge(remise.Value, false, true);
            badge.Margin = new Thickness(0, 0, 8, 0);
            ligne.Children.Add(badge);
        }
        else
        {
            var icone = new System.Windows.Shapes.Path
            {
                Data = Icones.Geometrie(promo ? TraceHorloge : TraceRotation),
                Width = 13,
                Height = 13,
                Stretch = System.Windows.Media.Stretch.Uniform,
                StrokeThickness = 1.7,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            // A resource reference rather than a fixed brush, so the icon picks up a theme change
            // without being rebuilt.
            icone.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TextMuted");
            ligne.Children.Add(icone);
        }

        // The resource key only applies outside a promo. For a promo, the local Foreground set
        // just below takes precedence over it.
        var texte = Texte(libelle + " ", promo ? "TextStrong" : "TextMain", EcartPacks, FontWeights.SemiBold, "FontBody", false);
        texte.VerticalAlignment = VerticalAlignment.Center;
        if (promo)
        {
            texte.Foreground = s_promoClair;
        }

        ligne.Children.Add(texte);

        var chrono = Texte(TexteDecompte(finUtc), "TextStrong", EcartPacks, FontWeights.Bold, "FontBody", false);
        chrono.VerticalAlignment = VerticalAlignment.Center;
        // Tabular digits keep every digit the same width, so the chip does not shift its
        // neighbours on each tick.
        chrono.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
        ligne.Children.Add(chrono);
        // The closure holds the TextBlock and the end date. Each tick recomputes the text from the
        // clock, so the displayed time never drifts from it.
        _decomptes.Add(delegate { chrono.Text = TexteDecompte(finUtc); });

        // Height = MargeDiapo. The left padding is 4 next to a discount badge, which already has
        // its own padding, and 11 next to an icon.
        var puce = new Border
        {
            Height = MargeDiapo,
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(remise is > 0 ? 4 : 11, 0, EcartPacks, 0),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = ligne,
        };
        // A promo chip uses the fixed promo brushes. Otherwise it uses theme resources, which
        // follow a theme change.
        if (promo)
        {
            puce.Background = s_promoFond;
            puce.BorderBrush = s_promoBord;
        }
        else
        {
            puce.SetResourceReference(Border.BackgroundProperty, "BgElevated");
            puce.SetResourceReference(Border.BorderBrushProperty, "Stroke");
        }

        return puce;
    }

    /// <summary>Une tuile d'article : couverture, badge de remise, nom, chrono ou type, prix ; la
    /// carte est cliquable et porte l'info-bulle de l'objet.</summary>
    private FrameworkElement Tuile(ArticleBoutique article, double hauteurImage, int lignesNom = 2)
    {
        // Captured once. The tooltip lambda below reads this snapshot, not whatever _catalogue
        // holds when the tooltip opens.
        var catalogue = _catalogue;
        // La couverture a sa hauteur (hauteurImage), le contenu posé en dessous garde la sienne.
        var contenu = new Grid();
        // Row 0 is fixed at hauteurImage so every tile's cover lines up. Row 1 sizes to its text.
        contenu.RowDefinitions.Add(new RowDefinition { Height = new GridLength(hauteurImage) });
        contenu.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Le visuel : fond radial, plus clair au centre.
        var image = new Border
        {
            CornerRadius = new CornerRadius(11, 11, 0, 0),
            Background = new RadialGradientBrush(
                Color.FromRgb(0x2A, 0x2A, 0x31), Color.FromRgb(0x1B, 0x1B, 0x20))
            {
                Center = new Point(0.5, 0.46), GradientOrigin = new Point(0.5, 0.46), RadiusX = 0.68, RadiusY = 0.68,
            },
            Child = ImageAvecRepli(article, hauteurImage - 14),
        };

        // The image lands in row 0 by default. The inner square is hauteurImage - 14, e.g. 146 for
        // a 160 cover, leaving 7 px of room on each side.
        contenu.Children.Add(image);

        // Badge de remise, en surimpression dans l'angle haut-gauche de l'image.
        if (article.Reduit && article.PourcentAffiche > 0)
        {
            // Added after the image in the same cell, so it draws on top of it, inset 8 px from
            // the top-left corner.
            var badge = Badge(article.PourcentAffiche);
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            badge.VerticalAlignment = VerticalAlignment.Top;
            badge.Margin = new Thickness(8, 8, 0, 0);
            contenu.Children.Add(badge);
        }

        var infos = new StackPanel { Margin = new Thickness(11, 9, 11, 11) };
        Grid.SetRow(infos, 1);
        contenu.Children.Add(infos);
        var nomTexte = NomEntier.Creer(article.Nom, "TextStrong", 13, FontWeights.SemiBold, "FontDisplay");
        nomTexte.LignesMax = lignesNom;
        nomTexte.LignesReservees = lignesNom;
        nomTexte.TailleMinSurUneLigne = 11;
        nomTexte.TailleSurPlusieursLignes = EcartPacks;
        nomTexte.TailleMin = 11;
        nomTexte.Alignement = TextAlignment.Center;

        // Only a dated promo gets a countdown. An article without FinPromo shows its type line
        // instead.
        if (article.FinPromo is { } fin)
        {
            // Une promo datée : le pied du nom devient le chronomètre du temps qui reste.
            var chrono = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Height = 17,
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            var icone = new System.Windows.Shapes.Path
            {
                Data = Icones.Geometrie(TraceHorloge),
                Width = EcartPacks,
                Height = EcartPacks,
                Stretch = System.Windows.Media.Stretch.Uniform,
                StrokeThickness = 1.8,
                Stroke = s_promoClair,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            chrono.Children.Add(icone);
            var texteDecompte = Texte(TexteDecompte(fin), "TextMuted", 11.5, FontWeights.SemiBold, "FontBody", false);
            texteDecompte.Foreground = s_promoClair;
            texteDecompte.VerticalAlignment = VerticalAlignment.Center;
            texteDecompte.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
            chrono.Children.Add(texteDecompte);
            // Registered like the chip's countdown: each tick rewrites this text from the
            // remaining time.
            _decomptes.Add(delegate { texteDecompte.Text = TexteDecompte(fin); });

            nomTexte.Pied = chrono;
        }
        else
        {
            // Pas de chrono : la ligne « type » en TextFaint 11.5px, qui peut céder sa place au nom.
            var type = Texte(catalogue is null ? "" : TypeDe(article, catalogue), "TextFaint", 11.5, null, "FontBody", true);
            type.Height = 17;
            nomTexte.Pied = type;
            nomTexte.PiedCedable = true;
        }

        infos.Children.Add(nomTexte);

        // Prix centré sur la largeur de la carte.
        var prix = PrixArticle(article.Prix, article.Reduit ? article.PrixBarre : null, 13.5, 0, centre: true);
        prix.Margin = new Thickness(0, 4, 0, 0);
        infos.Children.Add(prix);

        var carte = new Border
        {
            CornerRadius = new CornerRadius(EcartPacks),
            BorderThickness = new Thickness(1),
        };
        // Snapping keeps the 1 px border crisp at fractional positions.
        carte.SnapsToDevicePixels = true;
        carte.Child = contenu;
        carte.SetResourceReference(Border.BackgroundProperty, "BgPanel");

        // Les articles du jour portent un cadre rosé, les autres le trait neutre.
        var cliquable = CarteSurvolable(carte, article.Origine == "jour" ? Color.FromArgb(0x61, 0xF0, 0x50, 0x3A) : s_bordureRepos, EcartPacks, () => ArticleChoisi?.Invoke(this, article), 3);
        // Without a catalogue there is nothing to build the tooltip from, so none is attached.
        if (catalogue is not null)
        {
            _infobulle.Attacher(cliquable, () => InfobulleObjet.Contenu(article, catalogue), article);
        }

        // Keyed by article Id. A second tile for the same Id replaces the first in the map.
        _cartes[article.Id] = cliquable;
        return cliquable;
    }

    /// <summary>L'image d'un article portée par une vignette distante, avec son initiale en repli ;
    /// le repli disparaît une fois la vignette chargée.</summary>
    /// <param name="taille">Le côté du carré, calé au centre, où l'image est posée.</param>
    private FrameworkElement ImageAvecRepli(ArticleBoutique article, double taille)
    {
        // The fallback is the first character of the trimmed name, upper-cased in Formats.Culture.
        // A blank name gives an empty fallback. Font size is 30 % of the side, e.g. 60 for a 200
        // square.
        var repli = Texte(string.IsNullOrWhiteSpace(article.Nom) ? "" : article.Nom.Trim().Substring(0, 1).ToUpper(Formats.Culture), "TextFaint", taille * 0.3, FontWeights.Bold, "FontDisplay", true);
        repli.VerticalAlignment = VerticalAlignment.Center;
        var socle = new Grid { Width = taille, Height = taille, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        socle.Children.Add(repli);
        if (!string.IsNullOrWhiteSpace(article.Vignette))
        {
            // Added after the fallback so it stacks above it. The fallback is collapsed only once
            // a thumbnail actually arrives.
            socle.Children.Add(ImageDistante(article.Vignette, taille, repli));
        }

        return socle;
    }

    /// <summary>Une image dont la source arrive du service en arrière-plan ; <c>repli</c> est masqué
    /// quand elle est posée.</summary>
    private Image ImageDistante(string relatif, double? taille = null, UIElement? repli = null)
    {
        var image = new Image
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (taille is { } cote)
        {
            image.Width = cote;
            image.Height = cote;
        }

        // High-quality scaling because thumbnails are usually drawn at a size other than their
        // native one.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        // Without a service or a path the image stays empty, and any fallback stays visible.
        if (_service is not null && !string.IsNullOrWhiteSpace(relatif))
        {
            // Fire-and-forget. The current generation is captured now so a late result can be
            // recognised as stale.
            _ = ChargerImageAsync(image, relatif, repli, _generationArticles);
        }

        return image;
    }

    private async Task ChargerImageAsync(Image image, string relatif, UIElement? repli, int generation)
    {
        // Control returns here on the captured context, so the image and fallback are updated from
        // the thread that started the load.
        var source = await _service!.VignetteAsync(relatif);
        // Un chargement lancé avant la dernière reconstruction des articles n'a plus où se poser.
        if (source is null || generation != _generationArticles)
        {
            return;
        }

        image.Source = source;
        if (repli is not null)
        {
            repli.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Une pastille de remise <c>-12%</c> (<c>.badge</c> sur le site), en taille normale,
    /// grande (<c>grand</c>) ou petite (<c>petit</c>).</summary>
    private Border Badge(int pourcent, bool grand = false, bool petit = false)
    {
        // `grand` wins over `petit` when both are true: 15, then 10.5, then 11.5 px.
        var texte = Texte(Loc.F("boutique.jeu.remise", pourcent), "TextStrong", grand ? 15 : petit ? 10.5 : 11.5, FontWeights.ExtraBold, "FontDisplay", false);
        texte.Foreground = Brushes.White;
        texte.TextTrimming = TextTrimming.None;
        texte.HorizontalAlignment = HorizontalAlignment.Center;
        texte.VerticalAlignment = VerticalAlignment.Center;
        // The badge ignores hit-testing, so clicks on it reach the card underneath.
        return new Border
        {
            Background = s_promo,
            CornerRadius = new CornerRadius(grand ? 7 : 6),
            Padding = grand ? new Thickness(9, 2, 9, 3) : new Thickness(petit ? 6 : 7, 1, petit ? 6 : 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false,
            Child = texte,
        };
    }

    /// <summary><c>prix</c> en Ogrines, précédé de l'ancien prix <c>barre</c> barré s'il est plus
    /// élevé, et d'une pastille <c>badge</c> en pourcent s'il y a un ancien prix. Un badge à 0 n'est
    /// pas affiché.
    /// </summary>
    public StackPanel PrixArticle(long prix, long? barre, double taille, int badge, bool centre = false)
    {
        var ligne = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = centre ? HorizontalAlignment.Center : HorizontalAlignment.Left };

        // The pastille needs an old price but not a higher one. With barre <= prix it can appear
        // without a struck-through price.
        if (badge > 0 && barre is not null)
        {
            var p = Badge(badge, taille >= 20);
            p.Margin = new Thickness(0, 0, 10, 0);
            ligne.Children.Add(p);
        }

        // The old price is struck through only when it is strictly above the current price.
        if (barre is { } b && b > prix)
        {
            // The old price shrinks relative to the main price: 13.5 gives round(11.475) = 11, and
            // 24 gives round(13.92) = 14.
            var ancien = Texte(Formats.Nombre(b), "TextMuted", Math.Round(taille * (taille >= 20 ? 0.58 : 0.85)), FontWeights.Medium, "FontBody", false);
            ancien.Foreground = s_ancien;
            // The strike thickness is in pixels, 2 for large prices and 1.5 otherwise. Its
            // vertical offset follows the font's recommendation.
            ancien.TextDecorations = new TextDecorationCollection { new TextDecoration(TextDecorationLocation.Strikethrough, new Pen(s_ancien, taille >= 20 ? 2 : 1.5), 0, TextDecorationUnit.FontRecommended, TextDecorationUnit.Pixel) };
            ancien.VerticalAlignment = VerticalAlignment.Center;
            ancien.Margin = new Thickness(0, 0, taille >= 20 ? 12 : 7, 0);
            ligne.Children.Add(ancien);
        }

        ligne.Children.Add(PrixEnOgrines(prix, taille));
        return ligne;
    }

    /// <summary>
    /// Le chrono d'une promo : <c>08:42:09</c> sous un jour, <c>2j 08:42:09</c> au-delà. Une fin
    /// passée s'affiche à zéro.
    /// </summary>
    internal static string TexteDecompte(DateTime finUtc)
    {
        // A past end is clamped to zero, so an expired promo reads 00:00:00 rather than a negative
        // time.
        var restant = finUtc - DateTime.UtcNow;
        if (restant < TimeSpan.Zero)
        {
            restant = TimeSpan.Zero;
        }

        // Hours is the 0–23 component. Whole days go into the prefix, e.g. 2 days 8 h 42 min 9 s
        // becomes prefix + "08:42:09".
        var hms = $"{restant.Hours:00}:{restant.Minutes:00}:{restant.Seconds:00}";
        return restant.Days > 0 ? Loc.F("boutique.jeu.jours.court", restant.Days) + " " + hms : hms;
    }

    /// <summary>
    /// Un décompte en trois cases (heures, minutes, secondes), plus grand en vitrine
    /// (<c>enHero</c>) ; le cadre des cases prend la couleur de la promo si <c>promo</c>.
    /// </summary>
    private StackPanel Decompte(DateTime finUtc, bool promo, bool enHero = false)
    {
        // Built once. Only the texts change afterwards, through `repeindre`.
        var chrono = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };

        var chiffres = new System.Windows.Controls.TextBlock[3];
        var unites = new System.Windows.Controls.TextBlock[3];
        for (int i = 0; i < 3; i++)
        {
            var colonne = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // FindResource throws if any of these styles is missing from the resources in scope.
            chiffres[i] = new System.Windows.Controls.TextBlock { Style = (Style)FindResource("ChiffreDecompte") };
            unites[i] = new System.Windows.Controls.TextBlock { Style = (Style)FindResource("UniteDecompte") };
            colonne.Children.Add(chiffres[i]);
            colonne.Children.Add(unites[i]);

            // Every box except the first gets a left gap: 6 px here, 8 px in the hero variant.
            var caseDecompte = new Border { Style = (Style)FindResource("CaseDecompte"), Child = colonne, Margin = new Thickness(i == 0 ? 0 : 6, 0, 0, 0) };
            if (enHero)
            {
                caseDecompte.Width = 64;
                caseDecompte.Height = 48;
                caseDecompte.Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0);
                chiffres[i].FontSize = 18;
            }

            if (promo)
            {
                caseDecompte.BorderBrush = s_promoBord;
            }
            else
            {
                caseDecompte.SetResourceReference(Border.BorderBrushProperty, "StrokeStrong");
            }

            chrono.Children.Add(caseDecompte);
        }

        void repeindre()
        {
            var restant = finUtc - DateTime.UtcNow;
            if (restant < TimeSpan.Zero)
            {
                restant = TimeSpan.Zero;
            }

            // Unlike TexteDecompte, the hour box shows total hours, e.g. 50 h 30 min shows "50".
            // The box therefore widens past 99 hours.
            string[] valeurs = [$"{(int)restant.TotalHours:00}", $"{restant.Minutes:00}", $"{restant.Seconds:00}"];
            string[] libelles = [Loc.T("boutique.jeu.h"), Loc.T("boutique.jeu.min"), Loc.T("boutique.jeu.s")];
            for (int i = 0; i < 3; i++)
            {
                chiffres[i].Text = valeurs[i];
                // Only the hour label gets a day count appended, and only from 2 full days
                // upwards.
                unites[i].Text = libelles[i] + (i == 0 && restant.TotalDays >= 2 ? Loc.F("boutique.jeu.jours.abrege", restant.Days) : "");
            }
        }

        // Painted once now, so the boxes are filled before the first tick.
        repeindre();
        // In the hero the repaint is registered through DecompteHero's Lire instead of directly.
        _decomptes.Add(enHero ? new Action(new DecompteHero(repeindre).Lire) : repeindre);

        return chrono;
    }

    /// <summary>
    /// Le type d'un article sous son nom : en priorité celui de son unique objet, sinon le nom de sa
    /// catégorie. Renvoie une chaîne vide s'il n'y en a pas (la ligne disparaît).
    /// </summary>
    internal static string TypeDe(ArticleBoutique article, CatalogueBoutique catalogue)
    {
        // The object's own sheet is consulted only when the article holds exactly one item.
        // Bundles always fall back to the category.
        var fiche = article.Contenu.Count == 1 ? catalogue.FicheDe(article) : null;
        // An unknown category Id gives an empty string, which hides the line.
        return string.IsNullOrEmpty(fiche?.Type) ? (catalogue.Categories.FirstOrDefault(c => c.Id == article.Categorie)?.Nom ?? "") : fiche.Type;
    }

    /// <summary>
    /// Les effets d'un article unique sur une ligne, sinon sa description si elle est courte, sinon
    /// rien.
    /// </summary>
    private static string EffetsEnBref(ArticleBoutique article, CatalogueBoutique catalogue)
    {
        var fiche = catalogue.FicheDe(article);
        // Effects are shown only for a single-item article with a non-empty preview.
        if (fiche?.Apercu is { Count: > 0 } && article.Contenu.Count == 1)
        {
            // Each preview line loses its leading spaces and bullets before the lines are joined
            // with " · ".
            return string.Join(" · ", fiche.Apercu.Select(l => l.Texte.TrimStart(' ', '•')));
        }

        // Descriptions of 80 characters or fewer are used as they are. Anything longer gives an
        // empty string.
        return article.Description.Length <= 80 ? article.Description : "";
    }

    /// <summary>
    /// Le visuel d'achat d'un article : le fond de la diapo d'accueil qui lui correspond (offre du
    /// jour, formule hebdo ou tournante de sa catégorie) s'il y en a une, sinon un fond neutre, puis
    /// l'image de l'article posée au-dessus.
    /// </summary>
    public FrameworkElement VisuelAchat(ArticleBoutique article)
    {
        // L'image peut sortir du cadre : on la coupe aux bords.
        var carte = new Grid { ClipToBounds = true };

        // With no catalogue or home page, the empty list makes every lookup below return null, so
        // the neutral background is used.
        var diapos = _catalogue?.Accueil?.Diapos ?? new List<DiapoAccueil>();
        // Priority order: the "offre" slide for a daily article, then the weekend slide of the
        // same category, then the rotating slide of that category.
        var diapo = article.Origine == "jour" ? diapos.FirstOrDefault(d => d.Genre == "offre") : null;
        diapo ??= article.Origine == "week_end"
            ? diapos.FirstOrDefault(d => d.Genre == "week_end" && d.Rubrique == article.Categorie)
            : null;
        diapo ??= diapos.FirstOrDefault(d => d.Genre == "tournante" && d.Rubrique == article.Categorie);

        // The gradient is set first and stays as the background if no slide matches or its image
        // never arrives.
        carte.Background = new RadialGradientBrush(Color.FromRgb(0x2E, 0x2E, 0x36), Color.FromRgb(0x0F, 0x23, 0x52)) { Center = new Point(0.5, 0.45), GradientOrigin = new Point(0.5, 0.45), RadiusX = 0.75, RadiusY = 0.6 };

        if (diapo is not null && !string.IsNullOrWhiteSpace(diapo.Fond))
        {
            if (_service is not null)
            {
                // Not awaited. The background is swapped in place when the image arrives.
                _ = PoserFondAsync(carte, diapo.Fond!);
            }

            // The overlay is transparent up to 40 % of the width, then fades to the dark blue at
            // the right edge. It is added before the article image so that image stays on top.
            carte.Children.Add(new Border
            {
                Background = new LinearGradientBrush(
                    new GradientStopCollection { new GradientStop(Colors.Transparent, 0.4), new GradientStop(Color.FromRgb(0x0F, 0x23, 0x52), 1) },
                    new Point(0, 0),
                    new Point(1, 0)),
            });
        }

        var icone = ImageAvecRepli(article, 200);
        // Direction 270 casts the shadow straight down, 7 px below the image.
        icone.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 7, Direction = 270, Opacity = 0.5 };
        carte.Children.Add(icone);
        return carte;
    }

    private async Task PoserFondAsync(Panel cible, string relatif)
    {
        // A null result leaves the gradient set earlier in place.
        if (await _service!.VignetteAsync(relatif) is { } source)
        {
            cible.Background = new ImageBrush(source) { Stretch = Stretch.UniformToFill };
        }
    }
}
