/*
 * Builds the pieces of a market view: a search result list, column headers, clickable item rows,
 * small right-aligned cell helpers, a 30-day price curve, a short summary of where an item comes
 * from, and the family and level filter combo boxes. Headers and rows both lay out their cells
 * with Briques.Colonnes and the same width array, so a header lines up with the rows built from
 * that array. The search, tab and filter handlers write _texte, _onglet, _famille and _tranche,
 * then call RendreLeSuivi to redraw. While code is changing controls, _enSourdine is set so the
 * change handlers ignore those edits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GameLauncher.Core;

namespace GameLauncher.Ui;

public partial class MarcheVue
{
    /// <summary>
    /// Keeps every object whose Plat-normalized name contains the normalized, trimmed query, and
    /// sorts the matches by type key, then by name with a case-insensitive comparer for
    /// Formats.Culture. The count covers all matches, but rows are built for the first 80 only. For
    /// example, with 120 matches the intro states 120 with a note about the first 80, and 80 rows
    /// are returned.
    /// </summary>
    private VueDeListe VueRecherche()
    {
        // The query and every name go through Plat, so both sides are compared in the same
        // normalized form.
        string cherche = Briques.Plat(_texte.Trim());
        var rangeur = StringComparer.Create(Formats.Culture, ignoreCase: true);
        
        var res = _objets.Values
            .Where(o => Briques.Plat(o.Nom).Contains(cherche))
            .OrderBy(o => Briques.CleType(o.Type))
            .ThenBy(o => o.Nom, rangeur)
            .ToList();

        var trouves = res.Count > 0
            ? Briques.Pl(res.Count, Loc.T("marche.trouves.un"), Loc.T("marche.trouves.plus"))
            : Loc.T("marche.aucun.trouve");
            
        // The note is appended only above 80, which matches the Take(80) on the rows below.
        var compte = trouves + (res.Count > 80 ? Point + Loc.F("marche.premiers", 80) : "");

        var effacer = new Button
        {
            Style = (Style)FindResource("LienEffacer"),
            Content = Loc.T("marche.effacer"),
        };
        // Recherche_Change is not muted here, so clearing the field also resets _texte and
        // triggers a redraw.
        effacer.Click += (_, _) => { ChampRecherche.Text = ""; ChampRecherche.Focus(); };

        // The zone "recherche" is not "suivi", so clicking one of these rows also calls Remonter.
        var lignes = res.Take(80).Select(o => Ligne(o.Id, FormeResultat, "recherche")).ToList();
        
        // The first header title is empty, so Tete leaves that column unlabeled; the third title
        // is right-aligned.
        return new VueDeListe(
            IntroDe(null, compte, effacer),
            Tete(FormeResultat, ("", false, null), (Loc.T("marche.col.objet"), false, null), (Loc.T("marche.col.surmarche"), true, null)),
            lignes.Cast<FrameworkElement>().ToList(),
            Loc.T("marche.recherche.vide"));
    }

    /// <summary>
    /// Lays out a three-column grid (auto, star, auto). With a switch, the switch sits in column 0
    /// and the count text is right-aligned in column 1. Without one, the text spans columns 0 and
    /// 1. The optional link always goes in column 2. The tooltip repeats the text so it can still
    /// be read if it is cut off.
    /// </summary>
    private static Grid IntroDe(FrameworkElement? commutateur, string texte, FrameworkElement? lien = null)
    {
        var grille = new Grid();
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var compte = Briques.Texte(texte, 12, null, Briques.Muted);
        compte.VerticalAlignment = VerticalAlignment.Center;
        compte.ToolTip = texte;
        
        if (commutateur != null)
        {
            // No column is set, so the switch takes the grid's default column 0.
            grille.Children.Add(commutateur);
            compte.TextAlignment = TextAlignment.Right;
            compte.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(compte, 1);
        }
        else
        {
            Grid.SetColumnSpan(compte, 2);
        }
        
        grille.Children.Add(compte);
        
        if (lien != null)
        {
            lien.Margin = new Thickness(10, 0, 0, 0);
            lien.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(lien, 2);
            grille.Children.Add(lien);
        }
        return grille;
    }

    /// <summary>
    /// Each tuple holds a title, a right-align flag and an optional tooltip. The loop stops at the
    /// shorter of the title list and the width array, so extra titles are dropped. An empty title
    /// leaves its column blank.
    /// </summary>
    private static Grid Tete(double[] forme, params (string, bool, string?)[] titres)
    {
        var g = Briques.Colonnes(EcartDesColonnes, forme);
        for (var ind = 0; ind < titres.Length && ind < forme.Length; ind++)
        {
            var (titre, aDroite, info) = titres[ind];
            if (titre.Length == 0)
                continue;
                
            var t = Briques.Texte(titre, 11, FontWeights.SemiBold, Briques.Muted);
            t.TextAlignment = aDroite ? TextAlignment.Right : TextAlignment.Left;
            // Trimming is turned off so a header title is not shortened with an ellipsis in a
            // narrow column.
            t.TextTrimming = TextTrimming.None;
            t.VerticalAlignment = VerticalAlignment.Center;
            
            if (info != null)
                t.ToolTip = info;
                
            t.HorizontalAlignment = aDroite ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            
            t.ClipToBounds = false;
            Briques.Dans(g, t, ind);
        }
        return g;
    }

    /// <summary>
    /// Fills the columns left to right with a running counter: the optional rank, the icon, the
    /// name/subtitle stack, then each extra element from droite. The width array needs one entry
    /// per cell actually added; with a rank and two extra elements, cells land in columns 0 to 4.
    /// </summary>
    private Button Ligne(int id, double[] forme, string zone,
        int? rang = null, string? sous = null, FrameworkElement? sousEnLigne = null,
        string? titreSous = null, int? lot = null, FrameworkElement[]? droite = null)
    {
        // An unknown id gives null here, and the row is still built with an empty name and
        // subtitle.
        var o = _objets.GetValueOrDefault(id);
        var g = Briques.Colonnes(EcartDesColonnes, forme);
        int col = 0;

        if (rang.HasValue)
        {
            var r = Briques.Texte(Briques.Nb(rang.Value), 11, FontWeights.SemiBold, Briques.Muted);
            r.TextAlignment = TextAlignment.Right;
            r.TextTrimming = TextTrimming.None;
            r.VerticalAlignment = VerticalAlignment.Center;
            Briques.Dans(g, r, col++);
        }

        var (caseMini, image) = Briques.CaseMini();
        PoserLIcone(image, id, false);
        Briques.Dans(g, caseMini, col++);

        var nom = new TextBlock
        {
            Text = o?.Nom ?? "", FontSize = 13, FontWeight = FontWeights.SemiBold,
            LineHeight = 17, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
        };
        
        var texteSous = new TextBlock
        {
            FontSize = 11.5, LineHeight = 15, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = Briques.Muted, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
        };
        
        // Precedence for the subtitle: an explicit sous first, then the type-and-level text, then
        // empty when the object is unknown.
        texteSous.Text = sous ?? (o is null ? "" : Loc.F("marche.type.niv", o.Type, o.Niveau));
        var sousCentral = sousEnLigne ?? texteSous;
        // A supplied sousEnLigne element replaces the plain subtitle. Its tooltip comes from
        // titreSous, then sous, then the computed text.
        sousCentral.ToolTip = titreSous ?? sous ?? texteSous.Text;
        
        var centre = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        centre.Children.Add(nom);
        centre.Children.Add(sousCentral);
        Briques.Dans(g, centre, col++);

        foreach (FrameworkElement d in droite ?? [])
        {
            d.VerticalAlignment = VerticalAlignment.Center;
            Briques.Dans(g, d, col++);
        }

        // The Tag "choisie" marks the row for the chosen object, but only while _modeObjet is on.
        var bouton = new Button
        {
            Style = (Style)FindResource("LigneObjet"),
            Content = g,
            ToolTip = o?.Nom,
            Tag = _modeObjet && _choisi == id ? "choisie" : null,
            Margin = new Thickness(0, 0, 0, 1),
        };
        
        // A click selects this id with its lot. Rows in the "suivi" zone skip Remonter.
        bouton.Click += (_, _) => { Choisir(id, lot); if (zone != "suivi") Remonter(); };
        // Every row built is recorded with its id and zone in _lignes.
        _lignes.Add((id, bouton, zone));
        return bouton;
    }

    /// <summary>
    /// Returns a section label in a fixed 26-unit-high border, aligned to the bottom so it sits
    /// just above the rows that follow.
    /// </summary>
    private static FrameworkElement Groupe(string titre)
    {
        var t = Briques.Texte(titre, 11, FontWeights.SemiBold, Briques.Muted);
        t.VerticalAlignment = VerticalAlignment.Bottom;
        t.Margin = new Thickness(6, 0, 0, 4);
        return new Border { Height = 26, Child = t };
    }

    /// <summary>
    /// The faible flag switches to a smaller, lighter, muted style; either way the number is
    /// right-aligned.
    /// </summary>
    private static TextBlock Num(string texte, bool faible = false)
    {
        var t = Briques.Texte(texte, faible ? 11.5 : 13, faible ? FontWeights.Medium : FontWeights.SemiBold,
            faible ? Briques.Muted : Briques.Strong);
        t.TextAlignment = TextAlignment.Right;
        return t;
    }

    /// <summary>
    /// Stacks a right-aligned main value over an optional smaller line. A null or empty petit adds
    /// no second line; terne mutes the main value.
    /// </summary>
    private static StackPanel Val(string valeur, string? petit = null, bool terne = false)
    {
        var pile = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var gros = Briques.Texte(valeur, 13, terne ? FontWeights.Medium : FontWeights.SemiBold,
            terne ? Briques.Muted : Briques.Strong);
        gros.TextAlignment = TextAlignment.Right;
        gros.LineHeight = 17;
        pile.Children.Add(gros);
        
        if (!string.IsNullOrEmpty(petit))
        {
            var fin = Briques.Texte(petit, 10.5, null, Briques.Muted);
            fin.TextAlignment = TextAlignment.Right;
            fin.LineHeight = 14;
            pile.Children.Add(fin);
        }
        return pile;
    }

    /// <summary>
    /// Puts before and after values in one right-aligned text block, with a muted before value, a
    /// faint arrow and an emphasized after value.
    /// </summary>
    private static TextBlock Evolution(string avant, string apres)
    {
        var t = Briques.Texte("", 13, null, null); t.TextAlignment = TextAlignment.Right;
        t.TextTrimming = TextTrimming.None;
        t.Inlines.Add(Briques.Morceau(avant, 12, FontWeights.Normal, Briques.Muted));
        t.Inlines.Add(Briques.Morceau("  →  ", 11, FontWeights.Normal, Briques.Faint));
        t.Inlines.Add(Briques.Morceau(apres, 13, FontWeights.SemiBold, Briques.Strong));
        return t;
    }

    /// <summary>
    /// A null element becomes an empty Border, so a caller still gets a cell that holds its column
    /// position.
    /// </summary>
    private static FrameworkElement ADroite(FrameworkElement? element)
    {
        if (element is null) return new Border();
        element.HorizontalAlignment = HorizontalAlignment.Right;
        return element;
    }

    /// <summary>
    /// Turns the 30-day series into points whose x is the fraction of the span from _ouverture to
    /// _fin. With the span at 30 days, a sale 15 days after opening gives x = 0.5. The span is at
    /// least 1, which avoids a division by zero when both dates fall on the same day.
    /// </summary>
    private FrameworkElement Courbe(int id)
    {
        // A missing object, market, sales record or series at any level gives an empty list and
        // therefore an empty curve.
        var serie = _objets.GetValueOrDefault(id)?.Marche?.Ventes?.Serie30j ?? [];
        int etendue = Math.Max(1, _fin.DayNumber - _ouverture.DayNumber);
        
        // Entries whose day is not in yyyy-MM-dd form, or whose median is not positive, are
        // dropped before mapping.
        var points = serie
            .Select(x => (jour: DateOnly.TryParseExact(x.Jour, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly d) ? (DateOnly?)d : null, Median: x.PrixUnitaireMedian))
            .Where(t => t.jour is not null && t.Median > 0)
            .Select(t => ((double)(t.jour!.Value.DayNumber - _ouverture.DayNumber) / etendue, t.Median))
            .ToList();

        return new CourbeDeLigne { Points = points, HorizontalAlignment = HorizontalAlignment.Right };
    }

    /// <summary>
    /// A null source returns null. Otherwise it collects one icon-and-text entry for each kind
    /// present, in the fixed order NPC, crafting, harvesting, drop and shop, and falls back to an
    /// "unknown" entry without an icon.
    /// </summary>
    private FrameworkElement? SourceCourte(SourceObjet? src)
    {
        if (src is null) return null;
        
        var t = new List<(string? nomIcone, string texte)>();
        if (src.Pnj is not null)
            t.Add(("pnj", Loc.T("marche.sc.pnj")));
            
        if (src.Fabrication is { Count: > 0 } f)
            t.Add(("fab", string.Join(", ", f.Select(x => Loc.F("marche.sc.metier", x.Metier, x.Niveau)))));
            
        if (src.Recolte is { Count: > 0 } r)
            t.Add(("recolte", string.Join(", ", r.Select(x =>
                x.MetierId == 1 ? Loc.T("marche.metier.base.min")
                : Loc.F("marche.sc.metier", x.Metier, x.Niveau)))));
                
        if (src.Butin is { } b)
        {
            // Carrier ids are looked up by their invariant string form, and ids not found are
            // dropped. Only two names are shown, followed by "…" when there are more names or
            // other carriers; three known names give two names and "…".
            var noms = b.Porteurs.Select(p => _donnees!.Monstres.GetValueOrDefault(p.ToString(System.Globalization.CultureInfo.InvariantCulture))?.Nom)
                .Where(n => n is not null).Cast<string>().ToList();
            t.Add(("butin", string.Join(", ", noms.Take(2))
                + (noms.Count > 2 || b.AutresPorteurs > 0 ? "…" : "")));
        }
        
        if (src.Boutique)
            t.Add(("boutique", Loc.T("marche.sc.boutique")));

        if (t.Count == 0) t.Add((null, Loc.T("marche.sc.inconnue")));

        // Each entry becomes a DockPanel with its icon docked left and its text filling the rest.
        var root = new RangeeCoupee { Height = 15 };
        
        foreach (var (nomIcone, texte) in t)
        {
            var ligne = new DockPanel { LastChildFill = true };
            if (nomIcone is not null)
            {
                var img = Briques.Icone(nomIcone);
                img.Margin = new Thickness(0, 0, 4, 0);
                DockPanel.SetDock(img, Dock.Left);
                ligne.Children.Add(img);
            }
            var txt = Briques.Texte(texte, 11.5, null, Briques.Muted);
            txt.LineHeight = 15; txt.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            txt.VerticalAlignment = VerticalAlignment.Center;
            ligne.Children.Add(txt);
            root.Children.Add(ligne);
        }
        return root;
    }

    /// <summary>
    /// Known family keys map to localized labels; any other key falls back to the label supplied by
    /// the site.
    /// </summary>
    private static string LibelleFamille(string cle, string libelleDuSite) => cle switch
    {
        "equipement" => Loc.T("encyclopedie.cat.equipement"),
        "armes" => Loc.T("encyclopedie.cat.armes"),
        "ressources" => Loc.T("encyclopedie.cat.ressources"),
        "consommables" => Loc.T("encyclopedie.cat.consommables"),
        "familiers" => Loc.T("encyclopedie.cat.familiers"),
        "apparat" => Loc.T("encyclopedie.cat.apparat"),
        "quetes" => Loc.T("encyclopedie.cat.quetes"),
        "buffs" => Loc.T("encyclopedie.cat.buffs"),
        _ => libelleDuSite,
    };

    /// <summary>
    /// Returns early when no data is loaded. The family list offers only families with lots on
    /// sale, 30-day sales or opportunities, after an "all" item whose Tag is "". The level list
    /// gets one item per tranche. The lists are filled while muted, because clearing and refilling
    /// them changes the selection and would otherwise make Filtre_Change reset the stored filters.
    /// </summary>
    private void RemplirLesFiltres()
    {
        if (_donnees is null) return;
        _enSourdine = true;

        var avecQuelqueChose = _donnees.ParFamille
            .Where(x => x.LotsEnVente > 0 || x.J30.Ventes > 0 || x.Opportunites > 0)
            .Select(x => x.Famille).ToHashSet();

        ChoixFamille.Items.Clear();
        ChoixFamille.Items.Add(new ComboBoxItem { Content = Loc.T("marche.filtre.famille"), Tag = "" });
        
        foreach (FamilleMarche f in _donnees.Familles.Where(f => avecQuelqueChose.Contains(f.Cle)))
            ChoixFamille.Items.Add(new ComboBoxItem { Content = LibelleFamille(f.Cle, f.Libelle), Tag = f.Cle });

        ChoixNiveau.Items.Clear();
        ChoixNiveau.Items.Add(new ComboBoxItem { Content = Loc.T("marche.filtre.niveau"), Tag = "" });
        
        foreach (TrancheMarche tr in _donnees.Tranches)
            ChoixNiveau.Items.Add(new ComboBoxItem {
                Content = Loc.F("marche.filtre.niv", tr.De, tr.A), Tag = tr.Cle,
            });
            
        _enSourdine = false;
        PoserLesFiltres();
    }

    /// <summary>
    /// Selects the item whose Tag matches the stored filter, or the first ("all") item when none
    /// matches. In that case _famille or _tranche keeps its old value. The Tag "pose" marks a combo
    /// box whose filter is active.
    /// </summary>
    private void PoserLesFiltres()
    {
        _enSourdine = true;
        ChoixFamille.SelectedItem = ChoixFamille.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == _famille) ?? ChoixFamille.Items.OfType<ComboBoxItem>().FirstOrDefault();
        ChoixNiveau.SelectedItem = ChoixNiveau.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == _tranche) ?? ChoixNiveau.Items.OfType<ComboBoxItem>().FirstOrDefault();

        ChoixFamille.Tag = _famille.Length > 0 ? "pose" : null;
        ChoixNiveau.Tag = _tranche.Length > 0 ? "pose" : null;
        _enSourdine = false;
    }

    /// <summary>
    /// Any sender other than the four named tabs selects "vend". The search field is cleared while
    /// muted, so _texte and the placeholder are reset here and only one redraw happens.
    /// </summary>
    private void Onglet_Click(object sender, RoutedEventArgs e)
    {
        _onglet = sender == OngletTend ? "tend"
                : sender == OngletFamilles ? "familles"
                : sender == OngletRuptures ? "ruptures"
                : sender == OngletOpp ? "opp"
                : "vend";

        _enSourdine = true; ChampRecherche.Text = ""; _enSourdine = false;
        _texte = "";
        InviteRecherche.Visibility = Visibility.Visible;

        RendreLeSuivi();
    }

    private void Recherche_Change(object sender, TextChangedEventArgs e)
    {
        // This runs before the mute check, so the placeholder follows the field's text even during
        // changes made by code.
        InviteRecherche.Visibility = ChampRecherche.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_enSourdine) return;
        _texte = ChampRecherche.Text;
        RendreLeSuivi();
    }

    private void Filtre_Change(object sender, SelectionChangedEventArgs e)
    {
        if (_enSourdine) return;
        // A missing selection or a non-string Tag gives "", the same value as the "all" items.
        _famille = (ChoixFamille.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        _tranche = (ChoixNiveau.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        RendreLeSuivi();
    }
}
