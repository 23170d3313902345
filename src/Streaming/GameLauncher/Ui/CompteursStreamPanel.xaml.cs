/*
 * Lists a stream's counters as rows built in code, with a summary section backed by screen
 * settings and a panel to add new counters. Changes go through CompteursStreamService and are
 * followed by a fresh read. RelireAsync replaces _compteurs, then Poser compares a signature of
 * the layout: if it is unchanged, only the figures are rewritten through _valeurs; otherwise every
 * row is rebuilt and _valeurs is refilled. Configurer must run before anything reaches the server.
 * In mock mode the visibility handler does not start the timer, and every path that calls the
 * service returns first.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;
using FrameworkElement = System.Windows.FrameworkElement;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace GameLauncher.Ui;

/// <summary>
/// Les compteurs d'un stream : une liste de lignes, un bilan en pied, et de quoi en ajouter.
/// </summary>
/// <remarks>
/// Chaque action passe par le serveur, qui tient le compte ; la liste est relue toutes les cinq
/// secondes tant que le panneau est visible.
/// </remarks>
public partial class CompteursStreamPanel : UserControl
{
    /// <summary>
    /// Settings holder, null until Configurer; while it is null, PoserLeBilan and Bilan_Click do
    /// nothing.
    /// </summary>
    private ReglageurEcran? _reglageur;
    /// <summary>
    /// Counters service, null until Configurer; every server action returns early while it is null.
    /// </summary>
    private CompteursStreamService? _service;
    /// <summary>
    /// Image loader taking a relative address; PoserLImageAsync skips every image while this is
    /// null. The genre buttons built from the constructor are one such case, and they get their
    /// icons only when Retraduire rebuilds them.
    /// </summary>
    private Func<string, CancellationToken, Task<ImageSource>>? _images;

    /// <summary>
    /// CadenceDeRelecture is declared further down, but static fields are initialized before any
    /// instance field, so the interval is already five seconds here.
    /// </summary>
    private readonly DispatcherTimer _relecture = new() { Interval = CadenceDeRelecture };
    /// <summary>
    /// Maps a counter id to the element showing its value: a TextBlock for game counters, a TextBox
    /// for manual ones. It is refilled only when Poser rebuilds the rows.
    /// </summary>
    private readonly Dictionary<int, FrameworkElement> _valeurs = new();

    /// <summary>
    /// The last list read from the server, or the mock list. Shortcuts and the text box change
    /// values in it directly until the next read replaces it.
    /// </summary>
    private List<CompteurStream> _compteurs = new();
    /// <summary>
    /// Layout key of the last rebuild. Resetting it to "" forces the next Poser to rebuild every
    /// row.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// Genre selected in the add panel. It is also the genre sent when a search result or a unique
    /// counter is added.
    /// </summary>
    private string _genre = "boss";
    /// <summary>
    /// Genre and id of the icon tile picked for a new manual counter. It stays null until a tile is
    /// clicked, and creation needs it set.
    /// </summary>
    private (string Genre, int Id)? _icone;
    /// <summary>
    /// Token source of the latest search; a new search cancels it before replacing it.
    /// </summary>
    private CancellationTokenSource? _recherche;
    /// <summary>
    /// Mock flag. It is set only by MontrerEnMaquette, and nothing here clears it.
    /// </summary>
    private bool _maquette;
    /// <summary>
    /// True while PoserLeBilan writes the three checkboxes; Bilan_Click returns while it is set.
    /// </summary>
    private bool _pose;

    /// <summary>Émis quand on a relu les compteurs manuels du serveur.</summary>
    public event Action<IReadOnlyList<CompteurStream>>? ManuelsLus;

    public CompteursStreamPanel()
    {
        InitializeComponent();
        // Each tick starts a read without waiting for the previous one.
        _relecture.Tick += async (_, _) => await RelireAsync();
        IsVisibleChanged += (_, _) =>
        {
            // Polling runs only while the panel is shown and not in mock mode; hiding the panel
            // stops it.
            if (IsVisible && !_maquette) _relecture.Start();
            else _relecture.Stop();
        };
        // Builds the genre buttons and help texts first, so that ChoisirLeGenre finds buttons to
        // check and blocks to show.
        PoserLesTextes();
        ChoisirLeGenre(_genre);
    }

    public void Configurer(
        ReglageurEcran reglageur,
        CompteursStreamService service,
        Func<string, CancellationToken, Task<ImageSource>> images)
    {
        _reglageur = reglageur;
        _service = service;
        _images = images;
        // Setting changes go through Dispatcher.Invoke, so the checkboxes are written on the UI
        // thread whichever thread raises Change. Each call to Configurer adds one more
        // subscription.
        reglageur.Change += () => Dispatcher.Invoke(PoserLeBilan);
    }

    /// <summary>
    /// Charge les réglages s'il le faut, pose le bilan et relit les compteurs.
    /// </summary>
    public async Task ShowAsync()
    {
        // Loads the settings only when a holder is set and has no state yet. Without a holder the
        // pattern fails and nothing is loaded.
        if (_reglageur is { Etat: null }) await _reglageur.ChargerAsync();
        PoserLeBilan();
        await RelireAsync();
    }

    /// <summary>Les compteurs et leurs valeurs, relus en fond sans toucher aux réglages.</summary>
    public Task ChargerEnFondAsync() => RelireAsync();

    /// <summary>Un autre langage : on rebâtit les textes construits dans le code, et ce qu'en porte la liste.</summary>
    public void Retraduire()
    {
        // Row labels, scope captions and genre chips hold strings translated at build time, so all
        // of them are rebuilt.
        PoserLesTextes();
        ChoisirLeGenre(_genre);
        // The signature alone would not change for a new language, so it is cleared to force a
        // full rebuild.
        _signature = "";
        Poser();
    }

    /// <summary>
    /// Ajoute ou retire un cran à un compteur : la valeur change tout de suite ici, puis le serveur
    /// en prend acte.
    /// </summary>
    public async Task AjouterDepuisUnRaccourciAsync(int id, int ajout)
    {
        // The value is updated here before the server answers, and the figure is redrawn in place.
        // At value 0 with ajout −1, Math.Max keeps it at 0, but −1 is still sent to the server.
        var compteur = _compteurs.FirstOrDefault(c => c.Id == id);
        if (compteur != null)
        {
            compteur.Valeur = Math.Max(0, compteur.Valeur + ajout);
            PoserLaValeur(compteur);
        }
        // The server is told even when the id is not in the local list.
        if (_service == null || _maquette) return;
        // The service returns an error key, or null on success; MontrerErreur hides the message on
        // null.
        var refus = await _service.ModifierAsync(id, ajout: ajout);
        MontrerErreur(refus);
    }

    private async Task RelireAsync()
    {
        // Nothing is read in mock mode or before Configurer.
        if (_service == null || _maquette) return;
        // On ne repose pas la liste sous le curseur d'un champ — un chiffre tapé ne s'arracherait plus.
        if (Lignes.IsKeyboardFocusWithin && Keyboard.FocusedElement is TextBox) return;
        var lus = await _service.LireAsync();
        if (lus == null) return;                // le serveur ne répond plus — on garde ce qu'on a
        // A successful read replaces the list entirely; the local increments are then overwritten
        // by the server's values.
        _compteurs = lus;
        Poser();
        // Subscribers get a new list holding only the manual counters, on every successful read,
        // even when the layout did not change.
        ManuelsLus?.Invoke(_compteurs.Where(c => c.Manuel).ToList());
    }

    private async Task ApresUneActionAsync(string? refus)
    {
        MontrerErreur(refus);
        _signature = "";                        // on repose la liste telle qu'elle vient d'être écrite
        // If a text box in the rows has focus, this read is skipped as well, and the rows wait for
        // the next tick.
        await RelireAsync();
    }

    // --- Les lignes ---

    private void Poser()
    {
        // The empty-list placeholder shows only when there are no counters.
        Vide.Visibility = _compteurs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Valeur is left out of the key, so a value change never rebuilds a row. For example,
        // "3:True:live:Exo" stays the same when the value goes from 2 to 5, and only the figure is
        // rewritten. Hiding the counter turns True into False and forces a rebuild.
        var signature = string.Join("|", _compteurs.Select(c => $"{c.Id}:{c.Visible}:{c.Portee}:{c.Nom}"));
        if (signature == _signature)
        {
            // Rien ne bouge : on rafraîchit les chiffres en place — rien ne bat, rien n'est refait.
            foreach (var c in _compteurs) PoserLaValeur(c);
            return;
        }
        _signature = signature;

        // NouvelleLigne registers each value element again, so the old entries are dropped first.
        _valeurs.Clear();
        Lignes.Children.Clear();
        // Manual counters are numbered in list order, and other counters get −1. For [boss,
        // manuel, archi, manuel], the indexes are −1, 0, −1, 1, so the first manual counter takes
        // F7/F6 and the second takes F5/F4.
        var manuel = 0;
        foreach (var c in _compteurs)
            Lignes.Children.Add(NouvelleLigne(c, c.Manuel ? manuel++ : -1));
    }

    private Border NouvelleLigne(CompteurStream c, int indexManuel)
    {
        // Seven columns: screen switch, icon, name, shortcut or scope, figure, reset, remove.
        var grille = new Grid { Height = 56 };
        foreach (var largeur in new GridLength[]
            { GridLength.Auto, GridLength.Auto, new(1.2, GridUnitType.Star), new(1, GridUnitType.Star),
              new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = largeur });

        // Afficher ou non sur le flux — l'interrupteur d'« Écran > Fond ».
        var ecran = new CheckBox
        {
            Style = Style("EcranInterrupteur"),
            IsChecked = c.Visible,
            Margin = new Thickness(-12, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        EcranStreamPanel.Aide(ecran, "compteurs.ecran");
        ecran.Click += async (_, _) =>
        {
            if (_service == null || _maquette) return;
            // By the time Click fires, the checkbox has already toggled, so IsChecked is the new
            // wish sent to the server.
            await ApresUneActionAsync(await _service.ModifierAsync(c.Id, visible: ecran.IsChecked == true));
        };
        grille.Children.Add(ecran);

        var icone = new Image
        {
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        RenderOptions.SetBitmapScalingMode(icone, BitmapScalingMode.HighQuality);
        // The image loads without being awaited; a failure leaves the icon empty.
        _ = PoserLImageAsync(icone, c.Icone);
        Grid.SetColumn(icone, 1);
        grille.Children.Add(icone);

        // Le nom et son genre, à plat en dessous.
        var quoi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        quoi.Children.Add(new TextBlock
        {
            Text = NomDe(c),
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Pinceau("TextStrong"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        quoi.Children.Add(new TextBlock
        {
            Text = TypeDe(c.Genre),
            FontSize = 11.5,
            Foreground = Pinceau("TextMuted"),
            Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(quoi, 2);
        grille.Children.Add(quoi);

        // Manual counters get keys and an editable figure; the others get a live/total choice and
        // a read-only figure.
        var (raccourci, chiffre) = c.Manuel ? CommandesManuelles(c, indexManuel) : CommandesDuJeu(c);
        Grid.SetColumn(raccourci, 3);
        grille.Children.Add(raccourci);

        Grid.SetColumn(chiffre, 4);
        grille.Children.Add(chiffre);

        var zero = Rond("\uE72C", "compteurs.zero");
        zero.Margin = new Thickness(12, 0, 0, 0);
        zero.Click += async (_, _) =>
        {
            if (_service == null || _maquette) return;
            await ApresUneActionAsync(await _service.RemettreAZeroAsync(c.Id));
        };
        Grid.SetColumn(zero, 5);
        grille.Children.Add(zero);

        var retirer = Rond("\uE711", "compteurs.retirer");
        retirer.Margin = new Thickness(6, 0, 0, 0);
        retirer.Click += async (_, _) =>
        {
            if (_service == null || _maquette) return;
            await ApresUneActionAsync(await _service.RetirerAsync(c.Id));
        };
        Grid.SetColumn(retirer, 6);
        grille.Children.Add(retirer);

        // Hidden counters are dimmed. Visible is part of the signature, so toggling it rebuilds
        // the row with the new opacity.
        return new Border { Child = grille, Opacity = c.Visible ? 1 : 0.6 };
    }

    /// <summary>Le compteur d'un monstre ou d'une ressource : live / total.</summary>
    private (FrameworkElement raccourci, FrameworkElement chiffre) CommandesDuJeu(CompteurStream c)
    {
        var portees = new StackPanel { Orientation = Orientation.Horizontal };
        // Two toggle buttons form the scope choice; only the one matching c.Portee starts checked.
        foreach (var portee in new[] { "live", "total" })
        {
            var bouton = new ToggleButton
            {
                Style = Style("EcranSegment"),
                Content = portee == "live" ? Loc.T("compteurs.live") : Loc.T("compteurs.total"),
                IsChecked = c.Portee == portee
            };
            bouton.Click += async (_, _) =>
            {
                bouton.IsChecked = true;               // on n'élit jamais aucun mode
                // Clicking the scope already in use only re-checks it and sends nothing.
                if (_service == null || _maquette || c.Portee == portee) return;
                await ApresUneActionAsync(await _service.ModifierAsync(c.Id, portee: portee));
            };
            portees.Children.Add(bouton);
        }
        var gouttiere = new Border
        {
            Style = Style("EcranGouttiere"),
            Child = portees,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        EcranStreamPanel.Aide(gouttiere, "compteurs.portee.aide");

        var nombre = new TextBlock
        {
            FontFamily = (FontFamily)FindResource("FontDisplay"),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = Pinceau("TextStrong"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The element is registered so that in-place refreshes can find it by id.
        _valeurs[c.Id] = nombre;
        PoserLaValeur(c);
        return (gouttiere, nombre);
    }

    /// <summary>Un compteur ajouté à la main : ses touches au-dessus, sa valeur en boîte de saisie, − et + de part et d'autre.</summary>
    private (FrameworkElement raccourci, FrameworkElement chiffre) CommandesManuelles(CompteurStream c, int indexManuel)
    {
        var chiffre = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Le raccourci clavier associé, en tête.
        FrameworkElement touches = new Border();
        // Only the first TouchesDesManuels.Count manual counters (three) get keys. A fourth, with
        // index 3, gets an empty Border in that column.
        if (indexManuel >= 0 && indexManuel < TouchesDesManuels.Count)
        {
            var (haut, bas) = TouchesDesManuels[indexManuel];
            var paire = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The down key comes first, then the up key. For index 0 this shows F6 −1, then F7 +1.
            var moins = Touche(bas.ToString(), "−1");
            moins.Margin = new Thickness(0);
            paire.Children.Add(moins);
            paire.Children.Add(Touche(haut.ToString(), "+1"));
            paire.ToolTip = new TextBlock
            { Text = Loc.F("compteurs.raccourci", haut, bas), MaxWidth = 300, TextWrapping = TextWrapping.Wrap };
            // The tooltip stays for twenty seconds, so the longer shortcut help can be read.
            ToolTipService.SetShowDuration(paire, 20000);
            touches = paire;
        }

        var moinsBouton = Rond("\uE738", "compteurs.moins");
        // The − and + buttons use the same path as the keyboard shortcuts, so the value changes
        // before the server answers.
        moinsBouton.Click += async (_, _) => await AjouterDepuisUnRaccourciAsync(c.Id, -1);
        chiffre.Children.Add(moinsBouton);

        var nombre = new TextBox
        {
            Width = 64,
            Height = 30,
            Margin = new Thickness(6, 0, 6, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            FontFamily = (FontFamily)FindResource("FontDisplay"),
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            MaxLength = 6,
            Background = Pinceau("BgDeep"),
            Foreground = Pinceau("TextStrong"),
            BorderBrush = Pinceau("StrokeStrong"),
            CaretBrush = Pinceau("TextStrong")
        };
        // The text box is registered like the TextBlock, but PoserLaValeur leaves it alone while
        // it has focus.
        _valeurs[c.Id] = nombre;
        PoserLaValeur(c);
        nombre.LostKeyboardFocus += async (_, _) =>
        {
            // Non-numeric or negative text restores the current value. "abc" and "-3" both revert;
            // MaxLength 6 keeps entries at 999999 or below.
            if (!int.TryParse(nombre.Text.Trim(), out var valeur) || valeur < 0) { PoserLaValeur(c); return; }
            // An absolute value is sent only when it differs from the local one. It is written
            // locally first, and an error key from the server is shown without a read.
            if (valeur != c.Valeur)
            {
                c.Valeur = valeur;
                if (_service != null && !_maquette)
                    MontrerErreur(await _service.ModifierAsync(c.Id, valeur: valeur));
            }
            // Rewrites the box with the canonical number; for example, " 007" becomes "7".
            PoserLaValeur(c);
        };
        // Enter drops the focus, which raises LostKeyboardFocus and commits the entry.
        nombre.KeyDown += (_, e) => { if (e.Key == Key.Enter) Keyboard.ClearFocus(); };
        chiffre.Children.Add(nombre);

        var plus = Rond("\uE710", "compteurs.plus");
        plus.Click += async (_, _) => await AjouterDepuisUnRaccourciAsync(c.Id, 1);
        chiffre.Children.Add(plus);

        return (touches, chiffre);
    }

    private void PoserLaValeur(CompteurStream c)
    {
        // Seul le chiffre change ; une saisie en cours n'est pas écrasée.
        if (!_valeurs.TryGetValue(c.Id, out var element)) return;
        // Read-only figures are grouped in the current language's culture; with an English
        // Loc.Code, 12345 shows as "12,345". The text box gets plain digits so that int.TryParse
        // reads them back.
        if (element is TextBlock texte) texte.Text = c.Valeur.ToString("N0", new CultureInfo(Loc.Code));
        else if (element is TextBox saisie && !saisie.IsKeyboardFocusWithin) saisie.Text = c.Valeur.ToString();
    }

    private Border Touche(string touche, string effet)
    {
        var contenu = new StackPanel { Orientation = Orientation.Horizontal };
        contenu.Children.Add(new TextBlock
        {
            Text = touche,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = Pinceau("TextStrong"),
            VerticalAlignment = VerticalAlignment.Center
        });
        contenu.Children.Add(new TextBlock
        {
            Text = effet,
            FontSize = 11,
            Foreground = Pinceau("AccentLight"),
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        // A key cap: the key name, then its effect in the accent colour.
        return new Border { Style = Style("EcranTouche"), Child = contenu };
    }

    private Button Rond(string glyphe, string aide)
    {
        // A round icon button; the glyph is its content, and aide is the help key passed to
        // EcranStreamPanel.Aide.
        var b = new Button { Style = Style("EcranRond"), Content = glyphe };
        EcranStreamPanel.Aide(b, aide);
        return b;
    }

    // --- Ajouter ---

    private void ConstruireLesGenres()
    {
        Genres.Children.Clear();
        // One toggle per GenresDAjout entry. The genre goes in Tag so that ChoisirLeGenre can
        // check the matching button.
        foreach (var (genre, chemin, id) in GenresDAjout)
        {
            var icone = new Image { Width = 30, Height = 30, HorizontalAlignment = HorizontalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(icone, BitmapScalingMode.HighQuality);
            _ = PoserLImageAsync(icone, AdresseDIcone(chemin, id));
            var contenu = new StackPanel();
            contenu.Children.Add(icone);
            contenu.Children.Add(new TextBlock
            {
                Text = GenreDe(genre),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0)
            });
            var bouton = new ToggleButton
            {
                Style = Style("EcranPuce"),
                Content = contenu,
                Tag = genre,
                IsChecked = genre == _genre
            };
            bouton.Click += (_, _) => ChoisirLeGenre(genre);
            Genres.Children.Add(bouton);
        }
    }

    private void ChoisirLeGenre(string genre)
    {
        _genre = genre;
        // Acts like a radio group: only the button whose Tag equals the genre stays checked.
        foreach (var bouton in Genres.Children.OfType<ToggleButton>())
            bouton.IsChecked = (string?)bouton.Tag == genre;

        // Rien à chercher, rien à nommer — une icône et un bouton.
        var unique = genre is "avis" or "tresor";
        BlocRecherche.Visibility = !unique && genre != "manuel" ? Visibility.Visible : Visibility.Collapsed;
        BlocUnique.Visibility = unique ? Visibility.Visible : Visibility.Collapsed;
        BlocManuel.Visibility = genre == "manuel" ? Visibility.Visible : Visibility.Collapsed;
        if (unique)
        {
            UniqueNom.Text = genre == "avis" ? Loc.T("compteurs.avis.nom") : Loc.T("compteurs.tresor.nom");
            // Same icon addresses as the matching GenresDAjout entries.
            _ = PoserLImageAsync(UniqueIcone,
                AdresseDIcone("icone", genre == "avis" ? 24821 : 24006));
            // The add button is disabled once a counter of this genre exists, which allows one
            // counter per unique genre.
            PoserLeBoutonUnique();
        }

        Resultats.Children.Clear();
        // Clearing the search box raises TextChanged when it held text, which cancels any pending
        // search and empties the results.
        Recherche.Text = "";
        if (genre == "manuel") PoserLeBoutonCreer();
    }

    private void PoserLeBoutonUnique()
    {
        // This reads the local list, so it reflects the state as of the last read.
        var actif = _compteurs.Any(c => c.Genre == _genre);
        UniqueAjouter.Content = actif ? Loc.T("compteurs.ajoute") : Loc.T("compteurs.ajout");
        UniqueAjouter.IsEnabled = !actif;
    }

    private async void UniqueAjouter_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null || _maquette) return;
        // Disabled during the call; after the read, PoserLeBoutonUnique re-enables it only if no
        // counter of this genre came back.
        UniqueAjouter.IsEnabled = false;
        await ApresUneActionAsync(await _service.AjouterAsync(_genre, 0));
        PoserLeBoutonUnique();
    }

    /// <summary>
    /// Searches in the currently selected genre.
    /// </summary>
    private async void Recherche_TextChanged(object sender, TextChangedEventArgs e)
        => await ChercherAsync(_genre, Recherche.Text, Resultats, AfficherUnResultat);

    /// <summary>
    /// Icon search uses the fixed genre "icone" and fills the tile panel.
    /// </summary>
    private async void RechercheIcone_TextChanged(object sender, TextChangedEventArgs e)
        => await ChercherAsync("icone", RechercheIcone.Text, Icones, AfficherUneIcone);

    /// <summary>
    /// Une frappe à la fois comptée : on attend un creux, on annule la recherche d'avant s'il en vient
    /// une autre, et on ne montre que la dernière réponse.
    /// </summary>
    private async Task ChercherAsync(string genre, string texte, Panel cible, Func<TrouveStream, UIElement> afficher)
    {
        // The previous search is cancelled, and the local token is kept so that a later search
        // replacing _recherche does not change this call's checks.
        _recherche?.Cancel();
        var recherche = new CancellationTokenSource();
        _recherche = recherche;
        var jeton = recherche.Token;

        texte = texte.Trim();
        // Fewer than two characters after trimming clears the results at once; "a " becomes "a"
        // and shows nothing.
        if (texte.Length < 2 || _service == null || _maquette) { cible.Children.Clear(); return; }

        try
        {
            // A keystroke within 300 ms cancels the delay, and the catch below swallows the
            // exception.
            await Task.Delay(300, jeton);
            var trouves = await _service.ChercherAsync(genre, texte, jeton);
            // Checked again in case the service returned normally after cancellation, so a stale
            // answer never replaces a newer one.
            if (jeton.IsCancellationRequested) return;

            cible.Children.Clear();
            foreach (var trouve in trouves) cible.Children.Add(afficher(trouve));
            // No match shows a single message line instead of an empty panel.
            if (trouves.Count == 0)
            {
                cible.Children.Add(new TextBlock
                {
                    Text = Loc.T("compteurs.recherche.aucun"),
                    Style = Style("EcranLibelle"),
                    Opacity = 0.7,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }
        }
        catch (OperationCanceledException) { /* tapée par-dessus */ }
    }

    /// <summary>Un monstre ou une ressource trouvé : sa ligne, le bouton qui l'ajoute.</summary>
    private UIElement AfficherUnResultat(TrouveStream trouve)
    {
        var grille = new Grid { Height = 42 };
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icone = new Image { Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Center };
        RenderOptions.SetBitmapScalingMode(icone, BitmapScalingMode.HighQuality);
        _ = PoserLImageAsync(icone, trouve.Icone);
        grille.Children.Add(icone);

        var quoi = new StackPanel { Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        quoi.Children.Add(new TextBlock
        {
            Text = trouve.Nom,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Pinceau("TextStrong"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (trouve.Info.Length > 0)
        {
            quoi.Children.Add(new TextBlock
            {
                Text = trouve.Info,
                FontSize = 11,
                Foreground = Pinceau("TextMuted"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        Grid.SetColumn(quoi, 1);
        grille.Children.Add(quoi);

        // Entries the server marks as already added show a disabled button.
        var ajouter = new Button
        {
            Style = Style(trouve.Deja ? "GhostButton" : "BoutonSecondaire"),
            Content = trouve.Deja ? Loc.T("compteurs.ajoute") : Loc.T("compteurs.ajout"),
            IsEnabled = !trouve.Deja,
            VerticalAlignment = VerticalAlignment.Center
        };
        ajouter.Click += async (_, _) =>
        {
            if (_service == null || _maquette) return;
            ajouter.IsEnabled = false;
            // Adds with the genre selected at click time and the found entry's id.
            var refus = await _service.AjouterAsync(_genre, trouve.Id);
            await ApresUneActionAsync(refus);
            // On success the button stays disabled and reads as added; on refusal it is re-enabled
            // for another try, and the error is already shown.
            if (refus == null) ajouter.Content = Loc.T("compteurs.ajoute");
            else ajouter.IsEnabled = true;
        };
        Grid.SetColumn(ajouter, 2);
        grille.Children.Add(ajouter);

        return grille;
    }

    /// <summary>Une icône du jeu : une tuile, un clic qui la choisit.</summary>
    private UIElement AfficherUneIcone(TrouveStream trouve)
    {
        var icone = new Image { Width = 36, Height = 36 };
        RenderOptions.SetBitmapScalingMode(icone, BitmapScalingMode.HighQuality);
        _ = PoserLImageAsync(icone, trouve.Icone);

        var tuile = new ToggleButton
        {
            Style = Style("EcranPuce"),
            Width = 50,
            Height = 50,
            Margin = new Thickness(0, 0, 6, 6),
            Content = icone,
            ToolTip = trouve.Nom,
            IsChecked = _icone is var (g, i) && g == trouve.Genre && i == trouve.Id
        };
        tuile.Click += (_, _) =>
        {
            _icone = (trouve.Genre, trouve.Id);
            // Only the clicked tile stays checked among the tiles shown.
            foreach (var d in Icones.Children.OfType<ToggleButton>()) d.IsChecked = d == tuile;
            PoserLeBoutonCreer();
        };
        return tuile;
    }

    private void ManuelNom_TextChanged(object sender, TextChangedEventArgs e) => PoserLeBoutonCreer();

    /// <summary>Le compteur manuel se crée une fois nommé et illustré.</summary>
    private void PoserLeBoutonCreer()
    {
        ManuelCreer.Content = Loc.T("compteurs.manuel.creer");
        // Creation needs a non-blank name and a chosen icon.
        ManuelCreer.IsEnabled = ManuelNom.Text.Trim().Length > 0 && _icone is not null;
    }

    private async void ManuelCreer_Click(object sender, RoutedEventArgs e)
    {
        // Deconstructs the chosen icon into genre and id, and returns when none is chosen.
        if (_service == null || _maquette || _icone is not (var genre, var icone)) return;
        ManuelCreer.IsEnabled = false;
        // A manual counter starts at 0, with the trimmed name and the chosen icon's genre and id.
        var refus = await _service.AjouterAsync("manuel", 0, ManuelNom.Text.Trim(), genre, icone);
        await ApresUneActionAsync(refus);
        // The form is cleared only on success, so a refused attempt can be sent again as it is.
        if (refus == null)
        {
            ManuelNom.Text = "";
            RechercheIcone.Text = "";
            Icones.Children.Clear();
            _icone = null;
        }
        // After success _icone is null, so the button ends disabled.
        PoserLeBoutonCreer();
    }

    // --- Le bilan ---

    private void PoserLeBilan()
    {
        // Nothing happens until the settings are loaded.
        var reglages = _reglageur?.Etat;
        if (reglages == null) return;
        _pose = true;
        BilanNiveaux.IsChecked = reglages.Reglages.BilanNiveaux;
        BilanBoss.IsChecked = reglages.Reglages.BilanBoss;
        BilanTeam.IsChecked = reglages.Reglages.BilanTeam;
        _pose = false;
    }

    private void Bilan_Click(object sender, RoutedEventArgs e)
    {
        if (_pose) return;
        // The same handler serves all three boxes and writes all three flags from their current
        // states in one change.
        _reglageur?.Modifier(r =>
        {
            r.BilanNiveaux = BilanNiveaux.IsChecked == true;
            r.BilanBoss = BilanBoss.IsChecked == true;
            r.BilanTeam = BilanTeam.IsChecked == true;
        });
    }

    // --- Mécanique ---

    private async Task PoserLImageAsync(Image image, string adresse)
    {
        // A blank address or a missing loader leaves the image empty without trying.
        if (_images == null || string.IsNullOrWhiteSpace(adresse)) return;
        try { image.Source = await _images(adresse, CancellationToken.None); }
        catch { /* une image manquante laisse la place vide */ }
    }

    /// <summary>
    /// Relative server path for a game icon, used by the genre buttons, the unique block and the
    /// mock list.
    /// </summary>
    private static string AdresseDIcone(string genre, int id)
        => $"/api/launcher/streamer/compteurs/icone/{genre}/{id}?v=1";

    /// <summary>Le style ou le pinceau d'une clé de ressource — la page, claire ou sombre, en décide.</summary>
    private Style Style(string cle) => (Style)FindResource(cle);

    /// <summary>
    /// FindResource throws when the key is missing, so every style and brush key used here must
    /// exist in the page's resources.
    /// </summary>
    private Brush Pinceau(string cle) => (Brush)FindResource(cle);

    private void MontrerErreur(string? cle)
    {
        // A null key clears and hides the message; any other key is translated and shown.
        Erreur.Text = cle == null ? string.Empty : Loc.T(cle);
        Erreur.Visibility = cle == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Called by the constructor and by Retraduire.
    /// </summary>
    private void PoserLesTextes()
    {
        ConstruireLesGenres();
        EcranStreamPanel.Aide(AideMes, "compteurs.mes.aide");
        EcranStreamPanel.Aide(AideBilan, "compteurs.bilan.aide");
        EcranStreamPanel.Aide(AideAjouter, "compteurs.ajouter.aide");
        EcranStreamPanel.Aide(AideIcone, "compteurs.manuel.icone.aide");
    }

    /// <summary>
    /// Reviews and treasure always use translated names and ignore the server's Nom; mock entries 4
    /// and 5 have none.
    /// </summary>
    private static string NomDe(CompteurStream c) => c.Genre switch
    {
        "avis" => Loc.T("compteurs.avis.nom"),
        "tresor" => Loc.T("compteurs.tresor.nom"),
        _ => c.Nom
    };

    /// <summary>
    /// Label for the add chips. Any unknown genre falls back to the manual label.
    /// </summary>
    private static string GenreDe(string genre) => genre switch
    {
        "monstre" => Loc.T("compteurs.genre.monstre"),
        "boss" => Loc.T("compteurs.genre.boss"),
        "archi" => Loc.T("compteurs.genre.archi"),
        "objet" => Loc.T("compteurs.genre.objet"),
        "ressource" => Loc.T("compteurs.genre.ressource"),
        "avis" => Loc.T("compteurs.genre.avis"),
        "tresor" => Loc.T("compteurs.genre.tresor"),
        _ => Loc.T("compteurs.genre.manuel")
    };

    /// <summary>
    /// Subtitle under each row's name, with the same fallback to manual.
    /// </summary>
    private static string TypeDe(string genre) => genre switch
    {
        "monstre" => Loc.T("compteurs.type.monstre"),
        "boss" => Loc.T("compteurs.type.boss"),
        "archi" => Loc.T("compteurs.type.archi"),
        "objet" => Loc.T("compteurs.type.objet"),
        "ressource" => Loc.T("compteurs.type.ressource"),
        "avis" => Loc.T("compteurs.type.avis"),
        "tresor" => Loc.T("compteurs.type.tresor"),
        _ => Loc.T("compteurs.type.manuel")
    };

    /// <summary>Les huit genres au bouton d'ajout, avec le chemin et l'identifiant de l'icône qui les montre.</summary>
    private static readonly (string Genre, string Chemin, int Id)[] GenresDAjout =
    {
        ("monstre", "monstre", 101),
        ("boss", "monstre", 147),
        ("archi", "monstre", 2270),
        ("objet", "objet", 2411),
        ("ressource", "objet", 384),
        ("avis", "icone", 24821),
        ("tresor", "icone", 24006),
        ("manuel", "icone", 78055),
    };

    /// <summary>
    /// Les deux touches de chaque compteur ajouté à la main, dans l'ordre : trois paires.
    /// </summary>
    public static readonly IReadOnlyList<(Key Haut, Key Bas)> TouchesDesManuels =
    [
        (Key.F7, Key.F6),
        (Key.F5, Key.F4),
        (Key.F3, Key.F2)
    ];

    /// <summary>
    /// La relecture du serveur, toutes les cinq secondes.
    /// </summary>
    private static readonly TimeSpan CadenceDeRelecture = TimeSpan.FromSeconds(5);

    /// <summary>Des compteurs d'exemple, pour la maquette — rien ne part au serveur.</summary>
    public void MontrerEnMaquette()
    {
        // From here on, every action stays local: the timer is not started by visibility changes,
        // and service calls return early.
        _maquette = true;
        _compteurs = new List<CompteurStream>
        {
            new() { Id = 1, Genre = "boss", RefId = 147,
                    Nom = "Bouftou Royal", Icone = AdresseDIcone("monstre", 147), Valeur = 3, Visible = true },
            new() { Id = 2, Genre = "archi", RefId = 2270,
                    Nom = "Piradain le Pingre", Icone = AdresseDIcone("monstre", 2270), Valeur = 1, Visible = true },
            new() { Id = 3, Genre = "manuel", Nom = "Exo", Icone = AdresseDIcone("icone", 78055), Valeur = 2, Visible = true },
            new() { Id = 4, Genre = "tresor", Icone = AdresseDIcone("icone", 24006), Valeur = 4, Visible = true, Portee = "total" },
            new() { Id = 5, Genre = "avis", Icone = AdresseDIcone("icone", 24821), Valeur = 1, Visible = false },
        };
        // The signature is cleared so that the mock rows are built even if an earlier list had the
        // same layout.
        _signature = "";
        Poser();
        // The summary is filled only if settings were loaded before.
        PoserLeBilan();
        // Resets the add panel to the boss genre, which also clears any search results.
        ChoisirLeGenre("boss");
    }
}
