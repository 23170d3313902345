/*
 * Shows a streamer's space as the server sends it: a referral link, three counters, reward tiers,
 * a weekly currency budget with code creation, and two lists of codes. ShowAsync fetches the state
 * through EarnService and hands it to Poser, which rebuilds every visual part from the held _etat.
 * Each action (logo upload, code creation, marking a code as given, deletion) calls the service
 * and then runs ShowAsync again, so the screen is always redrawn from a fresh state rather than
 * patched. Configurer must run before any service call: until it does, and whenever Simulation or
 * App.IsPreview is set, those calls return early. Cached bitmaps, frozen brushes and the logo HTTP
 * client are static, so every panel instance shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using GameLauncher.Core;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;

namespace GameLauncher.Ui
{
    /// <summary>
    /// Mon espace streamer : le lien à donner aux joueurs, les trois compteurs, les paliers et les
    /// codes. Rien n'est calculé ici, tout vient du serveur.
    /// </summary>
    public partial class StreamerPanel : UserControl
    {
        /// <summary>
        /// Null until Configurer runs; every service action checks it and returns early while it is
        /// null.
        /// </summary>
        private EarnService? _service;
        /// <summary>
        /// Read again at each use, so a changed site address takes effect on the next Lien read or
        /// the next logo load.
        /// </summary>
        private Func<string?>? _adresseDuSite;

        /// <summary>La fenêtre fait voir le panneau sans serveur joignable.</summary>
        public bool Simulation { get; set; }

        /// <summary>
        /// The last state passed to Poser. Lien, Retraduire, the week block and both code lists
        /// read it; it stays null until the first successful pose.
        /// </summary>
        private EspaceStreamerState? _etat;
        /// <summary>
        /// False lists the usable codes (Disponible or Donne); true lists every other state. Only
        /// Historique_Click flips it.
        /// </summary>
        private bool _historique;

        /// <summary>Le logo actuellement posé, pour ne pas le recharger à chaque retraduction.</summary>
        private string? _logoPose;

        /// <summary>
        /// Bitmaps keyed by pack URI with ordinal comparison, shared by every panel. Only
        /// successful loads are stored, so a failing URI is tried again on each request.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> Images = new(StringComparer.Ordinal);

        /// <summary>L'historique des codes Rainbow Credit, basculé à part de celui des autres codes.</summary>
        private bool _historiqueRc;

        /// <summary>
        /// 64 MiB, which is 67,108,864 bytes, compared with the file length before anything is
        /// read.
        /// </summary>
        private const long CapLogoOctets = 64L * 1024 * 1024;

        /// <summary>
        /// One client serves every logo download. A download that takes longer than 10 seconds ends
        /// in the catch of ChargerLeLogoAsync, and the initials stay.
        /// </summary>
        private static readonly System.Net.Http.HttpClient ClientDesLogos = new() { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Frozen by Gele so these static instances can be shared by every element. An alpha of 34
        /// out of 255 gives the tinted backgrounds about 13% opacity; 128 gives the border about
        /// 50%.
        /// </summary>
        private static readonly SolidColorBrush Vert = Gele(Color.FromRgb(52, 211, 153));
        private static readonly SolidColorBrush FondVert = Gele(Color.FromArgb(34, 52, 211, 153));
        private static readonly SolidColorBrush Rouge = Gele(Color.FromRgb(255, 138, 142));
        private static readonly SolidColorBrush OrClair = Gele(Color.FromRgb(240, 190, 110));
        private static readonly SolidColorBrush FondOr = Gele(Color.FromArgb(34, 240, 190, 110));
        private static readonly SolidColorBrush BordOr = Gele(Color.FromArgb(128, 240, 190, 110));

        /// <summary>
        /// Builds the XAML tree. No data is shown until Poser runs.
        /// </summary>
        public StreamerPanel() => InitializeComponent();

        /// <summary>Branche le panneau au serveur. <paramref name="adresseDuSite"/> doit rester la page et non l'API.</summary>
        public void Configurer(EarnService service, Func<string?> adresseDuSite)
        {
            // Only stores the references. Nothing is fetched until ShowAsync is called.
            _service = service;
            _adresseDuSite = adresseDuSite;
        }

        /// <summary>Le lien donné aux joueurs : celui qui recrute, pas celui qui crée des comptes.</summary>
        private string Lien => (_adresseDuSite?.Invoke() ?? string.Empty).TrimEnd('/') + "/r/" + _etat?.CodeParrainage!;

        /// <summary>Charge l'espace ; sans réponse et sans espace déjà posé, affiche l'indisponibilité.</summary>
        public async Task ShowAsync()
        {
            // In preview or simulation the panel shows only what Poser was given directly, and
            // this refresh does nothing.
            if (_service is null || App.IsPreview || Simulation) return;
            var espace = await _service.GetEspaceStreamerAsync();
            // A reply without a Streamer leaves any earlier state on screen. The unavailable
            // notice appears only if nothing has been posed yet.
            if (espace?.Streamer is { } etat) Poser(etat);
            else if (_etat is null) Indisponible.Visibility = Visibility.Visible;
        }

        /// <summary>Affiche l'espace. Sert à la fenêtre de prévisualisation, qui en a une réponse toute faite.</summary>
        public void Poser(EspaceStreamerState etat)
        {
            // Assigned first, because Lien, PoserLaSemaine and PoserLesCodes all read _etat rather
            // than the parameter.
            _etat = etat;
            Indisponible.Visibility = Visibility.Collapsed;
            Carte.Visibility = Visibility.Visible;

            NomTexte.Text = etat.Nom;
            SimulationPastille.Visibility = Simulation ? Visibility.Visible : Visibility.Collapsed;
            ChaineBouton.Content = "kick.com/" + etat.Chaine;
            PoserLeLogo(etat);
            // Lien trims a trailing slash from the site address so "/r/" is not doubled. The
            // scheme is removed only for display; the copy button still copies the full Lien.
            LienTexte.Text = Lien.Replace("https://", string.Empty).Replace("http://", string.Empty);

            // The counters are shown exactly as the server sends them. Amenes also drives the
            // progress text on the next tier.
            InscritsChiffre.Text = Formats.Nombre(etat.Filleuls);
            NiveauChiffre.Text = Formats.Nombre(etat.Amenes);
            MonnaieChiffre.Text = Formats.Nombre(etat.Monnaie);
            CarreInscrits.ToolTip = Loc.T("streamer.inscrits.aide");
            CarreNiveau.ToolTip = Loc.T("streamer.niveau30.aide");
            // The server's PourcentParrain is placed into the localized tooltip text.
            CarreMonnaie.ToolTip = Loc.F("streamer.rc.aide", etat.PourcentParrain);

            // Tiers are cleared and rebuilt on every pose, so a retranslation or a refresh never
            // duplicates cards.
            Paliers.Children.Clear();
            foreach (var palier in etat.Paliers) Paliers.Children.Add(Palier(palier, etat.Amenes));

            // The week comes before the codes. PoserLaSemaine clears any refusal shown earlier and
            // resets the amount box.
            PoserLaSemaine();
            PoserLesCodes();
        }

        /// <summary>
        /// Le logo du streamer : celui en attente de validation s'il y en a un, sinon l'approuvé.
        /// Les initiales restent tant que l'image n'est pas chargée.
        /// </summary>
        private void PoserLeLogo(EspaceStreamerState etat)
        {
            // The pending badge depends only on LogoAValider, even when the logo itself is not
            // rebuilt.
            LogoAValiderPastille.Visibility = etat.LogoAValider is null ? Visibility.Collapsed : Visibility.Visible;

            var logo = etat.LogoAValider ?? etat.Logo;
            // On the first pose with no logo, _logoPose and logo are both null, so the child count
            // is what forces the circle to be built.
            if (LogoStreamer.Children.Count > 0 && _logoPose == logo) return;   // Un rappel ne recharge pas.
            _logoPose = logo;

            // Children draw in the order they are added: background, initials, image, ring. The
            // ring therefore covers the edge of the image.
            LogoStreamer.Children.Clear();

            var fond = new Ellipse();
            fond.SetResourceReference(Shape.FillProperty, "BgElevated");
            LogoStreamer.Children.Add(fond);

            // The name is split on '-', ' ' and '_', and the first letter of the first two parts
            // is uppercased. For example, "dark_wolf-tv" gives "DW". RemoveEmptyEntries makes m[0]
            // always exist; an empty name gives no initials.
            var initiales = new TextBlock
            {
                Text = string.Concat(etat.Nom.Split(['-', ' ', '_'], StringSplitOptions.RemoveEmptyEntries)
                   .Select(m => char.ToUpperInvariant(m[0])).Take(2)),
                FontSize = 18, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            initiales.SetResourceReference(TextBlock.FontFamilyProperty, "FontTitre");
            initiales.SetResourceReference(TextBlock.ForegroundProperty, "Or");
            LogoStreamer.Children.Add(initiales);

            // L'anneau par-dessus le cercle : un cercle posé avec sa bordure cache la moitié du trait.
            var image = new Ellipse { Visibility = Visibility.Collapsed };
            // Stays collapsed until ChargerLeLogoAsync succeeds, so a failed download leaves the
            // initials visible.
            LogoStreamer.Children.Add(image);
            var anneau = new Ellipse { StrokeThickness = 2.5 };
            anneau.SetResourceReference(Shape.StrokeProperty, "Or");
            LogoStreamer.Children.Add(anneau);

            // Not awaited; the method catches its own failures. If the logo changes meanwhile, a
            // late download fills an ellipse that has already been removed from the tree, so it
            // never reaches the screen.
            _ = ChargerLeLogoAsync(image, initiales, logo);
        }

        /// <summary>
        /// Envoi d'un nouveau logo. L'image est préparée ici avant l'envoi :
        /// ce qui ne se prépare pas n'arrive pas jusqu'au serveur.
        /// </summary>
        private async void ChangerLogo_Click(object sender, RoutedEventArgs e)
        {
            // The same guards as ShowAsync. In preview or simulation no file is even asked for.
            if (_service is null || App.IsPreview || Simulation) return;

            // The localized label is followed by the pattern, which gives the dialog its
            // "label|patterns" pair.
            var choix = new OpenFileDialog
            {
                Filter = Loc.T("streamer.logo.filtre") + "|*.png;*.jpg;*.jpeg",
                Multiselect = false,
            };
            // The dialog is owned by this control's window. Cancelling or closing it ends the
            // upload without a message.
            if (choix.ShowDialog(Window.GetWindow(this)) != true) return;

            byte[] octets;
            try
            {
                // La taille avant la lecture : un fichier trop lourd n'est pas chargé en mémoire.
                if (new FileInfo(choix.FileName).Length > CapLogoOctets) { MontrerLErreurDuLogo("streamer.logo.err.lourd"); return; }
                // This point is reached only when the size check passed. A missing or locked file
                // throws here and lands in the catch below.
                octets = await File.ReadAllBytesAsync(choix.FileName);
            }
            catch (Exception ex)
            {
                // Every read failure is shown to the user as a format error; only the log keeps
                // the reason.
                Log.Warn("Logo de l'espace streamer illisible sur le disque : " + ex.Message);
                MontrerLErreurDuLogo("streamer.logo.err.format");
                return;
            }

            // The button stays disabled through preparation and upload so a second click cannot
            // send twice. The finally block re-enables it on every path, including the early
            // returns and exceptions.
            ChangerLogoBouton.IsEnabled = false;
            try
            {
                // Preparer runs on the thread pool to keep the UI responsive. A null result means
                // the bytes could not be prepared, and nothing is sent.
                var image = await Task.Run(() => LogoDuStreamer.Preparer(octets));
                if (image is null) { MontrerLErreurDuLogo("streamer.logo.err.format"); return; }
                var (donnees, type) = image.Value;

                // The service returns null on success or a localization key. Passing null to
                // MontrerLErreurDuLogo also hides an earlier error.
                var erreur = await _service.EnvoyerLogoStreamerAsync(donnees, type);
                MontrerLErreurDuLogo(erreur);
                // The refresh brings back the pending logo, so both the badge and the new image
                // appear.
                if (erreur is null) await ShowAsync();
            }
            finally
            {
                ChangerLogoBouton.IsEnabled = true;
            }
        }

        /// <summary>
        /// A null key hides the message and empties its text. Any other key is translated through
        /// Loc.T.
        /// </summary>
        private void MontrerLErreurDuLogo(string? cle)
        {
            LogoErreur.Text = cle is null ? string.Empty : Loc.T(cle);
            LogoErreur.Visibility = cle is null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Charge le logo du serveur. En cas d'échec, les initiales restent : c'est prévu.</summary>
        private async Task ChargerLeLogoAsync(Ellipse cible, TextBlock initiales, string? logo)
        {
            // Only server-relative paths starting with '/' are fetched. Empty or absolute values
            // return at once, and the initials stay.
            if (string.IsNullOrWhiteSpace(logo) || !logo.StartsWith('/')) return;
            var origine = _adresseDuSite?.Invoke();
            if (origine is null or { Length: 0 } || !origine.StartsWith("https://", StringComparison.Ordinal)) return;

            try
            {
                // The origin loses its trailing slash and the path starts with one, so exactly one
                // slash joins them.
                var octets = await ClientDesLogos.GetByteArrayAsync(origine.TrimEnd('/') + logo);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream inside EndInit, so the MemoryStream is not
                // needed afterwards. DecodePixelWidth decodes to 160 pixels wide, and the height
                // follows the aspect ratio.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 160;
                image.StreamSource = new MemoryStream(octets);
                image.EndInit();
                // Frozen so the bitmap cannot change once it is shown and can be shared safely.
                image.Freeze();

                // The await resumed on the dispatcher context that Poser started from, which is
                // what lets these UI elements be changed here.
                cible.Fill = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                cible.Visibility = Visibility.Visible;
                initiales.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // Network, HTTP and decoding failures all end here. The image stays collapsed and
                // the initials stay.
                Log.Warn("Logo de l'espace streamer illisible : " + ex.Message);
            }
        }

        /// <summary>
        /// Le budget de la semaine et la case du montant, ou le message de fin quand il ne reste plus
        /// assez pour un code. L'affichage, lui, ne fait aucun calcul.
        /// </summary>
        private void PoserLaSemaine()
        {
            // Without a week the whole block is hidden and the amount controls are left as they
            // were.
            if (_etat?.Semaine is not { } semaine) { SemaineBloc.Visibility = Visibility.Collapsed; return; }
            SemaineBloc.Visibility = Visibility.Visible;

            SemaineReste.Text = Formats.Nombre(semaine.Reste);
            SemaineSur.Text = Loc.F("streamer.semaine.sur", Formats.Nombre(semaine.Budget));
            // Star widths split the bar in proportion. With Reste 300 and Budget 1000, the columns
            // are 300* and 700*, so 30% is filled. Math.Max matters because GridLength rejects
            // negative values.
            SemaineBarre.ColumnDefinitions[0].Width = new GridLength(Math.Max(0, semaine.Reste), GridUnitType.Star);
            SemaineBarre.ColumnDefinitions[1].Width = new GridLength(Math.Max(0, semaine.Budget - semaine.Reste), GridUnitType.Star);

            // Sufficient means at least Minimum is left. For example, Reste 80 with Minimum 100
            // shows the end message and dims the coin.
            var budgetSuffisant = semaine.Reste >= semaine.Minimum;
            SemaineCreation.Visibility = budgetSuffisant ? Visibility.Visible : Visibility.Collapsed;
            SemaineFini.Visibility = budgetSuffisant ? Visibility.Collapsed : Visibility.Visible;
            SemainePiece.Opacity = budgetSuffisant ? 1 : 0.45;

            // Clears a stale refusal from an earlier attempt so the balance shows again.
            Erreur(null);
            // The default amount is 500, or what is left if that is smaller, and PoserLeMontant
            // then snaps it to the step. With Reste 320, Pas 50 and Minimum 100, this gives
            // min(500, 320) = 320, which becomes 300.
            if (budgetSuffisant) PoserLeMontant(Math.Min(500, semaine.Reste));
        }

        /// <summary>Pose un montant ramené au pas, entre le minimum et ce qui reste.</summary>
        private void PoserLeMontant(int montant)
        {
            if (_etat?.Semaine is not { } semaine) return;
            // Integer division rounds down to a multiple of Pas, so Reste 320 with Pas 50 gives
            // 300. Pas must be positive, because the code divides by it.
            var placable = semaine.Reste / semaine.Pas * semaine.Pas;      // Ce que les paliers disent, et pas plus que ce qui reste.
            // The amount is rounded down to the step and then kept between Minimum and the
            // placeable amount. Max(Minimum, placable) keeps Math.Clamp from getting a lower bound
            // above its upper bound. Tracing Avancer(1) from 300 with Pas 50 and Reste 320: 350 is
            // clamped back to 300. Stepping down from 100 gives 50, which is clamped up to 100.
            montant = Math.Clamp(montant / semaine.Pas * semaine.Pas, semaine.Minimum, Math.Max(semaine.Minimum, placable));
            // Invariant formatting writes plain digits with no group separators, which is what
            // MontantSaisi can parse back.
            SemaineMontant.Text = montant.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The caret moves to the end so typing continues after the new value.
            SemaineMontant.CaretIndex = SemaineMontant.Text.Length;
        }

        /// <summary>
        /// NumberStyles.None accepts digits only: no sign, no inner spaces, no separators. Trim
        /// handles the outer spaces. An empty box or a value beyond int returns false.
        /// </summary>
        private bool MontantSaisi(out int montant) =>
            int.TryParse(SemaineMontant.Text.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out montant);

        /// <summary>Texte de refus d'un montant, ou <see langword="null"/> s'il est bon.</summary>
        private string? RefusDuMontant(int montant, SemaineStreamer semaine) =>
            montant < semaine.Minimum || montant % semaine.Pas != 0
                ? TexteDuRefus("streamer.creer.err.montant")
                : montant > semaine.Reste ? TexteDuRefus("streamer.creer.err.budget") : null;

        /// <summary>Le texte d'un refus dans la langue du launcher : l'anglais du serveur ne parle qu'au site.</summary>
        private string TexteDuRefus(string cle)
        {
            // Server refusal keys also come through here. The two known keys get their numbers
            // from the current week; any other key, or a missing week, is translated without
            // parameters.
            var semaine = _etat?.Semaine;
            return semaine is null
                ? Loc.T(cle)
                : cle switch
                {
                    "streamer.creer.err.montant" => Loc.F(cle, Formats.Nombre(semaine.Minimum), Formats.Nombre(semaine.Pas)),
                    "streamer.creer.err.budget" => Loc.F(cle, Formats.Nombre(semaine.Reste)),
                    _ => Loc.T(cle),
                };
        }

        /// <summary>
        /// Both buttons share Avancer, which steps one Pas from the value typed in the box.
        /// </summary>
        private void Moins_Click(object sender, RoutedEventArgs e) => Avancer(-1);
        private void Plus_Click(object sender, RoutedEventArgs e) => Avancer(1);

        private void Avancer(int sens)
        {
            if (_etat?.Semaine is not { } semaine) return;
            // If the box cannot be parsed (for example, it is empty), stepping starts from
            // Minimum. So Plus on an empty box gives Minimum plus Pas, clamped as usual.
            PoserLeMontant((MontantSaisi(out var courant) ? courant : semaine.Minimum) + sens * semaine.Pas);
        }

        /// <summary>Seuls les chiffres entrent dans la case du montant.</summary>
        private void SemaineMontant_PreviewTextInput(object sender, TextCompositionEventArgs e) =>
            e.Handled = !e.Text.All(char.IsAsciiDigit);

        /// <summary>
        /// Any edit hides the refusal and brings the balance back. Validation waits until creation.
        /// </summary>
        private void SemaineMontant_TextChanged(object sender, TextChangedEventArgs e) => Erreur(null);

        private void SemaineMontant_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter creates the code, and Up and Down step the amount. Other keys are left
            // unhandled and reach the box normally.
            switch (e.Key)
            {
                // The key event is passed on as the click's RoutedEventArgs, so Enter runs exactly
                // the button's path.
                case Key.Enter: CreerCode_Click(sender, e); e.Handled = true; break;
                case Key.Up: Avancer(1); e.Handled = true; break;
                case Key.Down: Avancer(-1); e.Handled = true; break;
            }
        }

        private async void CreerCode_Click(object sender, RoutedEventArgs e)
        {
            if (_etat?.Semaine is not { } semaine || _service is null || App.IsPreview || Simulation) return;

            // Order of checks: unparsable text, below Minimum or not a multiple of Pas gives the
            // amount message; above Reste gives the budget message. With Minimum 100, Pas 50 and
            // Reste 300: 120 is refused on amount, 350 on budget, and 250 passes.
            var refus = MontantSaisi(out var montant) ? RefusDuMontant(montant, semaine) : TexteDuRefus("streamer.creer.err.montant");
            if (refus is not null) { Erreur(refus); return; }

            // Disabled during the request so one amount is not sent twice. The finally block
            // re-enables it even after a refusal.
            SemaineCreer.IsEnabled = false;
            try
            {
                var erreur = await _service.CreerCodeMonnaieAsync(montant);
                // A server refusal is a key, translated with the week's numbers. The typed amount
                // stays in the box so it can be corrected.
                if (erreur is not null) { Erreur(TexteDuRefus(erreur)); return; }
                // The refresh redraws the week with the new Reste. PoserLaSemaine then resets the
                // box to its default amount.
                await ShowAsync();
            }
            finally
            {
                SemaineCreer.IsEnabled = true;
            }
        }

        private void Erreur(string? refus)
        {
            // An empty string hides the message just like null does, though the text is still set.
            var deRefus = !string.IsNullOrEmpty(refus);
            SemaineErreur.Text = refus ?? string.Empty;
            SemaineErreur.ToolTip = refus;
            SemaineErreur.Visibility = deRefus ? Visibility.Visible : Visibility.Collapsed;
            SemaineSolde.Visibility = deRefus ? Visibility.Collapsed : Visibility.Visible;     // Le refus a la place du solde.
        }

        /// <summary>Remet tout dans la langue voulue. Le serveur ne connaît pas la langue de ses paliers.</summary>
        public void Retraduire()
        {
            // Re-posing rebuilds every translated text. The logo is not downloaded again because
            // _logoPose still matches.
            if (_etat is not null) Poser(_etat);
        }

        /// <summary>Un palier : le coffre, sa quantité, et ce qu'il faut de joueurs pour l'obtenir.</summary>
        private static Border Palier(PalierStreamer palier, int joueurs)
        {
            // The tier image uses the 54-pixel size, so its quantity label uses the larger font.
            var coffre = IconeCoffre(palier.Coffre, palier.Quantite, taille: 54);
            coffre.HorizontalAlignment = HorizontalAlignment.Center;

            string texte;
            Brush couleur;
            // Atteint is checked first, so a tier flagged both reached and next is drawn as
            // reached.
            if (palier.Atteint)
            {
                texte = "✓  " + Formats.Nombre(palier.Seuil);
                couleur = OrClair;
            }
            else if (palier.Prochain)
            {
                // Only the next tier shows progress: 12 players toward a threshold of 30 reads "12
                // / 30".
                texte = Formats.Nombre(joueurs) + " / " + Formats.Nombre(palier.Seuil);
                // FindResource reads the brush once and throws if the key is missing. A theme
                // change does not update this text until the next pose.
                couleur = (Brush)Application.Current.FindResource("TextStrong");
            }
            else
            {
                texte = Formats.Nombre(palier.Seuil);
                couleur = (Brush)Application.Current.FindResource("TextFaint");
            }

            var pile = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            pile.Children.Add(coffre);
            pile.Children.Add(new TextBlock
            {
                Text = texte, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = couleur,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap,
                Typography = { NumeralAlignment = FontNumeralAlignment.Tabular },
            });

            var nom = NomCoffre(palier.Coffre, palier.Quantite);
            var carte = new Border
            {
                Height = 94,
                Margin = new Thickness(0, 0, 8, 0),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Child = pile,
                ToolTip = Loc.F("streamer.palier.aide", nom, Formats.Nombre(palier.Seuil)),
            };
            // The tier tooltip appears after 200 ms instead of the default delay.
            ToolTipService.SetInitialShowDelay(carte, 200);
            if (palier.Atteint)
            {
                // Reached tiers use the frozen static brushes. The other two states use resource
                // references, which follow theme changes.
                carte.Background = FondOr;
                carte.BorderBrush = BordOr;
            }
            else if (palier.Prochain)
            {
                carte.SetResourceReference(Border.BackgroundProperty, "BgElevated");
                carte.SetResourceReference(Border.BorderBrushProperty, "Accent");
            }
            else
            {
                carte.SetResourceReference(Border.BackgroundProperty, "BgSubtle");
                carte.SetResourceReference(Border.BorderBrushProperty, "Stroke");
                // Index 0 is the chest image because IconeCoffre always adds it before the count.
                coffre.Children[0].Opacity = 0.45;     // Le coffre, pas le compteur en dessous : il doit rester lisible.
            }
            return carte;
        }

        /// <summary>Le coffre ; par-dessus, son nombre s'il en porte plusieurs.</summary>
        private static Grid IconeCoffre(string cle, int quantite, double taille)
        {
            // The grid is square, so the image and its overlay share one cell.
            var grille = new Grid { Width = taille, Height = taille };
            // Charger can return null, which leaves an empty image rather than an exception.
            var image = new Image
            {
                Source = Charger($"pack://application:,,,/Ui/Assets/Streamer/{cle}.png"),
                Width = taille, Height = taille,
            };
            // Fant scaling smooths the image when it is drawn smaller than its source.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
            grille.Children.Add(image);

            // The "×n" label appears only for more than one item. It uses 13 pt on tiles over 40
            // pixels (tiers, 54) and 11 pt on smaller ones (code rows, 38).
            if (quantite > 1)
            {
                var case_ = Surimpression("×" + quantite, taille > 40 ? 13 : 11, Brushes.White);
                case_.HorizontalAlignment = HorizontalAlignment.Right;
                grille.Children.Add(case_);
            }
            return grille;
        }

        /// <summary>Texte gras avec son ombre : lisible même sur une icône claire.</summary>
        private static TextBlock Surimpression(string texte, double taille, Brush couleur)
        {
            // With ShadowDepth 0 the shadow is a halo around the glyphs rather than an offset
            // copy.
            var bloc = new TextBlock
            {
                Text = texte, FontSize = taille, FontWeight = FontWeights.ExtraBold, Foreground = couleur,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, TextWrapping = TextWrapping.Wrap,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 0, Opacity = 1 },
            };
            bloc.SetResourceReference(TextBlock.FontFamilyProperty, "FontDisplay");
            return bloc;
        }

        /// <summary>Une image des ressources du launcher (un Content avec un chemin relatif casse au déploiement).</summary>
        private static BitmapImage? Charger(string uri)
        {
            // A cache hit returns the same frozen bitmap, so rows built later do no new decoding.
            if (Images.TryGetValue(uri, out var deja)) return deja;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(uri, UriKind.Absolute);
                // OnLoad decodes at once instead of reading the source later, and freezing lets
                // one bitmap serve every element.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                // Only successful loads are stored; failures return null each time and are logged
                // each time.
                Images[uri] = image;
                return image;
            }
            catch (Exception ex)
            {
                Log.Warn($"Image de l'espace streamer illisible ({uri}) : {ex.Message}");
                return null;
            }
        }

        /// <summary>Un pinceau figé, partagé par toutes les lignes.</summary>
        private static SolidColorBrush Gele(Color couleur)
        {
            // Freezing makes the brush read-only, which is what allows the static fields to be
            // shared safely.
            var pinceau = new SolidColorBrush(couleur);
            pinceau.Freeze();
            return pinceau;
        }

        private void Historique_Click(object sender, RoutedEventArgs e)
        {
            // Flips only the non-currency list. The currency block is redrawn too, but it keeps
            // its own mode.
            _historique = !_historique;
            PoserLesCodes();
        }

        /// <summary>Les codes hors monnaie, disponibles ou passés selon l'onglet, puis ceux de la semaine.</summary>
        private void PoserLesCodes()
        {
            // With no state posed yet there is nothing to list, and both lists stay as they are.
            if (_etat is null) return;

            CodesTitre.Text = Loc.T(_historique ? "streamer.historique.titre" : "streamer.codes");
            HistoriqueBouton.Content = Loc.T(_historique ? "streamer.disponibles" : "streamer.historique") + "  ›";

            // Currency codes are excluded here. A code goes to the available list when it is
            // usable and to history otherwise, so any state other than Disponible or Donne counts
            // as history.
            var lignes = _etat.Codes.Where(c => !EstMonnaie(c) && EstUtilisable(c) != _historique).ToList();
            Codes.Children.Clear();
            foreach (var code in lignes) Codes.Children.Add(Ligne(code));

            CodesVide.Text = Loc.T(_historique ? "streamer.historique.vide" : "streamer.codes.vide");
            // The empty message's text follows the tab; it is shown only when the filter leaves no
            // rows.
            CodesVide.Visibility = lignes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // The currency block is rebuilt on every call, so a refresh updates both lists.
            PoserLesCodesMonnaie();
        }

        private async Task MarquerAsync(Button bouton, CodeStreamer code, bool donne)
        {
            // In preview or simulation the button does nothing and stays enabled.
            if (_service is null || App.IsPreview || Simulation) return;
            bouton.IsEnabled = false;
            // Success reloads, and the rebuilt row replaces this button. Failure only re-enables
            // it, and no message is shown.
            if (await _service.MarquerCodeDonneAsync(code.Id, donne)) await ShowAsync();
            else bouton.IsEnabled = true;
        }

        /// <summary>Copie, puis le bouton dit « copié » un instant avant de reprendre son libellé.</summary>
        private void Copier(Button bouton, string texte, string? libelleARetablir = null)
        {
            // A failed copy is logged and leaves the button's label untouched.
            try { Clipboard.SetText(texte); }
            catch (Exception ex) { Log.Warn("Copie impossible : " + ex.Message); return; }

            // The Tag is "copie" only while the confirmation shows; the timer clears it.
            bouton.Tag = "copie";
            // Icon buttons pass their glyph and show a confirmation glyph. Text buttons show the
            // localized "copied" text and get their previous content back.
            var libelle = libelleARetablir ?? bouton.Content;
            bouton.Content = libelleARetablir is null ? Loc.T("streamer.copie") : "\uE73E";
            // Each copy creates its own timer, which stops itself at its first tick after 1.6
            // seconds.
            var minuterie = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
            minuterie.Tick += (_, _) =>
            {
                minuterie.Stop();
                bouton.Tag = null;
                bouton.Content = libelle;
            };
            minuterie.Start();
        }

        private void CopierLien_Click(object sender, RoutedEventArgs e)
        {
            // Copies the full link, scheme included, unlike the shortened text shown.
            if (_etat is not null) Copier(CopierLienBouton, Lien);
        }

        /// <summary>La chaîne du streamer, que les joueurs regardent.</summary>
        private void Chaine_Click(object sender, RoutedEventArgs e)
        {
            if (_etat is null) return;
            // UseShellExecute opens the channel address with the system's default handler. A
            // failure is only logged.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://kick.com/" + _etat.Chaine) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Warn("Ouverture de la chaîne impossible : " + ex.Message); }
        }

        /// <summary>Supprime un code de la semaine ; un refus du serveur s'affiche à la place du solde.</summary>
        private async Task SupprimerAsync(Button bouton, CodeStreamer code)
        {
            // The same preview and simulation guards as the other actions.
            if (_service is null || App.IsPreview || Simulation) return;
            bouton.IsEnabled = false;
            // A refusal key is translated and shown in the week's error slot, in place of the
            // balance, and the button is re-enabled. Success reloads the whole space.
            if (await _service.SupprimerCodeMonnaieAsync(code.Id) is { } refus) { bouton.IsEnabled = true; Erreur(TexteDuRefus(refus)); return; }
            await ShowAsync();
        }

        /// <summary>En deux temps : le premier clic demande confirmation, qui retombe après quatre secondes.</summary>
        private Button BoutonSupprimer(CodeStreamer code)
        {
            // The icon form is the resting state that Reposer restores.
            var bouton = BoutonIcone("\uE74D", Loc.T("streamer.supprimer"));
            bouton.Margin = new Thickness(5, 0, 0, 0);
            // The icon font is saved because the confirmation switches to the body font.
            var policeIcone = bouton.FontFamily;
            // One timer per delete button, started on the first click.
            var delai = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };

            // Resets the timer, Tag, glyph, font, width and padding. ClearValue returns the
            // foreground to the style's value.
            void Reposer()
            {
                delai.Stop();
                bouton.Tag = null;
                bouton.Content = "\uE74D";
                bouton.FontFamily = policeIcone;
                bouton.Width = 32;
                bouton.Padding = new Thickness(0);
                bouton.ClearValue(Control.ForegroundProperty);
            }

            // If no second click comes within four seconds, the button returns to its icon.
            delai.Tick += (_, _) => Reposer();
            bouton.Click += async (_, _) =>
            {
                // Tag "confirmer" marks the armed state; any other Tag means this is a first
                // click.
                if (bouton.Tag as string != "confirmer")
                {
                    bouton.Tag = "confirmer";
                    bouton.Content = Loc.T("streamer.supprimer.confirmer");
                    bouton.SetResourceReference(Control.FontFamilyProperty, "FontBody");
                    // NaN width makes the button size to the confirmation text.
                    bouton.Width = double.NaN;
                    bouton.Padding = new Thickness(9, 0, 9, 0);
                    bouton.Foreground = Rouge;
                    delai.Start();
                    return;
                }
                // The second click inside the window resets the look and stops the timer before
                // the deletion starts.
                Reposer();
                await SupprimerAsync(bouton, code);
            };
            return bouton;
        }

        /// <summary>Un code, sur sa ligne : la pastille, la copie et le marquage « donné ».</summary>
        private Border Ligne(CodeStreamer code)
        {
            // Six columns: a 40-pixel icon, a stretching name, then the code, pill, copy and mark
            // buttons sized to their content.
            var ligne = new Grid();
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icone = Icone(code);
            ligne.Children.Add(icone);

            var nom = Texte(NomRecompense(code), 13, "TextStrong", FontWeights.SemiBold);
            nom.Margin = new Thickness(10, 0, 10, 0);
            Grid.SetColumn(nom, 1);
            ligne.Children.Add(nom);

            // Shows the masked form. The monospace font keeps the dots evenly spaced.
            var codeTexte = Texte(Masquer(code.Code), 12.5, "TextMain", FontWeights.SemiBold);
            codeTexte.FontFamily = new FontFamily("Consolas");
            codeTexte.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(codeTexte, 2);
            ligne.Children.Add(codeTexte);

            // Usable codes get the actions. Others get a history line across the three action
            // columns.
            if (EstUtilisable(code))
            {
                // The pill shows given or available according to Etat.
                var puce = Puce(code.Etat == "Donne");
                puce.Margin = new Thickness(0, 0, 10, 0);
                Grid.SetColumn(puce, 3);
                ligne.Children.Add(puce);

                var copier = BoutonIcone("\uE8C8", Loc.T("streamer.copier"));
                // Copies the full, unmasked code, then puts the copy glyph back.
                copier.Click += (_, _) => Copier(copier, code.Code, "\uE8C8");
                Grid.SetColumn(copier, 4);
                ligne.Children.Add(copier);

                // Captured when the row is built. A click sends the opposite, and the reload after
                // success rebuilds the row with the new state.
                var donne = code.Etat == "Donne";
                var marquer = BoutonIcone("\uE73E", Loc.T(donne ? "streamer.rendre" : "streamer.donner"));
                marquer.Margin = new Thickness(6, 0, 0, 0);
                // The Tag marks a code that has already been given.
                marquer.Tag = donne ? "donne" : null;
                marquer.Click += async (_, _) => await MarquerAsync(marquer, code, !donne);
                Grid.SetColumn(marquer, 5);
                ligne.Children.Add(marquer);
            }
            else
            {
                // History rows are dimmed, and the state text spans columns 3 to 5.
                codeTexte.Opacity = 0.45;
                icone.Opacity = 0.6;
                var etat = Texte(EtatHistorique(code), 12, "TextMuted", FontWeights.Normal);
                Grid.SetColumn(etat, 3);
                Grid.SetColumnSpan(etat, 3);
                ligne.Children.Add(etat);
            }

            // Only a bottom border, so stacked rows are divided by single lines.
            var carte = new Border { Height = 46, Padding = new Thickness(10, 0, 8, 0), BorderThickness = new Thickness(0, 0, 0, 1) };
            carte.SetResourceReference(Border.BorderBrushProperty, "Stroke");
            carte.Child = ligne;
            return carte;
        }

        /// <summary>Disponible ou donné : le code peut encore servir.</summary>
        private static bool EstUtilisable(CodeStreamer code) =>
            code.Etat is "Disponible" or "Donne";

        /// <summary>Le code ne s'affiche pas en clair : on n'en montre que le préfixe, assez pour le reconnaître.</summary>
        private static string Masquer(string code)
        {
            // For example, "ABC-12-XY" has its first dash at 3, so the head is "ABC-" and the
            // result is "ABC-●●-●●". A code with no dash, or one starting with a dash, has no
            // head, and only its dashes stay visible.
            var tiret = code.IndexOf('-');
            var tete = tiret > 0 ? code[..(tiret + 1)] : string.Empty;
            return tete + new string(code[tete.Length..].Select(c => c == '-' ? '-' : '●').ToArray());
        }

        /// <summary>Une ligne de l'historique : ce qu'est devenu le code, et non plus ce qu'il vaut.</summary>
        private static string EtatHistorique(CodeStreamer code)
        {
            // A used code with a character and a date shows both, and one with only a date shows
            // the date. A used code without a date, or any other state, reads as expired.
            if (code.Etat == "Utilise")
            {
                if (!string.IsNullOrEmpty(code.Personnage) && code.UtiliseLe is { } le)
                    return Loc.F("streamer.etat.utilise", code.Personnage, Jour(le));
                if (code.UtiliseLe is { } anonyme) return Loc.F("streamer.etat.utilise.sansperso", Jour(anonyme));
            }
            return Loc.T("streamer.etat.expire");
        }

        /// <summary>
        /// Every date in the lists goes through Formats.DateCourte.
        /// </summary>
        private static string Jour(DateTime le) => Formats.DateCourte(le);


        // ---- Rainbow Credit ----------------------------------------------------------------

        /// <summary>Les codes de la semaine du streamer, sur leur bloc.</summary>
        private void PoserLesCodesMonnaie()
        {
            // The list is cleared before the early return, so removing the week also leaves no
            // stale rows.
            var avecSemaine = _etat?.Semaine is not null;
            CodesRcEntete.Visibility = avecSemaine ? Visibility.Visible : Visibility.Collapsed;
            CodesRcCadre.Visibility = avecSemaine ? Visibility.Visible : Visibility.Collapsed;
            CodesRc.Children.Clear();
            if (_etat?.Semaine is null) return;

            // The title is uppercased with the current culture's rules.
            CodesRcTitre.Text = Loc.T(_historiqueRc ? "streamer.semaine.historique" : "streamer.semaine.codes").ToUpper(System.Globalization.CultureInfo.CurrentCulture);
            HistoriqueRcBouton.Content = Loc.T(_historiqueRc ? "streamer.disponibles" : "streamer.historique") + "  ›";

            // The same usable-or-history split as PoserLesCodes, limited to currency codes and
            // driven by _historiqueRc.
            var lignes = _etat.Codes.Where(c => EstMonnaie(c) && EstUtilisable(c) != _historiqueRc).ToList();
            foreach (var code in lignes) CodesRc.Children.Add(LigneMonnaie(code));

            CodesRcVide.Text = Loc.T(_historiqueRc ? "streamer.historique.vide" : "streamer.semaine.codes.vide");
            CodesRcVide.Visibility = lignes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Seuls les codes en monnaie appartiennent à la semaine.</summary>
        private static bool EstMonnaie(CodeStreamer code) => code.Recompense == "monnaie";

        private void HistoriqueRc_Click(object sender, RoutedEventArgs e)
        {
            // Flips only the currency list, which is then redrawn without touching the other one.
            _historiqueRc = !_historiqueRc;
            PoserLesCodesMonnaie();
        }

        /// <summary>La ligne d'un code de la semaine.</summary>
        private Border LigneMonnaie(CodeStreamer code)
        {
            // Three columns: a 38-pixel coin, the stretching code, then the actions sized to their
            // content.
            var ligne = new Grid();
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A code with no amount gets a coin showing 0.
            var icone = PieceMonnaie.Creer(code.Monnaie.GetValueOrDefault(), 36);
            ligne.Children.Add(icone);

            // The slice starts after the first dash of the raw code; Masquer keeps the head at the
            // same length, so the indices line up. "ABC-12-XY" gives "●●-●●". With no dash,
            // IndexOf returns -1, the slice starts at 0, and the whole masked code shows.
            var codeTexte = Texte(Masquer(code.Code)[(code.Code.IndexOf('-') + 1)..], 12, "TextMain", FontWeights.SemiBold);
            codeTexte.FontFamily = new FontFamily("Consolas");
            codeTexte.Margin = new Thickness(10, 0, 10, 0);
            Grid.SetColumn(codeTexte, 1);
            ligne.Children.Add(codeTexte);

            var pile = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(pile, 2);
            ligne.Children.Add(pile);

            if (EstUtilisable(code))
            {
                var donne = code.Etat == "Donne";
                var puce = Puce(donne);
                puce.Margin = new Thickness(0, 0, 8, 0);
                pile.Children.Add(puce);

                var copier = BoutonIcone("\uE8C8", Loc.T("streamer.copier"));
                copier.Click += (_, _) => Copier(copier, code.Code, "\uE8C8");
                pile.Children.Add(copier);

                var marquer = BoutonIcone("\uE73E", Loc.T(donne ? "streamer.rendre" : "streamer.donner"));
                marquer.Margin = new Thickness(5, 0, 0, 0);
                marquer.Tag = donne ? "donne" : null;
                marquer.Click += async (_, _) => await MarquerAsync(marquer, code, !donne);
                pile.Children.Add(marquer);
                // The delete button appears only when the server marks the code Supprimable, and
                // only on usable rows.
                if (code.Supprimable) pile.Children.Add(BoutonSupprimer(code));
            }
            else
            {
                codeTexte.Opacity = 0.45;
                icone.Opacity = 0.6;
                pile.Children.Add(Texte(EtatHistorique(code), 12, "TextMuted", FontWeights.Normal));
            }

            var carte = new Border { Height = 46, Padding = new Thickness(8, 0, 8, 0), BorderThickness = new Thickness(0, 0, 0, 1) };
            carte.SetResourceReference(Border.BorderBrushProperty, "Stroke");
            carte.Child = ligne;
            return carte;
        }

        /// <summary>Icône d'un code : le billet et sa valeur, le coffre du palier, ou pour un cadeau libre, une icône générique.</summary>
        private static FrameworkElement Icone(CodeStreamer code)
        {
            // A currency code with no amount does not take this branch, and the chest test fails
            // for it, so it gets the generic icon.
            if (code.Recompense == "monnaie" && code.Monnaie is { } valeur) return PieceMonnaie.Creer(valeur, 40);
            // Chest keys reuse the tier images at 38 pixels, which gives the smaller quantity
            // font.
            if (code.Recompense.StartsWith("coffre-", StringComparison.Ordinal))
                return IconeCoffre(code.Recompense, code.Quantite, 38);

            // Un cadeau libre n'a pas d'image : une icône générique en tient lieu.
            return new TextBlock
            {
                Text = "\uE88C", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 20, Foreground = OrClair,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
        }

        private static string NomRecompense(CodeStreamer code)
        {
            // Currency shows its formatted amount. "autre" shows Objet or a fallback text. Any
            // other reward is translated from a key built from its name, then a quantity above one
            // wraps it.
            if (code.Recompense == "monnaie" && code.Monnaie is { } valeur)
                return Loc.F("streamer.recompense.rc", Formats.Nombre(valeur));

            // Un cadeau libre porte son nom ; sans nom, il reste « Autre ».
            var nom = code.Recompense == "autre"
                ? string.IsNullOrWhiteSpace(code.Objet) ? Loc.T("streamer.recompense.autre") : code.Objet!
                : Loc.T("streamer.recompense." + code.Recompense);
            return code.Quantite > 1 ? Loc.F("streamer.recompense.quantite", code.Quantite, nom) : nom;
        }

        private static string NomCoffre(string cle, int quantite)
        {
            // Uses the same key scheme as NomRecompense, so tier tooltips and code rows name a
            // chest alike.
            var nom = Loc.T("streamer.recompense." + cle);
            return quantite > 1 ? Loc.F("streamer.recompense.quantite", quantite, nom) : nom;
        }

        private static Border Puce(bool donne)
        {
            // The pill has a fixed width of 86 so the pills line up; longer translations end in an
            // ellipsis.
            var puce = new Border { CornerRadius = new CornerRadius(5), Width = 86, Padding = new Thickness(0, 1, 0, 2), Background = donne ? FondOr : FondVert, VerticalAlignment = VerticalAlignment.Center };
            puce.Child = new TextBlock
            {
                Text = Loc.T(donne ? "streamer.puce.donne" : "streamer.puce.disponible"), FontSize = 11, FontWeight = FontWeights.Bold,
                Foreground = donne ? OrClair : Vert, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            return puce;
        }

        private Button BoutonIcone(string glyphe, string infobulle)
        {
            // Every icon button starts 32 wide with no padding. Its look comes from the
            // BoutonLigne resource.
            var bouton = new Button { Content = glyphe, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 13, Padding = new Thickness(0), Width = 32, ToolTip = infobulle };
            bouton.SetResourceReference(FrameworkElement.StyleProperty, "BoutonLigne");
            return bouton;
        }

        private static TextBlock Texte(string texte, double taille, string couleur, FontWeight graisse)
        {
            // Color comes by resource reference, so these texts follow theme changes after they
            // are built.
            var bloc = new TextBlock { Text = texte, FontSize = taille, FontWeight = graisse, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            bloc.SetResourceReference(TextBlock.ForegroundProperty, couleur);
            return bloc;
        }
    }
}
