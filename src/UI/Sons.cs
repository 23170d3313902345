using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Lecture des sons du launcher (WAV embarqués comme ressources).
/// Tolérant : un son qui ne joue pas ne doit jamais gêner une action.
/// </summary>
internal static class Sons
{
    private static System.Media.SoundPlayer? _paiementRecu;

    /// <summary>
    /// Passed by ref so the first call stores the loaded player in this field.
    /// </summary>
    public static void PaiementRecu() => Jouer(ref _paiementRecu, "paiement-recu.wav");

    private static void Jouer(ref System.Media.SoundPlayer? lecteur, string fichier)
    {
        if (App.IsPreview && !App.PreviewSon) return;
        try
        {
            if (lecteur is null)
            {
                var res = System.Windows.Application.GetResourceStream(
                    new Uri($"pack://application:,,,/Ui/Assets/Sons/{fichier}", UriKind.Absolute));
                if (res is null) return;
                var nouveau = new System.Media.SoundPlayer(res.Stream);
                nouveau.Load();
                // Cached only after Load succeeds, so a failed load leaves the field null and is
                // retried on the next call.
                lecteur = nouveau;
            }
            lecteur.Play();
        }
        catch (Exception ex) { Log.Warn($"Son {fichier} : {ex.Message}"); }
    }
}
