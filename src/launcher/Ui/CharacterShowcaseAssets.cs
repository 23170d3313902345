using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Fonctions utilitaires pour CharacterShowcase.
/// Ce fichier regroupe les méthodes de diagnostic, de cache et de conversion
/// d'images qui peuvent être déplacées en dehors du contrôle principal.
/// </summary>
public partial class CharacterShowcase
{
    // ── Fonctions de diagnostic ────────────────────────────────────

    /// <summary>
    /// Ce diagnostic est volontairement limité au premier personnage du lot : il le redessine
    /// directement dans la page et journalise ce que le moteur en dit.
    /// </summary>
    private async Task DiagnostiquerAsync()
    {
        // Nothing runs before the view exists or without a first look.
        if (_view?.CoreWebView2 is null || string.IsNullOrWhiteSpace(_premierLook)) return;

        try
        {
            // The look is serialized to JSON so it enters the script as a quoted, escaped string
            // literal. Pasted raw, a quote in it would break the script.
            var lookEnJson = JsonSerializer.Serialize(_premierLook);
            var code = "(async () => {\n" +
                       "  const dire = (m) => chrome.webview.postMessage(JSON.stringify({ journal: m }));\n" +
                       "  try {\n" +
                       "    const m = await import('/js/tiphon-rendu.js');\n" +
                       "    const r = await m.dessiner('perso0', " + lookEnJson + ", { direction: 2 });\n" +
                       "    dire('diagnostic dessiner -> ' + JSON.stringify(r));\n" +
                       "\n" +
                       "    const c = document.getElementById('perso0');\n" +
                       "    dire('diagnostic canvas -> ' + (c ? c.width + 'x' + c.height : 'absent'));\n" +
                       "  } catch (e) {\n" +
                       "    dire('diagnostic exception -> ' + (e?.message ?? e));\n" +
                       "  }\n" +
                       "})();";

            // The returned value is not read, since the async function yields a promise. Results
            // come back only as "journal" messages through postMessage.
            await _view.CoreWebView2.ExecuteScriptAsync(code);
        }
        catch (Exception ex)
        {
            Log.Warn("Apercu : diagnostic impossible — " + ex.Message);
        }
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            Log.Warn($"Apercu : navigation echouee ({e.WebErrorStatus}).");
            Indisponible(Loc.T("apercu.site"));
            // TrySetResult, because the batch may already be completed or never started; a failed
            // navigation ends it with false.
            _lotFini?.TrySetResult(false);
        }
        else
        {
            Indisponible(null);
            Log.Info("Apercu : page chargee, assemblage en cours.");
        }
    }

    private void Indisponible(string? message)
    {
        // Only a real change raises the event. A null message means the preview is available
        // again.
        if (MessageIndisponible == message) return;
        MessageIndisponible = message;
        IndisponibiliteChangee?.Invoke(this, EventArgs.Empty);
    }

    // ── Méthodes statiques du moteur ────────────────────────────────

    /// <summary>
    /// Décode le PNG en bitmap figé : partageable, et ses pixels quittent la mémoire
    /// native dès que plus une carte ne les affiche.
    /// </summary>
    private static BitmapImage Decoder(byte[] png)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = new MemoryStream(png);
        // OnLoad reads the whole stream during EndInit, so the image no longer depends on the
        // MemoryStream, and Freeze can then make it usable across threads.
        image.CacheOption  = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Reconstruit la mesure envoyée par la page, ou rien quand elle manque :
    /// une réponse sans géométrie reste exploitable.
    /// </summary>
    private static GeometrieApparence? LireLaGeometrie(JsonElement root)
    {
        // A missing or non-numeric field becomes NaN, and EstExploitable decides whether the whole
        // measure is kept.
        static double Nombre(JsonElement objet, string nom) =>
            objet.TryGetProperty(nom, out var v) && v.TryGetDouble(out var d) ? d : double.NaN;

        // L'échelle de l'image : tout le reste en dépend. Absente, la mesure ne vaut rien.
        if (!root.TryGetProperty("echelle", out var e) || !e.TryGetDouble(out var echelle)) return null;

        if (!root.TryGetProperty("dessin", out var dessin) || dessin.ValueKind != JsonValueKind.Object) return null;

        // La densité du canvas ramène tout en pixels CSS.
        var densite = 1.0;
        // A zero or negative density is ignored, and 1.0 treats canvas pixels as CSS pixels.
        if (root.TryGetProperty("toile", out var toile) && toile.ValueKind == JsonValueKind.Object
            && toile.TryGetProperty("densite", out var d) && d.TryGetDouble(out var dv) && dv > 0)
            densite = dv;

        // The ground point is optional; without it both coordinates stay NaN.
        var sol = root.TryGetProperty("sol", out var s) && s.ValueKind == JsonValueKind.Object ? (JsonElement?)s : null;

        var g = new GeometrieApparence(echelle, densite,
            Nombre(dessin, "x"), Nombre(dessin, "y"),
            Nombre(dessin, "largeur"), Nombre(dessin, "hauteur"),
            sol is null ? double.NaN : Nombre(sol.Value, "x"),
            sol is null ? double.NaN : Nombre(sol.Value, "y"));
        return g.EstExploitable ? g : null;
    }

    private static readonly TimeSpan AttenteMaxParLot = TimeSpan.FromSeconds(25);

    private static bool CacheDisqueActif
        => !App.IsPreview;

    private static readonly TimeSpan ReposAvantFermeture = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan DureeDeVieSurLeDisque = TimeSpan.FromDays(30);
    
    private static string DossierCache => Path.Combine(Paths.DataDir, "apercus");

    private static readonly JsonSerializerOptions JsonGeometrie = new() { PropertyNameCaseInsensitive = true };
}
