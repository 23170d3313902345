namespace GameLauncher.Core;

/// <summary>
/// Bride un téléchargement à un débit donné : chaque paquet reçu repousse l'instant où le suivant
/// est permis, et l'appelant attend la différence. Un débit de 0 ne bride rien. Partageable entre
/// plusieurs téléchargements simultanés, qui se partagent alors le même débit.
/// </summary>
public sealed class LimiteurDeDebit
{
    private readonly Lock _verrou = new();

    /// <summary>Instant (depuis le début du chrono de l'appelant) où les octets déjà reçus sont « payés ».</summary>
    private TimeSpan _payeJusquA;

    /// <param name="octets">Octets qui viennent d'arriver.</param>
    /// <param name="octetsParSeconde">Débit permis ; 0 ou moins : pas de limite.</param>
    /// <param name="ecoule">Temps écoulé sur le chrono de l'appelant.</param>
    /// <returns>Le temps à attendre avant de lire la suite.</returns>
    public TimeSpan Consommer(int octets, long octetsParSeconde, TimeSpan ecoule)
    {
        lock (_verrou)
        {
            if (octetsParSeconde <= 0)
            {
                _payeJusquA = ecoule;
                return TimeSpan.Zero;
            }

            // Un temps mort ne s'accumule pas en crédit : la rafale qui suivrait dépasserait le débit.
            if (_payeJusquA < ecoule)
                _payeJusquA = ecoule;
            _payeJusquA += TimeSpan.FromSeconds((double)octets / octetsParSeconde);
            return _payeJusquA - ecoule;
        }
    }
}
