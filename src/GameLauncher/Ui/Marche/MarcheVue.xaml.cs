/*
 * Builds the WPF elements of the market tab in code: the row of order-book offers, the
 * per-lot-size price rows, the item source cards, the chart legend keys, and the placement of the
 * hover bubble over the chart. TitreDeCarte and AuContenuDeCarte add items to ContenuCarteEtat in
 * the order they are called, while the other builders return an element for the caller to place.
 * MontrerLaCarte and MontrerLeTrace switch between the state card and the chart. MontrerLeTrace
 * also stores the callback that PoserLaBulle calls, with a day index, to fill the bubble. The
 * shared state read here is the chosen lot size _lot, the monster table in _donnees and that
 * stored callback.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// L'onglet « Marché » : la carte d'état d'un objet et les courbes de ses prix.
/// </summary>
public partial class MarcheVue : UserControl
{
    // ───────────── Carnet ─────────────

    // Ce qui est en vente : le carnet du lot choisi quand le détail est là, sinon une fourchette par taille
    // de lot.
    private FrameworkElement Carnet(ObjetMarche o, DetailObjetMarche? v)
    {
        // The row has a fixed height of 22 and ClipToBounds set, so anything that runs past its
        // width is cut off rather than wrapping onto a new line.
        var n = new StackPanel { Orientation = Orientation.Horizontal, Height = 22 };
        n.ClipToBounds = true;
        n.Margin = new Thickness(0, 7, 0, 0);
        var rangee = n;
        
        // Adds a muted message to the row, with the same text as its tooltip because the clipped
        // row can hide part of it. Every caller returns right after, so the message takes the
        // place of the offers.
        void Rien(string texte)
        {
            var r = Briques.Texte(texte, 12, null, Briques.Muted);
            r.VerticalAlignment = VerticalAlignment.Center;
            r.ToolTip = texte;
            rangee.Children.Add(r);
        }
        
        // The label is always child 0 of the row. The loop that adds offers depends on this when
        // it checks Children.Count > 1.
        var b = Briques.Texte(Loc.T("marche.carnet"), 11.5, FontWeights.SemiBold, Briques.Muted);
        b.TextTrimming = TextTrimming.None;
        b.VerticalAlignment = VerticalAlignment.Center;
        b.Margin = new Thickness(0, 0, 10, 0);
        rangee.Children.Add(b);
        
        // Handles a missing listing or one with no lots. When SourceDe finds sources, the "none"
        // message gets the one-line source summary from SourceTexte, joined with Point.
        var en = o.Marche?.EnVente;
        if (en is null || en.Lots <= 0)
        {
            var src = SourceDe(o.Id);
            Rien(Loc.T("marche.carnet.aucun") + (src is not null ? Point + SourceTexte(src) : ""));
            return rangee;
        }
        
        var offres = new List<FrameworkElement>();
        // When the detail is present, offers come from the book of the chosen lot size _lot. A
        // null book means nothing is listed at that size, and the message then depends on _lot;
        // for _lot = 10 it is formatted with "10". A book that is not null but yields no offers
        // shows the "taille" message.
        if (v is not null)
        {
            var par = v.CarnetDuLot(_lot);
            if (par is not null)
            {
                // Each entry becomes one pill with the price and its lot count. The prefix is null
                // because the lot size is already fixed.
                offres.AddRange(par.Select(c => (FrameworkElement)Offre(null, Briques.Kamas(c.Prix), Briques.Pl(c.Lots, Loc.T("marche.lot.un"), Loc.T("marche.lot.plus")))));
                if (offres.Count == 0) { Rien(Loc.T("marche.carnet.taille")); return rangee; }
            }
            else 
            { 
                Rien(_lot > 1 ? Loc.F("marche.carnet.aucun.lot", Briques.Nb(_lot)) : Loc.T("marche.carnet.aucun.unite")); 
                return rangee;
            }
        }
        else
        {
            // Without the detail, each lot size in ParLot gets one pill. Keys are parsed as
            // integers (a key that does not parse becomes 0) and sorted numerically, so keys
            // "100", "1", "10" appear as 1, 10, 100. The price shows as a single value when min
            // and max match within 1e-9, otherwise as a range.
            foreach (var (taille, f) in en.ParLot.Select(x => (int.TryParse(x.Key, out var t) ? t : 0, x.Value)).OrderBy(x => x.Item1))
            {
                offres.Add(Offre(
                    Loc.F("marche.fois", Briques.Nb(taille)) + Point,
                    Math.Abs(f.Min - f.Max) < 1e-9 ? Briques.Kamas(f.Min) : Loc.F("marche.a", Briques.Nb(f.Min), Briques.Kamas(f.Max)),
                    Briques.Pl(f.Lots, Loc.T("marche.lot.un"), Loc.T("marche.lot.plus"))));
            }
        }
        
        // At most five pills are shown. Only pills after the first one get a 6 px left gap,
        // because the label already has its own 10 px right margin.
        foreach (var offre in offres.Take(5))
        {
            if (rangee.Children.Count > 1) offre.Margin = new Thickness(6, 0, 0, 0);
            rangee.Children.Add(offre);
        }
        // Counts the hidden pills; with 8 offers, five pills appear, followed by the "autres" text
        // formatted with 3.
        if (offres.Count > 5)
        {
            var de = Briques.Texte(Loc.F("marche.carnet.autres", offres.Count - 5), 12, null, Briques.Muted);
            de.VerticalAlignment = VerticalAlignment.Center;
            de.Margin = new Thickness(6, 0, 0, 0);
            rangee.Children.Add(de);
        }
        return rangee;
    }

    /// Une offre du carnet : le prix en clair, le nombre de lots à droite, le tout sur une pastille. L'avant
    /// n'est posé que dans le cas global ; quand le lot choisi résout l'offre, le prix seul s'écrit.
    private static Border Offre(string? avant, string prix, string lots)
    {
        // Tabular numerals give every digit the same width, so prices line up across pills.
        var corps = new TextBlock { FontSize = 11.5, Foreground = Briques.Muted, VerticalAlignment = VerticalAlignment.Center };
        Typography.SetNumeralAlignment(corps, FontNumeralAlignment.Tabular);
        if (avant is not null) corps.Inlines.Add(new Run(avant));
        corps.Inlines.Add(Briques.Morceau(prix, 11.5, FontWeights.SemiBold, Briques.Strong));
        corps.Inlines.Add(new Run("  " + lots));
        // The height of 22 matches the carnet row, and a corner radius of 11 (half the height)
        // gives fully rounded ends.
        return new Border
        {
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(9, 0, 9, 0),
            BorderBrush = Briques.Bord,
            BorderThickness = new Thickness(1),
            Background = Briques.FondSubtil,
            Child = corps,
        };
    }

    // ───────────── Cartes ─────────────
    
    // Le titre d'une carte. Le texte est son infobulle, et son seul moyen d'être entier quand le panneau est
    // étroit.
    private void TitreDeCarte(string titre, string texte)
    {
        // The title and subtitle go straight into ContenuCarteEtat. Call this before
        // AuContenuDeCarte so the title ends up above the card's content.
        var a = new StackPanel();
        var b = Briques.Texte(titre, 15, FontWeights.Bold, Briques.Strong);
        b.FontFamily = Briques.PoliceTitres;
        a.Children.Add(b);
        var c = Briques.Texte(texte, 12.5, null, Briques.Muted);
        c.Margin = new Thickness(0, 2, 0, 0);
        c.ToolTip = texte;
        a.Children.Add(c);
        ContenuCarteEtat.Children.Add(a);
    }

    /// <summary>
    /// Replaces any margin the element already had, leaving a 14 px gap above each block added to
    /// the card.
    /// </summary>
    private void AuContenuDeCarte(FrameworkElement element)
    {
        element.Margin = new Thickness(0, 14, 0, 0);
        ContenuCarteEtat.Children.Add(element);
    }

    /// <summary>
    /// Clears the chart's series as well as hiding it. This way a later PoserLaBulle finds Serie
    /// null and hides the bubble.
    /// </summary>
    private void MontrerLaCarte()
    {
        Graphique.Serie = null;
        Graphique.Visibility = Visibility.Collapsed;
        CarteEtat.Visibility = Visibility.Visible;
        // Une carte montrée repart du haut.
        DefilCarteEtat.ScrollToTop();
    }

    /// <summary>
    /// The bubble callback is stored before the series is set, so PoserLaBulle can use it once the
    /// chart has data.
    /// </summary>
    private void MontrerLeTrace(SerieDuGraphique serie, Action<int> bulle)
    {
        _remplirLaBulle = bulle;
        CarteEtat.Visibility = Visibility.Collapsed;
        Graphique.Visibility = Visibility.Visible;
        Graphique.Serie = serie;
    }

    /// <summary>
    /// One row per lot size: the lot label, a price track and the lot count with its price. Debut
    /// is Min/Max, so min 800 and max 1000 give 0.8. A Max of zero gives 0, which avoids dividing
    /// by zero. When espacee is true the row gets an 8 px top margin.
    /// </summary>
    private static FrameworkElement Fourchette(int lot, FourchetteLot f, bool espacee)
    {
        var grille = Briques.Colonnes(16, 44, double.NaN, 300);
        var n = Briques.Texte(Loc.F("marche.fois", Briques.Nb(lot)), 12.5, FontWeights.SemiBold, Briques.Muted);
        n.VerticalAlignment = VerticalAlignment.Center;
        Briques.Dans(grille, n, 0);
        Briques.Dans(grille, new PisteDePrix { Debut = f.Max > 0 ? f.Min / f.Max : 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 5, 0) }, 1);
        var droite = Briques.Texte("", 12.5, null, Briques.Muted);
        droite.TextAlignment = TextAlignment.Right;
        droite.VerticalAlignment = VerticalAlignment.Center;
        droite.Inlines.Add(Briques.Morceau(Briques.Pl(f.Lots, Loc.T("marche.lot.un"), Loc.T("marche.lot.plus")), 12.5, FontWeights.SemiBold, Briques.Strong));
        droite.Inlines.Add(new Run(Point + (Math.Abs(f.Min - f.Max) < 1e-9 ? Briques.Kamas(f.Min) : Loc.F("marche.de.a", Briques.Nb(f.Min), Briques.Kamas(f.Max)))));
        Briques.Dans(grille, droite, 2);
        return new Border
        {
            Height = 42,
            Margin = new Thickness(0, espacee ? 8 : 0, 0, 0),
            Padding = new Thickness(14, 0, 14, 0),
            BorderBrush = Briques.Bord,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Background = Briques.FondPanneau,
            Child = grille,
        };
    }

    /// <summary>
    /// Builds one card for each kind of source found, in a fixed order: NPC, crafting, harvest,
    /// loot, shop. When sansPnj is true the NPC card is left out. If no card was built, a single
    /// "unknown source" card is added.
    /// </summary>
    private FrameworkElement Sources(SourceObjet src, bool sansPnj)
    {
        var liste = new List<FrameworkElement>();
        
        if (src.Pnj is { } pnj && !sansPnj)
        {
            // Picks the plural text when there are two or more merchants. The text's first
            // character is then upper-cased with the invariant culture so it reads as a line
            // title.
            var marchands = pnj.Marchands >= 2 ? Loc.F("marche.chez.marchands", Briques.Nb(pnj.Marchands)) : Loc.T("marche.chez.marchand");
            // The currency text is empty when no token is accepted. It reads "tokens" when there
            // is no kamas price, and "kamas or tokens" otherwise.
            var devises = !pnj.Jeton ? "" : pnj.PrixKamas is null ? Loc.T("marche.jetons") : Loc.T("marche.kamas.ou.jetons");
            liste.Add(CarteDeSource("pnj", Loc.T("marche.src.pnj"), [LigneDeSource(char.ToUpperInvariant(marchands[0]) + marchands[1..], devises)]));
        }

        if (src.Fabrication is { Count: > 0 } fab)
        {
            liste.Add(CarteDeSource("fab", Loc.T("marche.src.fab"),
                fab.Select(f => LigneDeSource(f.Metier, Loc.F("marche.niveau", f.Niveau)))));
        }
        if (src.Recolte is { Count: > 0 } recolte)
        {
            // Harvest entries with MetierId 1 show the localized base label in place of the job
            // name.
            liste.Add(CarteDeSource("recolte", Loc.T("marche.src.recolte"),
                recolte.Select(r => LigneDeSource(r.MetierId == 1 ? Loc.T("marche.metier.base") : r.Metier, Loc.F("marche.niveau", r.Niveau)))));
        }
        if (src.Butin is { } butin)
        {
            var m = new List<FrameworkElement>();
            foreach (var id in butin.Porteurs)
            {
                // Monsters are looked up by their id written with the invariant culture. Ids
                // missing from _donnees are skipped without a line.
                if (_donnees!.Monstres.GetValueOrDefault(id.ToString(System.Globalization.CultureInfo.InvariantCulture)) is { } monstre)
                {
                    // Only the "boss" and "archimonstre" ranks get a tag; any other rank gets
                    // none.
                    var rang = monstre.Rang switch { "boss" => Loc.T("marche.rang.boss"), "archimonstre" => Loc.T("marche.rang.archi"), _ => null };
                    var niv = monstre.NiveauMin == monstre.NiveauMax ? Loc.F("marche.niveau", monstre.NiveauMin) : Loc.F("marche.niveau.a", monstre.NiveauMin, monstre.NiveauMax);
                    // Dungeons take priority over zones, and at most two places are listed.
                    var ou = string.Join(", ", (monstre.Donjons.Count > 0 ? monstre.Donjons : monstre.Zones).Take(2));
                    m.Add(LigneDeSource(monstre.Nom, niv + (ou.Length > 0 ? Point + ou : ""), rang is null ? null : TagDeRang(rang)));
                }
            }
            if (butin.AutresPorteurs > 0) m.Add(Briques.Texte(Loc.F("marche.et", Briques.Pl(butin.AutresPorteurs, Loc.T("marche.monstre.autre.un"), Loc.T("marche.monstre.autre.plus"))), 12, null, Briques.Muted));
            liste.Add(CarteDeSource("butin", Loc.T("marche.src.butin"), m));
        }
        
        if (src.Boutique) liste.Add(CarteDeSource("boutique", Loc.T("marche.src.boutique"), [LigneDeSource(Loc.T("marche.src.boutique.b"), Loc.T("marche.src.boutique.txt"))]));
        if (liste.Count == 0) liste.Add(CarteDeSource(null, Loc.T("marche.src.source"), [LigneDeSource(Loc.T("marche.src.inconnue.b"), Loc.T("marche.src.inconnue.txt"))]));

        // Lays the cards out in up to three star columns, with 12 px gutter columns between them,
        // so cards sit at even column indices. With 4 cards there are 3 columns; card 3 goes to
        // row r = 1, which is grid row 2, column 0.
        var colonnes = Math.Min(3, liste.Count);
        var host = new Grid();
        for (var k = 0; k < colonnes; k++)
        {
            if (k > 0) host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        for (var k = 0; k < liste.Count; k++)
        {
            var r = k / colonnes;
            // Adds rows until grid row r*2 exists: auto-height rows sit at even indices, with a 12
            // px spacer row before each one except the first.
            while (host.RowDefinitions.Count <= r * 2)
            {
                if (host.RowDefinitions.Count > 0) host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
                host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            Grid.SetRow(liste[k], r * 2);
            Grid.SetColumn(liste[k], k % colonnes * 2);
            host.Children.Add(liste[k]);
        }
        return host;
    }
    
    private static Border TagDeRang(string rang) => new()
    {
        CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 0, 6, 0), Background = Briques.AccentVoile,
        VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock
        {
            Text = rang, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Briques.AccentLight, LineHeight = 16
        }
    };

    /// <summary>
    /// Condenses the same sources into a single line joined with Point, for the "none" message in
    /// Carnet. Monster ids that are not in _donnees are dropped from the names.
    /// </summary>
    private string SourceTexte(SourceObjet src)
    {
        var d = new List<string>();
        if (src.Pnj is not null) d.Add(Loc.T("marche.src.pnj"));
        if (src.Fabrication is { Count: > 0 } fab) d.Add(Loc.F("marche.st.fab", string.Join(", ", fab.Select(f => Loc.F("marche.metier.niveau", f.Metier, f.Niveau)))));
        if (src.Recolte is { Count: > 0 } recolte) d.Add(Loc.F("marche.st.recolte", string.Join(", ", recolte.Select(r => r.MetierId == 1 ? Loc.T("marche.metier.base.min") : Loc.F("marche.metier.niveau", r.Metier, r.Niveau)))));
        if (src.Butin is { } butin)
        {
            var noms = butin.Porteurs.Select(p => _donnees!.Monstres.GetValueOrDefault(p.ToString(System.Globalization.CultureInfo.InvariantCulture))?.Nom).Where(nom => nom is not null);
            var s = string.Join(", ", noms);
            if (butin.AutresPorteurs > 0) s += " " + Loc.F("marche.et", Briques.Pl(butin.AutresPorteurs, Loc.T("marche.autre.un"), Loc.T("marche.autre.plus")));
            d.Add(Loc.F("marche.st.butin", s));
        }
        
        if (src.Boutique) d.Add(Loc.T("marche.st.boutique"));
        if (d.Count == 0) d.Add(Loc.T("marche.st.inconnue"));
        return string.Join(Point, d);
    }

    private static WrapPanel Legende() => new() { Orientation = Orientation.Horizontal };

    /// <summary>
    /// A legend entry is an 18×10 canvas holding a small sample of the series kind, followed by its
    /// label. An unknown kind leaves the canvas empty.
    /// </summary>
    private static FrameworkElement Cle(string sorte, string texte)
    {
        const double taille = 18, ht = 10;
        var toile = new Canvas { Width = taille, Height = ht, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) };
        switch (sorte)
        {
            case "aire":
                var aire = new Path { Data = Geometry.Parse("M0,10 V4.5 L6,2.5 L12,5 L18,3 V10 Z"), Fill = EncresGraphique.Aire };
                PoserSurLaToile(aire, toile, 0, 0);
                var bord = new Path { Data = Geometry.Parse("M0,4.5 L6,2.5 L12,5 L18,3"), Stroke = Briques.Accent, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
                PoserSurLaToile(bord, toile, 0, 0);
                break;
            case "col":
                var barre = new Rectangle { Width = 8, Height = 10, RadiusX = 2, RadiusY = 2, Fill = Briques.Accent };
                PoserSurLaToile(barre, toile, 5, 0);
                break;
            case "vol":
                var volume = new Rectangle { Width = 8, Height = 9, RadiusX = 2, RadiusY = 2, Fill = Briques.Volume };
                PoserSurLaToile(volume, toile, 5, 1);
                break;
            case "masque":
                var masque = new Rectangle { Width = 10, Height = 12, RadiusX = 2, RadiusY = 2, Fill = Briques.Masque, Stroke = Briques.BordFort, StrokeThickness = 1 };
                // The 12 px high mask shape starts at -1 and overflows the 10 px canvas by one
                // pixel at each edge. A Canvas does not clip by default, so the overflow stays
                // visible.
                PoserSurLaToile(masque, toile, 4, -1);
                break;
            case "mediane":
                var ligne = new Path { Data = Geometry.Parse("M1,5 H17"), Stroke = Briques.Accent, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                PoserSurLaToile(ligne, toile, 0, 0);
                // Placed at 5.5, 1.5 with a diameter of 7, the dot is centred at (9, 5): the
                // middle of the canvas, on the line.
                var point = new Ellipse { Width = 7, Height = 7, Fill = Briques.Accent, Stroke = Briques.FondPanneau, StrokeThickness = 2 };
                PoserSurLaToile(point, toile, 5.5, 1.5);
                break;
            case "bande":
                var zone = new Rectangle { Width = 8, Height = 12, RadiusX = 2, RadiusY = 2, Fill = EncresGraphique.Bande };
                PoserSurLaToile(zone, toile, 5, -1);
                break;
            case "demande":
                // Dash lengths scale with the stroke thickness: 8/3 × 1.5 gives 4 px dashes and 2
                // × 1.5 gives 3 px gaps.
                var trace = new Path { Data = Geometry.Parse("M0,5 H18"), Stroke = Briques.Muted, StrokeThickness = 1.5, StrokeDashArray = [8.0 / 3.0, 2] };
                PoserSurLaToile(trace, toile, 0, 0);
                break;
        }
        var entree = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 20, 4), Children = { toile } };
        var label = Briques.Texte(texte, 11.5, null, Briques.Muted);
        label.TextTrimming = TextTrimming.None;
        label.LineHeight = 16;
        entree.Children.Add(label);
        return entree;
    }
    
    /// <summary>
    /// Block line height forces every line to exactly 22 px whatever the font metrics. The tooltip
    /// carries the full text in case the note gets trimmed.
    /// </summary>
    private static TextBlock Note(string texte)
    {
        var n = Briques.Texte(texte, 11.5, null, Briques.Muted);
        n.LineHeight = 22;
        n.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        n.Margin = new Thickness(0, 3, 0, 0);
        n.ToolTip = texte;
        return n;
    }

    // ───────────── Bulle de survol ─────────────

    private void PoserLaBulle(int indice)
    {
        // Hides the bubble for a negative index, a missing callback or a chart without a series.
        // Otherwise it clears the old content and lets the stored callback refill it for this
        // index.
        if (indice < 0 || _remplirLaBulle is null || Graphique.Serie is null) { CacherLaBulle(); return; }
        ContenuBulle.Children.Clear();
        _remplirLaBulle(indice);
        Bulle.Visibility = Visibility.Visible;
        // Measuring with unlimited room gives the bubble's natural size right away, before any
        // layout pass, so it can be positioned now.
        Bulle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var largeur = Bulle.DesiredSize.Width;
        var hauteur = Bulle.DesiredSize.Height;

        // Converts the day's anchor point and the chart's top edge into the overlay's coordinates.
        // Bottom is top plus the chart's height.
        var a = Graphique.TranslatePoint(Graphique.AccrocheDuJour(indice), CalqueBulle);
        var haut = Graphique.TranslatePoint(new Point(0, 0), CalqueBulle).Y;
        var bas = haut + Graphique.ActualHeight;

        // À droite du point tant que ça tient, sinon à sa gauche.
        var x = a.X + 16;
        // With an overlay 600 wide, an anchor at x 500 and a bubble 150 wide: 516 + 150 = 666
        // exceeds 592, so x becomes 500 - 16 - 150 = 334. The result is then kept at least 8 from
        // the left edge.
        if (x + largeur > CalqueBulle.ActualWidth - 8) x = a.X - 16 - largeur;
        x = Math.Max(8, x);
        // Centres the bubble on the anchor vertically, with its bottom capped at the chart's
        // bottom. Because Math.Max is applied last, the top limit (4 px above the chart) wins when
        // the bubble is taller than the chart.
        var y = Math.Max(haut - 4, Math.Min(a.Y - hauteur / 2, bas - hauteur));
        // Rounding to whole pixels keeps the bubble's text sharp.
        Canvas.SetLeft(Bulle, Math.Round(x));
        Canvas.SetTop(Bulle, Math.Round(y));
    }

    private void CacherLaBulle() => Bulle.Visibility = Visibility.Collapsed;

    /// La date en tête de la bulle.
    private void DateDeBulle(string date)
    {
        // Appends to ContenuBulle, so it only lands at the top if the fill callback calls it
        // before adding other content.
        var entete = Briques.Texte(date, 12, FontWeights.SemiBold, Briques.Strong);
        entete.Margin = new Thickness(0, 0, 0, 2);
        entete.LineHeight = 17;
        ContenuBulle.Children.Add(entete);
    }
}
