using System.Net.Http;
using System.Net.Http.Json;

namespace GameLauncher.Core;

/// <summary>
/// Signale au service central la fin d'une partie : durée, code de sortie et blocage
/// éventuel du jeu à sa fermeture.
/// </summary>
public sealed class SortiesDuJeu
{
    static readonly TimeSpan DelaiAvantNouvelEssai = TimeSpan.FromSeconds(30);
    private readonly LauncherConfig _config;
    private readonly HttpClient _http;

    /// <summary>Vrai si une session est ouverte : sans elle l'adresse est refusée en HTTP 401.</summary>
    public Func<bool> Connecte { get; set; } = () => false;

    public SortiesDuJeu(LauncherConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    /// <summary>Signale la sortie du jeu sans bloquer le launcher.</summary>
    public void Signaler(ExecutionDuJeu execution)
    {
        if (App.IsPreview || execution.SurveillanceAbandonnee)
            return;
        if (string.IsNullOrWhiteSpace(_config.WebsiteUrl))
            return;

        _ = EnvoyerAsync(execution);
    }

    private async Task EnvoyerAsync(ExecutionDuJeu execution)
    {
        // L'envoi se fait après la fermeture du jeu, le service central peut être
        // momentanément indisponible : un second essai suit après un délai.
        for (var essai = 1; essai <= 2; essai++)
        {
            // Pas de session ouverte : le service central répondrait 401 à coup sûr.
            if (!Connecte())
                return;
            try
            {
                var maintenantUtc = DateTime.UtcNow;
                var secondesEcoulees = Math.Max(0, (int)Math.Round((maintenantUtc - execution.SortieLeUtc).TotalSeconds));
                using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var response = await _http.PostAsJsonAsync(
                    _config.WebsiteUrl.TrimEnd('/') + "/api/launcher/jeu/sortie",
                    new
                    {
                        durationSeconds = (int)Math.Round(execution.Duree.TotalSeconds),
                        exitSeconds = secondesEcoulees,
                        exitCode = execution.CodeDeSortie,
                        frozen = execution.FigeALaSortie,
                        // Le temps figé ne dépasse jamais la durée de la partie.
                        frozenSeconds = Math.Min(execution.SecondesFige, (int)Math.Round(execution.Duree.TotalSeconds))
                    },
                    delai.Token).ConfigureAwait(false);
                break;
            }
            catch (Exception ex)
            {
                Log.Diag($"Rapport d'arrêt du jeu non envoyé (essai {essai}) : {ex.Message}");
            }
            try { await Task.Delay(DelaiAvantNouvelEssai).ConfigureAwait(false); }
            catch { break; }
        }
    }
}
