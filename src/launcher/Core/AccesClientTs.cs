namespace GameLauncher.Core;

/// <summary>
/// Les jetons que la session donne au client TS : celui de sa mise à jour (joint aux requêtes par
/// <see cref="MiseAJourClientTs.JoindreLAcces"/>) et celui de sa connexion QUIC, passé au jeu dans son
/// environnement.
/// </summary>
public static class AccesClientTs
{
    /// <summary>Au-delà, ce n'est plus un jeton mais un contenu qui n'a rien à faire dans l'environnement du jeu.</summary>
    private const int LongueurMax = 4096;

    /// <summary>
    /// Le jeton QUIC tel qu'il peut être confié au jeu, ou null : vide, trop long, ou avec des espaces ou
    /// des caractères de contrôle (qui couperaient ou corrompraient la variable d'environnement).
    /// </summary>
    public static string? JetonQuicValide(string? jeton)
    {
        if (string.IsNullOrEmpty(jeton) || jeton.Length > LongueurMax)
            return null;
        return jeton.All(c => c is > ' ' and <= '~') ? jeton : null;
    }
}
