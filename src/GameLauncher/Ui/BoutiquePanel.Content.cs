/*
 * Builds the WPF elements for the shop's voucher offers. One layout is a card for a single chosen
 * voucher tier. The other is a panel that sets every tier of an offer's price scale side by side,
 * with one shared pay button. Both use the same pieces: a vertical gradient background, a warm
 * radial glow, a floating offer image, an amount row with a coin icon, and pills and labels
 * coloured from resource keys. Each pay button raises BonDemande with a BonChoisi, through
 * AcheterBon or AcheterBonDeBareme, and prices are computed in decimal euros and passed to Euros
 * as whole cents.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using GameLauncher.Core;

namespace GameLauncher.Ui;

public partial class BoutiquePanel : UserControl
{
    /// <summary>
    /// Builds the card for one chosen tier inside the seven-row grid from GrilleDeCarte: image in
    /// row 1, tier name in row 2, amount in row 3, Lightning or on-chain pill in row 4, fee lines
    /// in row 5, and total with pay button in row 6. rang is the tier's position in Bareme as
    /// stored and chooses which offer image is shown; IndexOf yields -1 if bon.Ligne is not an
    /// element of Bareme.
    /// </summary>
    private FrameworkElement CarteBon(BonChoisi bon, int cote)
    {
        var offre = bon.Offre;
        var rang = offre.Bareme.IndexOf(bon.Ligne);

        var contenu = GrilleDeCarte(cote, 16);
        var cadre = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Background = FondDeCarte(false), SnapsToDevicePixels = true, Child = contenu };
        contenu.Children.Add(LueurDeCarte(26));

        // The tilt transform is kept in a local so the hover callbacks below animate and reset
        // this same instance; the origin at (.5,.7) pivots the image around a point below its
        // centre.
        var balancier = new RotateTransform();
        var visuel = VisuelDeLOffre(PacksVeillee.VisuelDOffre(rang, offre.Bareme.Count), cote);
        visuel.RenderTransformOrigin = new Point(.5, .7);
        visuel.RenderTransform = balancier;
        Grid.SetRow(visuel, 1);
        contenu.Children.Add(visuel);

        var nom = Texte(Loc.F("bon.ligne", bon.Ligne.Euros), "TextStrong", 16, FontWeights.Normal, "FontTitre", true);
        nom.Margin = new Thickness(10, 2, 10, 0);
        Grid.SetRow(nom, 2);
        contenu.Children.Add(nom);

        var pilier = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        // This invisible placeholder uses the same style as the struck-through base amount in
        // PanneauBons; Hidden, unlike Collapsed, still takes up its height, so the amount row sits
        // at the same height in both layouts.
        var reserve = Texte(" ", "TextFaint", 12.5, FontWeights.Medium, "FontBody", true);
        reserve.Visibility = Visibility.Hidden;
        pilier.Children.Add(reserve);
        var ligneOgrines = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        var valeur = Texte("≈ " + Formats.Nombre(bon.Ligne.Origs), "Ogrine", HauteurRuban, FontWeights.ExtraBold, "FontDisplay", false);
        valeur.VerticalAlignment = VerticalAlignment.Center;
        ligneOgrines.Children.Add(valeur);
        var icone = Icones.Piece(22);
        icone.Margin = new Thickness(6, 1, 0, 0);
        icone.ToolTip = Loc.T("boutique.pack.ogrines");
        ligneOgrines.Children.Add(icone);
        pilier.Children.Add(ligneOgrines);
        Grid.SetRow(pilier, 3);
        contenu.Children.Add(pilier);

        var sorte = Puce(Loc.T(bon.Lightning ? "bon.sorte.lightning" : "bon.sorte.onchain"), "BgElevated", "TextMuted");
        sorte.Margin = new Thickness(0, 8, 0, 0);
        Grid.SetRow(sorte, 4);
        contenu.Children.Add(sorte);

        // Commission in euros is the tier price times the percentage, divided by 100: 20 euros at
        // 5 percent gives 1.00, passed to Euros as 100 cents. The (long) cast drops any fraction
        // of a cent.
        var commission = (decimal)(bon.Ligne.Euros * offre.CommissionPourcent) / 100;
        var dessous = new StackPanel { Margin = new Thickness(12, 12, 12, 0) };
        var filet = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 9) };
        filet.SetResourceReference(Border.BackgroundProperty, "Stroke");
        dessous.Children.Add(filet);
        dessous.Children.Add(LigneInfo(Loc.T("bon.offre.commission"), "≈ " + Euros((long)(commission * 100)), false));
        // Shows the "none" text when the network fee is zero or negative, otherwise the fee
        // converted to cents the same way as the commission.
        dessous.Children.Add(LigneInfo(Loc.T("bon.offre.reseau"), offre.FraisReseauEuros > 0 ? "≈ " + Euros((long)(offre.FraisReseauEuros * 100)) : Loc.T("bon.offre.reseau.aucun"), false));
        Grid.SetRow(dessous, 5);
        contenu.Children.Add(dessous);

        var bas = new StackPanel { Margin = new Thickness(12, 12, 12, 12) };
        // The total adds only the tier price and the commission; the network fee shown above is
        // not part of it. With 20 euros at 5 percent this passes 2100 cents.
        bas.Children.Add(Texte("≈ " + Euros((long)(((decimal)bon.Ligne.Euros + commission) * 100)), "TextStrong", 20, FontWeights.ExtraBold, "FontDisplay", true));
        var payer = new Button { Content = Loc.T("bon.offre.payer"), Style = (Style)FindResource("BoutonSecondaire"), HorizontalAlignment = HorizontalAlignment.Stretch, Height = 36, Margin = new Thickness(0, 10, 0, 0) };
        bas.Children.Add(payer);
        Grid.SetRow(bas, 6);
        contenu.Children.Add(bas);

        // The lambda captures this card's offer and tier, so each card's button requests its own
        // tier.
        payer.Click += (_, _) => AcheterBon(offre, bon.Ligne);
        // The first callback starts a back-and-forth rotation of the image between 0 and -1.6
        // degrees with 520 as its duration argument; the second removes it, since BeginAnimation
        // with null drops the animation and the angle returns to its base value.
        var survolable = CarteSurvolable(cadre, Color.FromArgb(0x17, 0xFF, 0xFF, 0xFF), 16,
            () => Animer.VaEtVient(balancier, RotateTransform.AngleProperty, 0, -1.6, 520, false),
            8, Color.FromArgb(0xE6, 0x6F, 0xD8, 0xFF),
            () => balancier.BeginAnimation(RotateTransform.AngleProperty, null));
        survolable.Margin = new Thickness(0, 13, 0, 0);
        return survolable;
    }

    /// <summary>Un palier de bon choisi : Lightning si l'offre est celle du bon Lightning.</summary>
    private void AcheterBon(OffreBon offre, LigneBaremeBon ligne) =>
        BonDemande?.Invoke(this, new BonChoisi(offre, ligne, Lightning: ReferenceEquals(offre, _etat?.BonAchat?.Lightning)));

    /// <summary>Le barème on-chain : le montant se lit sur le bon, le premier palier sert de repère.</summary>
    private void AcheterBonDeBareme(OffreBon offre) =>
        BonDemande?.Invoke(this, new BonChoisi(offre, offre.Bareme.OrderBy(l => l.Euros).First(), Lightning: false));

    /// <summary>
    /// Lays every tier of the offer in one card, sorted by ascending price, each in its own star
    /// column, with a 1px separator column before every tier but the first. Each tier therefore
    /// goes into the last column added: with three tiers the grid has five columns and the tiers
    /// sit in columns 0, 2 and 4. The single footer button requests the cheapest tier through
    /// AcheterBonDeBareme, whose First() throws on an empty Bareme. Here the image index is the
    /// tier's sorted position.
    /// </summary>
    private FrameworkElement PanneauBons(OffreBon offre, int cote)
    {
        var lignes = offre.Bareme.OrderBy(l => l.Euros).ToList();

        var carte = new Grid();
        carte.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        carte.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The inner grid is rounded at 15, one less than the frame's 16, for the same reason given
        // in GrilleDeCarte.
        Arrondi.SetRayon(carte, 15);
        var cadre = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Background = FondDeCarte(false), SnapsToDevicePixels = true, Child = carte };

        var contenu = new Grid { Margin = new Thickness(0, 22, 0, 0) };
        Grid.SetRow(contenu, 0);
        carte.Children.Add(contenu);

        for (var i = 0; i < lignes.Count; i++)
        {
            var ligne = lignes[i];
            if (i > 0)
            {
                contenu.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
                var sep = new Border { Margin = new Thickness(0, 18, 0, 18) };
                sep.SetResourceReference(Border.BackgroundProperty, "Stroke");
                Grid.SetColumn(sep, contenu.ColumnDefinitions.Count - 1);
                contenu.Children.Add(sep);
            }
            contenu.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var bandeau = new Grid();
            // The image row's minimum height steps with the image size: 96 from cote 132 upward,
            // 66 from 96 to 131, 52 below that; cote 100 gives 66.
            bandeau.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = cote >= 132 ? 96 : cote >= 96 ? 66 : 52 });
            bandeau.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bandeau.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bandeau.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bandeau.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The glow is added first, so every later child draws over it.
            bandeau.Children.Add(LueurDeCarte(20));

            bandeau.Children.Add(VisuelDeLOffre(PacksVeillee.VisuelDOffre(i, lignes.Count), cote));

            // The event label and the first-purchase label share row 0 at the top, over the image,
            // the event label on the right and the first-purchase label on the left.
            if (ligne.PourcentCampagne > 0)
            {
                var campagne = Etiquette(Loc.F("boutique.pack.evenement", ligne.PourcentCampagne));
                campagne.HorizontalAlignment = HorizontalAlignment.Right;
                bandeau.Children.Add(campagne);
            }
            if (ligne.PourcentPremierAchat > 0)
            {
                // The state's own multiplier text is used only when the first purchase is
                // eligible, that text is not empty and the state's percentage equals this tier's;
                // otherwise the tier's percentage is formatted. The property pattern also treats a
                // null state or a null PremierAchat as not eligible.
                var multiplicateur = _etat?.PremierAchat is { Eligible: true } pa && !string.IsNullOrEmpty(pa.Multiplicateur) && _etat.PremierAchat.Pourcent == ligne.PourcentPremierAchat
                    ? pa.Multiplicateur : Loc.F("boutique.campagne.pourcent", ligne.PourcentPremierAchat);
                var premierAchat = Etiquette(Loc.F("boutique.pack.premierachat", multiplicateur));
                premierAchat.HorizontalAlignment = HorizontalAlignment.Left;
                bandeau.Children.Add(premierAchat);
            }

            var nom = Texte(Loc.F("bon.ligne", ligne.Euros), "TextStrong", 16, FontWeights.Normal, "FontTitre", true);
            nom.Margin = new Thickness(10, 2, 10, 0);
            Grid.SetRow(nom, 1);
            bandeau.Children.Add(nom);

            var pilier = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            var avant = Texte(Formats.Nombre(ligne.OrigsBase), "TextFaint", 12.5, FontWeights.Medium, "FontBody", true);
            avant.TextDecorations = System.Windows.TextDecorations.Strikethrough;
            // The struck-through base amount appears only when a base exists and the tier gives
            // more than it; otherwise it stays Hidden, keeping its height so the amounts line up
            // across columns.
            avant.Visibility = ligne.OrigsBase > 0 && ligne.Origs > ligne.OrigsBase ? Visibility.Visible : Visibility.Hidden;
            pilier.Children.Add(avant);
            var ligneOgrines = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var valeur = Texte("≈ " + Formats.Nombre(ligne.Origs), "Ogrine", HauteurRuban, FontWeights.ExtraBold, "FontDisplay", false);
            valeur.VerticalAlignment = VerticalAlignment.Center;
            // Tabular digits all have the same width, so amounts in neighbouring columns line up
            // digit by digit.
            Typography.SetNumeralAlignment(valeur, FontNumeralAlignment.Tabular);
            ligneOgrines.Children.Add(valeur);
            var icone = Icones.Piece(22);
            icone.Margin = new Thickness(6, 1, 0, 0);
            icone.ToolTip = Loc.T("boutique.pack.ogrines");
            ligneOgrines.Children.Add(icone);
            pilier.Children.Add(ligneOgrines);
            Grid.SetRow(pilier, 2);
            bandeau.Children.Add(pilier);

            var offerts = Puce(Loc.F("boutique.pack.offerts.pourcent", ligne.BonusPackPourcent), "OgrineWash", "Ogrine");
            offerts.Margin = new Thickness(0, 8, 0, 0);
            // Hidden rather than Collapsed keeps the row height when a tier has no bonus, so the
            // columns stay aligned.
            offerts.Visibility = ligne.BonusPackPourcent > 0 ? Visibility.Visible : Visibility.Hidden;
            Grid.SetRow(offerts, 3);
            bandeau.Children.Add(offerts);

            // Price including commission in one step: 20 euros at 5 percent gives 20 × 105 / 100 =
            // 21.00, passed as 2100 cents, the same total CarteBon shows for that tier.
            var prix = (decimal)ligne.Euros * (100 + offre.CommissionPourcent) / 100;
            var bas = Texte(Loc.F("bon.bareme.prix", Euros((long)(prix * 100))), "TextMuted", 13, null, "FontBody", true);
            bas.Margin = new Thickness(10, 8, 10, 18);
            Grid.SetRow(bas, 4);
            bandeau.Children.Add(bas);

            Grid.SetColumn(bandeau, contenu.ColumnDefinitions.Count - 1);
            contenu.Children.Add(bandeau);
        }

        var pied = new StackPanel { Margin = new Thickness(12, 0, 12, 12) };
        var trait = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 12) };
        trait.SetResourceReference(Border.BackgroundProperty, "Stroke");
        pied.Children.Add(trait);
        var note = Texte(Loc.T("bon.bareme.note"), "TextMain", 13.5, FontWeights.Medium, "FontBody", true);
        // The note is kept to one line and cut with an ellipsis, so a long translation cannot push
        // the pay button down.
        note.TextWrapping = TextWrapping.NoWrap;
        note.TextTrimming = TextTrimming.CharacterEllipsis;
        pied.Children.Add(note);
        var payer = new Button { Content = Loc.T("bon.offre.payer"), Style = (Style)FindResource("BoutonSecondaire"), HorizontalAlignment = HorizontalAlignment.Stretch, Height = 36, Margin = new Thickness(0, 12, 0, 0) };
        pied.Children.Add(payer);
        Grid.SetRow(pied, 1);
        carte.Children.Add(pied);

        payer.Click += (_, _) => AcheterBonDeBareme(offre);
        // Passes null callbacks and 0 where CarteBon passes its tilt animation and glow settings,
        // so this panel does not tilt.
        var survolable = CarteSurvolable(cadre, Color.FromArgb(0x17, 0xFF, 0xFF, 0xFF), 16, null, 0, null, null);
        survolable.Margin = new Thickness(0, 13, 0, 0);
        return survolable;
    }

    /// <summary>
    /// Seven-row card layout: a fixed 17px top row, a star image row whose minimum height steps
    /// with cote (132 or more gives 96, 96 to 131 gives 66, below that 52), and five auto rows for
    /// the content beneath. LueurDeCarte spans exactly these seven rows.
    /// </summary>
    private static Grid GrilleDeCarte(int cote, double rayon)
    {
        var carte = new Grid();
        carte.RowDefinitions.Add(new RowDefinition { Height = new GridLength(17) });
        carte.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = cote >= 132 ? 96 : cote >= 96 ? 66 : 52 });
        carte.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        carte.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        carte.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        carte.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        carte.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Le cadre garde 1px : sans ce retrait, un enfant rectangulaire gommerait le rayon en ses coins.
        Arrondi.SetRayon(carte, rayon - 1);
        return carte;
    }

    /// <summary>
    /// Vertical dark-blue gradient for card backgrounds; the featured variant adds a faint lighter
    /// blue stop at the top. Freeze makes the brush immutable, so it can be shared without change
    /// tracking.
    /// </summary>
    private static LinearGradientBrush FondDeCarte(bool enVedette)
    {
        var fond = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        if (enVedette)
        {
            fond.GradientStops.Add(new GradientStop(Color.FromArgb(0x38, 0x01, 0x82, 0xF9), 0));
            fond.GradientStops.Add(new GradientStop(Color.FromArgb(0xF7, 0x0F, 0x23, 0x52), .48));
            fond.GradientStops.Add(new GradientStop(Color.FromArgb(0xFC, 0x0A, 0x1A, 0x40), 1));
        }
        else
        {
            fond.GradientStops.Add(new GradientStop(Color.FromArgb(0xF5, 0x0F, 0x23, 0x52), 0));
            fond.GradientStops.Add(new GradientStop(Color.FromArgb(0xFA, 0x0A, 0x1A, 0x40), 1));
        }
        fond.Freeze();
        return fond;
    }

    /// <summary>
    /// Warm glow whose alpha starts at intensite at a point near the top centre and fades to zero
    /// at the ellipse edge. It is not hit-testable, so clicks reach the content beneath, and it
    /// spans seven rows to cover a whole GrilleDeCarte grid.
    /// </summary>
    private static Border LueurDeCarte(byte intensite)
    {
        var lueur = new Border { IsHitTestVisible = false };
        var arrets = new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(intensite, 0xED, 0xB5, 0x63), 0),
            new GradientStop(Color.FromArgb(0, 0xED, 0xB5, 0x63), 1)
        };
        lueur.Background = new RadialGradientBrush(arrets) { Center = new Point(.5, .2), GradientOrigin = new Point(.5, .2), RadiusX = .7, RadiusY = .36 };
        Grid.SetRowSpan(lueur, 7);
        return lueur;
    }

    /// <summary>
    /// Returns null when the pack is neither featured nor best value, so callers must allow for a
    /// missing ribbon. Featured wins when both flags are set: it shows the pack's trimmed Badge, or
    /// the default recommended text when Badge is blank.
    /// </summary>
    private Border Ruban(PackOgrines pack, bool enVedette, bool meilleure)
    {
        if (!enVedette && !meilleure)
            return null;
        var texte = enVedette
            ? (string.IsNullOrWhiteSpace(pack.Badge) ? Loc.T("boutique.pack.recommande") : pack.Badge.Trim())
            : Loc.T("boutique.pack.meilleureValeur");
        var libelle = Texte(texte, enVedette ? "TextStrong" : "AccentLight", 11.5, FontWeights.ExtraBold, "FontDisplay", true);
        libelle.VerticalAlignment = VerticalAlignment.Center;
        // The negative top margin lifts the ribbon 13px above its slot, over the card's top edge;
        // it is not hit-testable, so it does not block clicks on the card.
        var ruban = new Border
        {
            Height = HauteurRuban,
            Padding = new Thickness(14, 0, 14, 0),
            Margin = new Thickness(12, -13, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
            Child = libelle
        };
        // A resource reference, rather than a fixed value, lets the corner radius follow the
        // resource if it changes.
        ruban.SetResourceReference(Border.CornerRadiusProperty, "RayonPastille");
        if (enVedette)
        {
            // Horizontal gradient, darker at both ends and brightest at the centre.
            var gradient = new LinearGradientBrush { StartPoint = new Point(0, .5), EndPoint = new Point(1, .5) };
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x0A, 0x63, 0xE0), 0));
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x1E, 0x95, 0xFF), .5));
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x0A, 0x63, 0xE0), 1));
            gradient.Freeze();
            ruban.Background = gradient;
            ruban.BorderBrush = Pinceau("#FF45A9FF");
            libelle.Foreground = Brushes.White;
        }
        else
        {
            ruban.Background = Pinceau("#FF1E3570");
            ruban.BorderBrush = Pinceau("#666FD8FF");
        }
        return ruban;
    }

    /// <summary>
    /// Loads offres/offre{offre}.png; when the image cannot be loaded, an empty non-hit-testable
    /// Grid is returned, so callers can add the result either way. The image is a square of side
    /// cote, scaled uniformly with high-quality resampling, with a soft shadow cast straight down.
    /// </summary>
    private static Grid VisuelDeLOffre(int offre, int cote)
    {
        var image = ImagesVeillee.Charger($"offres/offre{offre}.png");
        if (image is null)
            return new Grid { ClipToBounds = false, IsHitTestVisible = false };
        var dessin = new Image { Source = image, Width = cote, Height = cote, Stretch = Stretch.Uniform, IsHitTestVisible = false, Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 12, ShadowDepth = 4, Direction = 270, Opacity = .45 } };
        RenderOptions.SetBitmapScalingMode(dessin, BitmapScalingMode.HighQuality);
        return Flottant(dessin);
    }

    // Flottement marin, comme les autres visuels : la carte reste immobile, ce qui évite
    // de pousser la lueur de fond et les étiquettes posées dans le même calque.
    private static Grid Flottant(UIElement dessin)
    {
        // The translation sits on an inner layer wrapped in an outer Grid, so only the drawing
        // moves while the outer element's layout slot stays put; ClipToBounds false lets the
        // raised image draw past that slot. Animer.Brancher receives one callback that starts an
        // up-and-down move of Y between 0 and -6 and one that clears it with a null animation.
        var flotte = new TranslateTransform();
        var calque = new Grid { RenderTransform = flotte, IsHitTestVisible = false, Children = { dessin } };
        Animer.Brancher(calque,
            () => flotte.BeginAnimation(TranslateTransform.YProperty, Animer.VaEtVient(0, -6, 4.6, 0)),
            () => flotte.BeginAnimation(TranslateTransform.YProperty, null));
        return new Grid { ClipToBounds = false, IsHitTestVisible = false, Children = { calque } };
    }

    /// <summary>
    /// Bonus label, rounded and top-aligned with 8px margins, with colours taken from the Bonus and
    /// BonusInk resources; callers set its horizontal alignment to place it.
    /// </summary>
    private Border Etiquette(string texte)
    {
        var etiquette = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(8, 8, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Child = Texte(texte, "BonusInk", 11, FontWeights.ExtraBold, "FontDisplay", false)
        };
        etiquette.SetResourceReference(Border.BackgroundProperty, "Bonus");
        return etiquette;
    }

    /// <summary>
    /// Centred pill whose background and text colours are given as resource keys and resolved
    /// through resource references, so they follow any change to those resources.
    /// </summary>
    private Border Puce(string texte, string fond, string encre)
    {
        var puce = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Texte(texte, encre, 11, FontWeights.Bold, "FontBody", false)
        };
        puce.SetResourceReference(Border.BackgroundProperty, fond);
        return puce;
    }
}
