using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>Ce qu'on demande à la fenêtre en la réveillant : la page d'un lien, ou aucune.</summary>
public sealed record ReveilDemande(PageDemandee Page, string? Code);

/// <summary>
/// L'icône du launcher dans la zone de notification (Shell_NotifyIcon) avec son menu, et le réveil de l'instance
/// déjà lancée : un second lancement lui passe la page demandée par un tuyau nommé, puis s'en va.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private const int WmIcone = 0x8001;   // WM_APP + 1 : les clics sur l'icône
    private const int WmLButtonUp = 0x0202, WmRButtonUp = 0x0205;
    private const int NimAdd = 0, NimModify = 1, NimDelete = 2;
    private const int NifMessage = 1, NifIcon = 2, NifTip = 4;

    private readonly HwndSource _fenetre;
    private readonly CancellationTokenSource _arret = new();
    private readonly bool _iconeExtraite;
    private NotifyIconData _donnees;
    private bool _fini;

    /// <summary>Montrer la fenêtre : clic sur l'icône, « Afficher », ou second lancement (avec sa page).</summary>
    public event EventHandler<ReveilDemande>? Reveil;

    /// <summary>« Quitter » du menu : fermer vraiment le launcher.</summary>
    public event EventHandler? QuitterDemande;

    /// <summary>À créer sur le fil de l'interface : les clics et les réveils y arrivent.</summary>
    public TrayIcon()
    {
        _fenetre = new HwndSource(new HwndSourceParameters("TrayIcon") { Width = 0, Height = 0, WindowStyle = 0 });
        _fenetre.AddHook(Message);
        var icone = Environment.ProcessPath is { } exe ? ExtractIcon(IntPtr.Zero, exe, 0) : IntPtr.Zero;
        _iconeExtraite = icone > 1;
        _donnees = new NotifyIconData
        {
            cbSize = Marshal.SizeOf<NotifyIconData>(),
            hWnd = _fenetre.Handle,
            uID = 1,
            uFlags = NifMessage | NifIcon | NifTip,
            uCallbackMessage = WmIcone,
            hIcon = _iconeExtraite ? icone : LoadIcon(IntPtr.Zero, 32512),   // IDI_APPLICATION
            szTip = Marque.Actuelle.Nom,
        };
        if (!Shell_NotifyIcon(NimAdd, ref _donnees))
            Log.Warn("Zone de notification : icone non ajoutee.");
        _ = EcouterLesReveilsAsync(_arret.Token);
    }

    public void DefinirInfobulle(string texte)
    {
        if (_fini)
            return;
        _donnees.szTip = texte.Length > 127 ? texte[..127] : texte;
        Shell_NotifyIcon(NimModify, ref _donnees);
    }

    /// <summary>Appelé par un second lancement : l'instance déjà là vient devant, sur la page demandée.</summary>
    public static void ReveillerInstanceExistante(PageDemandee page, string? code)
    {
        try
        {
            AllowSetForegroundWindow(-1);   // ASFW_ANY : sinon Windows lui refuse le premier plan
            using var tuyau = new NamedPipeClientStream(".", NomDuTuyau, PipeDirection.Out);
            tuyau.Connect(3000);
            using var ecrivain = new StreamWriter(tuyau);
            ecrivain.Write(page + "\n" + code);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            Log.Warn("Instance deja lancee injoignable : " + ex.Message);
        }
    }

    /// <summary>Propre à la session Windows, comme le verrou d'instance unique qu'il suit.</summary>
    private static string NomDuTuyau =>
        App.NomDuSignalDeFenetre.Replace(@"Local\", "") + "-reveil-" + Process.GetCurrentProcess().SessionId;

    // Lancé depuis le fil de l'interface : chaque attente y revient, les réveils y sont levés.
    private async Task EcouterLesReveilsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var tuyau = new NamedPipeServerStream(NomDuTuyau, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await tuyau.WaitForConnectionAsync(ct);
                using var lecteur = new StreamReader(tuyau);
                var lignes = (await lecteur.ReadToEndAsync(ct)).Split('\n');
                var page = Enum.TryParse<PageDemandee>(lignes[0], out var lue) ? lue : PageDemandee.Aucune;
                var code = lignes.Length > 1 && lignes[1].Length > 0 ? lignes[1] : null;
                Log.Info($"Second lancement : la fenetre est ramenee ({page}).");
                Reveil?.Invoke(this, new ReveilDemande(page, code));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException ex)
            {
                Log.Warn("Reveil d'instance : " + ex.Message);
                await Task.Delay(1000, CancellationToken.None);
            }
        }
    }

    private IntPtr Message(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmIcone)
            return IntPtr.Zero;
        switch ((int)lParam & 0xFFFF)
        {
            case WmLButtonUp:
                Reveil?.Invoke(this, new ReveilDemande(PageDemandee.Aucune, null));
                break;
            case WmRButtonUp:
                OuvrirLeMenu();
                break;
        }
        handled = true;
        return IntPtr.Zero;
    }

    private void OuvrirLeMenu()
    {
        var afficher = new MenuItem { Header = Loc.T("tray.afficher") };
        afficher.Click += (_, _) => Reveil?.Invoke(this, new ReveilDemande(PageDemandee.Aucune, null));
        var quitter = new MenuItem { Header = Loc.T("tray.quitter") };
        quitter.Click += (_, _) => QuitterDemande?.Invoke(this, EventArgs.Empty);
        var menu = new ContextMenu { Placement = PlacementMode.MousePoint };
        menu.Items.Add(afficher);
        menu.Items.Add(new Separator());
        menu.Items.Add(quitter);
        // Sans le premier plan, le menu ne se refermerait pas d'un clic ailleurs.
        SetForegroundWindow(_fenetre.Handle);
        menu.IsOpen = true;
    }

    public void Dispose()
    {
        if (_fini)
            return;
        _fini = true;
        _arret.Cancel();
        Shell_NotifyIcon(NimDelete, ref _donnees);
        if (_iconeExtraite)
            DestroyIcon(_donnees.hIcon);
        _fenetre.Dispose();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData donnees);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ExtractIcon(IntPtr instance, string fichier, int index);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr instance, IntPtr nom);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icone);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr fenetre);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processus);
}
