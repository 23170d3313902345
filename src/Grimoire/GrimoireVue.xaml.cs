/*
 * Fills the equipment picker, the spell panel and item-trial previews, taking data from `_service`
 * or, in preview mode, from named mock files through `Maquette`. Each loader cancels the token
 * source of its previous run before awaiting. After the await it drops the result if that run was
 * cancelled or the selected slot has changed, so a slow older reply cannot overwrite a newer one.
 * Results become view models bound to the lists, and `PoserLesIconesAsync` then loads their icons.
 * Trial sheets are cached in `_essais` by (slot, item) and are shown only if that item is still
 * the one wanted.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GameLauncher.Core;

namespace GameLauncher.Ui;

public partial class GrimoireVue : UserControl
{
    async Task ChargerLesChoixAsync()
    {
        // Exits when no slot is selected, or when no service exists outside preview mode; in
        // preview the service branch is never awaited.
        if (_choix is not int numero || (_service == null && !App.IsPreview)) return;

        // Cancelling the previous run makes its post-await check fail, so only the latest request
        // updates the list.
        _choixCts?.Cancel();
        CancellationTokenSource cts;
        _choixCts = cts = new CancellationTokenSource();
        CancellationToken jeton = cts.Token;

        bool arme = numero == Numero("arme");
        // Mount mode needs both the `_montures` flag and the "familier" slot; the `CasePortable`
        // checkbox is hidden in that mode.
        bool montures = _montures && numero == Numero("familier");
        CasePortable.Visibility = montures ? Visibility.Collapsed : Visibility.Visible;

        // In preview, the first lookup picks a mock by mode and sort, such as "choix-arme-" plus
        // `_tri`; if that mock is absent, it falls back to "choix-arme-tour" for weapons or
        // "choix-coiffe" otherwise.
        ChoixGrimoire? choix = App.IsPreview
            ? Maquette<ChoixGrimoire>(montures ? "choix-familier-montures" : arme ? "choix-arme-" + _tri : "choix-coiffe")
              ?? Maquette<ChoixGrimoire>(arme ? "choix-arme-tour" : "choix-coiffe")
            : await _service.ChoixAsync(_build, numero, ChampChoix.Text, CasePortable.IsChecked ?? false, _tri, montures, jeton);

        // Also drops the result if the user picked another slot while the request was pending.
        if (jeton.IsCancellationRequested || _choix != numero) return;

        // A null reply shows the unreachable message and clears the list instead of keeping stale
        // candidates.
        if (choix == null)
        {
            ChoixVide.Text = Loc.T("grimoire.injoignable");
            ChoixVide.Visibility = Visibility.Visible;
            ListeChoix.ItemsSource = null;
            return;
        }

        // Id of the item in this slot, used to flag the matching candidate as worn.
        int porte = _build.ObjetEn(numero);
        var candidats = new List<CandidatVue>();
        if (montures)
        {
            // A null mount list is treated as empty.
            foreach (MontureGrimoire monture in choix.Montures ?? new List<MontureGrimoire>())
            {
                candidats.Add(new CandidatVue
                {
                    Id = monture.Id,
                    Nom = monture.Nom,
                    SousTitre = Loc.T("grimoire.choix.monture"),
                    Effets = monture.Bonus.Select(LigneEffet.Depuis).ToList(),
                    EstMonture = true,
                    Portee = monture.Id == _build.Monture,
                    Icone = Icones.Dragodinde,
                });
            }
        }
        else
        {
            // Rank is 1-based and follows the service's order; it is shown only for weapons.
            int rang = 0;
            foreach (CandidatGrimoire objet in choix.Objets)
            {
                rang++;
                // Score uses `Math.Round`, which rounds halves to even, so 2.5 becomes 2 before
                // formatting. Items flagged `Trop` are dimmed to 0.45 opacity.
                candidats.Add(new CandidatVue
                {
                    Id = objet.Id,
                    Nom = objet.Nom,
                    Niveau = objet.Niveau.ToString(CultureInfo.CurrentCulture),
                    SousTitre = Loc.F("grimoire.niveau", objet.Niveau),
                    Rang = arme ? rang.ToString(CultureInfo.CurrentCulture) : "",
                    Score = arme && objet.Score is double score ? Math.Round(score).ToString("N0", Formats.Culture) : "",
                    ScoreDetail = arme ? DetailDuScore() : "",
                    ScoreCoups = arme && _tri == "tour" && objet.Coups is int coups
                        ? Loc.F(coups > 1 ? "grimoire.score.coups" : "grimoire.score.unCoup", coups)
                        : "",
                    Opacite = objet.Trop ? 0.45 : 1d,
                    Portee = objet.Id == porte,
                    Effets = objet.Effets.Select(LigneEffet.Depuis).ToList(),
                    Panoplie = objet.Panoplie,
                    CheminIcone = CheminDeMaquette(objet.Icone),
                });
            }
        }

        ListeChoix.ItemsSource = candidats;
        ChoixVide.Text = Loc.T("grimoire.choix.vide");
        ChoixVide.Visibility = candidats.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The service total can exceed the items returned. For example, Total 120 with 50 items
        // shows 120, and Total 0 with 3 items shows 3.
        int total = montures ? candidats.Count : Math.Max(choix.Total, candidats.Count);
        // The plural key is used only above 1, so a count of 0 takes the singular wording.
        NoteChoix.Text = montures
            ? Loc.F(total > 1 ? "grimoire.choix.montures.compte" : "grimoire.choix.montures.un", total)
            : arme
                ? Loc.F(total > 1 ? "grimoire.choix.armes.compte" : "grimoire.choix.armes.un", total)
                : Loc.F(total > 1 ? "grimoire.choix.compte" : "grimoire.choix.un", total);

        // Icons load after the list is bound, so names appear before images.
        await PoserLesIconesAsync(candidats);
    }

    async Task ChargerLesSortsAsync()
    {
        if (_service == null && !App.IsPreview) return;

        // Same cancel-and-replace pattern as the picker, using a separate token source so the two
        // loads don't cancel each other.
        _sortsCts?.Cancel();
        CancellationTokenSource cts;
        _sortsCts = cts = new CancellationTokenSource();
        CancellationToken jeton = cts.Token;

        SortsGrimoire? sorts = App.IsPreview
            ? Maquette<SortsGrimoire>("sorts")
            : await _service.SortsAsync(_build, jeton);

        // A null or stale reply leaves the previous spell panel unchanged.
        if (jeton.IsCancellationRequested || sorts == null) return;

        TourGrimoire? tour = sorts.Tour;
        TourDegats.Text = tour == null ? "—" : Nombre(tour.Min) + " – " + Nombre(tour.Max);
        // The AP count prefers the character sheet, then the turn data, then 0.
        TourPa.Text = Loc.F("grimoire.sorts.tour", _feuille?.Principales.Pa ?? tour?.Pa ?? 0);
        TourParPa.Text = tour != null ? Math.Round(tour.ParPa).ToString("N0", Formats.Culture) : "—";

        // The "+" separator is hidden before the first step, and the "× n" label appears only when
        // a step repeats.
        List<EtapeVue> etapes = (tour?.Etapes ?? new List<EtapeDuTour>())
            .Select((etape, i) => new EtapeVue
            {
                Nom = etape.Nom,
                Fois = etape.Fois > 1 ? "× " + etape.Fois.ToString(CultureInfo.CurrentCulture) : "",
                VisibilitePlus = i == 0 ? Visibility.Collapsed : Visibility.Visible,
                CheminIcone = CheminDeMaquette(etape.Icone),
            })
            .ToList();
        TourEtapes.ItemsSource = etapes;

        ArmeGrimoire? arme = sorts.Arme;
        if (arme != null)
        {
            BlocArme.Visibility = Visibility.Visible;
            ArmeNom.Text = arme.Nom;
            ArmeDetail.Text = Loc.F(arme.Coups > 1 ? "grimoire.arme.detail.coups" : "grimoire.arme.detail.coup",
                arme.Pa, Portee(arme.PorteeMin, arme.PorteeMax), Nombre(arme.Min) + " – " + Nombre(arme.Max), arme.Coups);
            ArmeDegats.ItemsSource = arme.Lignes.Select(Degats).ToList();
            // Tries the synchronous cache first and downloads only on a miss. The download ignores
            // the token, but its image is discarded if this run was cancelled meanwhile.
            ArmeIcone.Source = _iconesDuCache?.Invoke(CheminDeMaquette(arme.Icone));
            if (ArmeIcone.Source == null && _icones != null && CheminDeMaquette(arme.Icone) is string chemin)
            {
                var icone = await _icones(chemin, CancellationToken.None);
                if (jeton.IsCancellationRequested) return;
                ArmeIcone.Source = icone;
            }
        }
        else
        {
            BlocArme.Visibility = Visibility.Collapsed;
        }

        List<SortVue> cartes = sorts.Sorts.Select(sort =>
        {
            // Each entry in `NiveauxDesGrades` becomes grade i+1. With three levels and GradeMax
            // 2, grades 1 and 2 are active and grade 3 is not. A locked spell has no active or
            // checked grade.
            List<GradeVue> grades = sort.NiveauxDesGrades
                .Select((niveau, i) => new GradeVue
                {
                    SortId = sort.Id,
                    Grade = i + 1,
                    Actif = !sort.Verrouille && i + 1 <= sort.GradeMax,
                    Coche = !sort.Verrouille && i + 1 == sort.Grade,
                    Infobulle = Loc.F("grimoire.sorts.grade", i + 1, niveau),
                })
                .ToList();
            return new SortVue
            {
                Id = sort.Id,
                Nom = sort.Nom,
                SousTitre = sort.Verrouille
                    ? Loc.F("grimoire.niveau", sort.NiveauxDesGrades.FirstOrDefault())
                    : Loc.F("grimoire.sorts.detail", sort.Pa, Portee(sort.PorteeMin, sort.PorteeMax)),
                Grades = grades,
                Limite = sort.Verrouille ? "" : TexteDeLimite(sort.Limite),
                Degats = sort.Lignes.Select(Degats).ToList(),
                Critique = sort.Critique is FourchetteDegats critique
                    ? Loc.F("grimoire.sorts.critique", Nombre(critique.Min) + " – " + Nombre(critique.Max))
                    : "",
                Opacite = sort.Verrouille ? 0.45 : 1d,
                CheminIcone = CheminDeMaquette(sort.Icone),
            };
        }).ToList();
        CartesSorts.ItemsSource = cartes;

        List<AutreSortVue> autres = sorts.Autres
            .Select(autre => new AutreSortVue
            {
                Nom = autre.Nom,
                Detail = autre.Pa > 0 ? Loc.F("grimoire.sorts.pa", autre.Pa) : Loc.F("grimoire.niveau", autre.Niveau),
                CheminIcone = CheminDeMaquette(autre.Icone),
            })
            .ToList();
        AutresSorts.ItemsSource = autres;
        TitreAutresSorts.Visibility = autres.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        NoteSadida.Text = sorts.NoteSadida ?? "";
        // The note is hidden when null, empty or whitespace.
        NoteSadida.Visibility = string.IsNullOrWhiteSpace(sorts.NoteSadida) ? Visibility.Collapsed : Visibility.Visible;

        // A single icon pass covers the steps, cards and other spells together.
        await PoserLesIconesAsync([.. etapes, .. cartes, .. autres]);
    }

    async Task MontrerEssaiAsync(int? objet)
    {
        if (_feuille == null || _choix is not int numero) return;

        // A null item ends the trial and restores the base sheet.
        if (!objet.HasValue)
        {
            _essaiMontre = null;
            PoserLesCaracs(_feuille, null);
            PoserLaFeuille(_feuille, null, null);
            return;
        }

        // Skips recomputing when this item is already displayed.
        if (_essaiMontre == objet) return;

        // On a cache miss, the trial build is computed; changes go to the build returned by
        // `Copie`, not to `_build`.
        if (!_essais.TryGetValue((numero, objet.Value), out FeuilleGrimoire? essai))
        {
            _essai?.Cancel();
            CancellationTokenSource cts;
            _essai = cts = new CancellationTokenSource();
            CancellationToken jeton = cts.Token;

            BuildGrimoire build = _build.Copie();
            // A mount trial sets `Monture` and removes the slot's item entry; any other slot gets
            // the item id.
            if (_montures && numero == Numero("familier"))
            {
                build.Monture = objet.Value;
                build.Objets.Remove(BuildGrimoire.Cle(numero));
            }
            else
            {
                build.Objets[BuildGrimoire.Cle(numero)] = objet.Value;
            }
            // Removes the slot's `Jets` entry so the trial does not carry over the current entry.
            build.Jets.Remove(BuildGrimoire.Cle(numero));

            essai = App.IsPreview
                ? Maquette<FeuilleGrimoire>("calcul-essai-coiffe")
                : await _service.CalculerAsync(build, jeton);

            // Failed or cancelled computations are not cached, so a later hover retries.
            if (essai == null || jeton.IsCancellationRequested) return;
            _essais[(numero, objet.Value)] = essai;
        }

        // Cached or fresh, the sheet is shown only if this item is still the wanted one in the
        // same slot.
        if (_essaiVoulu != objet || _choix != numero) return;

        _essaiMontre = objet;
        // Takes the name from the bound candidates; it is empty when the item is not listed.
        string nom = (ListeChoix.ItemsSource as IEnumerable<CandidatVue>)?.FirstOrDefault(c => c.Id == objet)?.Nom ?? "";
        PoserLesCaracs(_feuille, essai);
        PoserLaFeuille(_feuille, essai, nom);
    }
}
