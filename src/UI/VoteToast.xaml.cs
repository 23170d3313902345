/*
 * Shows a small notification window in the bottom-right corner of the work area that fades in,
 * stays for a fixed time and then fades out and closes. All open toasts share one static list.
 * Each toast joins it when loaded and leaves it when closed, and every change restacks the list
 * upward from the bottom of the screen. Hovering pauses the auto-close timer. Clicking the card
 * anywhere except the close button raises OuvertureDemandee and then closes the toast. Extended
 * window styles, set once the native handle exists, keep the toast out of the taskbar switcher and
 * stop it from taking focus.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using GameLauncher.Core;
namespace GameLauncher.Ui;
public partial class VoteToast : Window
{
    public static readonly TimeSpan Duree = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Each toast's bottom sits this far below the top of the toast beneath it, so neighbours
    /// overlap by 16 units.
    /// </summary>
    private const double Chevauchement = 16.0;
    /// <summary>
    /// Holds toasts in load order; index 0 is stacked lowest.
    /// </summary>
    private static readonly List<VoteToast> Pile = [];
    private readonly System.Windows.Threading.DispatcherTimer _minuteur = new() { Interval = Duree };
    /// <summary>
    /// The first position is set directly; later moves are animated.
    /// </summary>
    private bool _placee;
    /// <summary>
    /// Set once closing starts, so close calls run only once and hover no longer restarts the
    /// timer.
    /// </summary>
    private bool _enFermeture;
    private bool _fermee;
    public event EventHandler? OuvertureDemandee;
    public VoteToast(string titre, string texte)
    {
        InitializeComponent();
        Title = Marque.Actuelle.Nom;
        Eyebrow.Text = Marque.Actuelle.Nom.ToUpper(Formats.Culture);
        Titre.Text = titre;
        Texte.Text = texte;
        var zone = SystemParameters.WorkArea;
        // Provisional position only; Empiler sets the real one after load, when the actual size is
        // known.
        Left = zone.Right - Width;
        Top = zone.Bottom - 140;
        _minuteur.Tick += (_, _) => Fermer();
        SourceInitialized += (_, _) => PoserStylesEtendus();
        Loaded += (_, _) =>
        {
            PoserIcone();
            Pile.Add(this);
            Empiler();
            Apparaitre();
            _minuteur.Start();
        };
        MouseEnter += (_, _) => _minuteur.Stop();
        // Stopping and starting again restarts the full duration rather than resuming it.
        MouseLeave += (_, _) => { if (!_enFermeture) { _minuteur.Stop(); _minuteur.Start(); } };
        Closed += (_, _) =>
        {
            _fermee = true;
            _minuteur.Stop();
            // Remove returns false for a toast that never loaded, and then the stack is left as it
            // is.
            if (Pile.Remove(this)) Empiler();
        };
    }
    public void Fermer()
    {
        if (_enFermeture || _fermee) return;
        _enFermeture = true;
        _minuteur.Stop();
        // A toast that never loaded has no fade, so it is closed at once.
        if (!IsLoaded) { Close(); return; }
        var sortie = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(160));
        sortie.Completed += (_, _) => FermerImmediatement();
        BeginAnimation(OpacityProperty, sortie);
    }
    public void FermerImmediatement()
    {
        // Also marks the toast as closing, so click and hover handlers ignore it during Close.
        if (_fermee) return;
        _enFermeture = true;
        Close();
    }
    private void Carte_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks on the close button also bubble up to the card; returning here stops them from
        // raising OuvertureDemandee.
        if (e.OriginalSource is DependencyObject source
            && FermerBouton.IsAncestorOf(source)) return;
        if (_enFermeture) return;
        OuvertureDemandee?.Invoke(this, EventArgs.Empty);
        Fermer();
    }
    private void Fermer_Click(object sender, RoutedEventArgs e) => Fermer();
    /// <summary>
    /// For example, with a work-area bottom of 1040 and two toasts 120 high, the first gets top
    /// 920, the next bottom is 936 and the second gets top 816.
    /// </summary>
    private static void Empiler()
    {
        var zone = SystemParameters.WorkArea;
        var prochain = zone.Bottom;
        foreach (var toast in Pile)
        {
            var haut = prochain - toast.ActualHeight;
            toast.Left = zone.Right - toast.ActualWidth;
            toast.AllerA(haut);
            prochain = haut + Chevauchement;
        }
    }
    private void AllerA(double haut)
    {
        if (!_placee)
        {
            _placee = true;
            Top = haut;
            return;
        }
        // Moves of less than half a unit are skipped so no animation restarts needlessly.
        if (Math.Abs(Top - haut) < 0.5) return;
        BeginAnimation(TopProperty, new DoubleAnimation(haut, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }
    private void PoserIcone()
    {
        // Target width in physical pixels; a 32-wide image at scale 1.5 needs 48. The smallest
        // frame at least that wide is chosen, or else the largest frame.
        var pixels = Icone.Width * VisualTreeHelper.GetDpi(this).DpiScaleX;
        var images = BitmapDecoder.Create(
            new Uri("pack://application:,,,/Ui/Assets/app.ico"),
            BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames;
        Icone.Source = images.Where(i => i.PixelWidth >= pixels).MinBy(i => i.PixelWidth)
            ?? images.MaxBy(i => i.PixelWidth);
    }
    private void Apparaitre()
    {
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = easing });
        Glissement.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = easing });
    }
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(nint fenetre, int index);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(nint fenetre, int index, int valeur);
    private void PoserStylesEtendus()
    {
        var fenetre = new WindowInteropHelper(this).Handle;
        // The handle is zero until the native window exists.
        if (fenetre == nint.Zero) return;
        var styles = GetWindowLong(fenetre, GwlExStyle);
        // ORs the two flags into the existing extended styles, keeping the others.
        SetWindowLong(fenetre, GwlExStyle, styles | WsExToolWindow | WsExNoActivate);
    }
}
