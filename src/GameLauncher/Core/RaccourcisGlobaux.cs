/*
 * Registers system-wide Ctrl+Alt hotkeys on a WPF window's handle and turns each WM_HOTKEY message
 * into the Declenche event, which carries the action name bound to that key. Activer binds a list
 * of actions to keys, hooks the window's message source and records which keys another program
 * already holds. Desactiver undoes all of it, and it also runs from Dispose and at the start of
 * each Activer. The map from id to action is the state that registration and the hook share.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace GameLauncher.Core;

/// <summary>
/// Raccourcis utilisables partout — fenêtre LaunchPad au premier plan ou pas,
/// application jouée incluse.
/// </summary>
public sealed class RaccourcisGlobaux : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModNoRepeat = 0x4000;
    /// <summary>
    /// Ids are handed out from here upward, one per list entry, so the four defaults get 0x5E00 to
    /// 0x5E03.
    /// </summary>
    private const int PremierIdentifiant = 0x5E00;

    private HwndSource? _source;
    private nint _fenetre;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint fenetre, int identifiant, uint modificateurs, uint touche);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint fenetre, int identifiant);

    /// <summary>Ctrl+Alt+F9 à Ctrl+Alt+F12.</summary>
    public static readonly IReadOnlyList<(string Ecran, Key Raccourci)> ParDefaut =
    [
        ("bientot", Key.F9),
        ("jeu", Key.F10),
        ("pause", Key.F11),
        ("fin", Key.F12),
    ];

    public RaccourcisGlobaux() { }

    /// <summary>Les touches du raccourci, pour l'affichage.</summary>
    public static IReadOnlyList<string> Touches(Key touche) => ["Ctrl", "Alt", touche.ToString()];

    public event Action<string>? Declenche;

    public IReadOnlyList<string> Refuses => _refuses;
    /// <summary>
    /// True as soon as at least one key was accepted, even if others were refused.
    /// </summary>
    public bool Actifs => _actions.Count > 0;

    public void Activer(Window fenetre, IReadOnlyList<(string Action, Key Touche)> raccourcis)
    {
        Desactiver();
        // EnsureHandle creates the Win32 handle even if the window has not been shown yet, so
        // hotkeys can be registered before display.
        _fenetre = new WindowInteropHelper(fenetre).EnsureHandle();
        _source = HwndSource.FromHwnd(_fenetre);
        _source?.AddHook(Crochet);

        var identifiant = PremierIdentifiant;
        foreach (var (action, touche) in raccourcis)
        {
            var vk = (uint)KeyInterop.VirtualKeyFromKey(touche);
            // ModNoRepeat keeps a held key from firing again through auto-repeat.
            if (RegisterHotKey(_fenetre, identifiant, ModControl | ModAlt | ModNoRepeat, vk))
            {
                _actions[identifiant] = action;
            }
            else
            {
                _refuses.Add(action);
                Log.Warn($"Raccourci Ctrl+Alt+{touche} déjà pris par un autre programme ({action}).");
            }
            // The id advances even after a refusal, so each entry keeps the id that matches its
            // position in the list.
            identifiant++;
        }
    }

    public void Desactiver()
    {
        // Uses the handle from the latest Activer; with nothing registered the loop does nothing.
        foreach (var id in _actions.Keys) UnregisterHotKey(_fenetre, id);
        _actions.Clear();
        // Refused actions are cleared too, so Refuses only describes the latest Activer.
        _refuses.Clear();
        _source?.RemoveHook(Crochet);
        _source = null;
    }

    private IntPtr Crochet(IntPtr fenetre, int message, IntPtr wParam, IntPtr lParam, ref bool traite)
    {
        // For WM_HOTKEY, wParam holds the id given to RegisterHotKey; ids this instance did not
        // register are left for other hooks.
        if (message == WmHotkey && _actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            traite = true;
            Declenche?.Invoke(action);
        }
        return IntPtr.Zero;
    }

    public void Dispose() => Desactiver();

    private readonly Dictionary<int, string> _actions = [];
    private readonly List<string> _refuses = [];
}
