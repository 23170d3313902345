namespace GameLauncher.Core;

/// <summary>
/// Un lot du jeu : ce qu'il faut pour qu'il soit présent, vérifié et disponible.
/// / A game section: what it needs to be present, verified and ready.
/// </summary>
public sealed record LotDuManifeste(
    string Id,
    string Famille,
    int Fichiers,
    long Taille,
    ObjetPublie Index,
    ObjetPublie Donnees
);

/// <summary>
/// Le manifest complet du serveur. / The server's whole manifest.
/// </summary>
public sealed record Manifeste(
    string Version,
    string PublieLe,
    IReadOnlyList<LotDuManifeste> Lots
);
