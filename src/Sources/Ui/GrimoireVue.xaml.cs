/*
 * Builds the slot views, hover tooltips and click handling for a character build shown as a doll,
 * plus its set overlay and its piece-choice page. All handlers share the mutable `_build` (item
 * ids in `Objets` and rolls in `Jets`, both keyed by `BuildGrimoire.Cle`), the selected slot
 * `_choix`, the last computed sheet `_feuille`, and the open set with its checked pieces
 * (`_panoplie`, `_cochees`). Clicking a slot opens the choice page, which redraws the doll and
 * loads candidates. Hovering a candidate arms `_minuteurEssai` to preview it. Removing or
 * equipping pieces edits `_build` and then calls `Changer`. Tooltips are passed to `_bulle` as
 * factories, so they are built only when shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;
using QRCoder;

namespace GameLauncher.Ui;

public partial class GrimoireVue : UserControl
{
    // ──── Présentation ──────────────────────────────────────────────

    private string Libelle(int emplacement)
        => _libelles.TryGetValue(emplacement, out var libelle)
            ? libelle
            : string.Empty;

    /// <summary>
    /// Collapsing rather than hiding keeps a missing illustration from reserving layout space.
    /// </summary>
    private void PoserLIllustration(ImageSource? image)
    {
        Illustration.Source = image;
        Illustration.Visibility = image == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Returns max(total, portees) brushes with the first `portees` full. For example, portees 2
    /// and total 5 gives full, full, empty, empty, empty. If portees exceeds total, every segment
    /// is full and the list has `portees` entries.
    /// </summary>
    private static List<Brush> Morceaux(int portees, int total)
        => Enumerable.Range(0, Math.Max(total, portees))
            .Select(i => i < portees ? MorceauPlein : MorceauVide)
            .ToList();

    /// <summary>
    /// La case d'un emplacement de la poupée : la pièce que le calcul y a posée, avec sa bulle ; la monture dans la
    /// case du familier quand aucun familier n'y est ; sinon la case vide, qui invite à choisir.
    /// </summary>
    private CaseVue CaseDuBuild(string cle, FeuilleGrimoire feuille, Dictionary<int, PieceDuBuild> pieces, HashSet<int> refusees)
    {
        var emplacement = Numero(cle);
        var libelle = Libelle(emplacement);
        // A piece placed by the calculation takes precedence over the mount and over the empty
        // slot.
        if (pieces.TryGetValue(emplacement, out var piece))
        {
            // Computed once and captured by the tooltip closure, so the refusal line always
            // matches the `Refusee` flag.
            var refusee = refusees.Contains(emplacement);
            return new CaseVue
            {
                Emplacement = emplacement,
                ObjetId = piece.Id,
                Libelle = libelle,
                Nom = piece.Nom,
                Fabricable = piece.Fabricable,
                Refusee = refusee,
                Reglee = _build.Jets.ContainsKey(BuildGrimoire.Cle(emplacement)),
                Choisie = _choix == emplacement,
                CheminIcone = CheminDeMaquette(piece.Icone),
                Bulle = () => BulleDePiece(piece.Nom, Loc.F("grimoire.niveau", piece.Niveau),
                    piece.Effets.Select(LigneEffet.Depuis), piece.Panoplie ?? "", piece.PanoplieId,
                    refusee ? RaisonDuRefus(feuille, emplacement) : null, clic: true),
            };
        }
        // Reached only when no piece occupies the slot, so the mount shows in the familiar slot
        // only when that slot is otherwise empty.
        if (emplacement == Numero("familier") && feuille.Monture is { } monture)
            return new CaseVue
            {
                Emplacement = emplacement,
                ObjetId = monture.Id,
                Libelle = libelle,
                Nom = monture.Nom,
                Choisie = _choix == emplacement,
                Icone = Icones.Dragodinde,
                Bulle = () => BulleDeMonture(monture),
            };
        // The empty slot has no object id or icon, and its tooltip names the slot it invites the
        // user to fill.
        return new CaseVue
        {
            Emplacement = emplacement,
            Libelle = libelle,
            Choisie = _choix == emplacement,
            Bulle = () => Bulle(Loc.F("grimoire.case.vide", libelle)),
        };
    }

    private string RaisonDuRefus(FeuilleGrimoire feuille, int emplacement)
    {
        // Takes the first blocking problem for this slot. When none exists, the generic refusal
        // text is used instead.
        var probleme = feuille.Problemes.FirstOrDefault(p => p.Bloquant && p.Emplacement == emplacement);
        return probleme is null ? Loc.T("grimoire.case.refusee") : TexteDuProbleme(probleme);
    }

    // ──── Bulles ────────────────────────────────────────────────────

    private FrameworkElement BulleDePiece(
        string nom,
        string sousTitre,
        IEnumerable<LigneEffet> effets,
        string panoplie,
        int? panoplieId,
        string? refus,
        bool clic)
    {
        var bloc = BlocDeBulle();
        bloc.Children.Add(new TextBlock
        {
            Text = nom,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = TeintesGrimoire.Fort,
            TextWrapping = TextWrapping.Wrap,
        });
        bloc.Children.Add(new TextBlock
        {
            Text = sousTitre,
            FontSize = 11.5,
            Foreground = TeintesGrimoire.Attenue,
            Margin = new Thickness(0, 2, 0, 6),
        });

        // Each effect becomes one 20-pixel row made of an icon and coloured text.
        foreach (var effet in effets)
            bloc.Children.Add(LigneDInfobulle(effet.Image, effet.Texte, effet.Couleur));
        // A blank set name adds nothing. A set with an id becomes a link that opens the set
        // overlay, and a set without an id is plain text in the `Ogrine` brush.
        if (!string.IsNullOrWhiteSpace(panoplie))
        {
            if (panoplieId is { } id)
            {
                var lien = new Button
                {
                    Content = panoplie,
                    Style = (Style)FindResource("LienPanoplie"),
                    Margin = new Thickness(0, 5, 0, 0),
                };
                // The handler closes over `id`, so each link opens its own set.
                lien.Click += async (_, _) => await OuvrirLaPanoplieAsync(id);
                bloc.Children.Add(lien);
            }
            else
            {
                bloc.Children.Add(new TextBlock
                {
                    Text = panoplie,
                    FontSize = 11.5,
                    Margin = new Thickness(0, 7, 0, 0),
                    Foreground = (Brush)Application.Current.FindResource("Ogrine"),
                });
            }
        }
        // Trimmed with an ellipsis, so a long refusal reason stays on a single line within the
        // 280-pixel bubble.
        if (refus is not null)
            bloc.Children.Add(new TextBlock
            {
                Text = refus,
                FontSize = 11.5,
                Margin = new Thickness(0, 7, 0, 0),
                Foreground = TeintesGrimoire.Moins,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        // Only doll slots pass `clic: true`; candidate tooltips omit this hint.
        if (clic)
            bloc.Children.Add(new TextBlock
            {
                Text = Loc.T("grimoire.case.clic"),
                FontSize = 11,
                Margin = new Thickness(0, 8, 0, 0),
                Foreground = TeintesGrimoire.Pale,
            });

        return bloc;
    }

    /// <summary>
    /// A mount tooltip lists only its name and bonuses, with no level, set or refusal line.
    /// </summary>
    private static FrameworkElement BulleDeMonture(MontureGrimoire monture)
    {
        var bloc = BlocDeBulle();
        bloc.Children.Add(new TextBlock
        {
            Text = monture.Nom,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = TeintesGrimoire.Fort,
            Margin = new Thickness(0, 0, 0, 6),
        });
        foreach (var effet in monture.Bonus.Select(LigneEffet.Depuis))
            bloc.Children.Add(LigneDInfobulle(effet.Image, effet.Texte, effet.Couleur));

        return bloc;
    }

    private static FrameworkElement Bulle(string texte)
    {
        var bloc = BlocDeBulle();
        bloc.Children.Add(new TextBlock
        {
            Text = texte,
            FontSize = 12,
            Foreground = TeintesGrimoire.Fort,
        });

        return bloc;
    }

    /// <summary>
    /// All tooltips share this width cap. The font is a resource reference, so it follows any later
    /// change to `FontBody`.
    /// </summary>
    private static StackPanel BlocDeBulle()
    {
        var bloc = new StackPanel { MaxWidth = 280 };
        bloc.SetResourceReference(TextElement.FontFamilyProperty, "FontBody");
        return bloc;
    }

    /// <summary>
    /// Only slot views that carry a tooltip factory show a bubble. The factory is handed over
    /// unbuilt.
    /// </summary>
    private void Case_Survol(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement cadre
            || cadre.DataContext is not CaseVue caseVue
            || caseVue.Bulle is not { } bulle)
        {
            return;
        }

        _bulle.Entrer(cadre, bulle);
    }

    private void Case_Sortie(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement cadre)
            _bulle.Sortir(cadre);
    }

    /// <summary>
    /// Pressing a slot closes any open bubble before the click opens the choice page.
    /// </summary>
    private void Case_Appui(object sender, MouseButtonEventArgs e)
        => _bulle.Fermer();

    /// <summary>
    /// Candidates are not refusable and are not clickable for a choice, so both of those parts are
    /// left out of the bubble.
    /// </summary>
    private void Candidat_Survol(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement cadre || cadre.DataContext is not CandidatVue candidat)
            return;

        _bulle.Entrer(cadre, () => BulleDePiece(
            candidat.Nom,
            candidat.SousTitre,
            candidat.Effets,
            candidat.Panoplie,
            candidat.PanoplieId,
            refus: null,
            clic: false));
    }

    private void Candidat_Sortie(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement cadre)
            _bulle.Sortir(cadre);
    }

    // ──── Portée ────────────────────────────────────────────────────

    private static StackPanel LigneDInfobulle(ImageSource? image, string texte, Brush couleur)
        => new()
        {
            Orientation = Orientation.Horizontal,
            Height = 20,
            Children =
            {
                new Image
                {
                    // A null image still reserves its 15-pixel box, which keeps the texts aligned
                    // in a column.
                    Source = image,
                    Width = 15,
                    Height = 15,
                    Margin = new Thickness(0, 0, 7, 0),
                },
                new TextBlock
                {
                    Text = texte,
                    FontSize = 12,
                    Foreground = couleur,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };

    // ──── Manipulations ─────────────────────────────────────────────

    private async void Case_Click(object sender, RoutedEventArgs e)
    {
        // Slot buttons carry their slot number in `Tag`. Any other tag is ignored.
        if (sender is FrameworkElement { Tag: int emplacement })
            await OuvrirLeChoixAsync(emplacement);
    }

    private void Retirer_Click(object sender, RoutedEventArgs e)
    {
        // Marking the click handled stops the routed event from bubbling to enclosing elements
        // such as the slot button.
        e.Handled = true;
        if (sender is FrameworkElement { Tag: int emplacement })
            RetirerLaPiece(emplacement);
    }

    private void VoirLaFichePortee_Click(object sender, RoutedEventArgs e)
    {
        // Only a positive object id in the selected slot opens a sheet; an id of 0 means the slot
        // is empty.
        if (_choix is { } emplacement
            && _build.ObjetEn(emplacement) is { } objet
            && objet > 0)
            OuvrirUneFiche?.Invoke(objet);
    }

    private void RetirerPortee_Click(object sender, RoutedEventArgs e)
    {
        if (_choix is { } emplacement)
        {
            RetirerLaPiece(emplacement);
            // The worn-piece block is hidden because the slot has just been emptied.
            BlocPortee.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Drops both the item and its rolls under the same key. Emptying the familiar slot also clears
    /// the mount, so the slot ends up truly empty.
    /// </summary>
    private void RetirerLaPiece(int emplacement)
    {
        var cle = BuildGrimoire.Cle(emplacement);
        _build.Objets.Remove(cle);
        _build.Jets.Remove(cle);
        if (emplacement == Numero("familier"))
            _build.Monture = 0;
        Changer();
    }

    private void Fabriquer_Click(object sender, RoutedEventArgs e)
    {
        // Handled for the same reason as in `Retirer_Click`. Only positive object ids reach the
        // workshop callback.
        e.Handled = true;
        if (sender is FrameworkElement { Tag: int objet } && objet > 0)
            AjouterALAtelier?.Invoke(objet);
    }

    /// <summary>
    /// Lifts the illustration above the set cards and keeps the ground shadow at least 36 pixels
    /// up. Cards 50 high give margins of 54 and 60. Unmeasured cards give margins of 30 and 36.
    /// </summary>
    private void CartesPanoplies_Taille(object sender, SizeChangedEventArgs e)
    {
        var reserves = CartesPanoplies.ActualHeight > 0 ? CartesPanoplies.ActualHeight + 4 : 30;
        Illustration.Margin = new Thickness(0, 0, 0, reserves);
        OmbreAuSol.Margin = new Thickness(0, 0, 0, Math.Max(36, reserves + 6));
    }

    private async void CartePanoplie_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: int id })
            await OuvrirLaPanoplieAsync(id);
    }

    /// <summary>
    /// In preview mode the set comes from the mockup named "panoplie-&lt;id&gt;". Otherwise it
    /// comes from the service, and without a service nothing happens. A null result only announces
    /// that the service is unreachable.
    /// </summary>
    private async Task OuvrirLaPanoplieAsync(int id)
    {
        _bulle.Fermer();
        if (_service is null && !App.IsPreview)
            return;

        var panoplie = App.IsPreview
            ? Maquette<PanoplieComplete>($"panoplie-{id.ToString(CultureInfo.InvariantCulture)}")
            : await _service!.PanoplieAsync(id);

        if (panoplie is null)
        {
            Annoncer(Loc.T("grimoire.injoignable"));
            return;
        }

        _panoplie = panoplie;
        var portees = PorteesDuBuild();
        // Only pieces not already worn start checked. Worn pieces are counted through
        // `PorteesDuBuild` instead.
        _cochees.Clear();
        foreach (var piece in panoplie.Pieces.Where(piece => !portees.Contains(piece.Id)))
            _cochees.Add(piece.Id);

        TitrePanoplie.Text = panoplie.Nom;
        var cartes = panoplie.Pieces
            .Select(piece => new PiecePanoplieVue
            {
                Id = piece.Id,
                Nom = piece.Nom,
                Niveau = piece.Niveau.ToString(CultureInfo.CurrentCulture),
                SousTitre = Loc.F("grimoire.niveau", piece.Niveau),
                Effets = piece.Effets.Select(LigneEffet.Depuis).ToList(),
                Portee = portees.Contains(piece.Id),
                Cochee = true,
                CheminIcone = CheminDeMaquette(piece.Icone),
            })
            .ToList();
        PiecesPanoplie.ItemsSource = cartes;
        PoserLeBonusDeLaPanoplie();
        FermerLesCalques();
        CalquePanoplie.Visibility = Visibility.Visible;
        // Icons load after the overlay is visible, so the cards appear first and get their images
        // as they arrive.
        await PoserLesIconesAsync(cartes);
    }

    /// <summary>
    /// Collects the ids of all worn items. Values of 0 or below stand for empty slots and are
    /// skipped.
    /// </summary>
    private HashSet<int> PorteesDuBuild()
        => _build.Objets.Values.Where(objet => objet > 0).ToHashSet();

    private void PoserLeBonusDeLaPanoplie()
    {
        if (_panoplie is not { } panoplie)
            return;

        var identifiants = panoplie.Pieces.Select(piece => piece.Id).ToHashSet();
        // The count combines worn, checked and set pieces through `PoseDePanoplie`. Only counts
        // above 1 use the plural title, so both 0 and 1 take the singular form.
        var nombre = PoseDePanoplie.PiecesApres(PorteesDuBuild(), _cochees, identifiants);
        TitreBonusPanoplie.Text = Loc.F(
            nombre > 1 ? "grimoire.panoplie.bonus.plusieurs" : "grimoire.panoplie.bonus.un",
            nombre);
        MorceauxPanoplie.ItemsSource = Morceaux(nombre, identifiants.Count);

        // The bonus needs a tier whose piece count matches exactly. With no such tier the list is
        // empty and the "no bonus" text shows.
        var palier = panoplie.Paliers.FirstOrDefault(palier => palier.Pieces == nombre);
        var bonus = palier?.Bonus.Select(PastilleBonusVue.Depuis).ToList()
            ?? new List<PastilleBonusVue>();
        BonusPanoplie.ItemsSource = bonus;
        AucunBonusPanoplie.Visibility = bonus.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Equipping needs at least one checked piece.
        BoutonEquiperPanoplie.IsEnabled = _cochees.Count > 0;
    }

    private void PieceDePanoplie_Click(object sender, RoutedEventArgs e)
    {
        // Only toggle buttons with an int tag are handled. The checked state is mirrored into
        // `_cochees` before the bonus is recomputed.
        if (sender is not System.Windows.Controls.Primitives.ToggleButton { Tag: int id } bouton)
            return;
        if (bouton.IsChecked == true)
            _cochees.Add(id);
        else
            _cochees.Remove(id);
        PoserLeBonusDeLaPanoplie();
    }

    private async void EquiperLaPanoplie_Click(object sender, RoutedEventArgs e)
    {
        if (_panoplie is not { } panoplie)
            return;

        // Maps slot numbers to worn items. Keys that do not parse as invariant integers are
        // skipped.
        var ordre = new Dictionary<int, int>();
        foreach (var (cle, objet) in _build.Objets)
        {
            if (int.TryParse(cle, NumberStyles.Integer, CultureInfo.InvariantCulture, out var emplacement))
                ordre[emplacement] = objet;
        }

        var pieces = panoplie.Pieces
            .Where(piece => _cochees.Contains(piece.Id))
            .Select(piece => (piece.Id, (IReadOnlyList<int>)piece.Emplacements));
        // An empty placement leaves the build untouched, but the overlays are still closed.
        var placement = PoseDePanoplie.Placer(ordre, pieces, panoplie.Pieces.Select(piece => piece.Id).ToHashSet());
        FermerLesCalques();
        if (placement.Count == 0)
            return;

        // Each placed piece replaces the slot's item and discards its old rolls. Placing into the
        // familiar slot also removes the mount.
        foreach (var (emplacement, objet) in placement)
        {
            var cle = BuildGrimoire.Cle(emplacement);
            _build.Objets[cle] = objet;
            _build.Jets.Remove(cle);
            if (emplacement == Numero("familier"))
                _build.Monture = 0;
        }

        FermerLeChoix();
        Changer();
        // The pending timed calculation is stopped and the calculation is awaited directly, so the
        // result is up to date before the announcement.
        _minuteurCalcul.Stop();
        await MontrerLeCalculAsync();
        Annoncer(Loc.F("grimoire.panoplie.equipee", panoplie.Nom));
    }

    // ──── Le choix ──────────────────────────────────────────────────

    private async Task OuvrirLeChoixAsync(int emplacement)
    {
        // Reopening the same slot keeps the search text and the familiar/mount toggle. Trial
        // previews reset in both cases.
        var changementDeCase = _choix != emplacement;
        _choix = emplacement;
        _essaiVoulu = null;
        _essaiMontre = null;

        var arme = emplacement == Numero("arme");
        var familier = emplacement == Numero("familier");

        if (changementDeCase)
        {
            // The mount list opens preselected when the familiar slot holds a mount but no item.
            _montures = familier && _build.Monture > 0 && _build.ObjetEn(emplacement) == 0;
            ChoixFamiliers.IsChecked = !_montures;
            ChoixMontures.IsChecked = _montures;
            ChampChoix.Text = string.Empty;
        }

        TitreChoix.Text = Loc.F("grimoire.choix.titre", Libelle(emplacement));
        BlocTriArme.Visibility = arme ? Visibility.Visible : Visibility.Collapsed;
        BlocMontures.Visibility = familier ? Visibility.Visible : Visibility.Collapsed;
        CasePortable.Content = Loc.F("grimoire.choix.portable", _build.Niveau);
        PoserLaPieceEnPlace(emplacement);

        Centre.Visibility = Visibility.Collapsed;
        PageChoix.Visibility = Visibility.Visible;
        // The doll is redrawn so the slot views pick up the new `_choix` highlight.
        if (_feuille is not null)
            await PoserLaPoupeeAsync(_feuille);
        await ChargerLesChoixAsync();
        // Focus goes to the search field after candidates load, so the user can type straight
        // away.
        ChampChoix.Focus();
    }

    /// <summary>
    /// Shows what the slot currently wears according to the last sheet. A mount is considered only
    /// for an empty familiar slot.
    /// </summary>
    private void PoserLaPieceEnPlace(int emplacement)
    {
        var piece = _feuille?.Pieces.FirstOrDefault(p => p.Emplacement == emplacement);
        var monture = emplacement == Numero("familier") && piece is null
            ? _feuille?.Monture
            : null;

        if (piece is null && monture is null)
        {
            BlocPortee.Visibility = Visibility.Collapsed;
            return;
        }

        BlocPortee.Visibility = Visibility.Visible;
        PorteeTexte.Inlines.Clear();
        PorteeTexte.Inlines.Add(new Run(Loc.T("grimoire.choix.porte") + " "));
        PorteeTexte.Inlines.Add(new Run(piece?.Nom ?? monture!.Nom)
        {
            FontWeight = FontWeights.SemiBold,
            Foreground = TeintesGrimoire.Fort,
        });
        if (piece is not null)
            PorteeTexte.Inlines.Add(new Run("  ·  " + Loc.F("grimoire.niveau", piece.Niveau)));
        // Pieces get their icon through the cache delegate; when that delegate is null the icon is
        // empty.
        PorteeIcone.Source = piece is null ? Icones.Dragodinde : _iconesDuCache?.Invoke(CheminDeMaquette(piece.Icone));
    }

    /// <summary>
    /// Stopping the trial timer keeps a pending preview from firing once the page is closed.
    /// </summary>
    private void FermerLeChoix()
    {
        _bulle.Fermer();
        _choix = null;
        _essaiVoulu = null;
        _essaiMontre = null;
        _minuteurEssai.Stop();
        PageChoix.Visibility = Visibility.Collapsed;
        Centre.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Redraws the stats, sheet and doll with no trial arguments, dropping any preview shown during
    /// the choice.
    /// </summary>
    private async void FinDuChoix_Click(object sender, RoutedEventArgs e)
    {
        FermerLeChoix();
        if (_feuille is not null)
        {
            PoserLesCaracs(_feuille, null);
            PoserLaFeuille(_feuille, null, null);
            await PoserLaPoupeeAsync(_feuille);
        }
    }

    /// <summary>
    /// Escape closes only one layer per press: the open overlays first, then the choice page. The
    /// key still goes to the base handler afterwards.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (CalqueIdentite.Visibility == Visibility.Visible
                || CalqueCode.Visibility == Visibility.Visible
                || CalquePanoplie.Visibility == Visibility.Visible)
            {
                FermerLesCalques();
                e.Handled = true;
            }
            else if (_choix is not null)
            {
                FinDuChoix_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Any sort value other than "coup" or "pa" falls back to the per-turn description.
    /// </summary>
    private string DetailDuScore()
        => _tri switch
        {
            "coup" => Loc.T("grimoire.score.coup"),
            "pa" => Loc.T("grimoire.score.pa"),
            _ => Loc.T("grimoire.score.tour"),
        };

    /// <summary>
    /// The placeholder shows only while the field is empty. Restarting the timer on each keystroke
    /// delays the search until typing pauses, and only while a slot is selected.
    /// </summary>
    private void ChampChoix_Change(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        InviteChoix.Visibility = string.IsNullOrEmpty(ChampChoix.Text) ? Visibility.Visible : Visibility.Collapsed;
        if (_choix is null)
            return;
        _minuteurChoix.Stop();
        _minuteurChoix.Start();
    }

    private async void Tri_Click(object sender, RoutedEventArgs e)
    {
        // The sort mode follows the clicked button; any sender other than the "coup" or "pa"
        // buttons selects "tour".
        _tri = ReferenceEquals(sender, TriCoup) ? "coup" : ReferenceEquals(sender, TriPa) ? "pa" : "tour";
        TriTour.IsChecked = _tri == "tour";
        TriCoup.IsChecked = _tri == "coup";
        TriPa.IsChecked = _tri == "pa";
        await ChargerLesChoixAsync();
    }

    private async void Montures_Click(object sender, RoutedEventArgs e)
    {
        _montures = ReferenceEquals(sender, ChoixMontures);
        ChoixFamiliers.IsChecked = !_montures;
        ChoixMontures.IsChecked = _montures;
        await ChargerLesChoixAsync();
    }

    private async void Portable_Click(object sender, RoutedEventArgs e)
        => await ChargerLesChoixAsync();

    /// <summary>
    /// Walks from the hovered element up to its list item. It returns null over empty list space or
    /// when the item is not a candidate.
    /// </summary>
    private CandidatVue? CandidatSous(MouseEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
            return null;
        return ItemsControl.ContainerFromElement(ListeChoix, source) is ListBoxItem element
            ? element.DataContext as CandidatVue
            : null;
    }

    /// <summary>
    /// Acts only when the hovered candidate changes. Leaving the candidates clears the preview at
    /// once, while a new candidate waits for the timer, so sweeping across the list does not
    /// preview every row.
    /// </summary>
    private void ListeChoix_Survol(object sender, MouseEventArgs e)
    {
        var piece = CandidatSous(e)?.Id;
        if (piece == _essaiVoulu)
            return;
        _essaiVoulu = piece;
        _minuteurEssai.Stop();
        if (piece is null)
            MontrerEssaiAsync(null);
        else
            _minuteurEssai.Start();
    }

    /// <summary>
    /// Leaving the list cancels any pending trial and clears the preview immediately.
    /// </summary>
    private void ListeChoix_Sortie(object sender, MouseEventArgs e)
    {
        _essaiVoulu = null;
        _minuteurEssai.Stop();
        MontrerEssaiAsync(null);
    }
}
