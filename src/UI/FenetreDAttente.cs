/*
 * Builds a borderless, transparent, non-resizable window, centred on screen and sized to a waiting
 * card that shows the current brand name and the given detail.
 */
using System.Windows;
using System.Windows.Media;
using GameLauncher.Core;
using Application = System.Windows.Application;

namespace GameLauncher.Ui;

public static class FenetreDAttente
{
    /// <summary>
    /// The window is only created here; the caller must show and close it.
    /// </summary>
    public static Window Creer(string detail) => new()
    {
        Title = Marque.Actuelle.Nom,
        WindowStyle = WindowStyle.None,
        AllowsTransparency = true,
        Background = Brushes.Transparent,
        ResizeMode = ResizeMode.NoResize,
        SizeToContent = SizeToContent.WidthAndHeight,
        WindowStartupLocation = WindowStartupLocation.CenterScreen,
        Content = new CarteDAttente(Marque.Actuelle.Nom, detail)
    };
}
