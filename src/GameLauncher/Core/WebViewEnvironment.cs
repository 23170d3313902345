/*
 * Hands out one shared WebView2 environment per process. ObtenirAsync first checks that the
 * Windows runtime is present. Then, under a one-slot lock, it starts a single creation task and
 * keeps it, so every later caller awaits that same task. A failed creation is forgotten so that
 * the next call starts afresh. PrechaufferSansAttendre starts the same path in the background
 * until one creation has succeeded.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace GameLauncher.Core;

public static class WebViewEnvironment
{
    private const string BrowserArguments =
        "--disable-features=CalculateNativeWinOcclusion " +
        "--enable-unsafe-swiftshader";

    /// <summary>
    /// Lets only one caller at a time read or replace _creation, so two first calls cannot start
    /// two creations.
    /// </summary>
    private static readonly SemaphoreSlim Verrou = new(1, 1);
    private static Task<CoreWebView2Environment>? _creation;
    /// <summary>
    /// Set only after a successful await and never cleared, so once true the pre-warm call does
    /// nothing.
    /// </summary>
    private static bool _dejaPret;

    public static async Task<CoreWebView2Environment?> ObtenirAsync()
    {
        try
        {
            // An empty or blank version string means no runtime is found; the catch below handles
            // a query that throws instead.
            if (string.IsNullOrWhiteSpace(CoreWebView2Environment.GetAvailableBrowserVersionString()))
            {
                Log.Warn("WebView2 : le composant de Windows n'est pas installe.");
                return null;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("WebView2 : composant introuvable — " + ex.Message);
            return null;
        }

        await Verrou.WaitAsync();

        try
        {
            bool premiereCreation = _creation == null;
            // ??= keeps an existing task, so after the first success later callers await an
            // already completed task and return at once.
            _creation ??= CreerAsync();

            // The timing is logged only for the call that started the creation.
            var chrono = premiereCreation ? System.Diagnostics.Stopwatch.StartNew() : null;
            var environnement = await _creation;
            if (chrono != null) Log.Info($"WebView2 : environnement pret en {chrono.ElapsedMilliseconds} ms.");
            _dejaPret = true;
            return environnement;
        }
        catch (Exception ex)
        {
            // On retente la prochaine fois plutot que de ne plus jamais y retourner.
            Log.Warn("WebView2 : environnement indisponible — " + ex.Message);
            _creation = null;
            return null;
        }
        finally
        {
            // Released on every path; without it, the next caller would wait on the lock forever.
            Verrou.Release();
        }
    }

    /// <summary>Cree l'environnement en arriere-plan, sans attendre le resultat.</summary>
    public static void PrechaufferSansAttendre()
    {
        if (_dejaPret) return;
        // The task is discarded; any failure is logged inside ObtenirAsync, which then returns
        // null.
        _ = ObtenirAsync();
    }

    private static Task<CoreWebView2Environment> CreerAsync()
    {
        var options = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = BrowserArguments,
        };

        // A null executable folder lets the installed runtime be used; user data goes under
        // Paths.DataDir in a WebView2 folder.
        return CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: Path.Combine(Paths.DataDir, "WebView2"),
            options);
    }
}
