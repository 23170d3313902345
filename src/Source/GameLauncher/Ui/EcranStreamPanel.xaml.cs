using GameLauncher.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GameLauncher.Ui;

/// <summary>
/// La télécommande de l'écran de stream du streamer : quelle disposition, quels éléments,
/// quelle image de fond, quels textes sur les écrans d'attente — avec un aperçu de l'écran,
/// en direct, pendant qu'on règle. <c>/stream/&lt;jeton&gt;</c> est un URL de navigateur ordinaire.
/// </summary>
public partial class EcranStreamPanel : UserControl
{
    /// <summary>Au-delà, l'image de fond est refusée avant tout envoi.</summary>
    private const long TailleMaxDuFond = 4L * 1024 * 1024;

    /// <summary>Le temps laissé au navigateur de l'aperçu pour démarrer.</summary>
    private static readonly TimeSpan AttenteNavigateur = TimeSpan.FromSeconds(15);

    /// <summary>Les blocs que chaque écran peut montrer, avec la clé de leur libellé.</summary>
    private static readonly Dictionary<string, (string Bloc, string Cle)[]> BlocsDesEcrans = new()
    {
        ["bientot"] = new[]
        {
            ("BientotCompte", "ecran.bloc.compte"),
            ("BientotAtouts", "ecran.bloc.atouts"),
            ("BientotPalier", "ecran.el.palier"),
            ("BientotCode", "ecran.bloc.code"),
            ("BientotChat", "ecran.bloc.chat"),
        },
        ["pause"] = new[]
        {
            ("PauseLogo", "ecran.el.rl"),
            ("PauseCacheWebcam", "ecran.bloc.cacher-webcam"),
        },
        ["fin"] = new[]
        {
            ("BilanNiveaux", "compteurs.bilan.niveaux"),
            ("BilanBoss", "compteurs.bilan.boss"),
            ("BilanTeam", "compteurs.bilan.team"),
            ("FinCompteurs", "ecran.bloc.compteurs"),
            ("FinPalier", "ecran.el.palier"),
            ("FinCode", "ecran.bloc.team"),
        },
    };

    private ReglageurEcran? _reglageur;

    /// <summary>Créé une seule fois, puis réutilisé.</summary>
    private Microsoft.Web.WebView2.Wpf.WebView2? _apercu;

    private string? _adresseAffichee;

    /// <summary>La création du navigateur de l'aperçu en cours, partagée par tous les appels.</summary>
    private Task<bool>? _preparation;

    /// <summary>
    /// Vrai pendant que <c>Poser</c> écrit l'état dans les contrôles : leurs évènements ne
    /// renvoient alors rien au réglageur.
    /// </summary>
    private bool _pose;

    /// <summary>La section montrée : la disposition (l'écran et sa mise en scène) ou les écrans.</summary>
    private bool _sectionEcrans;

    /// <summary>L'écran choisi dans la section Écrans : bientôt, pause ou fin.</summary>
    private string _ecranVu = "bientot";

    /// <summary>L'écran dont les cases de blocs sont posées : les blocs n'y sont pas les mêmes.</summary>
    private string? _blocsPoses;

    /// <summary>
    /// Le fond que montrent les listes : on le refait quand il change, pas à chaque passage —
    /// le décodage d'une miniature, ça se paie.
    /// </summary>
    private string? _fondMontre;

    /// <summary>La largeur minimale laissée aux réglages ; l'aperçu prend le reste.</summary>
    internal const double ReglagesMin = 330;

    public EcranStreamPanel()
    {
        InitializeComponent();
        RemplirLesFonds();
        PoserLesAides();

        // This event also fires when the panel is hidden, and only becoming visible opens the
        // preview.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                _ = OuvrirLApercuAsync();
            }
        };
    }

    public void Configurer(ReglageurEcran reglageur)
    {
        _reglageur = reglageur;

        // The adjuster's events are marshalled onto the UI thread before touching controls. Invoke
        // waits until the handler has run.
        reglageur.Change += () => Dispatcher.Invoke((Action)Poser);
        reglageur.Erreur += cle => Dispatcher.Invoke((Action)(() => MontrerErreur(cle)));
    }

    /// <summary>Charge l'état de l'écran, puis ouvre l'aperçu.</summary>
    public async Task ShowAsync()
    {
        if (_reglageur is null)
        {
            return;
        }

        // The network error shows only when loading failed and there is no earlier state. A
        // previously loaded state stays on screen.
        if (!await _reglageur.ChargerAsync() && _reglageur.Etat is null)
        {
            MontrerErreur("ecran.err.reseau");
        }

        await OuvrirLApercuAsync();
    }

    public void Retraduire()
    {
        // Forces the block checkboxes to be rebuilt, so their labels pick up the new language.
        _blocsPoses = null;
        RemplirLesFonds();
        PoserLesAides();
        Poser();
    }

    /// <summary>
    /// La section :<br/>
    /// — <c>ecrans = false</c> : la disposition de l'écran et sa mise en scène (logo, cadre de la webcam).<br/>
    /// — <c>ecrans = true</c> : les écrans bientôt, pause et fin, leur fond, leurs textes et leurs blocs.
    /// </summary>
    public void MontrerLaSection(bool ecrans)
    {
        _sectionEcrans = ecrans;
        ColonneDisposition.Visibility = ecrans ? Visibility.Collapsed : Visibility.Visible;
        ColonneEcrans.Visibility = ecrans ? Visibility.Visible : Visibility.Collapsed;
        // The preview page depends on the section, so Poser also refreshes it.
        Poser();
    }

    /// <summary>Tout l'état vers les cases.</summary>
    private void Poser()
    {
        var etat = _reglageur?.Etat;
        if (etat is null)
        {
            return;
        }

        _pose = true;
        try
        {
            var r = etat.Reglages;
            DispoGrandChat.IsChecked = r.Disposition == "grand-chat";
            DispoColonnes.IsChecked = r.Disposition == "colonnes";
            DispoDiscussion.IsChecked = r.Disposition == "discussion";

            ElWebcam.IsChecked = r.Webcam;
            ElPalier.IsChecked = r.Palier;
            ElLogo.IsChecked = r.Logo;
            ElRl.IsChecked = r.LogoDuServeur;
            ElBandeau.IsChecked = r.Bandeau;

            foreach (var coin in new[] { CoinHautGauche, CoinHautDroite, CoinBasGauche, CoinBasDroite })
            {
                // Each corner button's Tag must be a string, or this cast throws.
                coin.IsChecked = (string)coin.Tag == r.LogoCoin;
            }

            FormeRond.IsChecked = r.LogoForme == "rond";
            FormeCarre.IsChecked = r.LogoForme == "carre";
            TaillePetit.IsChecked = r.LogoTaille == "petit";
            TailleMoyen.IsChecked = r.LogoTaille == "moyen";
            TailleGrand.IsChecked = r.LogoTaille == "grand";
            Liseret.IsChecked = r.Liseret;

            // Only the masked address is ever put on screen. Copier_Click uses the full one.
            LienMasque.Text = Masquer(etat.Adresse);
            PoserLesFonds(etat);
            PoserLEcranVu(r);
        }
        finally
        {
            _pose = false;
        }

        // L'aperçu suit le nouvel état, s'il est montré.
        if (IsVisible)
        {
            _ = OuvrirLApercuAsync();
        }
    }

    // ------------------------------------------------------------------ fond
    //
    // Chaque écran a le sien : le fond du jeu et ceux des écrans bientôt, pause et fin.

    /// <summary>Les deux listes de fonds, chacune avec sa propre liste de choix.</summary>
    private void RemplirLesFonds()
    {
        // Saved and restored rather than reset to false. Poser calls this through PoserLesFonds
        // while _pose is already true, and a reset would let the rest of Poser send values back to
        // the adjuster. Setting ItemsSource changes the selection and raises SelectionChanged,
        // which _pose makes it ignore.
        var deja = _pose;
        _pose = true;
        try
        {
            FondJeu.ItemsSource = ChoixDesFonds();
            FondEcran.ItemsSource = ChoixDesFonds();
        }
        finally
        {
            _pose = deja;
        }
    }

    /// <summary>Un choix par fond connu, avec son nom traduit et sa miniature.</summary>
    private List<ChoixDeFond> ChoixDesFonds() => ChoixDeFond.Tous.Select(cle => new ChoixDeFond
    {
        Cle = cle,
        Nom = Loc.T("ecran.fond." + cle),
        Miniature = cle == "perso" ? MiniatureDeSonImage() : Miniature("pack://application:,,,/Ui/Assets/Streamer/fond-" + cle + ".png"),
    }).ToList();

    /// <summary>Une pastille du fond pour la liste ; <c>null</c> si l'image ne se lit pas.</summary>
    private static ImageSource? Miniature(string adresse)
    {
        try
        {
            // La taille à l'écran d'une pastille, pas celle du fichier.
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(adresse, UriKind.Absolute);
            // The image is decoded at a width of 96 px, keeping its aspect ratio, instead of at
            // full size.
            image.DecodePixelWidth = 96;
            // OnLoad reads the whole image at EndInit, so the source isn't held afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            return image;
        }
        catch (Exception ex)
        {
            Log.Warn($"Miniature de fond illisible ({adresse}) : {ex.Message}");
            return null;
        }
    }

    /// <summary>La miniature du fond « perso » : l'image envoyée, ou l'image par défaut s'il n'y en a pas.</summary>
    private ImageSource? MiniatureDeSonImage()
    {
        var fond = _reglageur?.Etat?.Fond;
        // An empty or null Fond falls back to the bundled default image.
        return Miniature(string.IsNullOrEmpty(fond) ? "pack://application:,,,/Ui/Assets/Streamer/fond-perso.png" : fond);
    }

    /// <summary>Chaque liste montre le fond de <i>son</i> écran — le seul qui se pose là.</summary>
    private void PoserLesFonds(EcranStream etat)
    {
        // Lists are rebuilt only when the uploaded image changes, because that is the "perso"
        // thumbnail. Retraduire rebuilds them directly for the translated names.
        if (etat.Fond != _fondMontre)
        {
            _fondMontre = etat.Fond;
            RemplirLesFonds();
        }

        var r = etat.Reglages;
        Choisir(FondJeu, r.Fond);
        Choisir(FondEcran, FondDe(r, _ecranVu));
        ImageJeu.Visibility = r.Fond == "perso" ? Visibility.Visible : Visibility.Collapsed;
        ImageEcran.Visibility = FondDe(r, _ecranVu) == "perso" ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void Choisir(ComboBox liste, string cle)
    {
        liste.SelectedItem = (liste.ItemsSource as IEnumerable<ChoixDeFond>)?.FirstOrDefault(c => c.Cle == cle);
    }

    /// <summary>
    /// Un choix dans la liste du fond : le fond de l'écran que montre cette liste — <c>perso</c>
    /// sans image demande d'abord une image.
    /// </summary>
    private async void Fond_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_pose || _reglageur?.Etat is null || sender is not ComboBox liste || liste.SelectedItem is not ChoixDeFond choix)
        {
            return;
        }

        // « perso » sans image : on ouvre le sélecteur ; annulé, on revient à l'état d'avant.
        if (choix.Cle == "perso" && string.IsNullOrEmpty(_reglageur!.Etat!.Fond) && !await EnvoyerUneImageAsync())
        {
            Poser();
            return;
        }

        // The list decides the screen: FondEcran targets the screen being viewed, and FondJeu
        // passes "jeu", which falls to the default branch of FixerLeFond (r.Fond).
        var ecran = liste == FondEcran ? _ecranVu : "jeu";
        _reglageur.Modifier(r => FixerLeFond(r, ecran, choix.Cle));
    }

    /// <summary>Le bouton d'image : un clic, et l'image est envoyée et posée.</summary>
    private async void EnvoyerFond_Click(object sender, RoutedEventArgs e)
    {
        await EnvoyerUneImageAsync();
    }

    /// <summary>
    /// Choisir une image sur le disque et l'envoyer ; réussi, elle devient le fond de l'écran
    /// montré (ou du jeu, hors de la section Écrans).
    /// </summary>
    private async Task<bool> EnvoyerUneImageAsync()
    {
        if (_reglageur is null)
        {
            return false;
        }

        var choix = new OpenFileDialog { Filter = Loc.T("streamer.logo.filtre") + "|*.png;*.jpg;*.jpeg", Multiselect = false };
        // A null or false result, meaning the dialog was cancelled, counts as no image.
        if (choix.ShowDialog(Window.GetWindow(this)) != true)
        {
            return false;
        }

        // Trop lourde, l'image est refusée ici, sans passer par le réseau.
        byte[] donnees;
        try
        {
            // Checked before reading, so an oversized file is never loaded. The limit is 4 × 1024
            // × 1024 = 4,194,304 bytes, and a file of exactly that size is accepted.
            if (new FileInfo(choix.FileName).Length > TailleMaxDuFond)
            {
                MontrerErreur("ecran.fond.err.lourd");
                return false;
            }

            donnees = await File.ReadAllBytesAsync(choix.FileName);
        }
        catch (Exception ex)
        {
            Log.Warn($"Image de fond illisible sur le disque : {ex.Message}");
            MontrerErreur("ecran.fond.err.format");
            return false;
        }

        // Both image buttons stay disabled during the upload so that a second send can't start.
        // The finally re-enables them on every path.
        ImageJeu.IsEnabled = ImageEcran.IsEnabled = false;
        try
        {
            var erreur = await _reglageur.EnvoyerFondAsync(donnees);
            // A null result clears any earlier error message.
            MontrerErreur(erreur);
            if (erreur is not null)
            {
                return false;
            }

            // L'image envoyée devient le fond de l'écran montré.
            var ecran = _sectionEcrans ? _ecranVu : "jeu";
            _reglageur.Modifier(r => FixerLeFond(r, ecran, "perso"));
            return true;
        }
        finally
        {
            ImageJeu.IsEnabled = ImageEcran.IsEnabled = true;
        }
    }

    /// <summary>Le fond de l'écran nommé, en lecture seule.</summary>
    private static string FondDe(ReglagesEcran r, string ecran) => ecran switch
    {
        "bientot" => r.FondBientot,
        "pause" => r.FondPause,
        "fin" => r.FondFin,
        _ => r.Fond,
    };

    /// <summary>Pose le fond sur l'écran nommé.</summary>
    private static void FixerLeFond(ReglagesEcran r, string ecran, string fond)
    {
        switch (ecran)
        {
            case "bientot":
                r.FondBientot = fond;
                break;
            case "pause":
                r.FondPause = fond;
                break;
            case "fin":
                r.FondFin = fond;
                break;
            default:
                r.Fond = fond;
                break;
        }
    }

    // ------------------------------------------------------------------ écrans

    private void PoserLEcranVu(ReglagesEcran r)
    {
        VoirBientot.IsChecked = _ecranVu == "bientot";
        VoirPause.IsChecked = _ecranVu == "pause";
        VoirFin.IsChecked = _ecranVu == "fin";

        // Pas pendant l'écriture : on écraserait ce que le streamer est en train de taper.
        if (!TitreEcran.IsKeyboardFocusWithin && TitreEcran.Text != TitreDe(r, _ecranVu))
        {
            TitreEcran.Text = TitreDe(r, _ecranVu);
        }

        if (!PhraseEcran.IsKeyboardFocusWithin && PhraseEcran.Text != PhraseDe(r, _ecranVu))
        {
            PhraseEcran.Text = PhraseDe(r, _ecranVu);
        }

        TitreParDefaut.Text = Loc.T("ecran.defaut." + _ecranVu + ".titre");
        PhraseParDefaut.Text = Loc.T("ecran.defaut." + _ecranVu + ".phrase");
        MontrerLesTextesParDefaut();

        // Les cases ne sont recréées qu'au changement d'écran.
        if (_blocsPoses != _ecranVu)
        {
            _blocsPoses = _ecranVu;
            BlocsEcran.Children.Clear();
            foreach (var (bloc, cle) in BlocsDesEcrans[_ecranVu])
            {
                var interrupteur = new CheckBox
                {
                    Tag = bloc,
                    Style = (Style)FindResource("EcranInterrupteur"),
                    Content = new TextBlock { Text = Loc.T(cle), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
                };

                interrupteur.Click += Bloc_Click;
                BlocsEcran.Children.Add(interrupteur);
            }
        }

        // Check states are refreshed on every pass, even when the boxes themselves were kept.
        foreach (var interrupteur in BlocsEcran.Children.OfType<CheckBox>())
        {
            interrupteur.IsChecked = LireLeBloc(r, (string)interrupteur.Tag);
        }
    }

    /// <summary>
    /// Les textes par défaut, en gris là où le streamer ne tape rien : on montre l'effet, pas
    /// une case vide qui laisse à croire qu'il n'y a rien.
    /// </summary>
    private void MontrerLesTextesParDefaut()
    {
        TitreParDefaut.Visibility = TitreEcran.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        PhraseParDefaut.Visibility = PhraseEcran.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Voir_Click(object sender, RoutedEventArgs e)
    {
        // A button without a string tag keeps the current screen. Poser still runs to restore the
        // toggles.
        if (sender is ToggleButton { Tag: string ecran })
        {
            _ecranVu = ecran;
        }

        Poser();
    }

    /// <summary>Chaque caractère tapé part au réglageur.</summary>
    private void TexteEcran_TextChanged(object sender, TextChangedEventArgs e)
    {
        MontrerLesTextesParDefaut();

        if (_pose || _reglageur?.Etat is null)
        {
            return;
        }

        // The closure holds these values rather than reading the fields or text boxes when it
        // runs.
        var ecran = _ecranVu;
        var titre = TitreEcran.Text;
        var phrase = PhraseEcran.Text;
        // Nothing is sent when the text already matches the stored value.
        if (sender == TitreEcran && titre != TitreDe(_reglageur.Etat.Reglages, ecran))
        {
            // A null for the other text keeps its stored value.
            _reglageur.Modifier(r => FixerLeTexte(r, ecran, titre, null));
        }
        else if (sender == PhraseEcran && phrase != PhraseDe(_reglageur.Etat.Reglages, ecran))
        {
            _reglageur.Modifier(r => FixerLeTexte(r, ecran, null, phrase));
        }
    }

    private void Bloc_Click(object sender, RoutedEventArgs e)
    {
        if (_pose || sender is not CheckBox { Tag: string bloc } interrupteur)
        {
            return;
        }

        var oui = interrupteur.IsChecked == true;
        _reglageur?.Modifier(r => EcrireLeBloc(r, bloc, oui));
    }

    /// <summary>
    /// Any screen other than "bientot" or "pause" reads the end screen here. FondDe falls back to
    /// the game background instead.
    /// </summary>
    private static string TitreDe(ReglagesEcran r, string ecran) => ecran switch
    {
        "bientot" => r.BientotTitre,
        "pause" => r.PauseTitre,
        _ => r.FinTitre,
    };

    private static string PhraseDe(ReglagesEcran r, string ecran) => ecran switch
    {
        "bientot" => r.BientotPhrase,
        "pause" => r.PausePhrase,
        _ => r.FinPhrase,
    };

    /// <summary>Pose le titre et/ou la phrase de l'écran nommé ; <c>null</c> garde la valeur en place.</summary>
    private static void FixerLeTexte(ReglagesEcran r, string ecran, string? titre, string? phrase)
    {
        switch (ecran)
        {
            case "bientot":
                r.BientotTitre = titre ?? r.BientotTitre;
                r.BientotPhrase = phrase ?? r.BientotPhrase;
                break;
            case "pause":
                r.PauseTitre = titre ?? r.PauseTitre;
                r.PausePhrase = phrase ?? r.PausePhrase;
                break;
            default:
                r.FinTitre = titre ?? r.FinTitre;
                r.FinPhrase = phrase ?? r.FinPhrase;
                break;
        }
    }

    /// <summary>
    /// The tags come from BlocsDesEcrans and must match these names. An unknown tag reads as false,
    /// and EcrireLeBloc ignores it.
    /// </summary>
    private static bool LireLeBloc(ReglagesEcran r, string bloc) => bloc switch
    {
        "BientotCompte" => r.BientotCompte,
        "BientotAtouts" => r.BientotAtouts,
        "BientotPalier" => r.BientotPalier,
        "BientotCode" => r.BientotCode,
        "BientotChat" => r.BientotChat,
        "PauseLogo" => r.PauseLogo,
        "PauseCacheWebcam" => r.PauseCacheWebcam,
        "BilanNiveaux" => r.BilanNiveaux,
        "BilanBoss" => r.BilanBoss,
        "BilanTeam" => r.BilanTeam,
        "FinCompteurs" => r.FinCompteurs,
        "FinPalier" => r.FinPalier,
        "FinCode" => r.FinCode,
        _ => false,
    };

    private static void EcrireLeBloc(ReglagesEcran r, string bloc, bool oui)
    {
        switch (bloc)
        {
            case "BientotCompte":
                r.BientotCompte = oui;
                break;
            case "BientotAtouts":
                r.BientotAtouts = oui;
                break;
            case "BientotPalier":
                r.BientotPalier = oui;
                break;
            case "BientotCode":
                r.BientotCode = oui;
                break;
            case "BientotChat":
                r.BientotChat = oui;
                break;
            case "PauseLogo":
                r.PauseLogo = oui;
                break;
            case "PauseCacheWebcam":
                r.PauseCacheWebcam = oui;
                break;
            case "BilanNiveaux":
                r.BilanNiveaux = oui;
                break;
            case "BilanBoss":
                r.BilanBoss = oui;
                break;
            case "BilanTeam":
                r.BilanTeam = oui;
                break;
            case "FinCompteurs":
                r.FinCompteurs = oui;
                break;
            case "FinPalier":
                r.FinPalier = oui;
                break;
            case "FinCode":
                r.FinCode = oui;
                break;
        }
    }

    /// <summary>
    /// L'adresse sans son jeton, pour qu'elle puisse rester à l'écran pendant un direct :
    /// seul <c>Copier_Click</c> prend l'adresse complète.
    /// </summary>
    private static string Masquer(string? adresse)
    {
        if (string.IsNullOrEmpty(adresse))
        {
            return string.Empty;
        }

        // Le début, pas la fin : c'est le lien publié que le streamer reconnaît.
        var sansSchema = adresse.Replace("https://", "", StringComparison.OrdinalIgnoreCase);
        // Everything after the last slash is replaced by a fixed run of 12 dots, so the token's
        // length never shows. For example "host/stream/TOKEN" becomes "host/stream/●●●●●●●●●●●●".
        // With no slash at all, only the dots remain.
        var coupure = sansSchema.LastIndexOf('/');
        return coupure >= 0 ? sansSchema[..(coupure + 1)] + new string('●', 12) : new string('●', 12);
    }

    // ------------------------------------------------------------------ boutons

    private void Disposition_Click(object sender, RoutedEventArgs e)
    {
        if (!_pose && sender is ToggleButton { Tag: string disposition })
        {
            _reglageur?.Modifier(r => r.Disposition = disposition);
        }

        // A toggle button flips itself on click. Poser re-derives every IsChecked from the state,
        // so clicking the active choice doesn't leave it unchecked. The same applies to the
        // corner, shape, size and screen buttons.
        Poser();
    }

    private void Element_Click(object sender, RoutedEventArgs e)
    {
        if (_pose || sender is not CheckBox { Tag: string element } interrupteur)
        {
            return;
        }

        var oui = interrupteur.IsChecked == true;
        _reglageur?.Modifier(r =>
        {
            switch (element)
            {
                case "webcam":
                    r.Webcam = oui;
                    break;
                case "palier":
                    r.Palier = oui;
                    break;
                case "logo":
                    r.Logo = oui;
                    break;
                case "rl":
                    r.LogoDuServeur = oui;
                    break;
                case "bandeau":
                    r.Bandeau = oui;
                    break;
            }
        });
    }

    private void Coin_Click(object sender, RoutedEventArgs e)
    {
        if (!_pose && sender is ToggleButton { Tag: string coin })
        {
            _reglageur?.Modifier(r => r.LogoCoin = coin);
        }

        Poser();
    }

    private void Forme_Click(object sender, RoutedEventArgs e)
    {
        if (!_pose && sender is ToggleButton { Tag: string forme })
        {
            _reglageur?.Modifier(r => r.LogoForme = forme);
        }

        Poser();
    }

    private void Taille_Click(object sender, RoutedEventArgs e)
    {
        if (!_pose && sender is ToggleButton { Tag: string taille })
        {
            _reglageur?.Modifier(r => r.LogoTaille = taille);
        }

        Poser();
    }

    private void Liseret_Click(object sender, RoutedEventArgs e)
    {
        if (!_pose)
        {
            // By the time Click runs, IsChecked already holds the new value.
            _reglageur?.Modifier(r => r.Liseret = Liseret.IsChecked == true);
        }
    }

    private async void Copier_Click(object sender, RoutedEventArgs e)
    {
        var adresse = _reglageur?.Etat?.Adresse;
        if (string.IsNullOrEmpty(adresse))
        {
            return;
        }

        try
        {
            // The clipboard can throw when another process holds it. That case is logged and the
            // label stays unchanged.
            Clipboard.SetText(adresse);
        }
        catch (Exception ex)
        {
            Log.Warn($"Lien de l'écran de stream non copié : {ex.Message}");
            return;
        }

        CopierBouton.Content = Loc.T("ecran.copie");
        // After 1.5 s the button goes back to its usual label.
        await Task.Delay(TimeSpan.FromSeconds(1.5));
        CopierBouton.Content = Loc.T("ecran.copier");
    }

    private async void Nouveau_Click(object sender, RoutedEventArgs e)
    {
        if (_reglageur is null)
        {
            return;
        }

        // Disabled for the duration of the request, so only one new address is asked for at a
        // time. The result clears or shows the error.
        NouveauBouton.IsEnabled = false;
        try
        {
            MontrerErreur(await _reglageur.NouvelleAdresseAsync());
        }
        finally
        {
            NouveauBouton.IsEnabled = true;
        }
    }

    private void MontrerErreur(string? cle)
    {
        Erreur.Text = cle is null ? string.Empty : Loc.T(cle);
        Erreur.Visibility = cle is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ZoneApercu_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        AjusterLApercu(Racine, ZoneApercu, CadreApercu, HoteApercu, ReglagesMin);
    }

    // ---------------------------------------------------------------- aperçu

    /// <summary>
    /// Le même <c>/stream/&lt;jeton&gt;</c> que le navigateur du streamer, dans un WebView2, avec
    /// <c>?apercu</c> en plus — jamais dans l'URL publié. On ne navigue que si la page a changé.
    /// </summary>
    private async Task OuvrirLApercuAsync()
    {
        var adresse = _reglageur?.Etat?.Adresse;
        if (string.IsNullOrEmpty(adresse) || !IsVisible)
        {
            return;
        }

        // In mock mode the preview never navigates. Only a message is shown.
        if (_reglageur!.Maquette)
        {
            ApercuMessage.Text = Loc.T("ecran.apercu.maquette");
            return;
        }

        // En section Écrans, l'aperçu montre l'écran choisi.
        var page = adresse + (_sectionEcrans ? $"?apercu&voir={_ecranVu}" : "?apercu");
        // No new navigation when the page, query included, is the one already shown. This is why
        // Poser can call this on every change without reloading the preview.
        if (_adresseAffichee == page && _apercu is not null)
        {
            return;
        }

        // All callers await one shared creation task, so two quick calls never build two browsers.
        // It is cleared only after a failure, and only if no newer attempt has replaced it, so the
        // next call starts a fresh try. A successful task stays and is reused.
        var preparation = _preparation ??= PreparerLApercuAsync();
        var pret = await preparation;
        if (!pret && _preparation == preparation)
        {
            _preparation = null;
        }

        if (!pret || _apercu?.CoreWebView2 is null)
        {
            ApercuMessage.Text = Loc.T("ecran.apercu.indispo");
            return;
        }

        _adresseAffichee = page;
        _apercu.CoreWebView2.Navigate(page);
    }

    /// <summary>Crée le navigateur de l'aperçu une fois ; en cas d'échec, <c>false</c> sans exception.</summary>
    private async Task<bool> PreparerLApercuAsync()
    {
        // The browser already exists, so nothing is created again.
        if (_apercu?.CoreWebView2 is not null)
        {
            return true;
        }

        try
        {
            var environnement = await WebViewEnvironment.ObtenirAsync();
            if (environnement is null)
            {
                return false;
            }

            // Un fond sombre tant que la page n'est pas peinte.
            var vue = new Microsoft.Web.WebView2.Wpf.WebView2
            {
                DefaultBackgroundColor = System.Drawing.Color.FromArgb(1, 6, 26),
            };

            HoteApercu.Children.Add(vue);

            // Le démarrage est borné : passé le délai, le contrôle est retiré.
            var demarrage = vue.EnsureCoreWebView2Async(environnement);
            // Bounded start: if the browser hasn't started within AttenteNavigateur (15 s), the
            // control is taken out of the host and disposed, and the preparation reports false.
            if (await Task.WhenAny(demarrage, Task.Delay(AttenteNavigateur)) != demarrage)
            {
                Log.Warn($"Aperçu de l'écran de stream : le navigateur n'a pas démarré en {AttenteNavigateur.TotalSeconds:0} s.");
                // On timeout the start task is left running and is never awaited.
                HoteApercu.Children.Remove(vue);
                vue.Dispose();
                return false;
            }

            // The task has already finished here. Awaiting it rethrows a start failure, which the
            // catch below turns into false.
            await demarrage; // fait remonter une éventuelle exception du démarrage

            // L'aperçu reste sur l'écran du streamer : ni nouvelle fenêtre, ni navigation ailleurs.
            vue.CoreWebView2.NewWindowRequested += (_, args) => args.Handled = true;
            // Only navigations to the same host as the state's address, with a path under
            // /stream/, go through. If the state has no valid absolute address, every navigation
            // is cancelled.
            vue.CoreWebView2.NavigationStarting += (_, args) =>
            {
                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var cible)
                    && Uri.TryCreate(_reglageur?.Etat?.Adresse, UriKind.Absolute, out var ecran)
                    && cible.Host == ecran.Host
                    && cible.AbsolutePath.StartsWith("/stream/", StringComparison.Ordinal))
                {
                    return;
                }

                args.Cancel = true;
            };

            // No context menu, developer tools or zoom in the preview.
            vue.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            vue.CoreWebView2.Settings.AreDevToolsEnabled = false;
            vue.CoreWebView2.Settings.IsZoomControlEnabled = false;

            _apercu = vue;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Aperçu de l'écran de stream indisponible : {ex.Message}");
            return false;
        }
    }

    // ----------------------------------------------------- aides (info-bulles)

    /// <summary>Chaque bouton du panneau a son explication en info-bulle.</summary>
    private void PoserLesAides()
    {
        Aide(AideApercu, "ecran.apercu.aide");
        Aide(AideLien, "ecran.lien.aide");
        Aide(CopierBouton, "ecran.lien.aide");
        Aide(NouveauBouton, "ecran.nouveau.aide");

        Aide(DispoGrandChat, "ecran.dispo.grand-chat.aide");
        Aide(DispoColonnes, "ecran.dispo.colonnes.aide");
        Aide(DispoDiscussion, "ecran.dispo.discussion.aide");

        Aide(AideWebcam, "ecran.el.webcam.aide");
        Aide(AidePalier, "ecran.el.palier.aide");
        Aide(AideLogo, "ecran.el.logo.aide");
        Aide(AideRl, "ecran.el.rl.aide");
        Aide(AideBandeau, "ecran.el.bandeau.aide");

        Aide(AideLiseret, "ecran.logo.liseret.aide");
        Aide(CoinHautGauche, "ecran.coin.haut-gauche");
        Aide(CoinHautDroite, "ecran.coin.haut-droite");
        Aide(CoinBasGauche, "ecran.coin.bas-gauche");
        Aide(CoinBasDroite, "ecran.coin.bas-droite");

        Aide(AideFond, "ecran.fond.aide");
        Aide(AideFondEcran, "ecran.fond.ecran.aide");
        Aide(ImageJeu, "ecran.fond.envoyer.aide");
        Aide(ImageEcran, "ecran.fond.envoyer.aide");

        Aide(AideEcranChoisi, "ecran.ecran.aide");
        Aide(VoirBientot, "regie.bientot.aide");
        Aide(VoirPause, "regie.pause.aide");
        Aide(VoirFin, "regie.fin.aide");
        Aide(AideTextes, "ecran.textes.aide");
        Aide(AideBlocs, "ecran.blocs.aide");
    }

    internal static void Aide(FrameworkElement element, string cle)
    {
        element.ToolTip = new TextBlock { Text = Loc.T(cle), MaxWidth = 300, TextWrapping = TextWrapping.Wrap, LineHeight = 17 };
        // The tooltip stays up for 20,000 ms, that is 20 s.
        ToolTipService.SetShowDuration(element, 20000);
    }

    /// <summary>
    /// L'aperçu en 16:9, aussi grand que le permettent la hauteur de sa zone et la largeur
    /// laissée par les réglages ; la première colonne prend sa largeur, cadre compris.
    /// </summary>
    internal static void AjusterLApercu(Grid racine, FrameworkElement zone, Border cadre, FrameworkElement hote, double reglagesMin)
    {
        double epaisseurLargeur = cadre.Padding.Left + cadre.Padding.Right + cadre.BorderThickness.Left + cadre.BorderThickness.Right;
        double epaisseurHauteur = cadre.Padding.Top + cadre.Padding.Bottom + cadre.BorderThickness.Top + cadre.BorderThickness.Bottom;

        // Les colonnes de largeur fixe après celle de l'aperçu.
        double largeurColonnesFixes = racine.ColumnDefinitions.Skip(1).Sum(c => c.Width.IsAbsolute ? c.Width.Value : 0);
        // Width is the smaller of two limits. One is what the zone's height allows at 16:9; the
        // other is what remains after the fixed columns, reglagesMin and the frame. For example, a
        // 500 px zone with a 10 px vertical frame gives 490 × 16 / 9 ≈ 871.1. A 1400 px root with
        // no fixed columns and a 10 px horizontal frame gives 1400 − 330 − 10 = 1060. Floor(871.1)
        // = 871.
        double largeur = Math.Floor(Math.Min(
            (zone.ActualHeight - epaisseurHauteur) * 16.0 / 9,

            // Pas plus large que ce que laissent la vue et les réglages.
            racine.ActualWidth - largeurColonnesFixes - reglagesMin - epaisseurLargeur));
        // If there is no room, the previous sizes stay as they are.
        if (largeur <= 0)
        {
            return;
        }

        hote.Width = largeur;
        // For example, 871 × 9 / 16 = 489.9375, which floors to 489.
        hote.Height = Math.Floor(largeur * 9 / 16);

        // La colonne de l'aperçu prend sa largeur, cadre compris.
        var cible = new GridLength(largeur + epaisseurLargeur);
        if (racine.ColumnDefinitions[0].Width != cible)
        {
            racine.ColumnDefinitions[0].Width = cible;
        }
    }

    /// <summary>Un état d'exemple, pour la maquette du panneau.</summary>
    public static EcranStream EtatDeMaquette() => new()
    {
        Reglages = new()
        {
            Objectif = "Niveau 100 avec le Cra",
            ProchainLive = "Lundi 9 h",
            HeureBientot = "21:00",
            JoursDeLive = "1245",
            PlagesDeLive = "09:00-11:00,13:30-16:00",
        },
        Affiche = "jeu",
        Adresse = Marque.Actuelle.UrlSite + "/stream/abcdefghjkmnpqrstuvwxyz2",
    };
}
