using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// Une ligne du sélecteur de langue : drapeau, étiquette dans la langue,
/// coche pour le choix courant.
public sealed record LangueLigne(
    string Code, string Nom, Brush? Drapeau, Visibility Coche);

/// <summary>
/// Flags are looked up under "Flag." plus the language code. The lookup gives null with no
/// application, no such resource, or a resource that is not a brush. Only an exact code match is
/// checked.
/// </summary>
public static class Drapeaux
{
    /// <summary>
    /// Le drapeau d'une langue, en ressource du launcher.
    /// </summary>
    public static Brush? Pour(string code) =>
        Application.Current?.TryFindResource("Flag." + code) as Brush;

    /// Les langues du jeu, la langue active cochée.
    public static List<LangueLigne> Lignes(string actif) =>
        [.. ClientLanguage.Disponibles.Select(l => new LangueLigne(
            l.Code, l.Nom, Pour(l.Code),
            l.Code == actif ? Visibility.Visible : Visibility.Collapsed))];
}
