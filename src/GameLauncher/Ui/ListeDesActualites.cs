/*
 * Builds the home page news list as a vertical stack. Poser replaces every child with one bordered
 * card per item, showing its date, title and body, or with a single muted line when the list is
 * empty. Cards whose item has a non-blank link call OuvrirLien with that link on click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Les actualités de l'accueil, venues du manifeste du launcher : date, titre et texte dans la langue
/// choisie ; un clic sur une actualité qui a un lien l'ouvre.
/// </summary>
public sealed class ListeDesActualites : StackPanel
{
    /// <summary>
    /// Set by the host. If it is still null when a card is clicked, the click does nothing, because
    /// the call is null-conditional.
    /// </summary>
    public Action<string>? OuvrirLien { get; set; }

    public void Poser(List<NewsItem> actualites)
    {
        // Clearing first lets Poser be called again with a fresh list without old cards piling up.
        Children.Clear();
        if (actualites.Count == 0)
        {
            Children.Add(Texte(Loc.T("accueil.actualites.vide"), "TextMuted", 13));
            return;
        }

        foreach (var news in actualites)
        {
            var carte = new StackPanel();
            carte.Children.Add(Texte(news.DateAffichee, "TextMuted", 11.5));
            carte.Children.Add(Texte(news.TitreAffiche, "TextStrong", 16, "FontDisplay"));
            carte.Children.Add(Texte(news.CorpsAffiche, "TextMain", 13));
            var cadre = new Border
            {
                Child = carte,
                Padding = new Thickness(16, 12, 16, 14),
                Margin = new Thickness(0, 0, 0, 10),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
            };
            // Resource references rather than fixed brushes, so the card picks up a theme
            // dictionary swapped in later.
            cadre.SetResourceReference(Border.BackgroundProperty, "BgCard");
            cadre.SetResourceReference(Border.BorderBrushProperty, "Stroke");
            if (!string.IsNullOrWhiteSpace(news.Url))
            {
                cadre.Cursor = Cursors.Hand;
                // OuvrirLien is read at click time, so a callback set after Poser still works.
                // Each card's lambda captures its own item's Url.
                cadre.MouseLeftButtonUp += (_, _) => OuvrirLien?.Invoke(news.Url);
            }
            Children.Add(cadre);
        }
    }

    /// <summary>
    /// Builds one wrapping text line. pinceau and police are resource keys looked up on the
    /// element, with FontBody as the default font key.
    /// </summary>
    private static TextBlock Texte(string texte, string pinceau, double taille, string police = "FontBody")
    {
        var bloc = new TextBlock { Text = texte, FontSize = taille, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        bloc.SetResourceReference(TextBlock.ForegroundProperty, pinceau);
        bloc.SetResourceReference(TextBlock.FontFamilyProperty, police);
        return bloc;
    }
}
