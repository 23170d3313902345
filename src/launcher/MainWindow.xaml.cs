/*
 * Builds, in code, one card per gift purchase in the launcher window, with a thumbnail, a name, a
 * date or "instant" mention, a choice of server and a send button. LigneDAchat picks a default
 * server and shows it either as plain text or as a dropdown made by Selecteur, whose template
 * GabaritDeSelecteur builds once and caches in _gabaritSelecteur. Sending goes through the shop
 * client, or through SimulerLEnvoiDAchatAsync in preview mode. The shared _envoiEnCours flag
 * allows one send at a time across every card and keeps selectors closed while it runs.
 * PoserLesCadeauxDeMaquette fills packs with sample gifts for the preview.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using GameLauncher.Core;
using GameLauncher.Ui;
using Microsoft.Web.WebView2.Core;
using Formats = GameLauncher.Ui.Formats;
using Loc = GameLauncher.Ui.Loc;

namespace GameLauncher;

public partial class MainWindow : Window
{
    // ========================================================================
    //  CADEAUX
    //
    //  Construite en code plutôt qu'en XAML : le nombre de lignes et de
    //  serveurs possibles pour un achat est variable.
    // ========================================================================

    private Border LigneDAchat(AchatLauncher achat, List<ServeurCadeau> serveurs)
    {
        // Kept in a variable because a successful send clears this panel and refills it with the
        // header and a confirmation.
        var pile = new StackPanel();

        // The stroke starts as OgrineStroke for a new purchase and is set back to Stroke once the
        // gift has been sent.
        var carte = new Border
        {
            Background      = (Brush)FindResource("BgPanel"),
            BorderBrush     = (Brush)FindResource(achat.Nouveau ? "OgrineStroke" : "Stroke"),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(10, 10, 10, 12),
            Margin          = new Thickness(0, 0, 0, 8),
            Child           = pile
        };

        // Le marqueur "Nouveau" allume le vocabulaire que toute la boutique
        // employait déjà pour ses nouveautés.
        var nom = achat.Nom;

        // Icône + nom + sous-titre.
        var entete = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        // The Auto column holds the thumbnail and the star column holds the name and subtitle
        // stack.
        entete.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        entete.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The lot count shown is the larger of Objets and Quantite times Lot; for example Objets
        // 3, Quantite 2 and Lot 5 give 10.
        entete.Children.Add(_boutiquePanel.VignetteAvecLot(achat.Nom, achat.Vignette, 40,
            Math.Max(achat.Objets, achat.Quantite * achat.Lot)));

        var colonneStack = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(colonneStack, 1);
        // NomEntier : un nom n'est pas coupé au milieu d'un mot.
        var nomEntier = Ui.NomEntier.Creer(nom, "TextStrong", 13, FontWeights.SemiBold, "FontBody");
        // Both minimum sizes are 12, one point below the starting size of 13.
        nomEntier.TailleMinSurUneLigne = 12;
        nomEntier.TailleMin = 12;
        colonneStack.Children.Add(nomEntier);

        // A new purchase shows the instant mention; any other shows its purchase date, converted
        // by HeureServeur.VersZone and formatted day/month in Formats.Culture.
        var mention = achat.Nouveau
            ? Loc.T("boutique.cadeaux.instant")
            : Loc.F("boutique.cadeaux.achete",
                HeureServeur.VersZone(achat.AcheteLe).ToString("dd/MM", Formats.Culture));
        var sousTitre = TexteDeCadeau(
            mention, achat.Nouveau ? "Ogrine" : "TextMuted", 11.5, police: "FontBody");
        sousTitre.TextWrapping = TextWrapping.NoWrap;
        colonneStack.Children.Add(sousTitre);

        entete.Children.Add(colonneStack);
        pile.Children.Add(entete);

        // With no server there is nowhere to deliver, so the card shows a notice, has no button,
        // and returns early.
        if (serveurs.Count == 0)
        {
            pile.Children.Add(TexteDeCadeau(
                Groupes.Insecables(Loc.T("boutique.cadeaux.aucunserveur")), "TextMuted", 12,
                police: "FontBody"));
            return carte;
        }

        // The default is the first server flagged with Personnages, otherwise the first one; with
        // [A without, B with] it is B. The selector callback reassigns this captured variable, so
        // the click handler sends to the latest choice.
        var serveur = serveurs.FirstOrDefault(s => s.Personnages) ?? serveurs[0];
        // Stays null when there is a single server, which is why the click handler checks it
        // before toggling IsEnabled.
        Button? selecteurServeur = null;
        if (serveurs.Count == 1)
        {
            var ligneServeur = TexteDeCadeau(
                Loc.T("cadeaux.serveur") + " ", "TextMuted", 12, null, new Thickness(0, 0, 0, 8),
                police: "FontBody");
            ligneServeur.TextWrapping = TextWrapping.NoWrap;
            ligneServeur.TextTrimming = TextTrimming.CharacterEllipsis;
            // The name is a bold Run inside the same TextBlock, so the ellipsis trimming applies
            // to the label and the name as one line.
            ligneServeur.Inlines.Add(new Run(serveur.Nom)
            {
                Foreground = (Brush)FindResource("TextStrong"),
                FontWeight = FontWeights.SemiBold
            });
            pile.Children.Add(ligneServeur);
        }
        else
        {
            // Les valeurs sont les serveurs eux-mêmes : l'envoi demande leur Id.
            pile.Children.Add(TexteDeCadeau(
                Loc.T("cadeaux.serveur"), "TextMuted", 11, null, new Thickness(0, 0, 0, 6),
                police: "FontBody"));
            // The callback casts the chosen value back to ServeurCadeau and overwrites the
            // captured serveur.
            selecteurServeur = Selecteur(
                serveurs.Select(s => (s.Nom, (object)s)).ToList(),
                serveur.Nom, choisi => serveur = (ServeurCadeau)choisi);
            selecteurServeur.Margin = new Thickness(0, 0, 0, 8);
            pile.Children.Add(selecteurServeur);
        }

        var envoyer = new Button
        {
            Content  = Loc.T("boutique.cadeaux.envoyer"),
            Style    = (Style)FindResource("PlayButton"),
            Height   = 32,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Starts empty and collapsed; only the failure branch fills and shows it, and each new
        // click hides it again.
        var erreur = TexteDeCadeau("", "Danger", 11.5, null, new Thickness(0, 6, 0, 0), police: "FontBody");
        erreur.Visibility = Visibility.Collapsed;

        pile.Children.Add(envoyer);
        pile.Children.Add(erreur);

        envoyer.Click += async (_, _) =>
        {
            // The flag belongs to the window, not the card, so a click on any card while a send is
            // pending does nothing; the finally block clears it even if the await throws.
            if (_envoiEnCours) return;
            _envoiEnCours = true;

            // Le libellé change aussi pendant l'envoi.
            envoyer.IsEnabled = false;
            if (selecteurServeur is not null) selecteurServeur.IsEnabled = false;
            envoyer.Content = Loc.T("cadeaux.envoi");
            erreur.Visibility = Visibility.Collapsed;

            // A snapshot of the server at click time, used for the whole send.
            var choisi = serveur;
            try
            {
                // Mode aperçu : pas de vrai envoi, il livrerait pour de vrai.
                var reponse = App.IsPreview
                    ? await SimulerLEnvoiDAchatAsync(choisi)
                    : await _boutique!.EnvoyerAsync(achat.Id, choisi.Id);

            // Resultat is null when Donnees is null, which fails the test below and leads to the
            // generic error.
            var resultat = reponse.Donnees?.Resultat;
            // Only these three results count as done; the pattern is evaluated as Ok and (Envoye
            // or DejaEnvoye or Inconnu).
            if (reponse.Ok && resultat is "Envoye" or "DejaEnvoye" or "Inconnu")
            {
                // L'achat est parti : il n'a plus sa place dans la liste.
                _cadeaux?.Achats.Remove(achat);
                // Called after the removal so it sees the shortened list.
                AfficherLIconeDesCadeaux();

                var texte = resultat switch
                {
                    "Envoye"     => Groupes.Insecables(Loc.T("boutique.cadeaux.envoye")),
                    "DejaEnvoye" => Loc.T("boutique.cadeaux.dejaenvoye"),
                    // Un achat inconnu : dire "envoyé" mentirait.
                    _            => Groupes.Insecables(Loc.T("boutique.cadeaux.inconnu"))
                };

                // The card keeps only its header; the server line, button and error text are
                // dropped for good.
                pile.Children.Clear();
                pile.Children.Add(entete);
                // Dans un StackPanel horizontal la largeur est infinie : le
                // message a besoin d'une largeur maximale pour revenir à la ligne.
                var confirmation = new StackPanel { Orientation = Orientation.Horizontal };
                // The icon glyph comes from the Segoe MDL2 Assets font, in the Success brush.
                confirmation.Children.Add(new TextBlock
                {
                    Text = "\uE73E", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 12, Foreground = (Brush)FindResource("Success"),
                    Margin = new Thickness(0, 2, 8, 0), VerticalAlignment = VerticalAlignment.Top
                });
                var message = TexteDeCadeau(texte, "TextMain", 12, police: "FontBody");
                // 250 gives the message the finite width it needs to wrap inside the horizontal
                // panel.
                message.MaxWidth = 250;
                confirmation.Children.Add(message);
                pile.Children.Add(confirmation);
                // Carte reposée : le jaune de la nouveauté n'a plus de raison
                // d'être une fois le cadeau envoyé.
                carte.BorderBrush = (Brush)FindResource("Stroke");
            }
            else
            {
                // Les raisons restent distinctes à l'écran : un refus du
                // serveur ou un objet déjà possédé n'appellent pas la même
                // réponse qu'une erreur.
                erreur.Text = !reponse.Ok                                        ? Loc.T("cadeaux.erreur")
                              : resultat == "ServeurRefuse" ? Groupes.Insecables(Loc.T("boutique.cadeaux.serveurrefuse"))
                              : resultat == "DejaPossede"   ? Groupes.Insecables(Loc.T("boutique.cadeaux.dejapossede"))
                              : Loc.T("cadeaux.erreur");
                // Failure leaves the card usable: error shown, button and dropdown enabled again,
                // original label restored.
                erreur.Visibility = Visibility.Visible;
                envoyer.IsEnabled = true;
                if (selecteurServeur is not null) selecteurServeur.IsEnabled = true;
                envoyer.Content = Loc.T("boutique.cadeaux.envoyer");
            }
            }
            finally { _envoiEnCours = false; }
        };

        return carte;
    }

    /// <summary>Simule l'envoi d'un achat après un court délai.</summary>
    private static async Task<GameLauncher.Core.Reponse<ReponseEnvoiAchat>> SimulerLEnvoiDAchatAsync(ServeurCadeau serveur)
    {
        // Waits 700 ms, then returns Ok with Resultat "Envoye" and the server name, so the preview
        // always takes the success branch.
        await Task.Delay(700);
        return new Reponse<ReponseEnvoiAchat>(IssueBoutique.Ok, new ReponseEnvoiAchat { Resultat = "Envoye", Serveur = serveur.Nom });
    }

    /// <summary>Choix dans une liste, au même titre que le sélecteur de
    /// langue : Popup au style d'accueil, option au gabarit
    /// LangueRowCompacte.</summary>
    private Button Selecteur(List<(string Texte, object Valeur)> options, string actuel, Action<object> surChoix)
    {
        // La sélection reste visible : le joueur revient sur l'accueil sans
        // se demander quel serveur a reçu le cadeau.
        var libelle = new TextBlock
        {
            Text                = actuel,
            FontSize            = 12,
            TextWrapping        = TextWrapping.NoWrap,
            TextTrimming        = TextTrimming.CharacterEllipsis,
            VerticalAlignment   = VerticalAlignment.Center
        };
        // A resource reference follows later changes to TextStrong, unlike the values read once
        // with FindResource elsewhere in this class.
        libelle.SetResourceReference(TextBlock.ForegroundProperty, "TextStrong");

        var chevron = new TextBlock
        {
            Text                = "\uE70D",
            FontFamily          = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize            = 8,
            Margin              = new Thickness(6, 2, 0, 0),
            VerticalAlignment   = VerticalAlignment.Center
        };
        chevron.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");

        // The chevron is docked right and added first, so with LastChildFill the label takes the
        // remaining width and trims with an ellipsis.
        var contenu = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(chevron, Dock.Right);
        contenu.Children.Add(chevron);
        contenu.Children.Add(libelle);

        var racine = new Grid();
        racine.Children.Add(contenu);

        // The tooltip repeats the full current name because the label may be trimmed; choosing an
        // option updates both.
        var bouton = new Button
        {
            Padding             = new Thickness(9, 0, 9, 0),
            Height              = 32,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor              = Cursors.Hand,
            Content             = racine,
            ToolTip             = actuel,
            Template            = GabaritDeSelecteur()
        };

        // La liste garde une largeur minimale propre.
        var liste = new StackPanel { MinWidth = 160 };
        // StaysOpen false closes the list on any click outside it; MaxHeight 240 makes long server
        // lists scroll.
        var popup = new Popup
        {
            PlacementTarget = bouton,
            Placement       = PlacementMode.Bottom,
            StaysOpen       = false,
            AllowsTransparency = true,
            VerticalOffset  = 2,
            Child = new Border
            {
                Background      = (Brush)FindResource("BgElevated"),
                BorderBrush     = (Brush)FindResource("StrokeStrong"),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(4),
                Child = new ScrollViewer
                {
                    MaxHeight                 = 240,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content                   = liste
                }
            }
        };

        foreach (var (texte, valeur) in options)
        {
            // Each option is a compact row button whose text is the display name from the tuple.
            var option = new Button { Style = (Style)FindResource("LangueRowCompacte"), Padding = new Thickness(0) };
            option.Content = new TextBlock
            {
                Text         = texte,
                FontSize     = 12.5,
                Foreground   = (Brush)FindResource("TextStrong"),
                TextWrapping = TextWrapping.NoWrap
            };
            option.Click += (_, e) =>
            {
                // Marking the click handled keeps it from bubbling up to the selector button,
                // whose handler would toggle the popup open again.
                e.Handled = true;
                popup.IsOpen = false;
                libelle.Text = texte;
                bouton.ToolTip = texte;
                // The label and tooltip are updated before the caller hears of the new value.
                surChoix(valeur);
            };
            liste.Children.Add(option);
        }

        // Opening is refused while a send is pending, on top of the button being disabled during a
        // send.
        bouton.Click += (_, _) => { if (!_envoiEnCours) popup.IsOpen = !popup.IsOpen; };

        // The popup sits in the button's content grid, so it lives and goes with the button it is
        // placed under.
        racine.Children.Add(popup);
        return bouton;
    }

    // Un gabarit fourni remplace entièrement celui du contrôle : le fond, la
    // bordure et le survol du sélecteur sont posés ici.
    private ControlTemplate GabaritDeSelecteur()
    {
        // Built once per window and reused by every selector.
        if (_gabaritSelecteur is not null) return _gabaritSelecteur;

        // The name "bg" lets the hover trigger below target this Border.
        var racine = new FrameworkElementFactory(typeof(Border), "bg");
        racine.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        racine.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // Background and border brushes are read once here, so the cached template keeps these
        // values.
        racine.SetValue(Border.BackgroundProperty, FindResource("BgSubtle"));
        racine.SetValue(Border.BorderBrushProperty, FindResource("Stroke"));
        // The template binds to the button's Padding, so the 9,0,9,0 set in Selecteur reaches the
        // Border.
        racine.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));

        var contenu = new FrameworkElementFactory(typeof(ContentPresenter));
        contenu.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        racine.AppendChild(contenu);

        var gabarit = new ControlTemplate(typeof(Button)) { VisualTree = racine };

        var survol = new Trigger { Property = IsMouseOverProperty, Value = true };
        // On hover only the border brush changes, to StrokeStrong.
        survol.Setters.Add(new Setter(Border.BorderBrushProperty, FindResource("StrokeStrong"), "bg"));
        gabarit.Triggers.Add(survol);

        // Un seul envoi à la fois : le sélecteur se grise le temps qu'il dure.
        var grise = new Trigger { Property = IsEnabledProperty, Value = false };
        // Disabled shows as 0.85 opacity with the arrow cursor instead of the hand.
        grise.Setters.Add(new Setter(OpacityProperty, 0.85));
        grise.Setters.Add(new Setter(CursorProperty, Cursors.Arrow));
        gabarit.Triggers.Add(grise);

        // Sealing makes the template read-only before it is cached and shared.
        gabarit.Seal();
        _gabaritSelecteur = gabarit;
        return gabarit;
    }

	    /// <summary>
	    /// Gives preview packs sample gifts, with English or French names depending on anglais, and
	    /// sets a fixed price label.
	    /// </summary>
	    private static void PoserLesCadeauxDeMaquette(EtatBoutique etat, bool anglais)
	    {
	        var formateur    = anglais ? "Formative Candy" : "Bonbon du Formateur";
	        var prospecteur  = anglais ? "Prospector Candy" : "Bonbon du Prospecteur";
	        var ramure       = Objet(34400, 16811, anglais ? "Stag God Antler Replica" : "Réplique de la Ramure du Dieu Cerf", 1);
	        var parure       = Objet(34401, 17616, anglais ? "Stag God Finery Replica" : "Réplique de la Parure du Dieu Cerf", 1);
	        // The full set of six replicas, including ramure and parure, is given to pack 5.
	        var nataObjets   = new[]
	        {
	            Objet(34396, 16453, anglais ? "Atanip Helmet Replica" : "Réplique de la Coiffe Nata", 1),
	            Objet(34397, 17335, anglais ? "Atanip Cloak Replica" : "Réplique de la Cape Nata", 1),
	            Objet(34398, 82115, anglais ? "Atanip Shield Replica" : "Réplique du Bouclier Nata", 1),
	            Objet(34399, 4123, anglais ? "Atanip Wand Replica" : "Réplique de la Baguette Nata", 1),
	            ramure, parure
	        };
	        // Gifts are keyed by pack Id: 3 gets two candies, 4 adds ramure and parure, and 5 adds
	        // the whole set of replicas.
	        var cadeauxPar = new Dictionary<int, CadeauDePack>
	        {
	            [3] = CadeauDuPack(1, anglais ? "+ 2 free candies" : "+ 2 bonbons offerts", formateur, prospecteur),
	            [4] = CadeauDuPack(5, anglais ? "+ 10 candies, Antler and Finery" : "+ 10 bonbons, Ramure et Parure", formateur, prospecteur, ramure, parure),
	            [5] = CadeauDuPack(5, anglais ? "+ 10 candies, Atanip and Stag God" : "+ 10 bonbons, Nata et Dieu Cerf", formateur, prospecteur, nataObjets),
	        };
	        foreach (var pack in etat.Packs)
	        {
	            // Packs with other Ids get null, which clears any gift they had.
	            pack.Cadeau = cadeauxPar.GetValueOrDefault(pack.Id);
	            var cadeau = pack.Cadeau;
	            // In flash preview, packs with Id 4 or more that received a gift also get an extra
	            // Piece.
	            if (App.PreviewFlash && cadeau is not null && pack.Id >= 4)
	                cadeau.Piece = Objet(34402, 82484, anglais ? "Stag God Aegis Replica" : "Réplique de l'Égide du Dieu Cerf", 1);
	        }
	        // A fixed price string is stored in CadeauDes.
	        etat.CadeauDes = "19,99 €";
	    }

}
