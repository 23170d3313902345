using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// Ce que le site ouvre au nouveau client avec la session : le jeton de sa mise à jour (joint aux requêtes par
/// <see cref="MiseAJourClientTs.JoindreLAcces"/>), celui de sa connexion QUIC, passé au jeu dans son
/// environnement, et s'il est en bêta pour ce compte.
/// </summary>
public sealed class AccesClientTs
{
    [JsonPropertyName("jeton")] public string? Jeton { get; set; }
    [JsonPropertyName("quic")] public string? Quic { get; set; }
    [JsonPropertyName("beta")] public bool Beta { get; set; }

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
