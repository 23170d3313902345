using System;
using System.Windows.Media.Imaging;

namespace GameLauncher.Ui;

/// <summary>
/// Géométrie de rendu d'une apparence.
/// </summary>
/// <param name="Echelle">Multiplicateur d'échelle.</param>
/// <param name="Densite">Densité.</param>
/// <param name="DessinX">Position X du dessin.</param>
/// <param name="DessinY">Position Y du dessin.</param>
/// <param name="DessinLargeur">Largeur dessinée.</param>
/// <param name="DessinHauteur">Hauteur dessinée.</param>
/// <param name="SolX">Position du sol sur l'axe X.</param>
/// <param name="SolY">Position du sol sur l'axe Y.</param>
public sealed record GeometrieApparence(
    double Echelle,
    double Densite,
    double DessinX,
    double DessinY,
    double DessinLargeur,
    double DessinHauteur,
    double SolX,
    double SolY)
{
    /// <summary>
    /// Nombre de pixels par unité.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double PixelsParUnite => Echelle * Densite;

    /// <summary>
    /// Indique si la géométrie est exploitable.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool EstExploitable => DessinLargeur >= 1 && DessinHauteur >= 1 && double.IsFinite(DessinX) && double.IsFinite(DessinY) && double.IsFinite(PixelsParUnite) && PixelsParUnite > 0;
}

/// <summary>
/// Regroupe l'image et la géométrie.
/// </summary>
public sealed record Apparence(BitmapImage Image, GeometrieApparence Geometrie);

/// <summary>
/// Données d'un signal d'apparence prête.
/// </summary>
public sealed class ApparencePreteEventArgs(string look, Apparence apparence) : EventArgs
{
    /// <summary>
    /// Nom du look.
    /// </summary>
    public string Look { get; } = look;

    /// <summary>
    /// Apparence chargée.
    /// </summary>
    public Apparence Apparence { get; } = apparence;
}
