/*
 * Runs the sign-in gate as one card that switches between three views: the login form, the
 * nickname choice and a Discord-link reminder. The host calls Prepare, or PreparerLeSalut for a
 * kept session. A successful ConnecterAsync leads to the nickname view when the account has no
 * nickname, then through RappelerOuEntrerAsync, which either shows the reminder or raises
 * CloseRequested. Two dispatcher timers drive background checks: one debounces nickname
 * availability queries, with _versionPseudo discarding stale answers, and one polls the site while
 * the browser completes the Discord link. A file in the data folder records when the reminder was
 * postponed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// La porte du launcher : la connexion, puis, s'il le faut, le choix du pseudo et le rappel de lier Discord.
/// Elle se tient aussi prête, vide, pendant le salut d'une session gardée.
/// </summary>
public partial class SignInPanel : UserControl
{
    /// <summary>Le rappel de Discord : l'invitation, l'attente du retour du navigateur, la liaison faite.</summary>
    public enum EtatRappel { Rappel, Attente, Lie }

    /// <summary>Au plus ce délai pour savoir s'il faut rappeler Discord : le salut n'attend pas davantage.</summary>
    private static readonly TimeSpan AttenteDuRappel = TimeSpan.FromSeconds(3);
    /// <summary>« Plus tard » laisse le joueur tranquille ce temps-là.</summary>
    private static readonly TimeSpan RappelRepousse = TimeSpan.FromDays(7);

    /// <summary>
    /// Debounce for nickname checks. It is restarted on every edit, so it only fires after 400 ms
    /// without typing.
    /// </summary>
    private readonly DispatcherTimer _verification = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Polling interval while waiting for the Discord link. Each tick stops the timer and restarts
    /// it only if still waiting, so requests never overlap.
    /// </summary>
    private readonly DispatcherTimer _attenteDiscord = new() { Interval = TimeSpan.FromSeconds(3) };
    private LauncherSession? _session;
    private EarnService? _earn;
    private Action<string>? _ouvrirUrl;
    /// <summary>
    /// Current reminder state. Montrer and the poll read it to decide whether polling should run.
    /// </summary>
    private EtatRappel _etatRappel;
    /// <summary>
    /// Bumped on every edit, submission and nickname-view display. An availability answer is
    /// applied only if the counter has not moved since its request.
    /// </summary>
    private int _versionPseudo;

    /// <summary>La porte a fini : session ouverte (pseudo choisi, rappel passé).</summary>
    public event EventHandler? CloseRequested;

    /// <summary>« Créer un compte ».</summary>
    public event EventHandler? SiteDemande;

    /// <summary>« Mot de passe oublié ? ».</summary>
    public event EventHandler? MotDePasseOublieDemande;

    public SignInPanel()
    {
        InitializeComponent();
        // Timer ticks run on the UI thread, so code after each await resumes there and can touch
        // controls.
        _verification.Tick += async (_, _) => await VerifierLePseudoAsync();
        _attenteDiscord.Tick += async (_, _) => await GuetterLaLiaisonAsync();
    }

    /// <summary>
    /// Holds the UTC time of the last postponement, written by RepousserLeRappel and read by
    /// RappelRecent.
    /// </summary>
    private static string FichierRappel => Path.Combine(Paths.DataDir, "rappel-discord.txt");

    public void ConfigurerDiscord(EarnService earn, Action<string> ouvrirUrl)
    {
        _earn = earn;
        _ouvrirUrl = ouvrirUrl;
    }

    /// <summary>La porte fermée : le formulaire de connexion, avec l'annonce qui explique pourquoi.</summary>
    public void Prepare(LauncherSession session, string? annonce)
    {
        _session = session;
        // Clears leftover animation values from the welcome, so the form shows at full opacity and
        // in its normal place.
        RemettreEnPlace();
        Montrer(VueConnexion, false);
        Annonce.Text = annonce ?? "";
        // A null announcement hides the line entirely rather than leaving an empty gap.
        Annonce.Visibility = annonce is null ? Visibility.Collapsed : Visibility.Visible;
        ErreurConnexion.Visibility = Visibility.Collapsed;
        MotDePasseBox.Clear();
        ConnexionBouton.IsEnabled = true;
        // Deferred at Input priority so focus lands after the view is visible. Focus goes to the
        // password box when an identifier is already filled.
        Dispatcher.BeginInvoke(() => (IdentifiantBox.Text.Length > 0 ? (Control)MotDePasseBox : IdentifiantBox).Focus(),
            DispatcherPriority.Input);
    }

    /// <summary>Le salut d'une session gardée : rien dans la porte, le salut se dessine par-dessus.</summary>
    public void PreparerLeSalut(LauncherSession session)
    {
        _session = session;
        // Passing null collapses the card and stops any Discord polling.
        Montrer(null, false);
    }

    /// <summary>
    /// Vrai s'il faut rappeler de lier Discord : la session, une fois tranchée, est ouverte, le compte n'a pas
    /// de Discord lié, et le rappel n'a pas été repoussé depuis peu. Faux dès que la réponse tarde.
    /// </summary>
    public async Task<bool> FautIlRappelerDiscordAsync(Task sessionTranchee)
    {
        // Checks that need no network come first, so a recently postponed reminder makes no
        // request at all.
        if (App.IsPreview || _earn is null || RappelRecent())
            return false;
        // Waits at most 3 s for the session to settle. If the delay wins, or nobody is signed in,
        // there is no reminder.
        if (await Task.WhenAny(sessionTranchee, Task.Delay(AttenteDuRappel)) != sessionTranchee || _session?.IsSignedIn != true)
            return false;
        // The Discord query is given a token that expires after a further 3 s, so the two waits
        // together stay within about 6 s.
        using var delai = new CancellationTokenSource(AttenteDuRappel);
        // A null answer fails the pattern, so only an explicit not-linked reply shows the
        // reminder.
        return await _earn.GetDiscordAsync(delai.Token) is { Lie: false };
    }

    /// <summary>Le compte n'a pas de pseudo : il le choisit ici. Sans la connexion juste avant, la porte reprend sa place.</summary>
    public void MontrerLeChoixDuPseudo(bool apresConnexion)
    {
        if (!apresConnexion)
            RemettreEnPlace();
        // Bumping the version discards any availability answer still pending from an earlier
        // display.
        _versionPseudo++;
        PseudoBox.Clear();
        PseudoAvis.Text = "";
        PseudoBouton.IsEnabled = true;
        Montrer(VuePseudo, apresConnexion);
        Dispatcher.BeginInvoke(() => PseudoBox.Focus(), DispatcherPriority.Input);
    }

    /// <summary>Le rappel de lier Discord, dans l'état voulu, pour le compte <paramref name="pseudo"/>.</summary>
    public void MontrerLeRappelDiscord(bool apresConnexion, EtatRappel etat, string? pseudo)
    {
        if (!apresConnexion)
            RemettreEnPlace();
        // Name falls back from the given one to the session nickname, then the offline nickname,
        // then empty.
        RappelPseudo.Text = pseudo ?? _session?.Current?.Nickname ?? _session?.PseudoHorsLigne ?? "";
        PoserLeRappel(etat);
        Montrer(VueRappel, apresConnexion);
    }

    /// <summary>Rend à la porte et à sa carte leur place, leur opacité et leur netteté d'origine (après le salut).</summary>
    public void RemettreEnPlace()
    {
        foreach (UIElement element in new UIElement[] { this, Carte })
        {
            // The animation must be removed first, because an active animation overrides the local
            // value that ClearValue resets.
            element.BeginAnimation(OpacityProperty, null);
            element.ClearValue(OpacityProperty);
            element.ClearValue(RenderTransformProperty);
            element.ClearValue(EffectProperty);
            element.ClearValue(ClipProperty);
        }
    }

    private void Montrer(FrameworkElement? vue, bool enFondu)
    {
        // Polling runs only while the reminder view is shown in its waiting state; any other view
        // stops it.
        _attenteDiscord.IsEnabled = vue == VueRappel && _etatRappel == EtatRappel.Attente;
        Carte.Visibility = vue is null ? Visibility.Collapsed : Visibility.Visible;
        foreach (var v in new FrameworkElement[] { VueConnexion, VuePseudo, VueRappel })
            v.Visibility = v == vue ? Visibility.Visible : Visibility.Collapsed;
        // The fade is used only when asked for, i.e. when the view follows an earlier step of the
        // gate. Otherwise it appears at once.
        if (vue is not null && enFondu)
            vue.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
    }

    /// <summary>Le texte suit la langue, même changée pendant que la porte est ouverte.</summary>
    private static void Traduire(FrameworkElement element, DependencyProperty propriete, string cle) =>
        element.SetBinding(propriete, new Binding("[" + cle + "]") { Source = Loc.Instance, Mode = BindingMode.OneWay });

    /// <summary>
    /// Brush set by resource key, so colours follow the theme.
    /// </summary>
    private void Teinter(TextBlock texte, string pinceau) => texte.SetResourceReference(TextBlock.ForegroundProperty, pinceau);

    // --- Connexion ---

    private async void Champ_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        // Enter in the identifier box moves to the password box; Enter in the password box
        // submits.
        if (sender == IdentifiantBox)
            MotDePasseBox.Focus();
        else
            await ConnecterAsync();
    }

    private async void Connexion_Click(object sender, RoutedEventArgs e) => await ConnecterAsync();

    private void Creer_Click(object sender, RoutedEventArgs e) => SiteDemande?.Invoke(this, EventArgs.Empty);

    private void Oublie_Click(object sender, RoutedEventArgs e) => MotDePasseOublieDemande?.Invoke(this, EventArgs.Empty);

    private async Task ConnecterAsync()
    {
        // The disabled button also guards against a second submission, including one from Enter,
        // while a sign-in is in flight.
        if (!ConnexionBouton.IsEnabled || _session is null)
            return;
        var identifiant = IdentifiantBox.Text.Trim();
        var motDePasse = MotDePasseBox.Password;
        // Refused locally. The identifier is trimmed first, so whitespace alone counts as empty;
        // the password is not trimmed.
        if (identifiant.Length == 0 || motDePasse.Length == 0)
        {
            ErreurDeConnexion("connexion.erreur.vide", "Danger");
            return;
        }

        ConnexionBouton.IsEnabled = false;
        ErreurDeConnexion("connexion.encours", "TextMuted");
        SessionResult resultat;
        try
        {
            resultat = await _session.SignInAsync(identifiant, motDePasse);
        }
        finally
        {
            // Re-enables the button even if SignInAsync throws.
            ConnexionBouton.IsEnabled = true;
        }

        if (resultat != SessionResult.Ok)
        {
            // Any failure other than the two known ones is reported as the server being
            // unreachable.
            ErreurDeConnexion(resultat switch
            {
                SessionResult.BadCredentials => "connexion.erreur.incorrect",
                SessionResult.TooManyAttempts => "connexion.erreur.trop",
                _ => "connexion.erreur.injoignable",
            }, "Danger");
            // The password is cleared and refocused so a retry starts fresh.
            MotDePasseBox.Clear();
            MotDePasseBox.Focus();
            return;
        }

        ErreurConnexion.Visibility = Visibility.Collapsed;
        MotDePasseBox.Clear();
        // An account without a nickname must pick one before the reminder or entry. The fade
        // applies because this view follows the login.
        if (_session.Current is { SansPseudo: true })
            MontrerLeChoixDuPseudo(true);
        else
            await RappelerOuEntrerAsync();
    }

    private void ErreurDeConnexion(string cle, string pinceau)
    {
        // Bound rather than set once, so the message follows a language change while it is shown.
        Traduire(ErreurConnexion, TextBlock.TextProperty, cle);
        Teinter(ErreurConnexion, pinceau);
        ErreurConnexion.Visibility = Visibility.Visible;
    }

    /// <summary>La session est là : le rappel de Discord s'il le faut, sinon la porte s'ouvre.</summary>
    private async Task RappelerOuEntrerAsync()
    {
        // The session is already settled here, so a completed task skips the 3 s wait for it.
        if (await FautIlRappelerDiscordAsync(Task.CompletedTask))
            MontrerLeRappelDiscord(true, EtatRappel.Rappel, _session?.Current?.Nickname);
        else
            CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    // --- Choix du pseudo ---

    private void Pseudo_TextChanged(object sender, TextChangedEventArgs e)
    {
        _versionPseudo++;
        _verification.Stop();
        // Only the local rule is applied while typing. The too-short refusal ("court") is not
        // shown as an error mid-typing, other refusals appear at once, and only a locally valid
        // nickname starts the debounce timer.
        var refus = LauncherSession.RefusLocalDuPseudo(PseudoBox.Text);
        if (PseudoBox.Text.Length == 0)
            PseudoAvis.Text = "";
        else if (refus is not null && refus != "court")
            AvisDuPseudo("pseudo.refus." + refus, "Danger");
        else
        {
            PseudoAvis.Text = "";
            if (refus is null)
                _verification.Start();
        }
    }

    /// <summary>Le site dit si le pseudo tapé est libre, une fois la frappe posée ; une réponse dépassée est ignorée.</summary>
    private async Task VerifierLePseudoAsync()
    {
        // Stopped first so each pause in typing yields a single request.
        _verification.Stop();
        if (_session is null)
            return;
        // The version is captured before awaiting; if an edit or submission bumped it meanwhile,
        // the answer is stale and dropped.
        var version = _versionPseudo;
        // Preview skips the site and treats every locally accepted nickname as free.
        var refus = App.IsPreview ? null : await _session.VerifierLePseudoAsync(PseudoBox.Text);
        if (version != _versionPseudo)
            return;
        if (refus is null)
            AvisDuPseudo("pseudo.libre", "Success");
        else
            AvisDuPseudo("pseudo.refus." + refus, "Danger");
    }

    private async void Pseudo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        await ChoisirLePseudoAsync();
    }

    private async void Pseudo_Click(object sender, RoutedEventArgs e) => await ChoisirLePseudoAsync();

    private async Task ChoisirLePseudoAsync()
    {
        if (!PseudoBouton.IsEnabled || _session is null)
            return;
        _verification.Stop();
        // Stops any pending check and bumps the version, so a late availability answer cannot
        // overwrite the submission feedback.
        _versionPseudo++;
        PseudoBouton.IsEnabled = false;
        AvisDuPseudo("pseudo.encours", "TextMuted");
        string? refus;
        try
        {
            var pseudo = PseudoBox.Text.Trim();
            // Preview applies only the local rules. Otherwise the site decides, and a null refusal
            // means the nickname was taken.
            refus = App.IsPreview ? LauncherSession.RefusLocalDuPseudo(pseudo) : await _session.ChoisirLePseudoAsync(pseudo);
        }
        finally
        {
            PseudoBouton.IsEnabled = true;
        }
        if (refus is not null)
        {
            // The refusal code becomes a localisation key suffix; for example "court" gives
            // pseudo.refus.court.
            AvisDuPseudo("pseudo.refus." + refus, "Danger");
            return;
        }
        await RappelerOuEntrerAsync();
    }

    private void AvisDuPseudo(string cle, string pinceau)
    {
        Traduire(PseudoAvis, TextBlock.TextProperty, cle);
        Teinter(PseudoAvis, pinceau);
    }

    // --- Rappel de Discord ---

    private void PoserLeRappel(EtatRappel etat)
    {
        // Stored first because Montrer and the poll read this state.
        _etatRappel = etat;
        var lie = etat == EtatRappel.Lie;
        Traduire(RappelTitre, TextBlock.TextProperty, lie ? "discord.rappel.lie.titre" : "discord.rappel.titre");
        // Both explanation lines are hidden once the account is linked.
        RappelLigne1.Visibility = RappelLigne2.Visibility = lie ? Visibility.Collapsed : Visibility.Visible;
        // The waiting state uses its own pair of line keys, ending in 1 and 2. The reminder and
        // linked states share the announcement keys, which are hidden when linked.
        var lignes = etat == EtatRappel.Attente ? "discord.rappel.attente" : "discord.rappel.annonce";
        Traduire(RappelLigne1, TextBlock.TextProperty, lignes + "1");
        Traduire(RappelLigne2, TextBlock.TextProperty, lignes + "2");
        // Each state picks a status key, its brush and the hint shown below.
        var (cleEtat, pinceau, avis) = etat switch
        {
            EtatRappel.Attente => ("discord.rappel.enattente", "Ogrine", "discord.rappel.attente"),
            EtatRappel.Lie => ("discord.rappel.lie", "Success", "discord.rappel.membre"),
            _ => ("discord.rappel.nonlie", "TextMuted", "discord.rappel.rejoindre"),
        };
        Traduire(RappelEtat, TextBlock.TextProperty, cleEtat);
        Teinter(RappelEtat, pinceau);
        Traduire(RappelAvis, TextBlock.TextProperty, avis);
        Teinter(RappelAvis, lie ? "Success" : "TextMuted");
        RappelLier.Visibility = lie ? Visibility.Collapsed : Visibility.Visible;
        RappelLier.IsEnabled = true;
        // While waiting, only the label changes to "reopen"; the same handler runs and asks the
        // site for a link again.
        Traduire(RappelLier, ContentProperty, etat == EtatRappel.Attente ? "discord.rappel.rouvrir" : "discord.lier");
        Traduire(RappelSuite, ContentProperty, lie ? "discord.rappel.continuer" : "discord.rappel.plustard");
        // Leaving the waiting state stops polling. Entering it leaves starting the timer to the
        // caller.
        if (etat != EtatRappel.Attente)
            _attenteDiscord.Stop();
    }

    private async void RappelLier_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the request so repeated clicks do not stack requests; finally re-enables
        // it on every path.
        RappelLier.IsEnabled = false;
        try
        {
            var lien = App.IsPreview
                ? new LienDiscord { Disponible = true, Url = "https://discord.com/oauth2/authorize" }
                : _earn is null ? null : await _earn.DemanderLeLienDiscordAsync();
            // A usable link needs Disponible and a non-empty Url. A null reply or a missing
            // service falls through to the unavailable message.
            if (lien is { Disponible: true, Url: { Length: > 0 } url })
            {
                // Preview never opens a browser but still switches to the waiting state.
                if (!App.IsPreview)
                    _ouvrirUrl?.Invoke(url);
                PoserLeRappel(EtatRappel.Attente);
                _attenteDiscord.Start();
                return;
            }
            Traduire(RappelAvis, TextBlock.TextProperty, "discord.indisponible");
            Teinter(RappelAvis, "Danger");
        }
        finally
        {
            RappelLier.IsEnabled = true;
        }
    }

    /// <summary>Pendant l'attente, le site est relu jusqu'à ce que la liaison soit faite.</summary>
    private async Task GuetterLaLiaisonAsync()
    {
        // Stopped during the request, so ticks cannot pile up while the site is slow.
        _attenteDiscord.Stop();
        var lie = App.IsPreview || (_earn is not null && (await _earn.GetDiscordAsync())?.Lie == true);
        // Checked after the await: if the user left the waiting state or the view meanwhile, the
        // result is dropped and polling is not restarted.
        if (_etatRappel != EtatRappel.Attente || VueRappel.Visibility != Visibility.Visible)
            return;
        if (lie)
            PoserLeRappel(EtatRappel.Lie);
        else
            _attenteDiscord.Start();
    }

    private void RappelSuite_Click(object sender, RoutedEventArgs e)
    {
        _attenteDiscord.Stop();
        // Any state other than Lie means "later" was pressed, so the postponement is recorded;
        // "continue" after linking records nothing.
        if (_etatRappel != EtatRappel.Lie)
            RepousserLeRappel();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private static bool RappelRecent()
    {
        try
        {
            // Recent means the file exists, parses as a date, and less than 7 days have passed. A
            // date saved 3 days ago gives true; one 8 days old or an unparsable file gives false.
            return File.Exists(FichierRappel)
                && DateTime.TryParse(File.ReadAllText(FichierRappel), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var le)
                && DateTime.UtcNow - le < RappelRepousse;
        }
        catch (IOException)
        {
            // A read failure counts as not recent, so the reminder may be shown again.
            return false;
        }
    }

    private static void RepousserLeRappel()
    {
        // Preview never writes the file, so demo clicks do not postpone the real reminder.
        if (App.IsPreview)
            return;
        try
        {
            // Round-trip "O" format, so RappelRecent parses it back as UTC.
            File.WriteAllText(FichierRappel, DateTime.UtcNow.ToString("O"));
        }
        catch (IOException ex)
        {
            // A write failure is only logged; the reminder simply comes back next time.
            Log.Warn("Rappel de Discord non repousse : " + ex.Message);
        }
    }
}
