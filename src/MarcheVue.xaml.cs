/*
 * Builds parts of the market view: a preview mode that reads a comma-separated key=value string,
 * overrides the view's current selections, then rebuilds filters and the display. It also holds a
 * table of chart measures and static helpers that assemble source rows and bordered source cards.
 * The preview setup must run the filter refill, then the full render, then the optional item
 * selection, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

public partial class MarcheVue : UserControl
{
    private static readonly string[] FamillesDeLaGrille = ["equipement", "armes", "ressources", "consommables"];

    private static readonly TimeSpan Fraicheur30Minutes = TimeSpan.FromMinutes(30);

    /// <summary>
    /// These arrays mix finite numbers with NaN and, in FormeSimple, positive infinity; any code
    /// reading them must test NaN with double.IsNaN, since NaN compares unequal even to itself.
    /// </summary>
    private static readonly double[] FormeVend = [16, 30, double.NaN, 54, 36, 74];
    private static readonly double[] FormeVariation = [30, double.NaN, 112, 78];
    private static readonly double[] FormeAffaire = [30, double.NaN, 52, 58, 68];
    private static readonly double[] FormeRupture = [30, double.NaN, 64, 72];
    private static readonly double[] FormeOpp = [30, double.NaN, 58];
    private static readonly double[] FormeResultat = [30, double.NaN, 96];
    private static readonly double[] FormeSimple = [30, double.NaN, double.PositiveInfinity];
    /// <summary>
    /// Loaded once, when the type is first initialized, and shared by every instance.
    /// </summary>
    private static readonly ImageSource BoutonHdv = ImageDuLauncher("Ui/Assets/bouton-hdv.png");

    /// <summary>
    /// Sets the Canvas Left and Top attached properties before adding the shape; omitted
    /// coordinates place it at the canvas origin.
    /// </summary>
    private static void PoserSurLaToile(Shape forme, Canvas toile, double x = 0, double y = 0) { Canvas.SetLeft(forme, x); Canvas.SetTop(forme, y); toile.Children.Add(forme); }

    private void AppliquerLEcranDeMaquette()
    {
        // Example: "onglet=vend, periode=7" gives {onglet: vend, periode: 7}. Splitting with a
        // limit of 2 keeps any later '=' in the value, and entries without '=' are dropped. Only
        // keys are lowercased. A null preview string yields an empty dictionary, while a repeated
        // key makes ToDictionary throw.
        var reglages = (App.PreviewMarcheEcran ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(r => r.Split('=', 2))
            .Where(r => r.Length == 2)
            .ToDictionary(r => r[0].ToLowerInvariant(), r => r[1]);
        // Returns null for an absent key, so each ?? below leaves the current field unchanged.
        string? Reglage(string cle) => reglages.TryGetValue(cle, out var valeur) ? valeur : null;
        _onglet = Reglage("onglet") ?? _onglet;
        _vendFenetre = Reglage("vend") ?? _vendFenetre;
        _tendVue = Reglage("tend") ?? _tendVue;
        _oppVue = Reglage("opp") ?? _oppVue;
        _enVenteVue = Reglage("envente") ?? _enVenteVue;
        _famille = Reglage("famille") ?? _famille;
        _tranche = Reglage("tranche") ?? _tranche;
        _metrique = Reglage("metrique") ?? _metrique;
        // int.TryParse returns false for a missing or non-numeric value, which leaves _periode as
        // it was.
        if (int.TryParse(Reglage("periode"), out var periode)) _periode = periode;
        if (Reglage("recherche") is { } recherche) ChampRecherche.Text = recherche;
        RemplirLesFiltres();
        RendreTout();
        // Selection happens only after the full render; the lot is null when "lot" is absent or
        // not an integer.
        if (App.PreviewMarcheObjet is { } id) Choisir(id, int.TryParse(Reglage("lot"), out var lot) ? lot : null);
        // ContextIdle queues this behind pending work at higher dispatcher priorities, such as
        // layout and rendering.
        Dispatcher.BeginInvoke(() => ApercuDuMarche.MontrerLeDernierJour(this), DispatcherPriority.ContextIdle);
    }
}

public partial class MarcheVue
{
    /// <summary>
    /// Each text is a lambda, so Loc.T is called each time the text is needed rather than once.
    /// Only "kamas" is non-integer, and it yields null for a masked day or 0 when Kamas has no
    /// value.
    /// </summary>
    private static readonly Mesure[] Mesures =
    [
        new("ventes", () => Loc.T("marche.m.ventes.un"), () => Loc.T("marche.m.ventes.plus"),
            () => Loc.T("marche.m.ventes.titre"), () => Loc.T("marche.m.ventes.legende"), FormeDeCourbe.Colonnes,
            true, j => j.Ventes),
        new("kamas", () => Loc.T("marche.m.kamas"), () => Loc.T("marche.m.kamas"), () => Loc.T("marche.m.kamas.titre"),
            () => Loc.T("marche.m.kamas.legende"), FormeDeCourbe.Aire, false,
            j => j.KamasMasque ? null : j.Kamas.GetValueOrDefault()),
        new("objetsVendus", () => Loc.T("marche.m.objetsVendus.un"), () => Loc.T("marche.m.objetsVendus.plus"),
            () => Loc.T("marche.m.objetsVendus.titre"), () => Loc.T("marche.m.objetsVendus.legende"),
            FormeDeCourbe.Colonnes, true, j => j.ObjetsVendus),
        new("misesEnVente", () => Loc.T("marche.m.misesEnVente.un"), () => Loc.T("marche.m.misesEnVente.plus"),
            () => Loc.T("marche.m.misesEnVente.titre"), () => Loc.T("marche.m.misesEnVente.legende"),
            FormeDeCourbe.Colonnes, true, j => j.MisesEnVente),
        new("lotsEnVente", () => Loc.T("marche.m.lotsEnVente.un"), () => Loc.T("marche.m.lotsEnVente.plus"),
            () => Loc.T("marche.m.lotsEnVente.titre"), () => Loc.T("marche.m.lotsEnVente.legende"), FormeDeCourbe.Aire,
            true, j => j.LotsEnVente),
        new("objetsEnVente", () => Loc.T("marche.m.objetsEnVente.un"), () => Loc.T("marche.m.objetsEnVente.plus"),
            () => Loc.T("marche.m.objetsEnVente.titre"), () => Loc.T("marche.m.objetsEnVente.legende"), FormeDeCourbe.Aire,
            true, j => j.ObjetsEnVente)];

    /// <summary>
    /// Builds a semibold title with an optional muted detail line, and each one repeats its full
    /// text as a tooltip. The detail line is skipped when detail is empty.
    /// </summary>
    internal static FrameworkElement LigneDeSource(string gras, string detail, FrameworkElement? tag = null)
    {
        var bloc = new StackPanel();
        var titre = Briques.Texte(gras, 13, FontWeights.SemiBold, Briques.Strong);
        titre.ToolTip = gras;
        if (tag is not null)
        {
            var ligne = new DockPanel { LastChildFill = true };
            tag.Margin = new Thickness(6, 0, 0, 0);
            // The tag is added before the title because LastChildFill stretches the last child
            // added, so the title takes the space left of the tag.
            DockPanel.SetDock(tag, Dock.Right);
            ligne.Children.Add(tag);
            ligne.Children.Add(titre);
            ligne.HorizontalAlignment = HorizontalAlignment.Left;
            bloc.Children.Add(ligne);
        }
        else bloc.Children.Add(titre);
        if (detail.Length > 0)
        {
            var precision = Briques.Texte(detail, 12, null, Briques.Muted);
            precision.ToolTip = detail;
            bloc.Children.Add(precision);
        }
        return bloc;
    }

    internal static FrameworkElement CarteDeSource(string? icone, string titre, IEnumerable<FrameworkElement> lignes)
    {
        var contenu = new StackPanel();
        var entete = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 9) };
        if (icone is not null)
        {
            var image = Briques.Icone(icone);
            image.Margin = new Thickness(0, 0, 7, 0);
            entete.Children.Add(image);
        }
        entete.Children.Add(Briques.Texte(titre, 11.5, FontWeights.SemiBold, Briques.Muted));
        contenu.Children.Add(entete);
        foreach (var ligne in lignes)
        {
            // The header is always the first child, so only the second and later lines get the
            // 8-pixel top gap. For example, the first line sees Count 1, and the next sees Count
            // 2.
            if (contenu.Children.Count > 1) ligne.Margin = new Thickness(0, 8, 0, 0);
            contenu.Children.Add(ligne);
        }
        return new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            BorderBrush = Briques.Bord,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Background = Briques.FondPanneau,
            Child = contenu
        };
    }

    private sealed record VueDeListe(FrameworkElement Intro, Grid Tete, List<FrameworkElement> Lignes, string Vide);

    /// <summary>
    /// Valeur reads one figure from a JourMarche, and it can return null when that day has no
    /// usable value.
    /// </summary>
    private sealed record Mesure(string Cle, Func<string> Un, Func<string> Plusieurs, Func<string> Titre,
        Func<string> Legende, FormeDeCourbe Forme, bool Entier, Func<JourMarche, double?> Valeur);
}
