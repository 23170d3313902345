/*
 * Builds the market-tracking part of a WPF control: five list views (what sells, weekly variations
 * or bargains, families, shortages, opportunities) plus the lines of a day's price tooltip.
 * RendreLeSuivi is the entry point: it syncs the tab toggles, picks a view builder from _onglet,
 * _tendVue and the search text, then refills Intro, TeteListe and Liste. Each builder filters
 * entries through Passe, builds rows with Ligne under the "suivi" tag and returns a VueDeListe of
 * intro, header, rows and empty-state text. The switchers placed in the intros write one view
 * field and call RendreLeSuivi again, so every choice re-renders the whole list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using GameLauncher.Core;

namespace GameLauncher.Ui;

public partial class MarcheVue : UserControl
{
    // =====================================================================================
    // LE SUIVI : cinq vues
    // =====================================================================================

    // Une ligne de la bulle : une puce, le chiffre en gras, puis l'énoncé.
    private void LigneDeBulle(string cle, string gras, string texte)
    {
        // Each bubble line is a horizontal row with a 3px gap above it: bullet first, then the
        // text.
        var ligne = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 3, 0, 0),
        };

        // The key picks the bullet: "tirets" gives a dashed line, "bande", "vol", "col" and
        // "masque" give coloured rectangles, "vide" gives an unfilled 2px bar, and any other key,
        // including the "" used for the price line, gives an accent bar.
        FrameworkElement puce = cle switch
        {
            "tirets" => new Path
            {
                Data = Geometry.Parse("M0,1 H12"),
                Stroke = Briques.Muted,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 1.5, 1 },
            },
            "bande" => new Rectangle
            {
                Width = 12,
                Height = 8,
                RadiusX = 2,
                RadiusY = 2,
                Fill = Briques.BandeActive,
            },
            "vol" => new Rectangle
            {
                Width = 12,
                Height = 8,
                RadiusX = 2,
                RadiusY = 2,
                Fill = Briques.Volume,
            },
            "col" => new Rectangle
            {
                Width = 12,
                Height = 8,
                RadiusX = 2,
                RadiusY = 2,
                Fill = Briques.Accent,
            },
            "masque" => new Rectangle
            {
                Width = 12,
                Height = 8,
                RadiusX = 2,
                RadiusY = 2,
                Fill = Briques.Masque,
                Stroke = Briques.BordFort,
                StrokeThickness = 1,
            },
            "vide" => new Rectangle { Width = 12, Height = 2 },
            _ => new Rectangle { Width = 12, Height = 2, Fill = Briques.Accent },
        };
        // The width is set again after the switch because the dashed Path has no Width of its own;
        // this keeps every text starting at the same x.
        puce.Width = 12;
        puce.VerticalAlignment = VerticalAlignment.Center;
        puce.Margin = new Thickness(0, 0, 7, 0);
        ligne.Children.Add(puce);

        var enonce = new TextBlock
        {
            FontSize = 12,
            LineHeight = 17,
            Foreground = Briques.Muted,
            TextWrapping = TextWrapping.NoWrap,
        };
        // Tabular numerals give digits equal widths, so figures line up from one bubble line to
        // the next.
        Typography.SetNumeralAlignment(enonce, FontNumeralAlignment.Tabular);
        enonce.Inlines.Add(Briques.Morceau(gras, 12, FontWeights.SemiBold, Briques.Strong));
        // Two spaces separate the bold figure from the statement that follows it.
        enonce.Inlines.Add(new Run("  " + texte));
        ligne.Children.Add(enonce);

        // Lines only accumulate in ContenuBulle; this method never clears it.
        ContenuBulle.Children.Add(ligne);
    }

    // La bulle d'un jour : le prix des ventes, puis, si demandé, la demande.
    private void BulleDuPrix(JourDePrix? p, DemandeDuSoir? demande, string date, bool avecDemande)
    {
        // The date heading goes in first, so it sits above the price and demand lines.
        DateDeBulle(date);

        if (p != null)
        {
            // Two or more sales make the figure a median; with a single sale it is that sale's
            // price, so the label changes.
            var libelle = p.Ventes >= 2 ? Loc.T("marche.b.mediane") : Loc.T("marche.b.prix");
            // The detail is the label, an optional per-unit suffix, the separator, then the sales
            // count in singular or plural form.
            var detail = libelle + (p.Unite ? Loc.T("marche.b.alunite") : "") + Point + Briques.Pl(p.Ventes, Loc.T("marche.m.ventes.un"), Loc.T("marche.m.ventes.plus"));
            LigneDeBulle("", Briques.Kamas(p.Mediane), detail);
            // The min–max band is shown only when there are at least two sales and an actual
            // spread; with Min equal to Max it would show a range of zero width.
            if (p.Ventes >= 2 && p.Max > p.Min)
            {
                LigneDeBulle("bande", Loc.F("marche.a", Briques.Nb(p.Min), Briques.Nb(p.Max)), Loc.T("marche.b.bande"));
            }
        }
        else
        {
            LigneDeBulle("vide", Loc.T("marche.b.aucune"), Loc.T("marche.b.aucune.txt"));
        }

        // When demand isn't requested, the bubble stops after the price part.
        if (!avecDemande)
        {
            return;
        }
        if (demande != null)
        {
            // The demand line shows the lowest asked price, followed by the number of lots.
            LigneDeBulle("tirets", Briques.Kamas(demande.Min), Loc.F("marche.b.demande", Briques.Pl(demande.Lots, Loc.T("marche.lot.un"), Loc.T("marche.lot.plus"))));
        }
        else
        {
            LigneDeBulle("vide", Loc.T("marche.b.aucun"), Loc.T("marche.b.aucun.txt"));
        }
    }

    private void RendreLeSuivi()
    {
        if (_donnees == null)
        {
            return;
        }

        // Any non-blank search text overrides the tabs: every toggle is unchecked and the search
        // view is built instead.
        var recherche = _texte.Trim().Length > 0;
        OngletVend.IsChecked = !recherche && _onglet == "vend";
        OngletTend.IsChecked = !recherche && _onglet == "tend";
        OngletFamilles.IsChecked = !recherche && _onglet == "familles";
        OngletRuptures.IsChecked = !recherche && _onglet == "ruptures";
        OngletOpp.IsChecked = !recherche && _onglet == "opp";

        PoserLesFiltres();

        // The "tend" tab splits on _tendVue ("affaires" or variations); any unrecognised tab falls
        // back to VueVend.
        var vue = recherche ? VueRecherche() : _onglet switch
        {
            "tend" when _tendVue == "affaires" => VueAffaires(),
            "tend" => VueVariations(),
            "familles" => VueFamilles(),
            "ruptures" => VueRuptures(),
            "opp" => VueOpportunites(),
            _ => VueVend(),
        };

        // The signature captures the current choice and the filters, with the search text prefixed
        // by "r:". If it matches the last render, as on a data refresh, the scroll offset is kept;
        // if anything changed, the list returns to the top.
        var signature = string.Join("|", recherche ? "r:" + _texte : _onglet, _vendFenetre, _tendVue, _oppVue, _famille, _tranche);
        var defilement = signature == _derniereVue ? DefilListe.VerticalOffset : 0;
        _derniereVue = signature;

        Intro.Children.Clear();
        Intro.Children.Add(vue.Intro);
        TeteListe.Children.Clear();
        TeteListe.Visibility = vue.Tete == null ? Visibility.Collapsed : Visibility.Visible;
        if (vue.Tete != null)
        {
            TeteListe.Children.Add(vue.Tete);
        }
        // Only rows registered under "suivi" are dropped before rebuilding, so rows registered by
        // other sections stay in _lignes.
        _lignes.RemoveAll(l => l.Item3 == "suivi");
        Liste.Children.Clear();
        foreach (var e in vue.Lignes)
        {
            Liste.Children.Add(e);
        }

        // An empty view gets its centred empty-state message in place of rows.
        if (vue.Lignes.Count == 0)
        {
            var vide = Briques.Texte(vue.Vide, 12.5, null, Briques.Muted);
            vide.HorizontalAlignment = HorizontalAlignment.Center;
            vide.Margin = new Thickness(12, 40, 12, 40);
            Liste.Children.Add(vide);
        }

        // Layout is forced before scrolling so the extent reflects the new rows; otherwise the old
        // offset could be clamped against the previous content.
        DefilListe.UpdateLayout();
        DefilListe.ScrollToVerticalOffset(defilement);
    }

    private void MarquerLeChoisi()
    {
        // Only the row whose object is the chosen one, and only in object mode, gets the "choisie"
        // tag; every other row has its tag cleared.
        foreach (var (objet, b, _) in _lignes)
        {
            b.Tag = _modeObjet && _choisi == objet ? "choisie" : null;
        }
    }

    // Ce qui se vend, sur 7 ou 30 jours.
    private VueDeListe VueVend()
    {
        // A window of "7" uses the 7-day list; any other value uses the 30-day list.
        var obtenus = _vendFenetre == "7" ? _donnees!.CeQuiSeVend.PlusVendus7j : _donnees!.CeQuiSeVend.PlusVendus30j;
        var lignes = obtenus.Where(e => Passe(e.Id))
            .Select(e => Ligne(e.Id, FormeVend, "suivi", e.Rang, null, null, null, e.LotPrincipal,
                [Courbe(e.Id), Num(Briques.Nb(e.Ventes)), Val(Briques.Nb(e.PrixMedianDuLot), Briques.LotTxt(e.LotPrincipal))]))
            .ToList<FrameworkElement>();
        // The header tuples follow the FormeVend columns in order: two blank lead columns, then
        // object, curve (with its tooltip), sales and median price.
        return new(IntroDe(Briques.Commutateur([("7", Loc.F("marche.jours", 7)), ("30", Loc.F("marche.jours", 30))], _vendFenetre, v => { _vendFenetre = v; RendreLeSuivi(); }, null, StyleCommutateur), Loc.T("marche.vend.intro")),
            Tete(FormeVend, ("", false, null), ("", false, null), (Loc.T("marche.col.objet"), false, null), (Loc.T("marche.col.courbe"), true, Loc.T("marche.col.courbe.titre")), (Loc.T("marche.col.ventes"), true, null), (Loc.T("marche.col.prixmedian"), true, null)),
            lignes, Loc.T("marche.vide"));
    }

    // Les tendances de la semaine : hausses, baisses, stables.
    private VueDeListe VueVariations()
    {
        var e = new List<FrameworkElement>();
        // The three groups always come in this order; a group left with no rows after filtering is
        // skipped, title included.
        foreach (var (titre, liste) in new[] { (Loc.T("marche.g.hausse"), _donnees!.CeQuiSeVend.Hausses), (Loc.T("marche.g.baisse"), _donnees.CeQuiSeVend.Baisses), (Loc.T("marche.g.stable"), _donnees.CeQuiSeVend.Stables) })
        {
            var lignes = liste.Where(x => Passe(x.Id)).ToList();
            if (lignes.Count == 0)
            {
                continue;
            }
            e.Add(Groupe(titre));
            e.AddRange(lignes.Select(x => Ligne(x.Id, FormeVariation, "suivi", null,
                Briques.LotTxt(x.Lot) + Point + Briques.Pl(x.VentesSemaine, Loc.T("marche.m.ventes.un"), Loc.T("marche.m.ventes.plus")),
                null, null, x.Lot,
                [Evolution(Briques.Nb(x.MedianeSemainePrecedente), Briques.Nb(x.MedianeSemaine)),
                 ADroite(Briques.PuceVar(x.VariationPct))])));
        }
        return new(IntroDe(CommutateurTendances(), Loc.T("marche.tend.intro")),
            Tete(FormeVariation, ("", false, null), (Loc.T("marche.col.objet"), false, null), (Loc.T("marche.col.prixmedian"), true, null), (Loc.T("marche.col.variation"), true, null)),
            e, Loc.T("marche.vide"));
    }

    // Les affaires : le prix demandé le plus bas face à la médiane des ventes sur 30 jours.
    private VueDeListe VueAffaires()
    {
        var e = new List<FrameworkElement>();
        var ecarts = _donnees!.CeQuiSeVend.EcartsOffreVente;
        // Entries are split by the sign of EcartPct: below zero goes under "sous", exactly zero
        // under "au", above zero under "cher"; for example, -12 lands in the first group.
        foreach (var (titre, liste) in new[]
        {
            (Loc.T("marche.g.sous"), ecarts.Where(x => x.EcartPct < 0)),
            (Loc.T("marche.g.au"), ecarts.Where(x => x.EcartPct == 0)),
            (Loc.T("marche.g.cher"), ecarts.Where(x => x.EcartPct > 0)),
        })
        {
            var lignes = liste.Where(x => Passe(x.Id)).ToList();
            if (lignes.Count == 0)
            {
                continue;
            }
            e.Add(Groupe(titre));
            e.AddRange(lignes.Select(x => Ligne(x.Id, FormeAffaire, "suivi", null,
                Loc.F("marche.aff.sous", Briques.LotTxt(x.Lot), Briques.Pl(x.Ventes30jDuLot, Loc.T("marche.m.ventes.un"), Loc.T("marche.m.ventes.plus"))),
                null, null, x.Lot,
                [Val(Briques.Nb(x.PrixDemandeMin)),
                 Val(Briques.Nb(x.MedianeVentes30j), null, true),
                 ADroite(Briques.PuceEcart(x.EcartPct))])));
        }
        return new(IntroDe(CommutateurTendances(), Loc.T("marche.aff.intro")),
            Tete(FormeAffaire, ("", false, null), (Loc.T("marche.col.objet"), false, null), (Loc.T("marche.col.demande"), true, null), (Loc.T("marche.col.habitude"), true, null), (Loc.T("marche.col.ecart"), true, null)),
            e, Loc.T("marche.vide"));
    }

    // Le commutateur des tendances : variations ou affaires.
    private Border CommutateurTendances() =>
        Briques.Commutateur([("semaine", Loc.T("marche.tend.variations")), ("affaires", Loc.T("marche.tend.affaires"))], _tendVue,
            v => { _tendVue = v; RendreLeSuivi(); }, null, StyleCommutateur);

    private VueDeListe VueFamilles()
    {
        // A family is kept if it had 30-day sales or currently has lots for sale, with null sales
        // read as 0. Families are ordered by kamas share, then by lots on sale. This view has no
        // header and does not go through Passe.
        var rubriques = _donnees!.ParFamille.Where(x => (x.J30.Ventes ?? 0) > 0 || x.LotsEnVente > 0)
            .OrderByDescending(x => x.J30.PartDesKamasPct ?? 0).ThenByDescending(x => x.LotsEnVente);
        return new(IntroDe(null, Loc.T("marche.fam.intro")), null, rubriques.Select(Famille).ToList(), Loc.T("marche.vide"));
    }

    private VueDeListe VueRuptures()
    {
        var obtenus = _donnees!.CeQuiManque.Ruptures.Liste.Where(r => Passe(r.Id));
        // Rows with DetailVisible false show masked text in place of numbers. Otherwise null sales
        // and prices show as 0, and a missing lot size shows as 1.
        return new(IntroDe(null, Loc.T("marche.rupt.intro")),
            Tete(FormeRupture, ("", false, null), (Loc.T("marche.col.obtenir"), false, null), (Loc.T("marche.col.ventes"), true, null), (Loc.T("marche.col.dernier"), true, null)),
            obtenus.Select(r => Ligne(r.Id, FormeRupture, "suivi", null, null,
                SourceCourte(r.Source), r.Source == null ? null : SourceTexte(r.Source), null,
                r.DetailVisible
                    ? [Num(Briques.Nb(r.Ventes30j ?? 0)), Val(Briques.Nb(r.DernierPrix ?? 0), Briques.LotTxt(r.DernierLot ?? 1))]
                    : [Num(Loc.T("marche.moins3.court"), true), Val(Loc.T("marche.masque"), null, true)])).ToList<FrameworkElement>(),
            Loc.T("marche.vide"));
    }

    private VueDeListe VueOpportunites()
    {
        var obtenus = _donnees!.CeQuiManque.Opportunites.Liste.Where(x => Passe(x.Id));

        // "fab" keeps craftable items and "drop" keeps droppable ones; any other value, such as
        // "tout", keeps them all.
        if (_oppVue == "fab") { obtenus = obtenus.Where(x => x.Fabricable); }
        else if (_oppVue == "drop") { obtenus = obtenus.Where(x => x.Droppable); }

        // The intro quotes the total of items never put on sale; a row whose recipe count is 0
        // shows a dash in place of a number.
        return new(IntroDe(Briques.Commutateur([("tout", Loc.T("marche.opp.tout")), ("fab", Loc.T("marche.opp.fab")), ("drop", Loc.T("marche.opp.drop"))], _oppVue,
                v => { _oppVue = v; RendreLeSuivi(); }, null, StyleCommutateur),
            Loc.F("marche.opp.intro", Briques.Nb(_donnees.CeQuiManque.Opportunites.Totaux.JamaisMisEnVente))),
            Tete(FormeOpp, ("", false, null), (Loc.T("marche.col.obtenir"), false, null), (Loc.T("marche.col.recettes"), true, Loc.T("marche.col.recettes.titre"))),
            obtenus.Select(x => Ligne(x.Id, FormeOpp, "suivi", null, null,
                SourceCourte(x.Source), x.Source == null ? null : SourceTexte(x.Source), null,
                [Num(x.Interet.RecettesQuiLUtilisent > 0 ? Briques.Nb(x.Interet.RecettesQuiLUtilisent) : "—")])).ToList<FrameworkElement>(),
            Loc.T("marche.opp.vide"));
    }
}
