/*
 * Builds the market view's item sheet and the tooltip for one market day. GrapheObjet draws the
 * sheet header, then picks one of four builders from StatutDe(id). ObjetVedette and ObjetDetail
 * draw a price chart. ObjetSeuil and ObjetJamais show a card instead. Each builder first fills the
 * summary figures through AuReleve, then calls PoserLaBarre, then the chart or card calls, and
 * finally adds to PiedGraphe. Both chart builders give each window day an index through its ISO
 * date, so that prices, volumes and demands line up with the axis dates.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui;

public partial class MarcheVue : UserControl
{
    /// <summary>
    /// Writes the date header first, then the line or lines for the current _metrique, then a
    /// sales-count line for context. A null day gets only the no-data message and returns early, so
    /// no sales line is added.
    /// </summary>
    private void BulleDuMarche(JourMarche? j, string date)
    {
        DateDeBulle(date);
        if (j is null) { ContenuBulle.Children.Add(Briques.Texte(Loc.T("marche.b.aucune.donnee"), 12, null, Briques.Muted)); return; }
        // The first argument of LigneDeBulle selects the line's marker: area-shaped metrics get an
        // empty marker, every other shape gets "col".
        var colonne = MesureDe(_metrique).Forme == FormeDeCourbe.Aire ? "" : "col";
        switch (_metrique)
        {
            // A masked day shows the masked line in place of the amount, so no kamas figure is
            // shown for it.
            case "kamas": if (j.KamasMasque) LigneDeBulle("masque", Loc.T("marche.b.masques"), Loc.T("marche.b.masques.txt"));
                else LigneDeBulle("", Briques.Kamas(j.Kamas.GetValueOrDefault()), Loc.T("marche.b.echanges")); break;
            // Missing counts become 0 through GetValueOrDefault, and Plusieurs picks the plural or
            // the singular key for the count.
            case "ventes": LigneDeBulle(colonne, Briques.Nb(j.Ventes.GetValueOrDefault()), Briques.Plusieurs(j.Ventes.GetValueOrDefault()) ? Loc.T("marche.m.ventes.plus") : Loc.T("marche.m.ventes.un")); break;
            case "objetsVendus": LigneDeBulle(colonne, Briques.Nb(j.ObjetsVendus.GetValueOrDefault()), Briques.Plusieurs(j.ObjetsVendus.GetValueOrDefault()) ? Loc.T("marche.b.objetsVendus.plus") : Loc.T("marche.b.objetsVendus.un")); break;
            case "misesEnVente": LigneDeBulle(colonne, Briques.Nb(j.MisesEnVente.GetValueOrDefault()), Briques.Plusieurs(j.MisesEnVente.GetValueOrDefault()) ? Loc.T("marche.m.misesEnVente.plus") : Loc.T("marche.m.misesEnVente.un"));
                // Quand le relevé porte des retraits, la bulle les dit aussi.
                if (j.Retraits is { } r) LigneDeBulle("vide", Briques.Nb(r), Briques.Plusieurs(r) ? Loc.T("marche.b.retraits.plus") : Loc.T("marche.b.retraits.un"));
                break;
            // Lots on sale also get a second line with the value on sale in kamas, marked "vide"
            // like the withdrawals line.
            case "lotsEnVente": LigneDeBulle(colonne, Briques.Nb(j.LotsEnVente.GetValueOrDefault()), Loc.T("marche.b.lotsSoir")); LigneDeBulle("vide", Briques.Kamas(j.ValeurEnVente.GetValueOrDefault()), Loc.T("marche.b.demandes")); break;
            case "objetsEnVente": LigneDeBulle(colonne, Briques.Nb(j.ObjetsEnVente.GetValueOrDefault()), Loc.T("marche.b.objetsSoir")); break;
        }
        // The "ventes" metric already printed the sales count, so it is not repeated. Zero has its
        // own key: n = 0 gives "vente.zero", and any other n goes through Plusieurs.
        if (_metrique != "ventes")
        {
            var n = j.Ventes.GetValueOrDefault();
            LigneDeBulle("vol", Briques.Nb(n), n == 0 ? Loc.T("marche.b.vente.zero") : (Briques.Plusieurs(n) ? Loc.T("marche.m.ventes.plus") : Loc.T("marche.m.ventes.un")));
        }
    }
    /// <summary>La fiche d'un objet : la tête, puis le bloc qui va à son statut.</summary>
    private void GrapheObjet(int id)
    {
        var o = _objets[id];
        var m = o.Marche;
        // The status decides which of the four builders below fills the rest of the sheet.
        var statut = StatutDe(id);

        // La sous-ligne : niveau et famille, étiquette, panoplie — rien n'y est tronqué.
        var sousTitre = new StackPanel { Orientation = Orientation.Horizontal };
        var texte = Briques.Texte(Loc.F("marche.objet.sous", o.Niveau, o.Type), 12.5, null, Briques.Muted)!;
        texte.TextTrimming = TextTrimming.None;
        texte.VerticalAlignment = VerticalAlignment.Center;
        sousTitre.Children.Add(texte);
        // No market data gives the "never" tag with false, a stock-out gives the "rupture" tag
        // with true, and any other case gives no tag.
        var tag = m is null ? Briques.Etiquette(Loc.T("marche.tag.jamais"), false) : m.EnRupture ? Briques.Etiquette(Loc.T("marche.tag.rupture"), true) : null;
        if (tag is not null)
        {
            tag.Margin = new Thickness(8, 0, 0, 0);
            sousTitre.Children.Add(tag);
        }
        // The set badge appears only for a non-blank set name. Its width is capped at 220, and the
        // tooltip repeats the full name.
        if (!string.IsNullOrWhiteSpace(o.Panoplie))
        {
            var panoplie = new Border
            {
                Height = 20, MaxWidth = 220, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 0, 9, 0), Margin = new Thickness(8, 0, 0, 0),
                Background = Briques.AccentVoile, ToolTip = o.Panoplie,
                Child = Briques.Texte(o.Panoplie, 11, FontWeights.SemiBold, Briques.AccentLight),
            };
            ((TextBlock)panoplie.Child).VerticalAlignment = VerticalAlignment.Center;
            sousTitre.Children.Add(panoplie);
        }

        // À droite : voir la fiche, et revenir au marché. La croix prend la couleur du
        // texte de son bouton.
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var plus = new Button
        {
            Style = (Style)FindResource("BoutonSecondaire"),
            Content = ContenuVoirLaFiche(),
        };
        // The id is captured, so the button always opens the sheet this header was built for.
        plus.Click += (_, _) => Prevenir(id);
        actions.Children.Add(plus);
        var croix = new Button { Style = (Style)FindResource("BoutonCroix"), Margin = new Thickness(6, 0, 0, 0), ToolTip = Loc.T("marche.revenir") };
        // The path sets no Stroke of its own. The geometry is two diagonals in a 10×10 box,
        // stretched uniformly to 11 pixels.
        croix.Content = new System.Windows.Shapes.Path { Data = Geometry.Parse("M1,1 L9,9 M9,1 L1,9"), Width = 11, Height = 11, Stretch = Stretch.Uniform, StrokeThickness = 1.4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        ((System.Windows.Shapes.Path)croix.Content).SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new Binding("Foreground") { Source = croix });
        // Passing null to VersLeMarche returns to the market view.
        croix.Click += (_, _) => VersLeMarche(null);
        actions.Children.Add(croix);

        // Le titre de la fiche : l'image en case moyenne, le nom, la sous-ligne et les actions.
        var bulle = CaseMoyenne(null, 36, 36, out var icone);
        PoserLIcone(icone, id, true);
        PoserLaTete(bulle, o.Nom, sousTitre, actions);

        // Every status other than the three named ones, including any future value, is drawn as a
        // never-seen item.
        switch (statut)
        {
            // Only this case loads the per-lot detail through DetailDe, which ObjetVedette needs
            // for its sales, book and demands.
            case Statut.Vedette: ObjetVedette(o, DetailDe(id)); break;
            case Statut.Detail: ObjetDetail(o); break;
            case Statut.Seuil: ObjetSeuil(o); break;
            default: ObjetJamais(o); break;
        }
    }

    // — Les fiches : un bloc par cas ———————————————————————————————————————————

    /// <summary>
    /// Le bouton "voir la fiche" : icône d'ouverture + libellé. Le tracé est peint au
    /// pinceau fort des briques.
    /// </summary>
    private static StackPanel ContenuVoirLaFiche()
    {
        // A new panel is built on each call, so every button gets its own content.
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        // With Stretch.None, the 12×12 box shows the geometry at its own coordinates, which run
        // from 2 to 10.
        var icone = new System.Windows.Shapes.Path
        {
            // Une fenêtre avec son coin relevé — ouvrir.
            Data = Geometry.Parse("M5,2 H2.5 A0.5,0.5 0 0 0 2,2.5 V9.5 A0.5,0.5 0 0 0 2.5,10 H9.5 A0.5,0.5 0 0 0 10,9.5 V7 M7,2 H10 V5 M10,2 L5.5,6.5"),
            Width = 12, Height = 12, Stretch = Stretch.None, StrokeThickness = 1.3,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            Stroke = Briques.Strong, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        };
        sp.Children.Add(icone);
        sp.Children.Add(new TextBlock { Text = Loc.T("marche.voir.fiche"), VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }
    /// <summary>Un objet avec de vraies ventes : le prix dans le temps, et le carnet du soir.</summary>
    private void ObjetVedette(ObjetMarche o, DetailObjetMarche v)
    {
        // The size is copied once, so every figure and the chart use the same lot even after the
        // switcher changes _lot.
        var lot = _lot;
        var ventes = v.VentesDuLot(lot);
        var debut = DebutDeFenetre();
        // Only sales on or after the window start are counted, and days whose date does not parse
        // are left out. For example, 3 sales before the start plus 5 inside give 5.
        var nombre = ventes.Where(r => Briques.Jour(r.Jour) is { } j && j >= debut).Sum(r => r.N);
        // The last entry of the sales list is taken as the latest price, and an empty list means
        // no sale.
        var dernier = ventes.Count > 0 ? ventes[^1] : null;

        var variation = _tendances.GetValueOrDefault(o.Id);
        // The trend chip is shown only when the trend was measured on the lot size being
        // displayed.
        var puce = variation is not null && variation.Lot == lot ? Briques.PuceVar(variation.VariationPct, Loc.F("marche.puce.mediane", Briques.Nb(variation.MedianeSemainePrecedente), Briques.Kamas(variation.MedianeSemaine))) : null;

        // Le plus bas au lot montré : le carnet s'il en a, sinon la fourchette de l'annonce.
        var fourchette = o.Marche?.EnVente?.ParLot.GetValueOrDefault(Cle(lot));
        var carnet = v.CarnetDuLot(lot);
        // The first entry of the evening book is used as the lowest price. With an empty book, the
        // listing's minimum is used, which can itself be null.
        var plusBas = carnet is { Count: > 0 } ? carnet[0].Prix : fourchette?.Min;

        AuReleve(dernier is not null
            ? Briques.ChiffreKamas(dernier.Mediane, Loc.F("marche.dernier.prix", Briques.Dc(dernier.Jour)), "grand", puce)
            : Briques.Chiffre(Loc.T("marche.aucune.vente"), null, Briques.LotTxt(lot), "texte"));
        AuReleve(Briques.ChiffreL(nombre, Loc.T("marche.m.ventes.un"), Loc.T("marche.m.ventes.plus"), Loc.T("marche.sur.periode")));
        AuReleve(plusBas is { } bas ? Briques.ChiffreKamas(bas, Loc.T("marche.plus.bas")) : Briques.Chiffre(Loc.T("marche.aucun.lot"), null, Loc.T("marche.taille.envente"), "texte"));
        // When fourchette is null, the lifted comparison is false, so no lots line is added.
        if (fourchette?.Lots > 0) AuReleve(Briques.ChiffreL(fourchette.Lots, Loc.T("marche.lot.un"), Loc.T("marche.lot.plus"), Loc.T("marche.envente.maintenant")));

        // Le sélecteur de lot refait le graphique à la nouvelle taille.
        var dispo = v.Lots;
        // The switch offers 1, 10 and 100, and a size missing from v.Lots is disabled by the
        // predicate. A pick stores both _lot and _lotDemande and redraws the whole graph.
        var lots = Briques.Commutateur<int>(
            [(1, Loc.F("marche.fois", 1)), (10, Loc.F("marche.fois", 10)), (100, Loc.F("marche.fois", 100))],
            lot, l => { _lot = l; _lotDemande = l; RendreLeGraphe(); }, l => dispo.Contains(l), StyleCommutateur);
        PoserLaBarre(lot > 1 ? Loc.F("marche.axe.lot", Briques.Nb(lot)) : Loc.T("marche.axe.unite"), Point + NoteDeFenetre(), lots, CommutateurPeriode());

        var jours = JoursDeLaFenetre();
        // Maps each window day's ISO date to its index. ToDictionary throws on a repeated key, so
        // the window days must be distinct.
        var rang = jours.Select((j, i) => (date: Iso(j), i)).ToDictionary(x => x.date, x => x.i);
        var prix = new JourDePrix?[jours.Count];
        var volumes = new double[jours.Count];
        double max = 0;
        // Sales outside the window are dropped. Days without sales stay null in prix and 0 in
        // volumes.
        foreach (var r in ventes)
            if (rang.TryGetValue(r.Jour, out var i))
            {
                prix[i] = new JourDePrix { Ventes = r.N, Mediane = r.Mediane, Min = r.Min, Max = r.Max };
                volumes[i] = r.N;
                // max takes the highest daily Max, and below the demand minimums too, so the scale
                // fits both series.
                max = Math.Max(max, r.Max);
            }
        // La demande du lot montré, jour par jour.
        var demandes = new DemandeDuSoir?[jours.Count];
        foreach (var d in v.DemandesDuLot(lot))
            if (rang.TryGetValue(d.Jour, out var i)) { demandes[i] = new DemandeDuSoir { Min = d.Min, Lots = d.Lots }; max = Math.Max(max, d.Min); }
        // The callback gets a day index and builds its tooltip from that day's price and demand.
        MontrerLeTrace(new SerieDuGraphique
        {
            Forme = FormeDeCourbe.Prix,
            Dates = jours.Select(j => Briques.Dc(Iso(j))).ToArray(),
            Prix = prix,
            Demandes = demandes,
            Volumes = volumes,
            Max = max,
            TexteVide = lot > 1 ? Loc.F("marche.vide.lot", Briques.Nb(lot)) : Loc.T("marche.vide.unite"),
            LibelleVolume = Loc.T("marche.vol"),
            Nombre = Briques.Nb,
        }, i => BulleDuPrix(prix[i], demandes[i], Briques.Dc(Iso(jours[i])), true));
        var legende = Legende();
        legende.Children.Add(Cle("mediane", Loc.T("marche.leg.mediane")));
        legende.Children.Add(Cle("bande", Loc.T("marche.leg.bande")));
        legende.Children.Add(Cle("demande", Loc.T("marche.leg.demande")));
        legende.Children.Add(Cle("vol", Loc.T("marche.leg.ventes")));
        PiedGraphe.Children.Add(legende);
        // The book is given the detail v, unlike ObjetDetail, which passes null.
        PiedGraphe.Children.Add(Carnet(o, v));
    }
    /// <summary>Un objet suivi sans détail par lot : la médiane unitaire sur 30 jours, tous lots confondus.</summary>
    private void ObjetDetail(ObjetMarche o)
    {
        // The detail status requires o.Marche and its Ventes to be present. Neither is checked
        // here.
        var vente = o.Marche.Ventes!;
        var annonce = o.Marche.EnVente;
        var variation = _tendances.GetValueOrDefault(o.Id);
        var puce = variation is not null ? Briques.PuceVar(variation.VariationPct, Loc.F("marche.puce.lot", Briques.LotTxt(variation.Lot))) : null;

        AuReleve(Briques.ChiffreKamas(vente.PrixUnitaireMedian30j.GetValueOrDefault(), Loc.T("marche.mediane.unite30"), "grand", puce));
        AuReleve(Briques.ChiffreL(vente.Ventes30j.GetValueOrDefault(), Loc.T("marche.m.ventes.un"), Loc.T("marche.m.ventes.plus"), Loc.T("marche.sur.30")));
        // Without a recorded last lot, the size shown defaults to 1.
        AuReleve(Briques.ChiffreKamas(vente.DernierPrix.GetValueOrDefault(), Loc.F("marche.dernier.prix.lot", Briques.LotTxt(vente.DernierLot.GetValueOrDefault(1)), Briques.Dc(vente.DerniereVente))));
        // The offer counts only with at least one lot. Otherwise the "no lot" figure is drawn with
        // the alert style.
        AuReleve(annonce is { Lots: > 0 } ? Briques.ChiffreKamas(annonce.PrixUnitaireMin.GetValueOrDefault(), Loc.T("marche.plus.bas.unite")) : Briques.Chiffre(Loc.T("marche.aucun.lot"), null, Loc.T("marche.envente.maintenant"), "texte alerte"));

        PoserLaBarre(Loc.T("marche.axe.unite"), Loc.T("marche.axe.touslots") + Point + NoteDeFenetre(), CommutateurPeriode());
        var jours = JoursDeLaFenetre();
        var rang = jours.Select((j, i) => (date: Iso(j), i)).ToDictionary(x => x.date, x => x.i);
        var prix = new JourDePrix?[jours.Count];
        var volumes = new double[jours.Count];
        double max = 0;
        foreach (var p in vente.Serie30j ?? [])
            if (rang.TryGetValue(p.Jour, out var i))
            {
                // The series holds one unit median per day, so Min and Max equal it and the band
                // is flat. Unite marks the values as unit prices.
                prix[i] = new JourDePrix { Ventes = p.N, Mediane = p.PrixUnitaireMedian, Min = p.PrixUnitaireMedian, Max = p.PrixUnitaireMedian, Unite = true };
                volumes[i] = p.N;
                max = Math.Max(max, p.PrixUnitaireMedian);
            }
        MontrerLeTrace(new SerieDuGraphique
        {
            Forme = FormeDeCourbe.Prix,
            Dates = jours.Select(j => Briques.Dc(Iso(j))).ToArray(),
            Prix = prix,
            Demandes = new DemandeDuSoir?[jours.Count],
            Volumes = volumes,
            Max = max,
            TexteVide = Loc.T("marche.vide.objet"),
            LibelleVolume = Loc.T("marche.vol"),
            Nombre = Briques.Nb,
        }, i => BulleDuPrix(prix[i], null, Briques.Dc(Iso(jours[i])), false));
        var legende = Legende();
        legende.Children.Add(Cle("mediane", Loc.T("marche.leg.mediane.unite")));
        legende.Children.Add(Cle("vol", Loc.T("marche.leg.ventes")));
        PiedGraphe.Children.Add(legende);
        PiedGraphe.Children.Add(Carnet(o, null));
    }
    /// <summary>Un objet sous le seuil de ventes : l'offre en vente par taille de lot, et ses sources.</summary>
    private void ObjetSeuil(ObjetMarche o)
    {
        var annonce = o.Marche.EnVente;
        var source = SourceDe(o.Id);
        // This is false when the listing is null or has zero lots, and it selects both the axis
        // label and the card below.
        var avecOffre = annonce is { Lots: > 0 };

        AuReleve(Briques.Chiffre(Loc.T("marche.moins3"), null, Loc.T("marche.sur.30"), "texte"));
        if (avecOffre)
        {
            // The null-forgiving operator rests on avecOffre, which was only true for a non-null
            // listing.
            AuReleve(Briques.ChiffreL(annonce!.Lots, Loc.T("marche.lot.un"), Loc.T("marche.lot.plus"), Loc.T("marche.envente.maintenant")));
            AuReleve(Briques.ChiffreKamas(annonce.PrixUnitaireMin.GetValueOrDefault(), Loc.T("marche.moins.cher.unite")));
        }
        else AuReleve(Briques.Chiffre(Loc.T("marche.aucun.lot"), null, Loc.T("marche.envente.maintenant"), "texte alerte"));

        PoserLaBarre(avecOffre ? Loc.T("marche.axe.demandes") : Loc.T("marche.axe.obtenir"), Point + Loc.T("marche.axe.des3"));
        if (avecOffre)
        {
            TitreDeCarte(Loc.T("marche.carte.pas.courbe"), Loc.T("marche.carte.pas.courbe.txt"));
            var lots = new StackPanel();
            // Keys are parsed as integers, and unparsable keys become 0. They are then sorted by
            // size, so the keys "100", "1" and "10" list as 1, 10, 100.
            foreach (var (taille, fourchette) in annonce!.ParLot.Select(x => (int.TryParse(x.Key, out var n) ? n : 0, x.Value)).OrderBy(x => x.Item1))
            {
                // Every row but the first gets true, based on how many rows are already in the
                // panel.
                lots.Children.Add(Fourchette(taille, fourchette, lots.Children.Count > 0));
            }
            AuContenuDeCarte(lots);
            // With an offer, the sources are drawn with false. Without one, as below, they are
            // drawn with true.
            if (source is not null) AuContenuDeCarte(Sources(source, false));
        }
        else
        {
            TitreDeCarte(Loc.T("marche.carte.plus.aucun"), Loc.T("marche.carte.plus.aucun.txt"));
            if (source is not null) AuContenuDeCarte(Sources(source, true));
        }
        MontrerLaCarte();
        PiedGraphe.Children.Add(Note(Loc.T("marche.note.seuil")));
    }
    /// <summary>Un objet que l'hôtel des ventes n'a jamais vu : on dit depuis quand il est aperçu, ceux qui l'utilisent, où il se procure.</summary>
    private void ObjetJamais(ObjetMarche o)
    {
        // Items without an opportunity entry give null here, and then zero recipes, no NPC and the
        // bare card title.
        var opp = _opportunites.GetValueOrDefault(o.Id);
        var pnj = opp?.Source?.Pnj;
        var utilisateurs = opp?.Interet.RecettesQuiLUtilisent ?? 0;
        // The "since" date comes from _ouverture, not from any date of the item.
        AuReleve(Briques.Chiffre(Loc.T("marche.jamais"), null, Loc.F("marche.depuis.le", Briques.Dc(Iso(_ouverture))), "texte alerte"));
        if (opp is not null)
        {
            AuReleve(Briques.ChiffreL(opp.Interet.PersosActifsTranche7j, Loc.T("marche.joueurs.un"), Loc.T("marche.joueurs.plus"), Loc.F("marche.niveau.semaine", TrancheTxt(opp.Tranche))));
            AuReleve(utilisateurs > 0 ? Briques.ChiffreL(utilisateurs, Loc.T("marche.recettes.un"), Loc.T("marche.recettes.plus"), Briques.Plusieurs(utilisateurs) ? Loc.T("marche.utilise.plus") : Loc.T("marche.utilise.un")) : Briques.Chiffre(Loc.T("marche.aucune.recette"), null, Loc.T("marche.ne.lutilise"), "texte"));
        }
        PoserLaBarre(Loc.T("marche.axe.obtenir"), Point + Loc.T("marche.axe.personne"));
        if (opp is null) TitreDeCarte(Loc.T("marche.carte.personne"), Loc.T("marche.carte.premier.seul"));
        else
        {
            // Items that are neither craftable nor droppable also fall to the drop wording.
            var genre = opp.Fabricable && opp.Droppable ? Loc.T("marche.genre.les2") : opp.Fabricable ? Loc.T("marche.genre.fab") : Loc.T("marche.genre.drop");
            // A known NPC source changes both the title and the text. The text takes the kind of
            // item worked out above.
            TitreDeCarte(pnj is not null ? Loc.T("marche.carte.aucun.hdv") : Loc.T("marche.carte.personne"), pnj is not null ? Loc.F("marche.carte.pnj", genre) : Loc.F("marche.carte.premier", genre));
            if (opp.Source is not null) AuContenuDeCarte(Sources(opp.Source, true));
        }
        MontrerLaCarte();
        PiedGraphe.Children.Add(Note(Loc.T("marche.note.opp")));
    }
    /// <summary>La taille d'un lot en clé d'annonce (JSON).</summary>
    private static string Cle(int lot) => lot.ToString(CultureInfo.InvariantCulture);
}
