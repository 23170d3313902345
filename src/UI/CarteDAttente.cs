/*
 * Builds a fixed card for a waiting window: a centred title, a wrapped centred detail line and a
 * thin progress bar, stacked top to bottom. Its colours and title font come from resource keys
 * through SetResourceReference, so they follow the resources in scope and update if those change.
 */
using System.Windows;
using System.Windows.Controls;

namespace GameLauncher.Ui;

/// <summary>La carte de la fenêtre d'attente : le nom du jeu, ce qui se passe, une barre qui patiente.</summary>
public sealed class CarteDAttente : Border
{
    public CarteDAttente(string nom, string detail)
    {
        Width = 360;
        Padding = new Thickness(28, 24, 28, 24);
        CornerRadius = new CornerRadius(14);
        BorderThickness = new Thickness(1);
        SetResourceReference(BackgroundProperty, "BgPanel");
        SetResourceReference(BorderBrushProperty, "StrokeStrong");

        var titre = new TextBlock { Text = nom, FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center };
        titre.SetResourceReference(TextBlock.FontFamilyProperty, "FontTitre");
        titre.SetResourceReference(TextBlock.ForegroundProperty, "TextStrong");
        var texte = new TextBlock
        {
            Text = detail,
            Margin = new Thickness(0, 8, 0, 16),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };
        texte.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        // Indeterminate, so no caller has to feed it a progress value.
        var barre = new ProgressBar { IsIndeterminate = true, Height = 4, BorderThickness = new Thickness(0) };
        barre.SetResourceReference(Control.ForegroundProperty, "Accent");
        barre.SetResourceReference(Control.BackgroundProperty, "BgSubtle");

        // Child order sets the vertical order; the detail's margin leaves 8 above it and 16 before
        // the bar.
        var pile = new StackPanel();
        pile.Children.Add(titre);
        pile.Children.Add(texte);
        pile.Children.Add(barre);
        Child = pile;
    }
}
