namespace GameLauncher.Core;

/// <summary>
/// Le plan d'un lot : ses entrées et le fichier de données qui les contient.
/// / A section's map: its entries and the data file that holds them.
/// </summary>
public sealed record IndexDeLot(
    string Id,
    string Famille,
    ObjetPublie Donnees,
    IReadOnlyList<EntreeDeLot> Entrees
);
