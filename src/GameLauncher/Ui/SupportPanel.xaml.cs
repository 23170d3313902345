/*
 * Shows the support tickets of the account, the conversation of one ticket, or a form for a new
 * ticket, rebuilding the `Contenu` panel from code each time after `Vider` has cleared it. Two
 * fields, `_formulaireOuvert` and `_ticketOuvert`, record which view is on screen. Each
 * asynchronous load checks them after its await, so a late server answer is dropped when the user
 * has moved to another view in the meantime. `NonLues` adds one for the Discord reminder to the
 * count of unread tickets, and each change to `_tickets` or `_discordLie` reads the count first so
 * that `Signaler` raises `PastilleChangee` only when it really moved. Server refusals come back as
 * `RefusSupport` codes, which `PhraseDuRefus` turns into localized sentences.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GameLauncher.Core;
using Microsoft.Win32;

namespace GameLauncher.Ui;

/// <summary>
/// L'onglet d'aide : les demandes du compte, leur conversation, une nouvelle demande (type, sujet, message,
/// captures). La pastille compte les réponses non lues, plus l'adhérence : le rappel de lier Discord, posé
/// sur la liste tant qu'une demande ouverte en a besoin pour que l'équipe puisse joindre le joueur.
/// </summary>
public partial class SupportPanel : UserControl
{
    /// <summary>
    /// The category combo box is filled in this order, and its `SelectedIndex` is used as an index
    /// into this same array when a ticket is sent, so the two must stay aligned.
    /// </summary>
    private static readonly CategorieTicket[] Categories = Enum.GetValues<CategorieTicket>();

    private readonly SupportService _service;
    private List<TicketResume> _tickets = [];
    /// <summary>
    /// Null means the link state is not known yet; both `Adherence` and the form's gate test for an
    /// explicit false, so an unknown state behaves like a linked account.
    /// </summary>
    private bool? _discordLie;
    /// <summary>
    /// Together with `_ticketOuvert`, this field tells which view is up: the form, one ticket (its
    /// reference), or the list when this one is false and that one is null.
    /// </summary>
    private bool _formulaireOuvert;
    private string? _ticketOuvert;

    /// <summary>Le nombre de la pastille vient de changer.</summary>
    public event EventHandler? PastilleChangee;

    /// <summary>« Lier mon compte Discord » : la fenêtre ouvre « Mon compte ».</summary>
    public event EventHandler? LiaisonDiscordDemandee;

    public SupportPanel(SupportService service)
    {
        InitializeComponent();
        _service = service;
        // The list is reloaded on becoming visible only when the list view is the current one, so
        // coming back to the tab keeps an open form or conversation as it was.
        IsVisibleChanged += async (_, e) =>
        {
            if (e.NewValue is true && !_formulaireOuvert && _ticketOuvert is null)
                await ChargerLaListeAsync();
        };
    }

    /// <summary>Ce que montre la pastille : les demandes où l'équipe a répondu, et l'adhérence.</summary>
    public int NonLues => _tickets.Count(t => t.NonLu) + (Adherence ? 1 : 0);

    /// <summary>
    /// Example: with `_discordLie` false and tickets in states `Ferme` and `AttenteJoueur`, this is
    /// true and adds 1 to the badge; with every ticket closed, an empty list, or an unknown link
    /// state, it is false.
    /// </summary>
    private bool Adherence => _discordLie == false && _tickets.Any(t => t.Etat != StatutTicket.Ferme);

    /// <summary>La liaison Discord lue ailleurs ; null (illisible) garde la dernière connue.</summary>
    public void PoserLaLiaisonDiscord(bool? lie)
    {
        // A null or unchanged value returns at once, with no badge check and no redraw.
        if (lie is null || lie == _discordLie)
            return;
        var avant = NonLues;
        _discordLie = lie;
        // The badge count is taken before the field changes, so `Signaler` can compare the old
        // count with the new one.
        Signaler(avant);
        // The visible view is redrawn so the Discord card appears or disappears; an open
        // conversation is left as it is.
        if (_formulaireOuvert)
            MontrerLeFormulaire();
        else if (_ticketOuvert is null)
            MontrerLaListe();
    }

    /// <summary>Relit la liste sans rien montrer qui bouge : seule la pastille suit, et la liste si elle est à l'écran.</summary>
    public async Task RafraichirDiscretementAsync()
    {
        if (App.IsPreview)
            return;
        var (tickets, refus) = await _service.ListerAsync();
        // An unreachable server keeps the previous list and badge. Any other outcome replaces the
        // list, with an empty one when no tickets came back.
        if (refus == RefusSupport.Injoignable)
            return;
        var avant = NonLues;
        _tickets = tickets ?? [];
        Signaler(avant);
        // The list is redrawn only if it is the view on screen; otherwise only the badge follows.
        if (IsVisible && !_formulaireOuvert && _ticketOuvert is null)
            MontrerLaListe();
    }

    private void Signaler(int avant)
    {
        if (NonLues != avant)
            PastilleChangee?.Invoke(this, EventArgs.Empty);
    }

    // --- La liste ---

    private async Task ChargerLaListeAsync()
    {
        // The view state is reset before the await, so an earlier ticket load that finishes later
        // sees that its reference is no longer current and drops its result.
        _formulaireOuvert = false;
        _ticketOuvert = null;
        Vider(false);
        Contenu.Children.Add(Texte(Loc.T("aide.chargement"), "TextMuted", 13));
        // In preview mode no server is called, and whatever `_tickets` holds is shown; it is empty
        // unless it was set beforehand.
        if (App.IsPreview)
        {
            MontrerLaListe();
            return;
        }
        var (tickets, refus) = await _service.ListerAsync();
        // The user opened the form or a ticket while the list was loading, so this answer is
        // dropped.
        if (_formulaireOuvert || _ticketOuvert is not null)
            return;
        // Every refusal, including an unreachable server, shows an error sentence and leaves
        // `_tickets` and the badge unchanged.
        if (refus != RefusSupport.Aucun)
        {
            Vider(false);
            Contenu.Children.Add(Texte(PhraseDuRefus(new ReponseSupport(refus)), "Danger", 13));
            return;
        }
        var avant = NonLues;
        _tickets = tickets ?? [];
        Signaler(avant);
        MontrerLaListe();
    }

    private void MontrerLaListe()
    {
        Vider(false);
        // The Discord reminder goes above the tickets, and also above the message for an empty
        // list.
        if (Adherence)
            Contenu.Children.Add(CarteDiscord());
        if (_tickets.Count == 0)
        {
            Contenu.Children.Add(Texte(Loc.T("aide.aucune"), "TextStrong", 14));
            Contenu.Children.Add(Texte(Loc.T("aide.aucune.invite"), "TextMuted", 13, new Thickness(0, 4, 0, 0)));
            return;
        }
        // Tickets are sorted by their latest message, newest first; `_tickets` itself keeps its
        // own order.
        foreach (var ticket in _tickets.OrderByDescending(t => t.DernierMessageLe))
            Contenu.Children.Add(LigneDeTicket(ticket));
    }

    private Border LigneDeTicket(TicketResume ticket)
    {
        var sujet = Texte(ticket.Sujet, "TextStrong", 14);
        // Unread tickets show a bold subject and an accent-colored detail line.
        sujet.FontWeight = ticket.NonLu ? FontWeights.Bold : FontWeights.SemiBold;
        var detail = Texte(string.Join(" · ", NomDeCategorie(ticket.Type), Loc.T(CleDuStatut(ticket.Etat)),
            Loc.F("aide.ouverte.le", Formats.DateCourte(ticket.CreeLe))), ticket.NonLu ? "Accent" : "TextMuted", 12,
            new Thickness(0, 2, 0, 0));
        var ligne = Cadre(new StackPanel { Children = { sujet, detail } });
        ligne.Cursor = Cursors.Hand;
        // Clicking a row opens the conversation by its reference, which switches to the ticket
        // view.
        ligne.MouseLeftButtonUp += async (_, _) => await OuvrirLeTicketAsync(ticket.Reference);
        return ligne;
    }

    private Border CarteDiscord()
    {
        var lier = Bouton(Loc.T("aide.discord.lier"), "PlayButton");
        lier.HorizontalAlignment = HorizontalAlignment.Left;
        lier.Margin = new Thickness(0, 10, 0, 0);
        // The panel does not link Discord itself; it raises an event for the window to handle.
        lier.Click += (_, _) => LiaisonDiscordDemandee?.Invoke(this, EventArgs.Empty);
        var titre = Texte(Loc.T("aide.discord.titre"), "TextStrong", 14);
        titre.FontWeight = FontWeights.SemiBold;
        return Cadre(new StackPanel
        {
            Children = { titre, Texte(Loc.T("aide.discord.texte"), "TextMain", 12, new Thickness(0, 4, 0, 0)), lier },
        });
    }

    // --- Nouvelle demande ---

    private void Nouvelle_Click(object sender, RoutedEventArgs e) => MontrerLeFormulaire();

    private async void Retour_Click(object sender, RoutedEventArgs e) => await ChargerLaListeAsync();

    private void MontrerLeFormulaire()
    {
        _formulaireOuvert = true;
        _ticketOuvert = null;
        Vider(true);
        // When the account is known to have no Discord link, the form is replaced by the reminder
        // card alone, so no ticket can be written until the link exists.
        if (_discordLie == false)
        {
            Contenu.Children.Add(CarteDiscord());
            return;
        }

        var categorie = new ComboBox { Height = 32, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var c in Categories)
            categorie.Items.Add(NomDeCategorie(c));
        categorie.SelectedIndex = 0;
        var sujet = new TextBox { Height = 32, MaxLength = 120, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) };
        var message = ChampDeMessage();
        var images = new List<ImageJointe>();
        var erreur = Texte("", "Danger", 12, new Thickness(0, 8, 0, 0));
        var envoyer = Bouton(Loc.T("aide.envoyer"), "PlayButton");
        var annuler = Bouton(Loc.T("aide.annuler"), "GhostButton");
        annuler.Click += async (_, _) => await ChargerLaListeAsync();
        envoyer.Click += async (_, _) =>
        {
            // Both fields are checked after trimming, and the same trimmed text is what gets sent.
            if (sujet.Text.Trim().Length == 0 || message.Text.Trim().Length == 0)
            {
                erreur.Text = Loc.T("aide.err.vide");
                return;
            }
            // The button stays disabled while the request is pending, so a second click cannot
            // send the ticket twice.
            envoyer.IsEnabled = false;
            envoyer.Content = Loc.T("aide.envoi");
            var reponse = await _service.OuvrirAsync(Categories[categorie.SelectedIndex], sujet.Text.Trim(),
                message.Text.Trim(), images);
            envoyer.IsEnabled = true;
            envoyer.Content = Loc.T("aide.envoyer");
            if (reponse.Ok)
            {
                Log.Info("Aide : demande " + reponse.Reference + " ouverte.");
                // On success the list is reloaded, which also resets the view state to the list.
                await ChargerLaListeAsync();
                return;
            }
            if (reponse.Refus == RefusSupport.DiscordNonLie)
            {
                // The server refused because Discord is not linked. Recording false redraws the
                // open form as the Discord card, through `PoserLaLiaisonDiscord`.
                PoserLaLiaisonDiscord(false);
                return;
            }
            erreur.Text = PhraseDuRefus(reponse);
        };

        Contenu.Children.Add(Etiquette("aide.categorie"));
        Contenu.Children.Add(categorie);
        Contenu.Children.Add(Etiquette("aide.sujet"));
        Contenu.Children.Add(Indice(sujet, "aide.sujet.exemple"));
        Contenu.Children.Add(Etiquette("aide.message"));
        Contenu.Children.Add(Indice(message, "aide.message.exemple"));
        Contenu.Children.Add(Etiquette("aide.images"));
        Contenu.Children.Add(ChoixDImages(images));
        // The context line shows the launcher assembly version and the OS version string.
        Contenu.Children.Add(Texte(Loc.T("aide.contexte") + " : " + string.Join(" · ",
            "Launcher " + typeof(SupportPanel).Assembly.GetName().Version, Environment.OSVersion.VersionString,
            Loc.T("aide.contexte.journal")), "TextMuted", 11, new Thickness(0, 10, 0, 0)));
        Contenu.Children.Add(erreur);
        Contenu.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { envoyer, annuler },
        });
    }

    // --- Une demande et sa conversation ---

    private async Task OuvrirLeTicketAsync(string reference)
    {
        _formulaireOuvert = false;
        _ticketOuvert = reference;
        Vider(true);
        Contenu.Children.Add(Texte(Loc.T("aide.chargement"), "TextMuted", 13));
        var (detail, refus) = await _service.LireTicketAsync(reference);
        if (_ticketOuvert != reference)
            return;
        Vider(true);
        // A null detail means a refusal, and only its sentence is shown under the back button.
        if (detail is null)
        {
            Contenu.Children.Add(Texte(PhraseDuRefus(new ReponseSupport(refus)), "Danger", 13));
            return;
        }

        // Lu : la pastille perd cette demande.
        var avant = NonLues;
        // Only the local summaries are marked as read; the badge drops by one for this ticket if
        // it was unread.
        foreach (var t in _tickets.Where(t => t.Reference == reference))
            t.NonLu = false;
        Signaler(avant);

        var ticket = detail.Ticket;
        var titre = Texte(ticket.Sujet, "TextStrong", 17);
        titre.FontWeight = FontWeights.SemiBold;
        Contenu.Children.Add(titre);
        Contenu.Children.Add(Texte(string.Join(" · ", NomDeCategorie(ticket.Type), Loc.T(CleDuStatut(ticket.Etat)),
            Loc.F("aide.ouverte.le", Formats.DateCourte(ticket.CreeLe))), "TextMuted", 12, new Thickness(0, 2, 0, 12)));
        foreach (var message in detail.Messages)
            Contenu.Children.Add(Message(message));

        // The reply box and image picker are added whatever the ticket's state.
        var reponse = ChampDeMessage();
        var images = new List<ImageJointe>();
        var erreur = Texte("", "Danger", 12, new Thickness(0, 8, 0, 0));
        var repondre = Bouton(Loc.T("aide.repondre"), "PlayButton");
        repondre.Click += async (_, _) =>
        {
            if (reponse.Text.Trim().Length == 0)
            {
                erreur.Text = Loc.T("aide.err.vide");
                return;
            }
            repondre.IsEnabled = false;
            var issue = await _service.RepondreAsync(reference, reponse.Text.Trim(), images);
            repondre.IsEnabled = true;
            // A successful reply reloads the whole conversation, which rebuilds the view and
            // clears the typed text and the chosen images.
            if (issue.Ok)
                await OuvrirLeTicketAsync(reference);
            else
                erreur.Text = PhraseDuRefus(issue);
        };
        var boutons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0), Children = { repondre } };
        // The close button is offered only while the ticket is not already closed.
        if (ticket.Etat != StatutTicket.Ferme)
        {
            var fermer = Bouton(Loc.T("aide.fermer"), "GhostButton");
            fermer.Click += (_, _) => DemanderLaFermeture(reference, boutons, erreur);
            boutons.Children.Add(fermer);
        }

        Contenu.Children.Add(Indice(reponse, "aide.repondre"));
        Contenu.Children.Add(ChoixDImages(images));
        Contenu.Children.Add(erreur);
        Contenu.Children.Add(boutons);
    }

    private void DemanderLaFermeture(string reference, Panel boutons, TextBlock erreur)
    {
        var oui = Bouton(Loc.T("aide.fermer"), "PlayButton");
        var non = Bouton(Loc.T("aide.annuler"), "GhostButton");
        // The confirmation takes the place of the button row in the same panel. Cancelling reloads
        // the ticket, which brings the original buttons back.
        boutons.Children.Clear();
        boutons.Children.Add(new StackPanel
        {
            Children =
            {
                Texte(Loc.T("aide.fermer.confirmer"), "TextStrong", 13),
                Texte(Loc.T("aide.fermer.detail"), "TextMuted", 12, new Thickness(0, 2, 0, 8)),
                new StackPanel { Orientation = Orientation.Horizontal, Children = { oui, non } },
            },
        });
        non.Click += async (_, _) => await OuvrirLeTicketAsync(reference);
        oui.Click += async (_, _) =>
        {
            oui.IsEnabled = false;
            // On success the reload shows the closed state. On failure the confirm button is
            // enabled again and the refusal is shown in the ticket's error line.
            var issue = await _service.FermerAsync(reference);
            if (issue.Ok)
                await OuvrirLeTicketAsync(reference);
            else
            {
                oui.IsEnabled = true;
                erreur.Text = PhraseDuRefus(issue);
            }
        };
    }

    private FrameworkElement Message(MessageTicket message)
    {
        // For system messages the text is used as a localization key suffix rather than shown as
        // is.
        if (message.Auteur == "systeme")
        {
            var note = Texte(Loc.T("aide.systeme." + message.Texte) + " · " + Formats.DateCourte(message.Le), "TextMuted", 11,
                new Thickness(0, 4, 0, 8));
            note.HorizontalAlignment = HorizontalAlignment.Center;
            return note;
        }
        var equipe = message.Auteur == "equipe";
        var pile = new StackPanel();
        pile.Children.Add(Texte((equipe ? Loc.T("aide.equipe") + " · " : "") + Formats.DateCourte(message.Le),
            equipe ? "Accent" : "TextMuted", 11));
        pile.Children.Add(Texte(message.Texte, "TextMain", 13, new Thickness(0, 4, 0, 0)));
        foreach (var image in message.Images)
            pile.Children.Add(Texte("🖼 " + image.Nom, "TextMuted", 12, new Thickness(0, 4, 0, 0)));
        var cadre = Cadre(pile);
        // Team messages keep a 60-pixel gap on the right and player messages a 60-pixel gap on the
        // left, which separates the two sides of the conversation.
        cadre.Margin = equipe ? new Thickness(0, 0, 60, 8) : new Thickness(60, 0, 0, 8);
        return cadre;
    }

    // --- Pièces communes ---

    /// <summary>Les captures choisies, chacune avec « Retirer », et « Ajouter une image ».</summary>
    private StackPanel ChoixDImages(List<ImageJointe> images)
    {
        var pile = new StackPanel();
        // This local function rebuilds every row from the shared `images` list. Both removing and
        // adding call it again, so the rows always match the list that is sent with the message.
        void Redessiner()
        {
            pile.Children.Clear();
            foreach (var image in images)
            {
                var retirer = Bouton(Loc.T("aide.images.retirer"), "GhostButton");
                retirer.Click += (_, _) => { images.Remove(image); Redessiner(); };
                pile.Children.Add(new DockPanel
                {
                    Children = { Texte("🖼 " + image.Nom, "TextMain", 12), retirer },
                    LastChildFill = false,
                });
            }
            var ajouter = Bouton(Loc.T("aide.images.ajouter"), "GhostButton");
            ajouter.HorizontalAlignment = HorizontalAlignment.Left;
            ajouter.Click += (_, _) =>
            {
                var choix = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg", Multiselect = true };
                // The dialog is owned by the window that holds this control. Cancelling changes
                // nothing.
                if (choix.ShowDialog(Window.GetWindow(this)) != true)
                    return;
                foreach (var fichier in choix.FileNames)
                {
                    // Each file is read whole into memory. A file that cannot be read is logged
                    // and skipped, and the other files chosen at the same time are still added.
                    try { images.Add(new ImageJointe(Path.GetFileName(fichier), File.ReadAllBytes(fichier))); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("Capture non lue : " + ex.Message); }
                }
                Redessiner();
            };
            pile.Children.Add(ajouter);
        }
        Redessiner();
        return pile;
    }

    /// <summary>
    /// Any refusal not listed here, an unreachable server among them, falls back to the network
    /// error sentence.
    /// </summary>
    private static string PhraseDuRefus(ReponseSupport reponse) => reponse.Refus switch
    {
        RefusSupport.NonConnecte => Loc.T("aide.err.session"),
        RefusSupport.TexteVide => Loc.T("aide.err.vide"),
        RefusSupport.TropDeTicketsOuverts => Loc.F("aide.err.trop", reponse.Max),
        RefusSupport.TropVite => Loc.T("aide.err.vite"),
        RefusSupport.TropDImages => Loc.F("aide.err.images", reponse.Max),
        RefusSupport.ImageRefusee => Loc.F("aide.err.image", reponse.Nom ?? ""),
        RefusSupport.TicketTropAncien => Loc.T("aide.err.ancien"),
        RefusSupport.DiscordNonLie => Loc.T("aide.discord.texte"),
        _ => Loc.T("aide.err.reseau"),
    };

    /// <summary>
    /// The key is built from the enum member's name in lower case, so renaming a category also
    /// changes the text key it uses.
    /// </summary>
    private static string NomDeCategorie(CategorieTicket categorie) =>
        Loc.T("aide.cat." + categorie.ToString().ToLowerInvariant());

    /// <summary>
    /// Every state other than `AttenteJoueur` and `Ferme` is shown as open.
    /// </summary>
    private static string CleDuStatut(StatutTicket statut) => statut switch
    {
        StatutTicket.AttenteJoueur => "aide.statut.reponse",
        StatutTicket.Ferme => "aide.statut.ferme",
        _ => "aide.statut.ouvert",
    };

    /// <summary>
    /// The list view shows "New" and hides "Back"; the form and the ticket views do the opposite.
    /// </summary>
    private void Vider(bool avecRetour)
    {
        Contenu.Children.Clear();
        RetourBouton.Visibility = avecRetour ? Visibility.Visible : Visibility.Collapsed;
        NouvelleBouton.Visibility = avecRetour ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// `MaxLength` caps the text typed in the box at 5000 characters; text set from code is not
    /// capped.
    /// </summary>
    private static TextBox ChampDeMessage() => new()
    {
        MinHeight = 110,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        MaxLength = 5000,
    };

    /// <summary>Le champ, avec son exemple en filigrane tant qu'il est vide.</summary>
    private Grid Indice(TextBox champ, string cle)
    {
        var filigrane = Texte(Loc.T(cle), "TextFaint", 12, new Thickness(6, 6, 6, 0));
        // The hint ignores clicks so that they reach the text box beneath it. It starts out
        // visible because the field is empty when both are created.
        filigrane.IsHitTestVisible = false;
        champ.TextChanged += (_, _) => filigrane.Visibility = champ.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        return new Grid { Margin = new Thickness(0, 0, 0, 10), Children = { champ, filigrane } };
    }

    private TextBlock Etiquette(string cle) => Texte(Loc.T(cle), "TextMuted", 12, new Thickness(0, 0, 0, 4));

    private TextBlock Texte(string texte, string pinceau, double taille, Thickness marge = default)
    {
        var bloc = new TextBlock { Text = texte, FontSize = taille, TextWrapping = TextWrapping.Wrap, Margin = marge };
        // A resource reference rather than a fixed brush lets the color follow a change of theme
        // resources.
        bloc.SetResourceReference(TextBlock.ForegroundProperty, pinceau);
        return bloc;
    }

    private Button Bouton(string texte, string style)
    {
        var bouton = new Button { Content = texte, Height = 34, Padding = new Thickness(16, 0, 16, 0), Margin = new Thickness(0, 0, 8, 0) };
        // The style is looked up by its resource key, the same way the text colors are.
        bouton.SetResourceReference(StyleProperty, style);
        return bouton;
    }

    private Border Cadre(UIElement contenu)
    {
        var cadre = new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 8),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = contenu,
        };
        // Both brushes are resource references, so the frame follows the current theme like the
        // texts and buttons.
        cadre.SetResourceReference(Border.BackgroundProperty, "BgPanel");
        cadre.SetResourceReference(Border.BorderBrushProperty, "StrokeControl");
        return cadre;
    }
}
