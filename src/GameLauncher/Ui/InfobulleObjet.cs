/*
 * Shows the shop article card in a single reused Popup. Attacher hooks a card's mouse events.
 * Entering a card stores a pending open action and restarts a 350 ms timer, and the timer's tick
 * runs that action through MontrerSur. Leaving the card or unloading it calls Fermer, which
 * cancels the pending open and closes the bubble. MontrerSur builds the content fresh from the
 * caller's factory, then raises Ouverte with the article. Contenu is the usual factory: it stacks
 * text lines from the catalogue's fiche and from the article itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// La fiche d'un article de la boutique du jeu, montrée au survol de sa carte : le contenu est bâti
/// au moment de l'ouverture, une seule bulle est ouverte à la fois.
/// </summary>
public sealed class InfobulleObjet
{
    private static readonly TimeSpan Attente = TimeSpan.FromMilliseconds(350);

    /// <summary>
    /// StaysOpen is true, so only this code closes it. IsHitTestVisible is false, so the bubble
    /// takes no mouse input.
    /// </summary>
    private readonly Popup _bulle = new()
    {
        Placement = PlacementMode.Right,
        HorizontalOffset = 8,
        AllowsTransparency = true,
        StaysOpen = true,
        IsHitTestVisible = false,
    };
    private readonly DispatcherTimer _attente = new() { Interval = Attente };
    /// <summary>
    /// The open waiting for the timer. Each MouseEnter replaces it, and Fermer clears it.
    /// </summary>
    private Action? _aOuvrir;

    /// <summary>La bulle d'un article vient de s'ouvrir (l'article en argument).</summary>
    public event EventHandler<object>? Ouverte;

    public InfobulleObjet()
    {
        _attente.Tick += (_, _) =>
        {
            // Stopped first so one hover opens the bubble only once.
            _attente.Stop();
            _aOuvrir?.Invoke();
        };
    }

    /// <summary>La bulle s'ouvre quand la souris reste un instant sur <paramref name="cible"/>, et part avec elle.</summary>
    public void Attacher(FrameworkElement cible, Func<FrameworkElement> contenu, object article)
    {
        cible.MouseEnter += (_, _) =>
        {
            _aOuvrir = () => MontrerSur(cible, contenu, article);
            // Stop then Start restarts the full 350 ms, so the last card entered is the one that
            // opens.
            _attente.Stop();
            _attente.Start();
        };
        cible.MouseLeave += (_, _) => Fermer();
        // Closes the bubble only if it is placed on this card, so unloading another card leaves it
        // alone.
        cible.Unloaded += (_, _) => { if (_bulle.PlacementTarget == cible) Fermer(); };
    }

    /// <summary>Ouvre la bulle tout de suite, à côté de <paramref name="cible"/>.</summary>
    public void MontrerSur(FrameworkElement cible, Func<FrameworkElement> contenu, object article)
    {
        // A hidden card gets no bubble, even when the timer fires.
        if (!cible.IsVisible) return;
        // The bubble is closed before its target and content change, and opened again after.
        _bulle.IsOpen = false;
        _bulle.PlacementTarget = cible;
        // The content is rebuilt on every open, so it reflects the current language and data.
        _bulle.Child = new Border
        {
            MaxWidth = 320,
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Child = contenu(),
        }.Avec(b =>
        {
            // Resource references keep the colours in step with the current theme resources.
            b.SetResourceReference(Border.BackgroundProperty, "BgElevated");
            b.SetResourceReference(Border.BorderBrushProperty, "Stroke");
        });
        _bulle.IsOpen = true;
        Ouverte?.Invoke(this, article);
    }

    public void Fermer()
    {
        _attente.Stop();
        _aOuvrir = null;
        _bulle.IsOpen = false;
        // Dropping the child releases the content built for the last card.
        _bulle.Child = null;
    }

    /// <summary>La fiche de l'article : nom, type, lot, jets parfaits, effets, conditions, panoplie, contenu.</summary>
    public static FrameworkElement Contenu(ArticleBoutique article, CatalogueBoutique catalogue)
    {
        // When the catalogue has no fiche, only the article's own fields are shown.
        var fiche = catalogue.FicheDe(article);
        var pile = new StackPanel();
        pile.Children.Add(Ligne(fiche?.Nom is { Length: > 0 } nom ? nom : article.Nom, "TextStrong", 14.5, FontWeights.SemiBold));
        if (fiche != null)
        {
            // Blank parts are left out. Type "A" with level "B" gives "A · B", and a blank level
            // gives "A".
            var type = string.Join(" · ", new[] { fiche.Type, fiche.NiveauTexte }.Where(t => !string.IsNullOrWhiteSpace(t)));
            if (type.Length > 0) pile.Children.Add(Ligne(type, "TextMuted", 12));
            foreach (var entete in fiche.Entete) pile.Children.Add(Ligne(entete, "TextMuted", 12));
        }
        // A lot is mentioned only when the article holds more than one.
        if (article.Lot > 1) pile.Children.Add(Ligne(Loc.F("boutique.infobulle.lot", Formats.Nombre(article.Lot)), "Ogrine", 12.5, FontWeights.SemiBold));
        if (article.JetsParfaits) pile.Children.Add(Ligne(Loc.T("boutique.infobulle.jetsparfaits"), "Bonus", 12.5, FontWeights.SemiBold));

        if (fiche != null)
        {
            foreach (var bloc in fiche.Effets)
            {
                if (bloc.Titre.Length > 0) pile.Children.Add(Titre(bloc.Titre));
                foreach (var ligne in bloc.Lignes) pile.Children.Add(Ligne(ligne.Texte, Couleur(ligne.Style), 12.5));
            }
            if (fiche.Arme is { } arme)
                pile.Children.Add(Ligne(string.Join(" · ", new[] { arme.Pa, arme.Po }.Where(t => t.Length > 0)), "TextMain", 12.5));
            if (fiche.Conditions is { Lignes.Count: > 0 } conditions)
            {
                pile.Children.Add(Titre(conditions.Titre));
                foreach (var ligne in conditions.Lignes) pile.Children.Add(Ligne(ligne, "TextMain", 12.5));
            }
            if (fiche.Panoplie is { } panoplie)
            {
                pile.Children.Add(Titre(panoplie.Nom));
                foreach (var palier in panoplie.Paliers)
                {
                    pile.Children.Add(Ligne(palier.Titre, "TextMuted", 12, FontWeights.SemiBold));
                    foreach (var effet in palier.Effets) pile.Children.Add(Ligne(effet, "TextMain", 12.5));
                }
            }
        }

        // A list of contents is shown only for articles with more than one content line.
        if (article.Contenu.Count > 1)
        {
            pile.Children.Add(Titre(Loc.T("boutique.infobulle.contenu")));
            foreach (var ligne in article.Contenu)
            {
                // Objets is keyed by the item id in invariant text, so id 1234 looks up "1234". An
                // unknown id shows an empty name.
                var nomObjet = catalogue.Objets.GetValueOrDefault(ligne.ItemId.ToString(System.Globalization.CultureInfo.InvariantCulture))?.Nom ?? "";
                pile.Children.Add(Ligne($"{Formats.Nombre(ligne.Quantite)} × {nomObjet}", "TextMain", 12.5));
            }
        }

        // The fiche's description is preferred. The article's is used when the fiche's is missing
        // or blank.
        var description = !string.IsNullOrWhiteSpace(fiche?.Description) ? fiche!.Description : article.Description;
        if (!string.IsNullOrWhiteSpace(description))
            pile.Children.Add(Ligne(description!, "TextMuted", 12).Avec(t => t.Margin = new Thickness(0, 8, 0, 0)));
        return pile;
    }

    /// <summary>
    /// Maps an effect style to a brush key. Any style other than bonus or malus uses the normal
    /// text colour.
    /// </summary>
    private static string Couleur(string style) => style switch { "bonus" => "Success", "malus" => "Danger", _ => "TextMain" };

    /// <summary>
    /// A section title, with 8 units of space above and 2 below.
    /// </summary>
    private static TextBlock Titre(string texte) =>
        Ligne(texte, "TextStrong", 12.5, FontWeights.SemiBold).Avec(t => t.Margin = new Thickness(0, 8, 0, 2));

    private static TextBlock Ligne(string texte, string pinceau, double taille, FontWeight? graisse = null)
    {
        // Lines wrap, so the bubble's 320 maximum width holds.
        var ligne = new TextBlock { Text = texte, FontSize = taille, FontWeight = graisse ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
        ligne.SetResourceReference(TextBlock.ForegroundProperty, pinceau);
        ligne.SetResourceReference(TextBlock.FontFamilyProperty, "FontBody");
        return ligne;
    }
}
