namespace GameLauncher.Core;

/// <summary>
/// Une mise à jour qui n'a pas abouti, avec la raison de l'échec.
/// / An update that failed, with the reason for the failure.
/// </summary>
public sealed class ErreurDeMiseAJour : Exception
{
    public ErreurDeMiseAJour(RaisonDEchec raison, string message) : base(message)
    {
        Raison = raison;
    }

    public RaisonDEchec Raison { get; }
}
