using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Le volet « Amis » du launcher : la liste (conversations, amis, bloqués), la recherche d'un
/// pseudo, le réglage de messagerie et la conversation ouverte. Il ne parle pas au serveur
/// lui-même : tout passe par <see cref="AmisService"/>.
///
/// Toute la UI est sur le fil Dispatcher : les sondages et les recherches sont minutés par des
/// DispatcherTimer, aucun fil n'est créé ici.
/// </summary>
public partial class VoletAmis : UserControl
{
    private static readonly TimeSpan CadenceListe = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan CadenceFermee = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan CadenceFil = TimeSpan.FromSeconds(2.5);
    private static readonly TimeSpan ReposFrappe = TimeSpan.FromMilliseconds(450);

    private readonly ObservableCollection<LigneAmi> _conversations = new();
    private readonly ObservableCollection<LigneAmi> _amis = new();
    private readonly ObservableCollection<LigneAmi> _bloques = new();
    private readonly ObservableCollection<LigneMessage> _messages = new();
    private readonly System.Windows.Threading.DispatcherTimer _sondage = new();
    private readonly System.Windows.Threading.DispatcherTimer _frappe = new();

    private AmisService? _service;
    private CancellationTokenSource? _vie;

    private long _curseur = -1;
    private int _filCompteId;
    private long _filDernierId;
    private string _filPseudo = "";
    private RechercheAmi? _trouve;
    /// <summary>
    /// A DispatcherTimer tick does not wait for the previous async tick. Without this flag two
    /// polls could overlap, both send the same cursor and hand the same messages to Accueillir
    /// twice.
    /// </summary>
    private bool _sondageEnCours;

    // Le dernier réglage connu, recopié depuis EtatAmis à chaque sondage.
    private OuvertureMessagerie _ouverture;

    /// <summary>Le volet se replie : c'est la MainWindow qui referme la colonne.</summary>
    public event EventHandler? FermetureDemandee;

    /// <summary>Le compteur non lu du bouton de la barre a changé.</summary>
    public event EventHandler<int>? NonLusChanges;

    /// <summary>
    /// Un message arrivé ET que le joueur ne regarde pas (volet replié, ou une autre personne
    /// que celle de la conversation ouverte) : la MainWindow en fait un pop-up recopiable.
    /// </summary>
    public event EventHandler<MessageAmi>? MessageRecu;

    public VoletAmis()
    {
        InitializeComponent();
        ListeConversations.ItemsSource = _conversations;
        ListeAmis.ItemsSource = _amis;
        ListeBloques.ItemsSource = _bloques;
        ListeMessages.ItemsSource = _messages;

        _sondage.Interval = CadenceFermee;
        _sondage.Tick += async (_, _) => await SonderAsync();
        _frappe.Interval = ReposFrappe;
        _frappe.Tick += async (_, _) => await ChercherAsync();
        // Revenu à l'écran sur une conversation : les messages arrivés pendant qu'il était caché s'y affichent.
        IsVisibleChanged += async (_, _) =>
        {
            // Messages that arrived while the volet was hidden went to MessageRecu. Reloading the
            // conversation puts them back in the thread.
            if (IsVisible && VueConversation.Visibility == Visibility.Visible)
                await OuvrirConversationAsync(_filCompteId, _filPseudo);
        };
    }

    // ----------------------------------------------------------------- Cycle de vie

    /// <summary>Attache ou détache le service. null = pas de session : le volet ne fait que
    /// répéter « Connectez-vous », sans essayer de joindre personne.</summary>
    public void Brancher(AmisService? service)
    {
        _service = service;
        // A new service must not be sent the cursor from the previous session. -1 asks again from
        // the start.
        _curseur = -1;
        _conversations.Clear();
        _amis.Clear();
        _bloques.Clear();

        if (service == null)
        {
            _sondage.Stop();
            MontrerLaListe();
            PoserLeVide(Loc.T("amis.nonconnecte"), string.Empty);
            NonLusChanges?.Invoke(this, 0);
            return;
        }

        // Un premier passage tout de suite : le bouton montre le bon compteur dès le lancement.
        _ = SonderAsync();
        _sondage.Start();
    }

    /// <summary>La fenêtre Amis vient de se rouvrir : on rattrape le retard sans attendre le
    /// prochain relevé normalement minuté.</summary>
    public void Reveiller()
    {
        if (_service == null) return;
        // The cadence follows the view: faster when a conversation is open.
        _sondage.Interval = VueConversation.Visibility == Visibility.Visible ? CadenceFil : CadenceListe;
        _sondage.Start();
        _ = SonderAsync();
    }

    /// <summary>La fenêtre Amis se masque (sans fermer le launcher) : le sondage s'espace pour le
    /// seul bouton « Amis », il ne disparaît pas.</summary>
    public void Endormir() => _sondage.Interval = CadenceFermee;

    // --------------------------------------------------------------------- Lecture régulière

    /// <summary>
    /// Ouvre la conversation avec un compte donné : la vue bascule tout de suite, puis
    /// l'historique est chargé et marqué lu.
    /// </summary>
    public async Task OuvrirConversationAsync(int compteId, string pseudo)
    {
        _filCompteId = compteId;
        _filPseudo = pseudo;
        TitreFil.Text = pseudo;
        _messages.Clear();
        MotFil.Visibility = Visibility.Collapsed;
        VueListe.Visibility = Visibility.Collapsed;
        VueConversation.Visibility = Visibility.Visible;
        _sondage.Interval = CadenceFil;
        PeindreLEtatDuFil();
        ChampMessage.Focus();

        if (_service == null) return;

        var historique = await _service.ConversationAsync(compteId, null, Jeton());
        // The player may have opened another conversation while this history was loading. The late
        // answer is then dropped rather than shown under the wrong title.
        if (historique == null || _filCompteId != compteId) return;

        _messages.Clear();
        foreach (var message in historique) _messages.Add(new LigneMessage(message));
        FilVide.Visibility = Visible(_messages.Count == 0);
        // 0 stands for an empty conversation. MarquerLuAsync then skips the call.
        _filDernierId = historique.Count > 0 ? historique[^1].Id : 0;
        // Background priority runs the scroll after the new rows are laid out. Scrolling at once
        // would stop short of the rows just added.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            (Action)DefilementFil.ScrollToEnd);

        await MarquerLuAsync();
    }

    private async Task SonderAsync()
    {
        if (_service == null || _sondageEnCours) return;
        _sondageEnCours = true;
        try
        {
            var etat = await _service.EtatAsync(_curseur, Jeton());
            if (etat == null) return; // le serveur n'a pas su répondre : on garde l'écran tel quel

            // The next poll sends the cursor from this answer.
            _curseur = etat.Curseur;
            _ouverture = etat.Reglage;
            PeindreLeReglage();
            Peindre(etat);

            foreach (var message in etat.Messages) Accueillir(message);

            NonLusChanges?.Invoke(this, etat.NonLus);
        }
        finally { _sondageEnCours = false; }
    }

    /// <summary>Un message vient d'arriver : dans la conversation ouverte il s'affiche (et se
    /// marque lu s'il vient de l'autre), sinon il est remis à <see cref="MessageRecu"/>.
    /// Ses propres messages ne déclenchent pas d'événement.</summary>
    private void Accueillir(MessageAmi message)
    {
        // If the volet is hidden, even a message for the open conversation goes to MessageRecu
        // rather than into the thread.
        if (IsVisible && VueConversation.Visibility == Visibility.Visible && message.CompteId == _filCompteId)
        {
            // Déjà affiché (par exemple posté à l'instant depuis ce volet) : on ne l'ajoute pas deux fois.
            if (_messages.Any(x => x.Id == message.Id)) return;

            // The view follows new messages only if the reader was within 40 px of the bottom.
            // With ScrollableHeight 500, an offset of 470 follows (470 >= 460) and 300 stays put,
            // so reading older messages is not interrupted.
            var enBas = DefilementFil.VerticalOffset >= DefilementFil.ScrollableHeight - 40;
            _messages.Add(new LigneMessage(message));
            FilVide.Visibility = Visibility.Collapsed;
            _filDernierId = Math.Max(_filDernierId, message.Id);
            if (enBas) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                (Action)DefilementFil.ScrollToEnd);

            // Only the other person's messages need marking as read. The call runs without
            // waiting.
            if (!message.DeMoi) _ = MarquerLuAsync();
            return;
        }

        if (!message.DeMoi) MessageRecu?.Invoke(this, message);
    }

    private void Peindre(EtatAmis etat)
    {
        // ToDictionary throws if the server's friend list holds the same CompteId twice. CompteId
        // is also the key Fondre matches rows on.
        var parCompte = etat.Amis.ToDictionary(x => x.CompteId);

        // 1) Conversations, dans l'ordre donné par le serveur.
        var voulues = etat.Conversations.Select(conversation =>
        {
            // A conversation with someone outside the carnet has no entry here. It is then shown
            // as not blocked, offline, and with DansLeCarnet false.
            parCompte.TryGetValue(conversation.CompteId, out var dans);
            return Decrire(conversation.CompteId, conversation.Pseudo, dans?.Bloque == true,
                dans?.Presence, conversation.NonLus, dans != null);
        });
        Fondre(_conversations, voulues);
        // 2) Amis hors conversation : du plus présent au plus absent, puis par pseudo.
        var pourAmis = etat.Amis.Where(x => !x.Bloque && !etat.Conversations.Any(c => c.CompteId == x.CompteId))
            .OrderByDescending(x => (int)x.Presence.Pastille)
            .ThenBy(x => x.Pseudo, StringComparer.CurrentCultureIgnoreCase);
        Fondre(_amis, pourAmis.Select(x => Decrire(x.CompteId, x.Pseudo, false, x.Presence, 0, true)));
        // 3) Bloqués, par pseudo.
        var bloquees = etat.Amis.Where(x => x.Bloque).OrderBy(x => x.Pseudo, StringComparer.CurrentCultureIgnoreCase);
        Fondre(_bloques, bloquees.Select(x => Decrire(x.CompteId, x.Pseudo, true, null, 0, true)));

        TitreConversations.Visibility = Visible(_conversations.Count > 0);
        TitreAmis.Visibility = Visible(_amis.Count > 0);
        TitreBloques.Visibility = Visible(_bloques.Count > 0);

        if (_conversations.Count + _amis.Count + _bloques.Count == 0)
            PoserLeVide(Loc.T("amis.aucun"), Loc.T("amis.aucun.invite"));
        else
            BlocVide.Visibility = Visibility.Collapsed;

        if (VueConversation.Visibility == Visibility.Visible) PeindreLEtatDuFil();
    }

    /// <summary>Aligne la liste affichée sur celle voulue sans la reconstruire : les lignes qui
    /// restent gardent leur objet (mis à jour par <see cref="LigneAmi.Reprendre"/>) et sont
    /// seulement déplacées, ce qui évite le scintillement.</summary>
    private static void Fondre(ObservableCollection<LigneAmi> liste,
        IEnumerable<LigneAmi> voulues)
    {
        var attendues = voulues.ToList();
        // Rows are removed from the end so that RemoveAt does not shift the indices still to be
        // visited.
        for (var i = liste.Count - 1; i >= 0; i--)
            if (attendues.All(x => x.CompteId != liste[i].CompteId)) liste.RemoveAt(i);
        for (var i = 0; i < attendues.Count; i++)
        {
            var voulue = attendues[i];
            var existante = liste.FirstOrDefault(x => x.CompteId == voulue.CompteId);
            // After the removals the list holds only wanted rows, but it can be shorter than i.
            // Math.Min keeps Insert within bounds.
            if (existante == null) { liste.Insert(Math.Min(i, liste.Count), voulue); continue; }
            existante.Reprendre(voulue);
            var position = liste.IndexOf(existante);
            // The Move is guarded because, once a row is missing, the list can be shorter than i.
            // Worked example: shown [A,B], wanted [B,C,A]. At i=0, B moves from 1 to 0, giving
            // [B,A]. At i=1, C is inserted, giving [B,C,A]. At i=2, A is already in place.
            if (position != i && i < liste.Count) liste.Move(position, i);
        }
    }

    private static LigneAmi Decrire(int compteId, string pseudo, bool bloque, PresenceAmi? presence, int nonLus,
        bool dansLeCarnet)
    {
        // A blocked account is always shown as offline, whatever presence the server reports.
        var etat = bloque ? EtatAmi.HorsLigne : presence?.Pastille ?? EtatAmi.HorsLigne;
        string sousTitre;
        var personnage = presence?.Personnage;
        sousTitre = etat switch
        {
            EtatAmi.EnJeu or EtatAmi.Absent when !string.IsNullOrEmpty(personnage) =>
                Loc.F("amis.ou", personnage, presence!.Niveau, presence.Serveur ?? "?"),
            EtatAmi.EnJeu => Loc.T("amis.etat.enjeu"),
            EtatAmi.Absent => Loc.T("amis.etat.absent"),
            EtatAmi.Launcher => Loc.T("amis.etat.launcher"),
            _ => Loc.T("amis.etat.horsligne")
        };
        // For a blocked account the section label replaces the status line.
        return new LigneAmi { CompteId = compteId, Pseudo = pseudo, Bloque = bloque,
            DansLeCarnet = dansLeCarnet, Etat = etat,
            SousTitre = bloque ? Loc.T("amis.section.bloques") : sousTitre, NonLus = nonLus };
    }

    private void PoserLeVide(string titre, string invite)
    {
        TitreVide.Text = titre;
        InviteVide.Text = invite;
        // An empty invite hides its line instead of leaving a blank gap.
        InviteVide.Visibility = Visible(invite.Length > 0);
        BlocVide.Visibility = Visibility.Visible;
    }

    // --------------------------------------------------------------- Réglage de messagerie

    /// <summary>Le réglage tel que connu : on n'interroge pas le serveur à blanc, les boutons
    /// reflètent le dernier état reçu.</summary>
    private void PeindreLeReglage()
    {
        ReglageTous.IsChecked = _ouverture == OuvertureMessagerie.Tous;
        ReglageAmis.IsChecked = _ouverture == OuvertureMessagerie.AmisSeulement;
        ReglagePersonne.IsChecked = _ouverture == OuvertureMessagerie.Personne;
        NotifsEtat.Text = _ouverture switch
        {
            OuvertureMessagerie.AmisSeulement => Loc.T("amis.reglage.amis"),
            OuvertureMessagerie.Personne => Loc.T("amis.reglage.personne"),
            _ => Loc.T("amis.reglage.tous")
        };
    }

    private void Notifs_Clic(object sender, RoutedEventArgs e) => PopupNotifs.IsOpen = !PopupNotifs.IsOpen;

    private void PeindreLEtatDuFil()
    {
        // Only conversations and friends are searched, so an account found in neither list, such
        // as a blocked one, shows as offline.
        var ligne = _conversations.Concat(_amis).FirstOrDefault(x => x.CompteId == _filCompteId);
        SousTitreFil.Text = ligne?.SousTitre ?? Loc.T("amis.etat.horsligne");
        var couleur = ligne?.Pastille ?? LigneAmi.Eteinte;
        PastilleFilHalo.Fill = couleur;
        PastilleFilCoeur.Fill = couleur;
    }

    // ------------------------------------------------------------------------ Recherche

    private void Recherche_Change(object sender, TextChangedEventArgs e)
    {
        IndiceRecherche.Visibility = Visible(ChampRecherche.Text.Length == 0);
        _trouve = null;
        BoutonAjouter.IsEnabled = false;
        MotRecherche.Visibility = Visibility.Collapsed;
        _frappe.Stop();
        // Each keystroke restarts the timer, so the search runs 450 ms after the last keystroke.
        // Text made only of spaces never searches.
        if (ChampRecherche.Text.Trim().Length > 0) _frappe.Start();
    }

    private async void Recherche_Touche(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        _frappe.Stop();
        await ChercherAsync();
        // Enter both searches and, if the pseudo was found and is not yet a friend, adds it right
        // away.
        if (_trouve is { Trouve: true, DejaAmi: false }) await AjouterAsync();
    }

    private async Task ChercherAsync()
    {
        // A DispatcherTimer repeats. Without this Stop the same search would run every 450 ms.
        _frappe.Stop();
        var saisi = ChampRecherche.Text.Trim();
        if (_service == null || saisi.Length == 0) return;

        var resultat = await _service.ChercherAsync(saisi, Jeton());
        if (resultat == null)
        {
            Dire(MotRecherche, Loc.T("amis.injoignable"), erreur: true);
            return;
        }
        _trouve = resultat;

        if (!resultat.Trouve)
        {
            Dire(MotRecherche, Loc.T("amis.chercher.introuvable") + " " + Loc.T("amis.chercher.exact"),
                erreur: true);
            return;
        }
        if (resultat.DejaAmi)
        {
            Dire(MotRecherche, Loc.F("amis.deja", resultat.Pseudo), erreur: false);
            return;
        }
        BoutonAjouter.IsEnabled = true;
        MotRecherche.Visibility = Visibility.Collapsed;
    }

    private async void Ajouter_Clic(object sender, RoutedEventArgs e) => await AjouterAsync();

    private async Task AjouterAsync()
    {
        if (_service == null || _trouve is not { Trouve: true }) return;
        BoutonAjouter.IsEnabled = false;
        var demande = _trouve.Pseudo;
        var reponse = await _service.AjouterAsync(demande, Jeton());
        var pseudo = reponse.Pseudo ?? demande;

        switch (reponse.Refus)
        {
            case RefusAmis.Aucun:
                Dire(MotRecherche, Loc.F("amis.ajoute", pseudo), erreur: false);
                ChampRecherche.Text = string.Empty;
                _trouve = null;
                // An immediate poll shows the new friend without waiting for the timer. It does
                // nothing if a poll is already in progress.
                await SonderAsync();
                return;
            case RefusAmis.DejaPresente:
                Dire(MotRecherche, Loc.F("amis.deja", pseudo), erreur: false);
                return;
            case RefusAmis.CarnetPlein:
                Dire(MotRecherche, Loc.F("amis.plein", 200), erreur: true);
                return;
            case RefusAmis.PseudoInconnu:
                Dire(MotRecherche, Loc.T("amis.chercher.introuvable"), erreur: true);
                return;
            default:
                Dire(MotRecherche, Loc.T("amis.injoignable"), erreur: true);
                return;
        }
    }

    // ----------------------------------------------------------------------------- Menus

    private async void Menu_Bloquer(object sender, RoutedEventArgs e)
    {
        if (_service == null || Cible(sender) is not { } ligne) return;

        var reponse = await _service.BloquerAsync(ligne.Pseudo, Jeton());
        if (reponse.Ok)
        {
            Dire(MotRecherche, reponse.ARemplaceUneAmitie
                ? Loc.F("amis.bloque.remplace", ligne.Pseudo)
                : Loc.F("amis.bloque", ligne.Pseudo), erreur: false);
            // La conversation avec le bloqué était ouverte : on revient à la liste.
            if (VueConversation.Visibility == Visibility.Visible && _filCompteId == ligne.CompteId)
                MontrerLaListe();
        }
        else Dire(MotRecherche, Loc.T("amis.injoignable"), erreur: true);

        await SonderAsync();
    }

    private async void Menu_Debloquer(object sender, RoutedEventArgs e) => await RetirerAsync(sender);

    private async void Menu_Retirer(object sender, RoutedEventArgs e) => await RetirerAsync(sender);

    private async Task RetirerAsync(object sender)
    {
        if (_service == null || Cible(sender) is not { } ligne) return;
        var ok = await _service.RetirerAsync(ligne.CompteId, Jeton());
        if (ok) Dire(MotRecherche, Loc.F("amis.retire", ligne.Pseudo), erreur: false);
        else Dire(MotRecherche, Loc.T("amis.injoignable"), erreur: true);

        await SonderAsync();
    }

    /// <summary>« Écrire » dans un menu, sans passer par le clic gauche sur la ligne.</summary>
    private async void Menu_Ecrire(object sender, RoutedEventArgs e)
    {
        if (Cible(sender) is { } ligne) await OuvrirConversationAsync(ligne.CompteId, ligne.Pseudo);
    }

    private async void Ami_Clic(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: LigneAmi ligne })
            await OuvrirConversationAsync(ligne.CompteId, ligne.Pseudo);
    }

    private static LigneAmi? Cible(object sender) => (sender as FrameworkElement)?.DataContext as LigneAmi;

    // ------------------------------------------------------------------------ Conversation

    private void Message_Change(object sender, TextChangedEventArgs e)
    {
        IndiceMessage.Visibility = Visible(ChampMessage.Text.Length == 0);
        BoutonEnvoyer.IsEnabled = ChampMessage.Text.Trim().Length > 0;
    }

    private async void Message_Touche(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && BoutonEnvoyer.IsEnabled) await EnvoyerAsync();
    }

    private async void Envoyer_Clic(object sender, RoutedEventArgs e) => await EnvoyerAsync();

    private async Task EnvoyerAsync()
    {
        var texte = ChampMessage.Text.Trim();
        if (_service == null || texte.Length == 0) return;

        // Un seul envoi à la fois : on évite les doublons en rafale.
        BoutonEnvoyer.IsEnabled = false;
        MotFil.Visibility = Visibility.Collapsed;

        var reponse = await _service.EcrireAsync(_filCompteId, _filPseudo, texte, Jeton());
        if (reponse.Ok)
        {
            ChampMessage.Text = string.Empty;
            // A poll may already have added this message through Accueillir. The Id check keeps it
            // from appearing twice.
            if (reponse.Message is { } ecrit && _messages.All(x => x.Id != ecrit.Id))
            {
                _messages.Add(new LigneMessage(ecrit));
                FilVide.Visibility = Visibility.Collapsed;
                _filDernierId = Math.Max(_filDernierId, ecrit.Id);
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    (Action)DefilementFil.ScrollToEnd);
            }
            return;
        }

        // The button is re-enabled only on failure. On success the emptied text box disables it
        // through Message_Change.
        Dire(MotFil, Refuser(reponse.Refus, _filPseudo), erreur: true);
        BoutonEnvoyer.IsEnabled = true;
    }

    private static string Refuser(RefusAmis refus, string pseudo) => refus switch
    {
        RefusAmis.SoiMeme => Loc.T("amis.refus.soi"),
        RefusAmis.Sanctionne => Loc.T("amis.refus.sanctionne"),
        RefusAmis.VousAvezBloque => Loc.F("amis.refus.tuasbloque", pseudo),
        RefusAmis.VousEtesBloque or RefusAmis.Ferme => Loc.F("amis.refus.nerecoitpas", pseudo),
        RefusAmis.AmisSeulement => Loc.F("amis.refus.amisseulement", pseudo),
        RefusAmis.TropVite => Loc.T("amis.refus.tropvite"),
        RefusAmis.SansReponse => Loc.F("amis.refus.sansreponse", pseudo),
        RefusAmis.PseudoInconnu => Loc.T("amis.chercher.introuvable"),
        RefusAmis.NonConnecte => Loc.T("amis.nonconnecte"),
        _ => Loc.T("amis.injoignable")
    };

    private async Task MarquerLuAsync()
    {
        // 0 means no conversation is open, because MontrerLaListe sets it so.
        if (_service == null || _filCompteId == 0) return;
        // The last displayed message is marked as seen. Before the history has loaded, the stored
        // last Id is used instead.
        var vu = _messages.Count > 0 ? _messages[^1].Id : _filDernierId;
        // With no message known there is nothing to mark.
        if (vu <= 0) return;

        var nonLus = await _service.MarquerLuAsync(_filCompteId, vu, Jeton());
        if (nonLus is { } compte) NonLusChanges?.Invoke(this, compte);
    }

    private void Retour_Clic(object sender, RoutedEventArgs e) => MontrerLaListe();

    private void MontrerLaListe()
    {
        VueConversation.Visibility = Visibility.Collapsed;
        VueListe.Visibility = Visibility.Visible;
        // Hidden, the poll only feeds the counter on the button, so it runs at the slow cadence.
        _sondage.Interval = IsVisible ? CadenceListe : CadenceFermee;
        _filCompteId = 0;
        _filPseudo = string.Empty;
    }

    private void Fermer_Clic(object sender, RoutedEventArgs e) => FermetureDemandee?.Invoke(this, EventArgs.Empty);

    // -------------------------------------------------------------------- Réglage de messagerie

    private async void Reglage_Clic(object sender, RoutedEventArgs e)
    {
        PopupNotifs.IsOpen = false;
        var reglage = sender == ReglageAmis ? OuvertureMessagerie.AmisSeulement
            : sender == ReglagePersonne ? OuvertureMessagerie.Personne : OuvertureMessagerie.Tous;
        // The buttons change at once. The next poll copies the server's value back into
        // _ouverture, so a refused change is undone on screen there.
        _ouverture = reglage;
        PeindreLeReglage();

        if (_service is not null && !await _service.DefinirOuvertureAsync(reglage, Jeton()))
            Dire(MotRecherche, Loc.T("amis.injoignable"), erreur: true);
    }

    // ------------------------------------------------------------------------------- Détail

    private void Dire(TextBlock ou, string quoi, bool erreur)
    {
        ou.Text = quoi;
        ou.Foreground = erreur ? (Brush)FindResource("Danger") : (Brush)FindResource("TextMuted");
        ou.Visibility = Visibility.Visible;
    }

    private static Visibility Visible(bool oui) => oui ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Le jeton des appels au service, annulé par <see cref="Arreter"/>.</summary>
    private CancellationToken Jeton()
    {
        // The source is created lazily. After Arreter sets it to null, the next call gets a fresh
        // token that is not cancelled.
        if (_vie == null) _vie = new CancellationTokenSource();
        return _vie.Token;
    }

    /// <summary>Arrêt propre : appelé à la fermeture du launcher, pour que plus aucun sondage
    /// ni appel en cours ne subsiste.</summary>
    public void Arreter()
    {
        _sondage.Stop();
        _frappe.Stop();
        // Cancelling before dropping the reference lets calls still awaiting the old token see the
        // cancellation.
        _vie?.Cancel();
        _vie = null;
    }
}
