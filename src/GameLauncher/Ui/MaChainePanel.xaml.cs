/*
 * Lets the streamer set up the offline stream image: which live days and up to three time ranges
 * it shows, whether it shows the streamer code and the schedule, copying the code and referral
 * link, saving the rendered image, and sending a logo. Configurer must be called before ShowAsync,
 * because every other path returns early while the services are null. Poser copies the settings
 * from ReglageurEcran.Etat into the controls, with _pose set so the change handlers don't send
 * them back, and user edits go back through Modifier. Each change schedules a delayed preview
 * render through EcranStreamService that cancels any earlier pending one. The returned image is
 * cached under a key built from the settings that produced it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GameLauncher.Core;
using Microsoft.Win32;

namespace GameLauncher.Ui;

/// <summary>
/// Le volet de <b>Ma chaîne</b> : l'aperçu de l'image hors ligne, les jours et plages de live,
/// le code streamer, le lien de parrainage et le logo.
/// </summary>
public partial class MaChainePanel : UserControl
{
    /// <summary>
    /// Seven day toggles whose Tag holds 1 to 7; a day is stored in JoursDeLive as the character of
    /// its tag, '1' to '7'.
    /// </summary>
    private readonly ToggleButton[] _jours = new ToggleButton[7];
    private ReglageurEcran? _reglageur;
    private EcranStreamService? _service;
    private EarnService? _earn;
    private Func<EspaceStreamerState?>? _espace;
    private Func<string>? _adresseDuSite;
    private Action? _logoEnvoye;
    /// <summary>
    /// Cancels the pending preview render; a new source replaces it each time a render is
    /// requested.
    /// </summary>
    private CancellationTokenSource? _relecture;
    /// <summary>
    /// Bytes of the image last shown, kept so a failed render doesn't clear a valid preview.
    /// </summary>
    private byte[]? _image;
    /// <summary>
    /// Settings key of the shown image, compared with the current key to skip needless renders.
    /// </summary>
    private string? _imageDe;
    /// <summary>
    /// Settings key of the last render requested, which may still be pending.
    /// </summary>
    private string? _demandeDe;
    /// <summary>
    /// PlagesDeLive value the rows currently stand for; Poser rebuilds the rows only when the
    /// stored value differs, so typing isn't interrupted by rows being recreated.
    /// </summary>
    private string? _plagesAffichees;
    /// <summary>
    /// True only while Poser writes settings into controls; handlers check it so those writes
    /// aren't saved back as user edits.
    /// </summary>
    private bool _pose;
    private string _lien = string.Empty;

    /// <summary>Page des réglages du profil Kick.</summary>
    public const string PageKick = "https://kick.com/settings/profile";

    public MaChainePanel()
    {
        InitializeComponent();
        for (var i = 0; i < 7; i++)
        {
            // Tag i + 1 ties each toggle to its day digit and to its label key machaine.jour.N.
            var b = new ToggleButton
            {
                Style = (Style)FindResource("EcranSegment"),
                Padding = new Thickness(8, 0, 8, 0),
                Tag = i + 1,
            };
            b.Click += Jour_Click;
            _jours[i] = b;
            Jours.Children.Add(b);
        }
        PoserLesTextes();
        // Each time the panel becomes visible, a render is forced even if the cached image matches
        // the settings.
        IsVisibleChanged += (_, _) => { if (IsVisible) RelireLImagePlusTard(true); };
    }

    /// <summary>Branche la vue sur ses services.</summary>
    public void Configurer(ReglageurEcran reglageur, EcranStreamService service, EarnService earn,
        Func<EspaceStreamerState?> espace, Func<string> adresseDuSite, Action logoEnvoye)
    {
        _reglageur = reglageur;
        _service = service;
        _earn = earn;
        _espace = espace;
        _adresseDuSite = adresseDuSite;
        _logoEnvoye = logoEnvoye;
        // Dispatcher.Invoke runs the handlers on the UI thread whatever thread raises the events,
        // since they touch controls.
        reglageur.Change += () => Dispatcher.Invoke(Poser);
        reglageur.Erreur += cle => Dispatcher.Invoke(() => MontrerErreur(cle));
    }

    /// <summary>Charge les réglages et les affiche ; signale une erreur réseau s'il n'y en a aucun.</summary>
    public async Task ShowAsync()
    {
        if (_reglageur == null) return;
        // The network error shows only when loading fails and no earlier state exists; otherwise
        // the earlier state is still shown.
        if (!await _reglageur.ChargerAsync() && _reglageur.Etat == null)
            MontrerErreur("ecran.err.reseau");
        Poser();
    }

    /// <summary>Change de langue : les libellés des réglages dépendent de la langue courante.</summary>
    public void Retraduire()
    {
        PoserLesTextes();
        _plagesAffichees = null; // force le reposé des plages dans la langue courante
        Poser();
    }

    /// <summary>Reporte les réglages dans la vue sans déclencher les événements enregistrés.</summary>
    private void Poser()
    {
        var etatEcran = _reglageur?.Etat;
        if (etatEcran == null) return;
        // Set before the first control write and cleared in finally, so an exception can't leave
        // handlers muted.
        _pose = true;
        try
        {
            var reglages = etatEcran.Reglages;
            MontrerCode.IsChecked = reglages.ImageCode;
            MontrerHoraires.IsChecked = reglages.ImageHoraires;
            foreach (var jour in _jours)
            {
                // For a toggle with tag 3, 48 + 3 gives '3', so it is checked when JoursDeLive
                // contains '3'.
                jour.IsChecked = reglages.JoursDeLive.Contains((char)(48 + (int)jour.Tag!));
            }
            // Skipped when the text is unchanged, so rows the user is still editing, incomplete or
            // invalid, are not replaced by the saved version.
            if (reglages.PlagesDeLive != _plagesAffichees) PoserLesPlages(reglages.PlagesDeLive);
            var espace = _espace?.Invoke();
            var code = espace?.CodeStreamer;
            var codeConnu = !string.IsNullOrEmpty(code);
            Code.Text = code ?? string.Empty;
            // The link is built only when a referral code exists; otherwise both the copy text and
            // the label stay empty.
            _lien = string.IsNullOrEmpty(espace?.CodeParrainage) ? string.Empty : LienDe(espace!.CodeParrainage!);
            Lien.Text = _lien.Replace("https://", string.Empty, StringComparison.Ordinal);
            BlocCode.Visibility = CarteCode.Visibility = codeConnu ? Visibility.Visible : Visibility.Collapsed;
            // The show-code option stays usable without a known code when the state is Essai.
            MontrerCode.IsEnabled = codeConnu || etatEcran.Essai;
            var logoAValider = !string.IsNullOrEmpty(espace?.LogoAValider);
            // "None" only when there is neither a logo waiting for validation nor an accepted
            // logo; either one gives "sent".
            LogoEtat.Text = Loc.T(!logoAValider && string.IsNullOrEmpty(espace?.Logo) ? "ecran.logo.aucun" : "ecran.logo.envoye");
            LogoAValider.Visibility = logoAValider ? Visibility.Visible : Visibility.Collapsed;
            // The logo can't be changed until the streamer space state is available.
            ChangerLogoBouton.IsEnabled = espace != null;
        }
        finally
        {
            _pose = false;
        }
        // Not forced, so when the settings key matches the cached image no new render is
        // requested.
        if (IsVisible) RelireLImagePlusTard();
    }

    /// <summary>
    /// Les périodes horaires gardent leur ordre de saisie ; elles sont relues des réglages enregistrés.
    /// </summary>
    private void PoserLesPlages(string plages)
    {
        Plages.Children.Clear();
        // "21:00-23:00, 08:00-10:00" gives two rows; a piece that doesn't split into exactly two
        // parts on '-' (such as "21:00" or "1-2-3") is skipped.
        foreach (var plage in plages.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var morceaux = plage.Split('-');
            if (morceaux.Length == 2) AjouterUneLigne(morceaux[0], morceaux[1]);
        }
        _plagesAffichees = plages;
        // The add button hides once the row count reaches PlagesMax.
        AjouterPlage.Visibility = Plages.Children.Count < PlagesMax
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Une ligne "de … à …" avec son bouton de retrait.</summary>
    private void AjouterUneLigne(string debut, string fin)
    {
        var ligne = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // Columns: start time, a 28-pixel separator, end time, a 38-pixel remove button.
        foreach (var largeur in new GridLength[] { new(1, GridUnitType.Star), new(28), new(1, GridUnitType.Star), new(38) })
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = largeur });
        var sep = new TextBlock { Text = "–", HorizontalAlignment = HorizontalAlignment.Center, Style = (Style)FindResource("EcranLibelle") };
        var boiteFin = Heure(fin);
        Grid.SetColumn(sep, 1);
        Grid.SetColumn(boiteFin, 2);
        // The start box has no column set, so it sits in column 0.
        ligne.Children.Add(Heure(debut));
        ligne.Children.Add(sep);
        ligne.Children.Add(boiteFin);
        var retrait = new Button
        {
            Content = "\uE711",
            Style = (Style)FindResource("EcranRond"),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(retrait, 3);
        EcranStreamPanel.Aide(retrait, "machaine.plage.retirer");
        retrait.Click += (_, _) =>
        {
            // After a removal the count is below the maximum, so the add button can show again
            // before the remaining ranges are saved.
            Plages.Children.Remove(ligne);
            AjouterPlage.Visibility = Visibility.Visible;
            EnvoyerLesPlages();
        };
        ligne.Children.Add(retrait);
        Plages.Children.Add(ligne);
    }

    private TextBox Heure(string valeur)
    {
        var boite = new TextBox
        {
            Text = valeur,
            Height = 30,
            MaxLength = 5,
            Padding = new Thickness(6, 0, 6, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = (System.Windows.Media.Brush)FindResource("BgDeep"),
            Foreground = (System.Windows.Media.Brush)FindResource("TextStrong"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("StrokeStrong"),
            CaretBrush = (System.Windows.Media.Brush)FindResource("TextStrong"),
            FontSize = 13,
        };
        // Every keystroke saves the ranges, except while Poser is filling the controls.
        boite.TextChanged += (_, _) => { if (!_pose) EnvoyerLesPlages(); };
        boite.LostFocus += (_, _) =>
        {
            // On focus loss the entry is rewritten in HH:mm form, e.g. "930" becomes "09:30"; an
            // unreadable entry is left as typed.
            var normalisee = HeureLue(boite.Text);
            if (normalisee != null && normalisee != boite.Text) boite.Text = normalisee;
        };
        return boite;
    }

    /// <summary>
    /// Seules les plages complètes et valables sont enregistrées ; la saisie affichée reste telle quelle.
    /// </summary>
    private void EnvoyerLesPlages()
    {
        // A row is kept only when both times read and differ; rows 21:00–23:00 and "9"–"" give
        // "21:00-23:00", and a row 21:00–21:00 is dropped.
        var plages = string.Join(',', Plages.Children.OfType<Grid>()
            .Select(l => l.Children.OfType<TextBox>().Select(b => HeureLue(b.Text)).ToList())
            .Where(h => h is { Count: 2 } && h[0] != null && h[1] != null && h[0] != h[1])
            .Select(h => h[0] + "-" + h[1]));
        // Recorded before Modifier so that the Change event's Poser sees the same value and keeps
        // the rows on screen, incomplete ones included.
        _plagesAffichees = plages;
        _reglageur?.Modifier(r => r.PlagesDeLive = plages);
    }

    /// <summary>L'heure forcée à deux chiffres, ou <c>null</c> si la saisie n'en contient pas deux valables.</summary>
    public static string? HeureLue(string? saisie)
    {
        // Only ASCII digits count, so "9h30" is read as "930".
        var chiffres = new string((saisie ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        // "9" gives 9:00, "21" gives 21:00, "930" gives 9:30, "2130" gives 21:30; no digits or
        // five and more give -1 and so null.
        var (heures, minutes) = chiffres.Length switch
        {
            1 or 2 => (int.Parse(chiffres), 0),
            3 => (int.Parse(chiffres[..1]), int.Parse(chiffres[1..])),
            4 => (int.Parse(chiffres[..2]), int.Parse(chiffres[2..])),
            _ => (-1, -1),
        };
        // "2460" gives minutes 60 and "75" gives hour 75, both null; "7" gives "07:00".
        return heures is < 0 or > 23 || minutes is < 0 or > 59 ? null : $"{heures:00}:{minutes:00}";
    }

    /// <summary>
    /// The trailing slash is trimmed so the address followed by "/r/" and the code has no double
    /// slash; with no address the link starts with "/r/".
    /// </summary>
    private string LienDe(string code) =>
        (_adresseDuSite?.Invoke() ?? string.Empty).TrimEnd('/') + "/r/" + code;

    private void Montrer_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while Poser sets the check boxes, which can raise Click-bound state changes.
        if (_pose) return;
        var code = MontrerCode.IsChecked == true;
        var horaires = MontrerHoraires.IsChecked == true;
        // Both options are read and saved together, whichever box was clicked.
        _reglageur?.Modifier(r => { r.ImageCode = code; r.ImageHoraires = horaires; });
    }

    private void Jour_Click(object sender, RoutedEventArgs e)
    {
        if (_pose) return;
        // Rebuilt from every toggle in order: tags 1, 3 and 5 checked give "135".
        var jours = string.Concat(_jours.Where(j => j.IsChecked == true).Select(j => (char)(48 + (int)j.Tag!)));
        _reglageur?.Modifier(r => r.JoursDeLive = jours);
    }

    /// <summary>Ajoute une plage par défaut, dans la limite de <see cref="PlagesMax"/>.</summary>
    private void AjouterPlage_Click(object sender, RoutedEventArgs e)
    {
        // Guards the limit even if the button is clicked while it is still shown.
        if (Plages.Children.Count >= PlagesMax) return;
        // A new row starts at 21:00–23:00 and is saved at once.
        AjouterUneLigne("21:00", "23:00");
        AjouterPlage.Visibility = Plages.Children.Count < PlagesMax ? Visibility.Visible : Visibility.Collapsed;
        EnvoyerLesPlages();
    }

    /// <summary>
    /// async void because event handlers must return void; CopierAsync catches the clipboard error
    /// itself.
    /// </summary>
    private async void CopierCode_Click(object sender, RoutedEventArgs e) => await CopierAsync(Code.Text, CopierCode);

    private async void CopierLien_Click(object sender, RoutedEventArgs e) => await CopierAsync(_lien, CopierLien);

    private static async Task CopierAsync(string texte, Button bouton)
    {
        // Nothing is copied and no confirmation shows when there is no code or link.
        if (string.IsNullOrEmpty(texte)) return;
        try
        {
            // A clipboard failure is logged and returns before the confirmation.
            Clipboard.SetText(texte);
        }
        catch (Exception ex)
        {
            Log.Warn("Ma chaîne : rien copié (" + ex.Message + ").");
            return;
        }
        await AnnoncerAsync(bouton, "ecran.copie", "ecran.copier");
    }

    /// <summary>Le temps que la confirmation reste affichée, le bouton reprend son étiquette.</summary>
    private static async Task AnnoncerAsync(Button bouton, string fait, string texte)
    {
        // The done label shows for 1.5 seconds, then the label key given as texte is put back in
        // the current language.
        bouton.Content = Loc.T(fait);
        await Task.Delay(TimeSpan.FromSeconds(1.5));
        bouton.Content = Loc.T(texte);
    }

    private async void Enregistrer_Click(object sender, RoutedEventArgs e)
    {
        var etatEcran = _reglageur?.Etat;
        // Does nothing in preview mode or before the settings and service are ready.
        if (etatEcran == null || _service == null || App.IsPreview) return;
        // Disabled during the render and dialog, and re-enabled in finally on every path,
        // including early returns.
        EnregistrerBouton.IsEnabled = false;
        try
        {
            // L'image produite par l'API, pas celle de l'aperçu affiché.
            var image = await _service.ImageHorsLigneAsync(etatEcran.Reglages.Copie(), default);
            if (image == null)
            {
                MontrerErreur("machaine.err.image");
                return;
            }
            var espace = _espace?.Invoke();
            // Le nom de la chaîne dans le nom du fichier, sinon celui de la marque.
            var enregistrer = new SaveFileDialog
            {
                FileName = "stream-off-" + (string.IsNullOrEmpty(espace?.Chaine) ? Marque.Actuelle.NomDeFichier.ToLowerInvariant() : espace!.Chaine) + ".jpg",
                DefaultExt = ".jpg",
                Filter = "JPEG|*.jpg",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            };
            // Cancelling the dialog returns without writing or showing anything.
            if (enregistrer.ShowDialog(Window.GetWindow(this)) != true) return;
            await File.WriteAllBytesAsync(enregistrer.FileName, image);
            // Clears an earlier error message once the file is written.
            MontrerErreur(null);
            // Not awaited, so finally re-enables the button while the confirmation is still
            // showing.
            _ = AnnoncerAsync(EnregistrerBouton, "machaine.enregistree", "machaine.enregistrer");
        }
        catch (Exception ex)
        {
            Log.Warn("Image hors ligne non enregistrée : " + ex.Message);
            MontrerErreur("machaine.err.enregistrer");
        }
        finally
        {
            EnregistrerBouton.IsEnabled = true;
        }
    }

    /// <summary>Ouvre la page Kick dans le navigateur.</summary>
    private void Kick_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PageKick) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn("Page de Kick non ouverte : " + ex.Message);
        }
    }

    /// <summary>
    /// Le logo est lu sur le disque tel qu'il est choisi, préparé, puis envoyé pour validation.
    /// </summary>
    private async void ChangerLogo_Click(object sender, RoutedEventArgs e)
    {
        // Preview mode and a missing service end the action before any dialog opens.
        if (_earn == null || App.IsPreview) return;
        var choix = new OpenFileDialog
        {
            Filter = Loc.T("streamer.logo.filtre") + "|*.png;*.jpg;*.jpeg",
            Multiselect = false,
        };
        if (choix.ShowDialog(Window.GetWindow(this)) != true) return;
        byte[] octets;
        try
        {
            // Files over 64 MiB (67,108,864 bytes) are refused before being read into memory.
            if (new FileInfo(choix.FileName).Length > 64L * 1024 * 1024)
            {
                MontrerLErreurDuLogo("streamer.logo.err.lourd");
                return;
            }
            octets = await File.ReadAllBytesAsync(choix.FileName);
        }
        catch (Exception ex)
        {
            Log.Warn("Logo du streamer illisible sur le disque : " + ex.Message);
            MontrerLErreurDuLogo("streamer.logo.err.format");
            return;
        }
        ChangerLogoBouton.IsEnabled = false;
        try
        {
            // Preparation runs on the thread pool to keep the UI responsive; null means the
            // picture can't be used, otherwise it gives JPEG bytes and an extension.
            var prepare = await Task.Run(() => LogoDuStreamer.Preparer(octets));
            if (prepare == null)
            {
                MontrerLErreurDuLogo("streamer.logo.err.format");
                return;
            }
            var (jpeg, extension) = prepare.Value;
            // A null result means the upload succeeded; passing it on hides any earlier logo
            // error.
            var erreur = await _earn.EnvoyerLogoStreamerAsync(jpeg, extension);
            MontrerLErreurDuLogo(erreur);
            if (erreur == null)
            {
                LogoEtat.Text = Loc.T("ecran.logo.envoye");
                LogoAValider.Visibility = Visibility.Visible;
                _logoEnvoye?.Invoke();
                // Forced so the preview reflects the new logo even though the settings key hasn't
                // changed.
                RelireLImagePlusTard(true);
            }
        }
        finally
        {
            ChangerLogoBouton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Resizes the preview frame whenever the area holding the image changes size.
    /// </summary>
    private void ZoneImage_SizeChanged(object sender, SizeChangedEventArgs e) =>
        EcranStreamPanel.AjusterLApercu(Racine, ZoneImage, CadreImage, HoteImage, EcranStreamPanel.ReglagesMin);

    // ---- L'image, la même qui est postée -------------------------------------------

    private void RelireLImagePlusTard(bool tout = false)
    {
        var etatEcran = _reglageur?.Etat;
        if (etatEcran == null || _service == null) return;
        // In mock mode no render is requested; a prepared file is shown under the key "maquette".
        if (_reglageur!.Maquette)
        {
            // En maquette, l'image préparée d'avance si elle existe, sinon un message.
            var fichier = App.PreviewImageHorsLigne;
            if (fichier != null && File.Exists(fichier)) MontrerLImage(File.ReadAllBytes(fichier), "maquette");
            else ImageMessage.Text = Loc.T("machaine.apercu.maquette");
            return;
        }
        var reglages = etatEcran.Reglages.Copie();
        // With both options on, days "135" and one range the key is "True|True|135|21:00-23:00".
        var choix = $"{reglages.ImageCode}|{reglages.ImageHoraires}|{reglages.JoursDeLive}|{reglages.PlagesDeLive}";
        // When the shown image already matches, no render is needed; a pending render for other
        // settings is cancelled so it can't replace the matching image.
        if (!tout && choix == _imageDe && _image != null)
        {
            if (_demandeDe != choix) _relecture?.Cancel();
            return;
        }
        // Any earlier pending render is cancelled before the new one is recorded as the latest
        // request.
        _relecture?.Cancel();
        _demandeDe = choix;
        var annulation = _relecture = new CancellationTokenSource();
        _ = RelireAsync(reglages, choix, annulation.Token);
    }

    private async Task RelireAsync(ReglagesEcran r, string choix, CancellationToken ct)
    {
        try
        {
            // Pendant qu'on CLIQUE (heures en tapotant les +/− à toute vitesse) on n'envoie
            // RIEN : la dernière version tombe sinon derrière une file de rendus jetés, et
            // l'aperçu reste sur celle d'avant. Quand les clics s'arrêtent, UN seul rendu.
            await Task.Delay(AttenteAvantImage, ct);
            // The same token goes to the service, so a settings change during the request cancels
            // it too.
            var image = await _service!.ImageHorsLigneAsync(r, ct);
            // A request cancelled after it finished is not shown, so an older render can't replace
            // a newer one.
            if (ct.IsCancellationRequested) return;
            if (image == null)
            {
                // A failed render keeps the previous image; the unavailable message appears only
                // when none was ever shown.
                if (_image == null) ImageMessage.Text = Loc.T("machaine.apercu.indispo");
                return;
            }
            MontrerLImage(image, choix);
        }
        catch (OperationCanceledException)
        {
            // Un réglage a changé : l'image voulue a été redemandée, rien à afficher.
        }
        catch (Exception ex)
        {
            Log.Warn("Aperçu de l'image hors ligne : " + ex.Message);
        }
    }

    /// <summary>L'image que l'API a produite est affichée telle quelle.</summary>
    private void MontrerLImage(byte[] image, string choix)
    {
        // OnLoad reads the whole stream during EndInit, so the stream can be disposed right after;
        // Freeze makes the bitmap read-only.
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        using (var flux = new MemoryStream(image))
        {
            bitmap.BeginInit();
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = flux;
            bitmap.EndInit();
        }
        bitmap.Freeze();
        ApercuImage.Source = bitmap;
        ImageMessage.Visibility = Visibility.Collapsed;
        // Cache and key are updated only once the bitmap has loaded.
        _image = image;
        _imageDe = choix;
    }

    // ---- Erreurs --------------------------------------------------------------------

    private void MontrerErreur(string? cle)
    {
        // A null key hides the message; any other key shows its text in the current language.
        Erreur.Text = cle == null ? string.Empty : Loc.T(cle);
        Erreur.Visibility = cle == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void MontrerLErreurDuLogo(string? cle)
    {
        LogoErreur.Text = cle == null ? string.Empty : Loc.T(cle);
        LogoErreur.Visibility = cle == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- Textes ---------------------------------------------------------------------

    private void PoserLesTextes()
    {
        // Keys machaine.jour.1 to machaine.jour.7 match the toggle tags.
        for (var i = 0; i < 7; i++) _jours[i].Content = Loc.T($"machaine.jour.{i + 1}");
        EcranStreamPanel.Aide(AideImage, "machaine.image.aide");
        EcranStreamPanel.Aide(KickBouton, "machaine.kick.aide");
        EcranStreamPanel.Aide(AideMontrerCode, "machaine.montrer.code.aide");
        EcranStreamPanel.Aide(AideMontrerHoraires, "machaine.montrer.horaires.aide");
        EcranStreamPanel.Aide(AideHoraires, "machaine.horaires.aide");
        EcranStreamPanel.Aide(AideCode, "machaine.code.aide");
        EcranStreamPanel.Aide(AideLien, "machaine.lien.aide");
        // Called from the constructor and from Retraduire, so the help texts follow the current
        // language.
        EcranStreamPanel.Aide(ChangerLogoBouton, "ecran.logo.changer.aide");
    }

    /// <summary>
    /// Le temps donné au streamer pour enchaîner ses clics (les heures, surtout) avant qu'un
    /// rendu parte : l'aperçu vit donc dans la seconde d'après le dernier geste, pas plusieurs.
    /// </summary>
    private static readonly TimeSpan AttenteAvantImage = TimeSpan.FromMilliseconds(450);

    /// <summary>Pas plus de trois périodes horaires.</summary>
    private const int PlagesMax = 3;
}
