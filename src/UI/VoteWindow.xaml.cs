/*
 * Hosts a WebView2 browser that shows a vote page inside a window. PreparerAsync gets a shared
 * environment, adds a browser to Hote and waits up to twelve seconds for it to start. A false
 * result means the browser was removed and disposed again. On success the view is kept in _view,
 * navigates to the URL and is removed and disposed when the window closes.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using GameLauncher.Core;
namespace GameLauncher.Ui;
public partial class VoteWindow : Window
{
    private static readonly TimeSpan AttenteMaxOuverture = TimeSpan.FromSeconds(12);
    private readonly string _url;
    private Microsoft.Web.WebView2.Wpf.WebView2? _view;
    public VoteWindow(string url)
    {
        InitializeComponent();
        _url = url;
        Closed += (_, _) => RetirerLeNavigateur();
    }
    public async Task<bool> PreparerAsync()
    {
        Microsoft.Web.WebView2.Wpf.WebView2? view = null;
        var chrono = Stopwatch.StartNew();
        try
        {
            var environnement = await WebViewEnvironment.ObtenirAsync();
            // Environment time is recorded on its own so the logs can separate it from browser
            // start-up time.
            var mesurees = chrono.ElapsedMilliseconds;
            if (environnement is null) return false;
            view = new Microsoft.Web.WebView2.Wpf.WebView2();
            Hote.Children.Add(view);
            var initialisation = view.EnsureCoreWebView2Async(environnement);
            // When the delay wins, initialisation keeps running in the background; only the view
            // is detached and disposed.
            if (await Task.WhenAny(initialisation, Task.Delay(AttenteMaxOuverture)) != initialisation)
            {
                Log.Warn($"Fenetre de vote : le navigateur n'a pas demarre en {AttenteMaxOuverture.TotalSeconds:0} s " +
                         $"(environnement obtenu en {mesurees} ms), ouverture dans le navigateur systeme.");
                try
                {
                    if (Hote.Children.Contains(view)) Hote.Children.Remove(view);
                }
                catch
                {
                }
                try
                {
                    view.Dispose();
                }
                catch
                {
                }
                return false;
            }
            // Awaiting again rethrows any initialisation failure into the catch below.
            await initialisation;
            Log.Info($"Fenetre de vote : navigateur pret en {chrono.ElapsedMilliseconds} ms (environnement : {mesurees} ms).");
            var core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            // Requests for new windows load in this same view instead.
            core.NewWindowRequested += (_, e) => { e.Handled = true; core.Navigate(e.Uri); };
            // Hides the loading indicator once a navigation completes.
            view.NavigationCompleted += (_, _) => Chargement.Visibility = Visibility.Collapsed;
            core.Navigate(_url);
            // Stored only after success, so failure paths dispose their own local view.
            _view = view;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Fenêtre de vote indisponible : " + ex.Message);
            try
            {
                if (view is not null && Hote.Children.Contains(view)) Hote.Children.Remove(view);
            }
            catch
            {
            }
            try { view?.Dispose(); } catch { }
            return false;
        }
    }
    private void RetirerLeNavigateur()
    {
        // Clearing the field first makes repeat calls do nothing.
        var view = _view;
        _view = null;
        if (view is null) return;
        try
        {
            if (Hote.Children.Contains(view)) Hote.Children.Remove(view);
        }
        catch
        {
        }
        try
        {
            view.Dispose();
        }
        catch
        {
        }
    }
}
