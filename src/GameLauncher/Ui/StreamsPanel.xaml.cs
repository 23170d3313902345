using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Les streams des partenaires : une carte par chaîne Kick, le lecteur intégré et le chat du live, où l'on
/// écrit une fois son compte Kick relié.
/// </summary>
public partial class StreamsPanel : UserControl
{
    /// <summary>Au plus un message toutes les deux secondes, de 500 caractères au plus.</summary>
    private static readonly TimeSpan EntreDeuxMessages = TimeSpan.FromSeconds(2);
    private const int TailleMaxMessage = 500;

    /// <summary>Le chat est relu toutes les trois secondes tant que le lecteur est ouvert et vu.</summary>
    private readonly DispatcherTimer _relectureDuChat = new() { Interval = TimeSpan.FromSeconds(3) };

    private StreamsService? _streams;
    private EarnService? _earn;
    private Action<string>? _ouvrir;
    private Func<string>? _site;
    private StreamsPublics? _publics;
    /// <summary>Le stream ouvert dans le lecteur, ou null.</summary>
    private StreamPartenaire? _regarde;
    private Microsoft.Web.WebView2.Wpf.WebView2? _vue;
    /// <summary>Le curseur du chat : seuls les messages arrivés après sont demandés.</summary>
    private long _apres;
    /// <summary>Une autorisation Kick est demandée dans le navigateur : on guette la liaison.</summary>
    private bool _attente;
    private bool _maquette;
    private DateTime _dernierEnvoi = DateTime.MinValue;

    /// <summary>Levé à chaque liste posée, avec le nombre de streams en direct.</summary>
    public event Action<int>? DirectsLus;

    public StreamsPanel()
    {
        InitializeComponent();
        PoserLesTextes();
        _relectureDuChat.Tick += async (_, _) => { if (IsVisible) await RelireLeChatAsync(); };
        // La liste est relue quand on ouvre la page.
        IsVisibleChanged += (_, _) => { if (IsVisible && !App.IsPreview) _ = RelireAsync(); };
    }

    public void Configurer(StreamsService streams, EarnService earn, Action<string> ouvrir, Func<string> site)
    {
        _streams = streams;
        _earn = earn;
        _ouvrir = ouvrir;
        _site = site;
    }

    private async Task RelireAsync()
    {
        if (_streams is not null && await _streams.GetAsync() is { } lus) Poser(lus);
    }

    /// <summary>Une carte par stream ; le nombre de directs part à la fenêtre.</summary>
    public void Poser(StreamsPublics publics)
    {
        _publics = publics;
        Cartes.Children.Clear();
        foreach (var stream in publics.Streams) Cartes.Children.Add(Carte(stream));
        Vide.Visibility = publics.Streams.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DirectsLus?.Invoke(publics.EnDirect);
    }

    public void Retraduire()
    {
        PoserLesTextes();
        if (_publics is not null) Poser(_publics);
    }

    private Border Carte(StreamPartenaire s)
    {
        var contenu = new StackPanel { Width = 280 };
        contenu.Children.Add(new Image
        {
            Height = 158,
            Stretch = Stretch.UniformToFill,
            Source = Vignette(s.EnDirect && !string.IsNullOrEmpty(s.Image) ? s.Image : s.Logo),
        });
        contenu.Children.Add(new TextBlock { Text = s.Nom, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        var details = new[] { Loc.T("streams.kick"), Loc.T(s.EnDirect ? "streams.direct" : "streams.horsligne"),
            string.Join(" ", (s.Langues ?? []).Select(l => l.ToUpperInvariant())) };
        contenu.Children.Add(new TextBlock { Text = string.Join(" · ", details.Where(d => d.Length > 0)) });

        var boutons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var ouvrir = new Button { Content = Loc.T(s.EnDirect ? "streams.regarder" : "streams.chaine") };
        ouvrir.Click += (_, _) => _ouvrir?.Invoke(s.Adresse);
        boutons.Children.Add(ouvrir);
        if (s.EnDirect)
        {
            var ici = new Button { Content = Loc.T("streams.regarder.ici"), Margin = new Thickness(8, 0, 0, 0) };
            ici.Click += async (_, _) => await RegarderAsync(s);
            boutons.Children.Add(ici);
        }
        contenu.Children.Add(boutons);
        return new Border { Child = contenu, Margin = new Thickness(0, 0, 16, 16) };
    }

    /// <summary>Une image du site (chemin en /) ou d'ailleurs en https ; null sinon.</summary>
    private ImageSource? Vignette(string? adresse)
    {
        if (string.IsNullOrWhiteSpace(adresse)) return null;
        if (adresse.StartsWith('/')) adresse = (_site?.Invoke() ?? "").TrimEnd('/') + adresse;
        return Uri.TryCreate(adresse, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? new BitmapImage(uri) : null;
    }

    /// <summary>Le nom de la chaîne Kick : fourni par le site, ou la fin de son adresse.</summary>
    private static string Chaine(StreamPartenaire s)
        => s.Chaine is { Length: > 0 } chaine ? chaine : s.Adresse["https://kick.com/".Length..].Trim('/');

    // ------------------------------------------------------------------ lecteur

    /// <summary>Ouvre le lecteur sur ce stream, avec son chat ; sans navigateur intégré, le stream part dans le navigateur.</summary>
    private async Task RegarderAsync(StreamPartenaire s)
    {
        _regarde = s;
        _apres = 0;
        LecteurNom.Text = s.Nom;
        ChatMessages.Children.Clear();
        ChatVide.Visibility = Visibility.Visible;
        MontrerErreurDuChat(null);
        Liste.Visibility = Visibility.Collapsed;
        Lecteur.Visibility = Visibility.Visible;

        if (await PreparerLeLecteurAsync())
            _vue!.CoreWebView2.Navigate("https://player.kick.com/" + Uri.EscapeDataString(Chaine(s)));
        else
            _ouvrir?.Invoke(s.Adresse);

        if (_maquette) return;
        _relectureDuChat.Start();
        await PoserLaConnexionAsync();
        await RelireLeChatAsync();
    }

    /// <summary>Crée le navigateur du lecteur une fois ; en cas d'échec, false sans exception.</summary>
    private async Task<bool> PreparerLeLecteurAsync()
    {
        if (_vue?.CoreWebView2 is not null) return true;
        try
        {
            if (await WebViewEnvironment.ObtenirAsync() is not { } environnement) return false;
            var vue = new Microsoft.Web.WebView2.Wpf.WebView2();
            HoteLecteur.Children.Add(vue);
            await vue.EnsureCoreWebView2Async(environnement);
            // Un lien du lecteur s'ouvre dans le navigateur, pas dans une fenêtre du launcher.
            vue.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                _ouvrir?.Invoke(args.Uri);
            };
            _vue = vue;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Lecteur des streams indisponible : " + ex.Message);
            HoteLecteur.Children.Clear();
            return false;
        }
    }

    private void OuvrirSurKick_Click(object sender, RoutedEventArgs e)
    {
        if (_regarde is not null) _ouvrir?.Invoke(_regarde.Adresse);
    }

    private void FermerLecteur_Click(object sender, RoutedEventArgs e)
    {
        _relectureDuChat.Stop();
        _vue?.CoreWebView2?.Navigate("about:blank");
        _regarde = null;
        _attente = false;
        Lecteur.Visibility = Visibility.Collapsed;
        Liste.Visibility = Visibility.Visible;
    }

    // ------------------------------------------------------------------ chat

    private async Task RelireLeChatAsync()
    {
        if (_earn is null || _regarde is not { } s || _maquette) return;
        // L'autorisation se donne dans le navigateur : la liaison se voit à la relecture.
        if (_attente) await PoserLaConnexionAsync();
        var chat = await _earn.LireChatAsync(Chaine(s), _apres);
        if (chat is null || _regarde != s) return;
        _apres = Math.Max(_apres, chat.Dernier);
        AjouterLesMessages(chat.Messages);
    }

    private void AjouterLesMessages(IEnumerable<MessageDuChat> messages)
    {
        foreach (var m in messages)
        {
            var ligne = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            ligne.Inlines.Add(new Run(m.Auteur + " ") { FontWeight = FontWeights.SemiBold });
            ligne.Inlines.Add(new Run(m.Texte));
            ChatMessages.Children.Add(ligne);
        }
        ChatVide.Visibility = ChatMessages.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ChatDefilement.ScrollToEnd();
    }

    private async Task PoserLaConnexionAsync()
    {
        if (_earn is not null && await _earn.GetConnexionKickAsync() is { } etat) PoserLaConnexion(etat.Lie, etat.Pseudo);
    }

    /// <summary>Relié : la saisie ; en attente : le mot du navigateur ; sinon le bouton de connexion.</summary>
    private void PoserLaConnexion(bool lie, string? pseudo)
    {
        if (lie) _attente = false;
        ChatConnecter.Visibility = !lie && !_attente ? Visibility.Visible : Visibility.Collapsed;
        ChatAttente.Visibility = _attente ? Visibility.Visible : Visibility.Collapsed;
        ChatSaisieBloc.Visibility = lie ? Visibility.Visible : Visibility.Collapsed;
        ChatPseudo.Text = pseudo ?? "";
    }

    /// <summary>Demande au site l'adresse d'autorisation Kick et l'ouvre dans le navigateur.</summary>
    private async void ChatConnecter_Click(object sender, RoutedEventArgs e)
    {
        if (_earn is null || _maquette) return;
        ChatConnecter.IsEnabled = false;
        try
        {
            var demande = await _earn.DemanderConnexionKickAsync();
            if (demande?.Adresse is { Length: > 0 } adresse)
            {
                MontrerErreurDuChat(null);
                _attente = true;
                PoserLaConnexion(false, null);
                _ouvrir?.Invoke(adresse);
            }
            else MontrerErreurDuChat(demande?.Message ?? "streams.chat.err.reseau");
        }
        finally
        {
            ChatConnecter.IsEnabled = true;
        }
    }

    private void ChatAnnuler_Click(object sender, RoutedEventArgs e)
    {
        _attente = false;
        PoserLaConnexion(false, null);
    }

    private async void ChatEnvoyer_Click(object sender, RoutedEventArgs e) => await EnvoyerAsync();

    private async void ChatSaisie_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await EnvoyerAsync();
    }

    private async Task EnvoyerAsync()
    {
        if (_earn is null || _regarde is not { } s || _maquette) return;
        var texte = ChatSaisie.Text.Trim();
        if (texte.Length is 0 or > TailleMaxMessage) { MontrerErreurDuChat("streams.chat.err.texte"); return; }
        if (DateTime.UtcNow - _dernierEnvoi < EntreDeuxMessages) { MontrerErreurDuChat("streams.chat.err.trop"); return; }
        _dernierEnvoi = DateTime.UtcNow;
        ChatEnvoyer.IsEnabled = false;
        try
        {
            var erreur = await _earn.EcrireChatAsync(Chaine(s), texte);
            MontrerErreurDuChat(erreur);
            if (erreur is null)
            {
                ChatSaisie.Text = "";
                await RelireLeChatAsync();
            }
            // La liaison a expiré : il faut se reconnecter.
            else if (erreur == "streams.chat.err.connexion") PoserLaConnexion(false, null);
        }
        finally
        {
            ChatEnvoyer.IsEnabled = true;
        }
    }

    private async void ChatDeconnecter_Click(object sender, RoutedEventArgs e)
    {
        if (_earn is null || _maquette) return;
        if (await _earn.DelierKickAsync()) PoserLaConnexion(false, null);
        else MontrerErreurDuChat("streams.chat.err.reseau");
    }

    private void MontrerErreurDuChat(string? cle)
    {
        ChatErreur.Text = cle is null ? string.Empty : Loc.T(cle);
        ChatErreur.Visibility = cle is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void PoserLesTextes()
    {
        Entete.Text = Loc.T("streams.entete");
        Vide.Text = Loc.T("streams.vide");
        OuvrirSurKick.Content = Loc.T("streams.ouvrir");
        FermerLecteur.Content = Loc.T("bouton.fermer");
        ChatTitre.Text = Loc.T("streams.chat.titre");
        ChatVide.Text = Loc.T("streams.chat.vide");
        ChatConnecter.Content = Loc.T("streams.chat.connecter");
        ChatAttenteTexte.Text = Loc.T("streams.chat.attente");
        ChatAnnuler.Content = Loc.T("streams.chat.annuler");
        ChatEnvoyer.Content = Loc.T("streams.chat.envoyer");
        ChatDeconnecter.Content = Loc.T("streams.chat.deconnecter");
        ChatSaisie.ToolTip = Loc.T("streams.chat.ecrire");
    }

    /// <summary>Le lecteur ouvert sur le premier direct de la liste posée, avec un chat d'exemple, sans serveur.</summary>
    public async Task MontrerLeLecteurEnMaquetteAsync(bool connecte)
    {
        _maquette = true;
        if (_publics?.Streams.FirstOrDefault(s => s.EnDirect) is not { } stream) return;
        await RegarderAsync(stream);
        AjouterLesMessages(
        [
            new() { Auteur = "Elwen", Texte = "Bonsoir tout le monde !" },
            new() { Auteur = "Grobill", Texte = "Le donjon du Bouftou Royal ce soir ?" },
            new() { Auteur = "Nalyss", Texte = "GG pour le palier !" },
        ]);
        PoserLaConnexion(connecte, connecte ? "Kalvane" : null);
    }
}
