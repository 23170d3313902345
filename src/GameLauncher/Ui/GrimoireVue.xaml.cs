using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Resources;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Le grimoire de l'onglet Jeu. On y choisit sa classe, son sexe et son niveau, on
/// équipe ses pièces, on règle leurs jets et on monte ses sorts.
///
/// <para>
/// Tout ce qui touche au serveur passe par <see cref="GrimoireService"/>.
/// </para>
/// </summary>
public partial class GrimoireVue : UserControl
{
    /// <summary>On choisit un candidat dans la liste des équivalents.</summary>
    private async void ListeChoix_Clic(object sender, MouseButtonEventArgs e)
    {
        if (CandidatSous(e) is not { } candidat || _choix is not { } emplacement) return;
        _bulle.Fermer();

        var cle = BuildGrimoire.Cle(emplacement);
        // La monture est un objet équipable, mais sur un emplacement à elle.
        if (candidat.EstMonture)
        {
            _build.Monture = candidat.Id;
            // A mount lives in its own field, so anything stored under the slot key is dropped.
            _build.Objets.Remove(cle);
        }
        else
        {
            _build.Objets[cle] = candidat.Id;
            // Un familier et une monture ne vont pas ensemble : la monture s'en va.
            if (emplacement == Numero("familier")) _build.Monture = 0;
        }

        // Les jets réglés visaient l'ancienne pièce : on les oublie.
        _build.Jets.Remove(cle);
        FermerLeChoix();
        Changer();

        // Any pending timed recalculation is cancelled, and this direct one replaces it.
        _minuteurCalcul.Stop();
        await MontrerLeCalculAsync();
        Annoncer(Loc.F("grimoire.equipe", candidat.Nom));
    }

    /// <summary>On ouvre le réglage des jets d'une pièce.</summary>
    private async void Regler_Click(object sender, RoutedEventArgs e)
    {
        // Without this, the click also reaches the slot square behind the button.
        e.Handled = true;   // le carré ne doit pas l'être en même temps
        if (sender is FrameworkElement { Tag: int emplacement } ancre)
            await OuvrirLesJetsAsync(emplacement, ancre);
    }


    /// <summary>On demande les jets de la pièce, avec ceux déjà réglés.</summary>
    private async Task ChargerLesJetsAsync()
    {
        if (_jetsEmplacement is not { } emplacement) return;

        var jets = App.IsPreview
            ? Maquette<JetsGrimoire>("jets-coiffe")
            : await _service.JetsAsync(_build, emplacement);

        // On ne montre que ceux qu'on peut régler : les autres ont une valeur fixe.
        var lignes = (jets?.Lignes ?? [])
            .Where(l => l.Max > l.Min)
            .Select(l => new JetVue
            {
                Effet     = l.Effet,
                Nom       = l.Nom,
                Image     = Icones.Caracteristique(l.Icone),
                Min       = l.Min,
                Max       = l.Max,
                Valeur    = l.Valeur,
                Exo       = l.Exo,
                Malus     = l.Malus,
            })
            .ToList();

        ListeJets.ItemsSource       = lignes;
        JetsVide.Visibility         = lignes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        ChoixExo.ItemsSource        = jets?.Exos ?? [];
        // The first exo is chosen when there are any. Otherwise there is no selection and the
        // block is hidden.
        ChoixExo.SelectedIndex      = jets?.Exos?.Count > 0 ? 0 : -1;
        BlocExo.Visibility          = jets?.Exos?.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Un jet change : on retient sa valeur et on met à jour le nombre affiché
    /// <b>tout de suite</b>.
    /// </summary>
    private void Jet_Change(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Setting the slider's Minimum, Maximum and Value while it is built can raise this event
        // before it is loaded. Without the IsLoaded guard, those initial values would be written
        // into the build as if the player had set them.
        if (sender is not Slider { Tag: JetVue ligne } curseur || _jetsEmplacement is not { } emplacement
            || !curseur.IsLoaded) return;

        // The slider moves in fractions, and each step rounds to a whole value. Dragging from 12
        // to 12.4 rounds back to 12, matches the stored value and changes nothing, so the build is
        // not marked as modified.
        var valeur = (int)Math.Round(e.NewValue);
        if (valeur == ligne.Valeur) return;
        ligne.Valeur = valeur;

        // Le nombre à droite du trait, pas le texte de l'effet.
        if (curseur.Parent is Grid grille && grille.Children.OfType<TextBlock>().LastOrDefault() is { } texte)
            texte.Text = ligne.Affiche;

        var cle = BuildGrimoire.Cle(emplacement);
        // Rolls are stored by slot key, then by effect key. The inner table is created on the
        // first roll set for the slot.
        if (!_build.Jets.TryGetValue(cle, out var reglages))
            _build.Jets[cle] = reglages = [];
        reglages[BuildGrimoire.Cle(ligne.Effet)] = valeur;
        Changer();
    }

    /// <summary>On dépense un exo-magé : il ajoute son effet d'un cran.</summary>
    private async void AjouterExo_Click(object sender, RoutedEventArgs e)
    {
        if (ChoixExo.SelectedItem is not ExoGrimoire exo || _jetsEmplacement is not { } emplacement) return;

        var cle = BuildGrimoire.Cle(emplacement);
        if (!_build.Jets.TryGetValue(cle, out var reglages))
            _build.Jets[cle] = reglages = [];
        // The exo is stored at 1. Reloading then brings its line back among the adjustable rolls.
        reglages[BuildGrimoire.Cle(exo.Effet)] = 1;   // on part du minimum

        Changer();
        await ChargerLesJetsAsync();
    }

    /// <summary>On oublie les jets réglés de la pièce : elle reprend ses valeurs par défaut.</summary>
    private void JetsMax_Click(object sender, RoutedEventArgs e)
    {
        // Removing every roll of the slot lets the piece fall back to the server's values.
        if (_jetsEmplacement is { } emplacement)
            _build.Jets.Remove(BuildGrimoire.Cle(emplacement));
        PopupJets.IsOpen = false;
        Changer();
    }

    /// <summary>
    /// On passe des sorts à l'équipement, et inversement.
    /// </summary>
    private async void Mode_Click(object sender, RoutedEventArgs e)
    {
        _bulle.Fermer();
        // Any sender other than the spells button switches to equipment.
        _mode = sender == ModeSorts ? "sorts" : "equipement";
        ModeEquipement.IsChecked = _mode == "equipement";
        ModeSorts.IsChecked = _mode == "sorts";
        PageEquipement.Visibility = _mode == "equipement" ? Visibility.Visible : Visibility.Collapsed;
        PageSorts.Visibility = _mode == "sorts" ? Visibility.Visible : Visibility.Collapsed;
        NoteCentre.Text = _mode == "sorts" ? Loc.T("grimoire.sorts.note") : "";

        // The spells are reread each time this mode is entered.
        if (_mode == "sorts") await ChargerLesSortsAsync();
    }

    /// <summary>Un nombre écrit avec les séparateurs de la langue du lanceur.</summary>
    private static string Nombre(int n) => n.ToString("N0", Formats.Culture);

    /// <summary>Une limite du sort : un nombre mis en forme, sinon le texte tel quel.</summary>
    private static string TexteDeLimite(string? limite) => int.TryParse(limite, NumberStyles.Integer, CultureInfo.InvariantCulture, out var nombre)
        ? nombre > 0 ? Loc.F("grimoire.sorts.limite", nombre) : ""
        : limite ?? "";

    /// <summary>La portée, en une valeur ou en deux.</summary>
    private static string Portee(int min, int max) => min == max
        ? Loc.F("grimoire.portee.une", max) : Loc.F("grimoire.portee.deux", min, max);

    /// <summary>Une ligne de dégâts : de vrais chiffres, avec la teinte et l'icône de son élément.</summary>
    private static DegatsVue Degats(LigneDegats ligne)
    {
        var (teinte, icone, infobulle) = TeintesGrimoire.Element(ligne.Element);
        // Min 10 and Max 15 give "10 – 15", each number with the launcher's separators. Equal
        // bounds give a single number.
        var etendue = ligne.Min == ligne.Max ? Nombre(ligne.Max) : $"{Nombre(ligne.Min)} – {Nombre(ligne.Max)}";

        // Healing ignores the element and takes the healing icon and the Plus tint.
        if (ligne.Nature == "soin")
            return new()
            {
                Image = Icones.Caracteristique("heal"), Texte = etendue,
                Couleur = TeintesGrimoire.Plus, Infobulle = Loc.T("grimoire.nature.soin"),
            };

        var suite = ligne.Nature switch
        {
            "volDeVie"      => Loc.T("grimoire.nature.vol"),
            "glyphe"        => Loc.T("grimoire.nature.glyphe"),
            "retarde"       => Loc.T("grimoire.nature.retarde"),
            "declenchement" => Loc.T("grimoire.nature.declenchement"),
            _               => null,
        };
        return new()
        {
            Image = Icones.Caracteristique(icone), Texte = etendue, Couleur = teinte,
            Infobulle = suite is null ? Loc.T(infobulle) : Loc.T(infobulle) + " · " + suite,
        };
    }

    /// <summary>
    /// On retient le grade choisi pour un sort, puis on recharge les sorts.
    /// </summary>
    private async void Grade_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: GradeVue ligne }) return;

        _build.Grades[BuildGrimoire.Cle(ligne.SortId)] = ligne.Grade;
        _modifie = true;
        PoserLEntete();
        await ChargerLesSortsAsync();
    }

    /// <summary>On ouvre la liste des builds du compte, relue à chaque ouverture.</summary>
    private async void Builds_Click(object sender, RoutedEventArgs e)
    {
        // Both confirmations are disarmed at each opening, so a click armed in an earlier opening
        // never counts as the second click.
        _abandonArme = _suppressionArmee = null;
        var builds = App.IsPreview ? Maquette<MesBuilds>("builds") : await _service.BuildsAsync();
        if (builds is null) { Annoncer(Loc.T("grimoire.injoignable")); return; }

        PoserLesBuilds(builds);
        PopupBuilds.IsOpen = true;
    }

    /// <summary>On remplit la liste — à l'ouverture et juste après une suppression.</summary>
    private void PoserLesBuilds(MesBuilds builds)
    {
        ListeBuilds.ItemsSource = builds.Builds.Select(LigneDeBuild).ToList();
        BuildsVide.Visibility = builds.Builds.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>On charge un build. S'il y en a un en cours de travail, on demande d'abord.</summary>
    private async void OuvrirBuild_Click(object sender, RoutedEventArgs e)
    {
        // Clicking the build already open only closes the list.
        if (sender is not FrameworkElement { Tag: int id } || id == _buildId)
        { PopupBuilds.IsOpen = false; return; }

        // On demande avant de changer : on ne perd jamais un build modifié par inadvertance.
        if (_modifie && _abandonArme != id)
        { _abandonArme = id; Annoncer(Loc.F("grimoire.builds.abandon", NomAffiche())); return; }

        PopupBuilds.IsOpen = false;
        if (!await ChargerLeBuildAsync(id)) Annoncer(Loc.T("grimoire.injoignable"));
    }

    /// <summary>On supprime un build — en demandant une deuxième fois.</summary>
    private async void SupprimerBuild_Click(object sender, RoutedEventArgs e)
    {
        // Without this, the click also reaches the row and opens the build being deleted.
        e.Handled = true;   // pas en même temps que l'ouverture du build

        if (sender is not FrameworkElement { Tag: int id }) return;
        // Deleting also takes two clicks on the same row. A click on another row moves the
        // confirmation there, and disarming it after the second click keeps a third click from
        // deleting straight away.
        if (_suppressionArmee != id) { _suppressionArmee = id; Annoncer(Loc.T("grimoire.builds.supprimer.confirmer")); return; }
        _suppressionArmee = null;

        if (!App.IsPreview && !await _service.SupprimerAsync(id)) { Annoncer(Loc.T("grimoire.injoignable")); return; }

        // The deleted build was the one open. The sheet loses its id, code and sharing, and stays
        // marked as modified so it can still be saved as a new build.
        if (id == _buildId) { _buildId = null; _code = null; _partage = false; _modifie = true; PoserLEntete(); }

        // When rereading the list fails, the old rows stay shown, the deleted one included.
        var builds = App.IsPreview ? Maquette<MesBuilds>("builds") : await _service.BuildsAsync();
        if (builds is not null) PoserLesBuilds(builds);
        Annoncer(Loc.T("grimoire.builds.supprime"));
    }

    /// <summary>On en crée un nouveau : on repart d'une classe et d'un niveau.</summary>
    private void NouveauBuild_Click(object sender, RoutedEventArgs e)
    {
        PopupBuilds.IsOpen = false;
        OuvrirLIdentite(nouveau: true);
    }

    /// <summary>
    /// On enregistre le build sur le compte ; le lanceur le retient pour sa prochaine ouverture.
    /// </summary>
    private async void Enregistrer_Click(object sender, RoutedEventArgs e) => await EnregistrerAsync(annoncer: true);

    private async Task<bool> EnregistrerAsync(bool annoncer)
    {
        if (_service is null && !App.IsPreview) return false;

        var nom = NomAffiche();
        var resultat = App.IsPreview
            ? new ResultatGrimoire(_buildId ?? 7, _code ?? "H3RP9KWD", null, 0)
            : await _service.EnregistrerAsync(_buildId, nom, _build);

        if (resultat is null) { Annoncer(Loc.T("grimoire.injoignable")); return false; }
        if (resultat.Raison is { } raison)
        {
            // "plein" means the account holds no more builds. Any other reason is a plain refusal.
            Annoncer(raison == "plein" ? Loc.T("grimoire.builds.plein") : Loc.T("grimoire.refuse"));
            return false;
        }

        // When the server returns no id or no code, the ones already known are kept.
        _buildId = resultat.Id ?? _buildId;
        _code    = resultat.Code ?? _code;
        _nom     = nom;
        _modifie = false;

        // Son build est sur le compte : la prochaine ouverture du lanceur le retrouve.
        if (!App.IsPreview && _config is not null && _buildId is { } retenu && _config.GrimoireBuild != retenu)
        {
            _config.GrimoireBuild = retenu;
            _config.Save();
        }

        PoserLEntete();
        // Sharing saves without announcing, so the player sees only the sharing message.
        if (annoncer) Annoncer(Loc.F("grimoire.enregistre", nom));
        return true;
    }

    /// <summary>
    /// On partage le build : il est d'abord enregistré, puis le serveur donne son code.
    /// </summary>
    private async void Partager_Click(object sender, RoutedEventArgs e)
    {
        // Le partage enregistre aussi s'il y a des modifications : le code doit
        // décrire le build tel qu'il est maintenant, pas tel qu'il était la dernière fois.
        if (_buildId is null || _modifie)
            if (!await EnregistrerAsync(annoncer: false)) return;

        var code = App.IsPreview ? _code ?? "H3RP9KWD" : await _service.PartagerAsync(_buildId!.Value);
        if (code is null) { Annoncer(Loc.T("grimoire.injoignable")); return; }

        _code = code;
        _partage = true;
        TitrePartage.Text = Loc.F("grimoire.partager.titre", NomAffiche());
        CodePartage.Text = CodeLisible(code);
        PopupPartage.IsOpen = true;
    }

    /// <summary>On colle le code un peu moins comme un bloc : 4 lettres, puis 4 lettres.</summary>
    private static string CodeLisible(string code) => code.Length == 8 ? code[..4] + " " + code[4..] : code;

    /// <summary>On copie le code dans le presse-papier.</summary>
    private void CopierLeCode_Click(object sender, RoutedEventArgs e)
    {
        if (_code is { } code && Copier(code))
        { PopupPartage.IsOpen = false; Annoncer(Loc.T("grimoire.partager.copie")); }
    }

    /// <summary>
    /// Le presse-papier peut être pris par un autre programme : on retente trois fois.
    /// </summary>
    private static bool Copier(string texte)
    {
        // Only COM errors from a busy clipboard are retried. There are at most three tries with
        // two 60 ms pauses, about 120 ms in all on the UI thread, and then it gives up with false.
        for (var essai = 0; essai < 3; essai++)
        {
            try { System.Windows.Clipboard.SetText(texte); return true; }
            catch (System.Runtime.InteropServices.COMException)
            { Thread.Sleep(60); }
        }
        return false;
    }

    /// <summary>On arrête le partage du build.</summary>
    private async void NePlusPartager_Click(object sender, RoutedEventArgs e)
    {
        PopupPartage.IsOpen = false;
        // With no id, or in preview, only the local sharing flag is cleared.
        if (_buildId is { } id && !App.IsPreview && !await _service.NePlusPartagerAsync(id))
        { Annoncer(Loc.T("grimoire.injoignable")); return; }

        _partage = false;
        Annoncer(Loc.T("grimoire.partager.coupe"));
    }

    /// <summary>On prépare l'envoi des pièces du build vers une liste de l'Atelier.</summary>
    private void Envoyer_Click(object sender, RoutedEventArgs e)
    {
        // On repart de zéro à chaque ouverture.
        DestinationsEnvoi.Children.Clear();

        // Par défaut : une nouvelle liste, puis jusqu'à trois listes connues.
        DestinationsEnvoi.Children.Add(new RadioButton
        {
            GroupName = "destination", IsChecked = true, Tag = null,
            Style     = (Style)FindResource("ThemedRadio"),
            Content   = Loc.F("grimoire.envoyer.nouvelle", NomAffiche()),
        });
        // At most three known lists are offered, in the order given. A list with a blank name
        // shows the default name.
        foreach (var liste in (_listesConnues?.Invoke() ?? []).Take(3))
            DestinationsEnvoi.Children.Add(new RadioButton
            {
                GroupName = "destination", Tag = liste.Id,
                Style     = (Style)FindResource("ThemedRadio"),
                Content   = Loc.F("grimoire.envoyer.liste", string.IsNullOrWhiteSpace(liste.Nom) ? Loc.T("atelier.liste.defaut") : liste.Nom),
            });

        // The note counts only craftable pieces, and zero when there is no sheet.
        var utiles = _feuille?.Pieces.Count(p => p.Fabricable) ?? 0;
        EnvoiNote.Text = utiles switch
        {
            0 => Loc.T("grimoire.envoyer.aucune"),
            1 => Loc.T("grimoire.envoyer.une"),
            _ => Loc.F("grimoire.envoyer.plusieurs", utiles),
        };
        PopupEnvoi.IsOpen = true;
    }

    /// <summary>On envoie, puis on ouvre la liste : on voit les pièces s'y mettre.</summary>
    private async void EnvoyerOk_Click(object sender, RoutedEventArgs e)
    {
        // The "new list" choice carries a null Tag, so this gives null and the server creates a
        // list. The other choices give the id of the list.
        var liste = DestinationsEnvoi.Children.OfType<RadioButton>()
            .FirstOrDefault(r => r.IsChecked == true)?.Tag as int?;
        PopupEnvoi.IsOpen = false;

        var resultat = App.IsPreview
            ? new ResultatGrimoire(liste ?? 1, null, null, 5)
            : await _service.EnvoyerALAtelierAsync(_build, NomAffiche(), liste, CaseSeulManque.IsChecked == true);
        if (resultat is null) { Annoncer(Loc.T("grimoire.injoignable")); return; }

        if (resultat.Raison is { } raison)
        {
            Annoncer(raison switch
            {
                "plein"   => Loc.T("grimoire.envoyer.plein"),
                "aucune"  => Loc.T("grimoire.envoyer.aucune"),
                "possede" => Loc.T("grimoire.envoyer.rien"),
                _         => Loc.T("grimoire.refuse"),
            });
            return;
        }

        var message = resultat.Ajoutees switch
        {
            0 => Loc.T("grimoire.envoyer.rien"),
            1 => Loc.T("grimoire.envoyer.fait.une"),
            _ => Loc.F("grimoire.envoyer.fait", resultat.Ajoutees),
        };
        // When nothing was added, the player only gets the message and the Atelier is not opened.
        if (resultat.Ajoutees == 0) { Annoncer(message); return; }

        // Il faut vraiment sélectionner la liste : sans ça, le lanceur l'ouvre à son choix,
        // souvent la première venue — pas celle où partent nos pièces.
        OuvrirLAtelier?.Invoke(resultat.Id, message);
    }

    /// <summary>On ouvre le tiroir pour changer de classe ou de niveau.</summary>
    private void Identite_Click(object sender, RoutedEventArgs e) => OuvrirLIdentite(nouveau: false);

    /// <summary>
    /// Le même tiroir pour en créer un (<paramref name="nouveau"/>) et pour en changer.
    /// Une création repart d'une classe et d'un niveau vierges ; une modification
    /// garde ce qui s'applique encore.
    /// </summary>
    private void OuvrirLIdentite(bool nouveau)
    {
        _identiteNouvelle  = nouveau;
        _identiteClasse    = _build.Classe;
        // A new build always starts masculine and keeps the current class. A change keeps both.
        _identiteFeminin   = !nouveau && _build.Feminin;

        TitreIdentite.Text            = Loc.T(nouveau ? "grimoire.identite.nouveau" : "grimoire.identite.modifier");
        BoutonValiderIdentite.Content = Loc.T(nouveau ? "grimoire.identite.creer" : "grimoire.identite.valider");
        NoteIdentite.Visibility       = nouveau ? Visibility.Collapsed : Visibility.Visible;
        ChampNomBuild.Text            = nouveau ? "" : _nom;
        // A new build starts at level 200.
        ChampNiveau.Text              = (nouveau ? 200 : _build.Niveau).ToString(CultureInfo.InvariantCulture);
        SexeMasculin.IsChecked        = !_identiteFeminin;
        SexeFeminin.IsChecked         = _identiteFeminin;

        PoserLesClasses();
        PoserLInviteDuNom();
        CalqueIdentite.Visibility = Visibility.Visible;
        ChampNomBuild.Focus();
    }

    /// <summary>
    /// Les classes, avec la tête du sexe choisi. Le bouton de la classe en cours est
    /// coché une fois la liste chargée.
    /// </summary>
    private void PoserLesClasses()
    {
        ListeClasses.ItemsSource = (_classes?.Classes ?? []).Select(classe => new ClasseVue
        {
            Id   = classe.Id,
            Nom  = classe.Nom,
            Tete = Icones.TeteDeClasse(classe.Id, _identiteFeminin),
        }).ToList();
        // The class toggle buttons exist only once the list has generated its items for the new
        // ItemsSource. Checking them right away would find none, so the check waits until Loaded
        // priority.
        Dispatcher.BeginInvoke(CocherLaClasse, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// On coche le bouton de la classe choisie, et lui seul.
    /// </summary>
    private void CocherLaClasse()
    {
        foreach (var bouton in Descendants<ToggleButton>(ListeClasses))
            bouton.IsChecked = bouton.Tag is int id && id == _identiteClasse;
    }

    /// <summary>Une classe : on la garde pour l'invite du nom, on coche son bouton.</summary>
    private void Classe_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: int id }) _identiteClasse = id;
        CocherLaClasse();
        PoserLInviteDuNom();
    }

    /// <summary>Le sexe change la tête des boutons — pas le nom, qui ne le porte pas.</summary>
    private void Sexe_Click(object sender, RoutedEventArgs e)
    {
        _identiteFeminin = sender == SexeFeminin;
        SexeMasculin.IsChecked = !_identiteFeminin;
        SexeFeminin.IsChecked = _identiteFeminin;
        PoserLesClasses();
    }

    /// <summary>Le niveau lu dans le champ, borné entre 1 et le plafond du jeu.</summary>
    private int NiveauSaisi() => !int.TryParse(ChampNiveau.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var niveau)
        ? 200
        : Math.Clamp(niveau, 1, _classes?.NiveauMax ?? 200);

    /// <summary>Retirer un niveau : le champ n'a pas de flèches à lui.</summary>
    private void NiveauMoins_Click(object sender, RoutedEventArgs e)
    {
        // From level 1 it stays at 1.
        ChampNiveau.Text = Math.Max(1, NiveauSaisi() - 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Ajouter un niveau.</summary>
    private void NiveauPlus_Click(object sender, RoutedEventArgs e)
    {
        ChampNiveau.Text = Math.Min(_classes?.NiveauMax ?? 200, NiveauSaisi() + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>L'invite du nom suit la classe et le niveau.</summary>
    private void ChampNiveau_Change(object sender, TextChangedEventArgs e) => PoserLInviteDuNom();

    /// <summary>Le nom effectif d'un coup d'œil : le vôtre, ou celui proposé par défaut.</summary>
    private void ChampNomBuild_Change(object sender, TextChangedEventArgs e) => PoserLInviteDuNom();

    private void PoserLInviteDuNom()
    {
        InviteNom.Text = NomDeClasse(_identiteClasse) + " " + NiveauSaisi().ToString(CultureInfo.CurrentCulture);
        // The suggested name shows only while the name field is empty.
        InviteNom.Visibility = string.IsNullOrEmpty(ChampNomBuild.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>On applique la fiche choisie, puis on recalcule.</summary>
    private async void ValiderIdentite_Click(object sender, RoutedEventArgs e)
    {
        var niveau = NiveauSaisi();
        var nom = ChampNomBuild.Text.Trim();

        if (_identiteNouvelle)
        {
            // A new build starts from a blank build, so items, mount, rolls, points and grades all
            // go. It also drops its id, code and sharing, so saving creates another build.
            _build = new BuildGrimoire { Classe = _identiteClasse, Feminin = _identiteFeminin, Niveau = niveau };
            _buildId = null;
            _code = null;
            _partage = false;
        }
        else
        {
            // Changer de classe efface les points de caractéristique et les grades des
            // sorts, propres à l'ancienne classe.
            if (_identiteClasse != _build.Classe)
            {
                // Items and their rolls stay across a class change. Only characteristic points and
                // spell grades go.
                _build.Points.Clear();
                _build.Grades.Clear();
            }
            _build.Classe   = _identiteClasse;
            _build.Feminin  = _identiteFeminin;
            _build.Niveau   = niveau;
        }
        _nom = nom;

        FermerLesCalques();
        FermerLeChoix();
        Changer();

        // On recalcule tout de suite, sans attendre le minuteur.
        _minuteurCalcul.Stop();
        await MontrerLeCalculAsync();
        if (_identiteNouvelle) Annoncer(Loc.F("grimoire.identite.cree", NomAffiche()));
    }
}
