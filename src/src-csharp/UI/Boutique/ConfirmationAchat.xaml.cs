using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Le passage à la caisse : une vitre par-dessus la boutique. La <b>quantité</b> se choisit ici,
/// parmi les lots que propose l'article.
/// </summary>
public partial class ConfirmationAchat : UserControl
{
    /// <summary>
    /// L'achat à essayer : l'article, la quantité et la <b>clé d'idempotence</b>, la même pour
    /// chaque nouvel essai, pour que ça <i>reste</i> un seul achat.
    /// </summary>
    public Func<ArticleBoutique, int, string, Task<Reponse<ReponseAchat>>>? Acheteur { get; set; }

    public event EventHandler<ReponseAchat>? Achete;
    public event EventHandler? OgrinesDemandees;
    /// <summary>L'article n'est plus en vente : inconnu du serveur, ou sa promotion s'est terminée.</summary>
    public event EventHandler? ArticleRetire;
    /// <summary>
    /// Le papier se ferme : l'article s'il n'a pas été acheté, <c>null</c> sinon.
    /// </summary>
    public event EventHandler<ArticleBoutique?>? Fermee;

    private ArticleBoutique? _article;
    private BoutiquePanel? _panneau;
    private long? _solde;
    private string _cle = "";
    private int _quantite = 1;
    private bool _achete;
    private bool _enCours;
    private bool _manqueDOgrines;
    private bool _tente;
    private bool _terminee;
    private Action? _decompte;

    /// <summary>Fait avancer le décompte, à chaque seconde.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _seconde =
        new() { Interval = TimeSpan.FromSeconds(1) };

    public ConfirmationAchat()
    {
        InitializeComponent();
        // The tick always calls the current closure, which PoserLeDecompte replaces for each
        // article.
        _seconde.Tick += (_, _) => _decompte?.Invoke();
        // Le décompte ne tourne que tant que la vitre est visible.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true && _decompte != null) _seconde.Start();
            else _seconde.Stop();
        };
    }

    /// <summary>Ouvre le papier pour <paramref name="article"/>.</summary>
    public void Ouvrir(ArticleBoutique article, long? solde, BoutiquePanel panneau)
    {
        _article = article;
        _panneau = panneau;
        _solde = solde;
        _achete = false;
        // A new key for each opening; retries in the same opening share it.
        _cle = Guid.NewGuid().ToString("D");
        _enCours = false;
        _tente = false;
        _terminee = false;
        _quantite = 1;
        // Aperçu : le papier s'ouvre déjà sur le lot demandé.
        if (App.IsPreview && App.PreviewLot is int lot && article.Lots.Any(l => l.Quantite == lot)) _quantite = lot;

        VisuelHote.Content = panneau.VisuelAchat(article);
        Explication.Text = Loc.T("boutique.confirmation.cadeaux");
        Erreur.Visibility = Visibility.Collapsed;
        Acheter.Visibility = Visibility.Visible;
        Annuler.IsEnabled = true;
        Annuler.Content = Loc.T("boutique.confirmation.annuler");
        PoserTout();
    }

    /// <summary>
    /// Le papier se repose quand on change de langue — il est posé à la main. Le <c>…encours</c>
    /// du bouton se laisse là : il est déjà parti, et le message d'échec qui en vient est, lui,
    /// traduit à la source.
    /// </summary>
    public void Retraduire()
    {
        if (_article == null || _enCours) return;
        Explication.Text = Loc.T("boutique.confirmation.cadeaux");
        PoserTout();
    }

    private void PoserTout()
    {
        if (_article == null || _panneau == null) return;
        PoserTitreEtQuantite();
        PoserLesLots();
        PoserLesEffets();
        PoserLeDecompte();
        PoserLePrix();
    }

    /// <summary>
    /// Le prix, le prix barré et le pourcentage retenus pour la quantité choisie — posés en une
    /// fois pour que le chiffre qu'on lit et le prix qu'on encaisse ne se décalent jamais.
    /// </summary>
    private (long Prix, long? Barre, int Pourcent) PrixChoisi()
    {
        var article = _article!;
        // Only quantities above 1 are looked up in Lots. If no lot matches, the unit price
        // applies.
        if (_quantite > 1 && article.Lots.FirstOrDefault(l => l.Quantite == _quantite) is { } lot)
        {
            // The struck price shows only when higher, e.g. 1000 over 900; otherwise null.
            return (lot.Prix, lot.PrixBarre > lot.Prix ? lot.PrixBarre : null, lot.Pourcent);
        }
        return (article.Prix, article.Reduit ? article.PrixBarre : null, article.PourcentAffiche);
    }

    private void PoserTitreEtQuantite()
    {
        var article = _article!;
        // A Lot of 0 or less counts as a single item.
        var lot = Math.Max(1, article.Lot);
        // Le lot passe devant le nom, dans la couleur des Ogrines.
        Titre.Prefixe = lot > 1 ? Loc.F("boutique.confirmation.lot", Formats.Nombre(lot)) : null;
        Titre.PinceauPrefixe = (Brush)FindResource("Ogrine");
        Titre.Texte = article.Nom;
        // No catalogue gives an empty subtitle, which collapses it below.
        SousTitre.Text = _panneau!.Catalogue is { } catalogue ? BoutiquePanel.TypeDe(article, catalogue) : "";
        SousTitre.Visibility = SousTitre.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        QuantiteBloc.Visibility = lot > 1 ? Visibility.Visible : Visibility.Collapsed;
        Quantite.Text = Loc.F("boutique.confirmation.quantite.valeur", Formats.Nombre(lot));
        // The lot label applies if the article is itself a lot or a quantity above 1 is chosen.
        PrixLibelle.Text = Loc.T(lot > 1 || _quantite > 1
            ? "boutique.confirmation.prixlot" : "boutique.confirmation.prix");
    }

    /// <summary>
    /// Une case par quantité : l'unité, puis chaque lot de l'article, du plus petit au plus grand.
    /// </summary>
    private void PoserLesLots()
    {
        var article = _article!;
        Lots.Children.Clear();
        if (article.Lots.Count == 0) { Lots.Visibility = Visibility.Collapsed; return; }

        Lots.Visibility = Visibility.Visible;
        // One column more than lots, for the unit case added first.
        Lots.Columns = article.Lots.Count + 1;
        // The unit case shows a discount only when the article is reduced.
        Lots.Children.Add(CaseDeLot(1, article.Prix, article.Reduit ? article.PourcentAffiche : 0));
        foreach (var l in article.Lots.OrderBy(l => l.Quantite))
            Lots.Children.Add(CaseDeLot(l.Quantite, l.Prix, l.Pourcent));
    }

    private FrameworkElement CaseDeLot(int quantite, long prix, int pourcent)
    {
        var choisie = quantite == _quantite;
        var contenu = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var nombre = new TextBlock
        {
            Text = "×" + Formats.Nombre(quantite),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        nombre.SetResourceReference(TextBlock.FontFamilyProperty, "FontDisplay");
        nombre.SetResourceReference(TextBlock.ForegroundProperty, "TextStrong");
        contenu.Children.Add(nombre);
        var montant = _panneau!.PrixEnOgrines(prix, 12.5);
        montant.HorizontalAlignment = HorizontalAlignment.Center;
        montant.Margin = new Thickness(0, 2, 0, 0);
        contenu.Children.Add(montant);
        var caseDeLot = new Border
        {
            Height = 60,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 8, 0),
            Child = contenu,
            Cursor = _tente ? Cursors.Arrow : Cursors.Hand,
            Opacity = _tente && !choisie ? 0.45 : 1,
        };
        if (choisie)
        {
            caseDeLot.SetResourceReference(Border.BorderBrushProperty, "AccentLight");
            // Alpha 31 of 255 is about 12% opacity.
            caseDeLot.Background = new SolidColorBrush(Color.FromArgb(31, 1, 130, 249));
        }
        else
        {
            caseDeLot.SetResourceReference(Border.BorderBrushProperty, "Stroke");
            caseDeLot.SetResourceReference(Border.BackgroundProperty, "BgPanel");
        }

        // Le ruban « −N% » à cheval sur le coin, posé après la case pour passer devant elle.
        // Une case n'est cliquable que tant qu'on n'a pas tenté d'encaisser.
        var grille = new Grid();
        grille.Children.Add(caseDeLot);
        if (pourcent > 0)
        {
            grille.Children.Add(new Border
            {
                Background = BoutiquePanel.TeintePromo,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(5, 0, 5, 1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -8, 2, 0),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = Loc.F("boutique.jeu.remise", pourcent),
                    FontSize = 10.5,
                    FontWeight = FontWeights.ExtraBold,
                    Foreground = System.Windows.Media.Brushes.White,
                },
            });
        }
        // After the first attempt the cases are rebuilt without a handler, so the chosen lot
        // cannot change, not even by retrying.
        if (!_tente)
        {
            caseDeLot.MouseLeftButtonUp += (_, e) =>
            {
                // Marked handled so the release does not bubble to parent elements.
                e.Handled = true;
                if (_quantite == quantite || _enCours) return;
                _quantite = quantite;
                // Effects and countdown do not depend on the quantity, so only these three are
                // rebuilt.
                PoserTitreEtQuantite();
                PoserLesLots();
                PoserLePrix();
            };
        }
        return grille;
    }

    /// <summary>
    /// Les effets de l'objet, cinq lignes au plus, quand l'article n'en contient qu'un ;
    /// à défaut, sa description.
    /// </summary>
    private void PoserLesEffets()
    {
        var article = _article!;
        Effets.Children.Clear();
        // Effects are shown only for an article with exactly one item; without a catalogue, fiche
        // is null and the description path is used.
        var fiche = article.Contenu.Count == 1 ? _panneau!.Catalogue?.FicheDe(article) : null;
        // At most five lines in all, across every effect block, not five per block.
        var lignes = fiche?.Effets.SelectMany(b => b.Lignes).Take(5).ToList() ?? [];
        if (lignes.Count > 0)
        {
            for (var i = 0; i < lignes.Count; i++)
            {
                var ligne = lignes[i];
                var texte = new TextBlock
                {
                    Text = ligne.Texte.TrimStart('•', ' '),
                    FontSize = 13,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                texte.SetResourceReference(TextBlock.ForegroundProperty,
                    ligne.Style switch { "bonus" => "Success", "malus" => "Danger", _ => "TextStrong" });
                var rangee = new Border { Height = 28, Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(8), Child = texte };
                // Every other row gets a faint tint (alpha 8).
                if (i % 2 == 0)
                    rangee.Background = new SolidColorBrush(Color.FromArgb(8, 255, 255, 255));
                Effets.Children.Add(rangee);
            }
            Effets.Visibility = Visibility.Visible;
            return;
        }

        // Rien à déplier : la description de l'article, ou à défaut celle de sa fiche.
        var description = !string.IsNullOrWhiteSpace(article.Description) ? article.Description : fiche?.Description;
        if (string.IsNullOrWhiteSpace(description)) { Effets.Visibility = Visibility.Collapsed; return; }

        var bloc = new TextBlock
        {
            Text = description,
            FontSize = 12.5,
            LineHeight = 19,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.WordEllipsis,
            MaxHeight = 57,
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        bloc.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        Effets.Children.Add(bloc);
        Effets.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Le temps restant : celui de la promotion de l'article, sinon celui de la rotation de sa catégorie.
    /// </summary>
    private void PoserLeDecompte()
    {
        var article = _article!;
        var catalogue = _panneau!.Catalogue;
        // The previous article's countdown is dropped first, so the timer never drives a stale
        // closure; Retraduire also comes through here.
        _decompte = null;
        _seconde.Stop();
        string libelle;
        DateTime fin;
        bool promo;
        if (article.FinPromo is { } finPromo)
        {
            // Daily-offer articles take their label from the home slide of genre "offre", the
            // others from their category's weekend.
            var diapo = article.Origine == "jour"
                ? catalogue?.Accueil?.Diapos.FirstOrDefault(d => d.Genre == "offre")
                : catalogue?.WeekEnd(article.Categorie);
            libelle = string.IsNullOrWhiteSpace(diapo?.LibelleFin)
                ? Loc.T("boutique.jeu.findans") : diapo.LibelleFin;
            fin = finPromo; promo = true;
        }
        else if (catalogue?.Tournante(article.Categorie) is { } tournante)
        {
            libelle = tournante.LibelleFin; fin = tournante.FinUtc; promo = false;
        }
        else { DecompteBloc.Visibility = Visibility.Collapsed; return; }

        DecompteBloc.Visibility = Visibility.Visible;
        DecompteIcone.Data = Icones.Geometrie(promo
            ? "M12,3 A9,9 0 1 1 11.99,3 Z M12,7.5 L12,12 L15,14"
            : "M19.5,9.5 A8,8 0 0 0 4.6,8.2 M4.2,4.4 L4.2,8.6 L8.4,8.6 M4.5,14.5 A8,8 0 0 0 19.4,15.8 M19.8,19.6 L19.8,15.4 L15.6,15.4");
        if (promo)
        {
            DecompteBloc.Background = BoutiquePanel.TeintePromoFond;
            DecompteBloc.BorderBrush = BoutiquePanel.TeintePromoBord;
            DecompteLibelle.Foreground = BoutiquePanel.TeintePromoClair;
            DecompteIcone.Stroke = BoutiquePanel.TeintePromoClair;
        }
        else
        {
            DecompteBloc.SetResourceReference(Border.BackgroundProperty, "BgPanel");
            DecompteBloc.SetResourceReference(Border.BorderBrushProperty, "Stroke");
            DecompteLibelle.SetResourceReference(TextBlock.ForegroundProperty, "TextMain");
            DecompteIcone.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TextMuted");
        }
        // The trailing space separates the label from the time in DecompteTexte.
        DecompteLibelle.Text = libelle + " ";
        _decompte = () =>
        {
            DecompteTexte.Text = BoutiquePanel.TexteDecompte(fin);
            // La promotion est finie : la vitre ne se ferme pas toute seule, mais l'achat est coupé net.
            if (promo && !_terminee && DateTime.UtcNow >= fin)
            {
                _terminee = true;
                DecompteLibelle.Text = Loc.T("boutique.jeu.terminee");
                DecompteTexte.Text = "";
                if (!_achete && !_enCours) { Acheter.IsEnabled = false; ArticleRetire?.Invoke(this, EventArgs.Empty); }
            }
        };
        // Run at once so the time shows without waiting for the first tick.
        _decompte();
        // While hidden the timer waits; IsVisibleChanged starts it when the pane appears.
        if (IsVisible) _seconde.Start();
    }

    /// <summary>
    /// Le prix retenu, le solde après achat et l'état du bouton : manque d'Ogrines ou achat
    /// possible. Rien ne bouge pendant qu'un achat est en cours.
    /// </summary>
    private void PoserLePrix()
    {
        var (prix, prixBarre, pourcent) = PrixChoisi();
        PrixHote.Content = _panneau!.PrixArticle(prix, prixBarre, 26, pourcent, false);
        Prix.Text = Formats.Nombre(prix);
        SoldeApresBloc.Visibility = _solde == null ? Visibility.Collapsed : Visibility.Visible;
        if (_solde is { } solde)
            SoldeApres.Text = Formats.Nombre(Math.Max(0, solde - prix));
        // While a purchase is in flight, the button keeps its "in progress" state.
        if (_enCours) return;                                       // déjà parti
        // A null balance is unknown, so the button stays a plain buy.
        if (_solde is { } disponible && disponible < prix) { MontrerManque(); return; }
        // Only the shortage message is cleared; other errors stay visible.
        if (_manqueDOgrines) Erreur.Visibility = Visibility.Collapsed;
        PoserBoutonAcheter();
    }

    private void PoserBoutonAcheter()
    {
        _manqueDOgrines = false;
        Acheter.Content = Loc.T("boutique.confirmation.acheter");
        Acheter.IsEnabled = !_terminee;
    }

    /// <summary>
    /// Le solde ne suffit pas : on le dit, et le bouton mène alors à l'achat d'Ogrines.
    /// </summary>
    private void MontrerManque()
    {
        _manqueDOgrines = true;
        SoldeApresBloc.Visibility = Visibility.Collapsed;
        Erreur.Text = Loc.T("boutique.erreur.solde");
        Erreur.Visibility = Visibility.Visible;
        Acheter.Content = Loc.T("boutique.sous.ogrines");
        // Enabled even when _terminee, since the button now buys Ogrines, not the article.
        Acheter.IsEnabled = true;
    }

    private async void Acheter_Click(object sender, RoutedEventArgs e)
    {
        if (_article == null || _enCours) return;
        // Checked before Acheteur and _terminee: the shortage button still leads to Ogrines after
        // the promotion ends.
        if (_manqueDOgrines) { OgrinesDemandees?.Invoke(this, EventArgs.Empty); return; }
        if (Acheteur == null || _terminee) return;

        // Set before any await so a second click, a lot change, a close or a re-translation is
        // ignored until finally clears it.
        _enCours = true;
        if (!_tente)
        {
            // Premier essai : le lot choisi se fige, les autres cases ne se choisissent plus.
            _tente = true;
            PoserLesLots();
        }
        Acheter.IsEnabled = false;
        Annuler.IsEnabled = false;
        Acheter.Content = Loc.T("boutique.confirmation.encours");
        Erreur.Visibility = Visibility.Collapsed;
        try
        {
            // Même clé pour chaque nouvel essai
            var confirmation = await Acheteur(_article, _quantite, _cle);
            // A failed call keeps _tente set, so the lot stays fixed and "retry" repeats exactly
            // the same purchase.
            if (!confirmation.Ok)
            {
                Montrer(Loc.T(confirmation.Issue == IssueBoutique.SansSession
                    ? "boutique.erreur.session" : "boutique.erreur.horsligne"));
                return;
            }
            var reponse = confirmation.Donnees!;
            switch (reponse.Resultat)
            {
                // A "when" that fails falls through to default, so a success without Achat takes
                // the retry-with-new-key path.
                case "Achete" or "DejaAchete" when reponse.Achat != null:
                    _achete = true;
                    // Stopping the timer here keeps a promotion that ends later from disabling the
                    // button or raising ArticleRetire.
                    _seconde.Stop();
                    Achete?.Invoke(this, reponse);
                    break;
                case "SoldeInsuffisant":
                    MontrerManque();
                    break;
                case "ArticleInconnu":
                    // fin hides the buy button: only closing is left.
                    Montrer(Loc.T("boutique.erreur.article"), fin: true);
                    ArticleRetire?.Invoke(this, EventArgs.Empty);
                    break;
                case "DejaPossede":
                    Montrer(string.IsNullOrWhiteSpace(reponse.Message)
                        ? Loc.T("boutique.erreur.possede") : reponse.Message, fin: true);
                    break;
                case "QuantiteInvalide":
                    Montrer(Loc.T("boutique.erreur.quantite"), fin: true);
                    break;
                case "Indisponible":
                    Montrer(Loc.T("boutique.erreur.fermee"), fin: true);
                    break;
                default:
                    // An unrecognised result, or an "Achete"/"DejaAchete" without Achat, counts as
                    // not taken: a fresh key makes the next try a new purchase, and the lots can
                    // be chosen again.
                    _cle = Guid.NewGuid().ToString("D");
                    _tente = false;
                    PoserLesLots();
                    Montrer(Loc.T("boutique.erreur.horsligne"));
                    break;
            }
        }
        finally
        {
            // Runs on every branch, including the early return after a failed call; each branch
            // has already set the Acheter button.
            _enCours = false;
            Annuler.IsEnabled = true;
        }
    }

    /// <summary>
    /// Le papier dit ce qui se passe, en clair, une seule fois : le bouton ne le répète pas.
    /// <paramref name="fin"/> pour ce dont il n'y a qu'à prendre note.
    /// </summary>
    private void Montrer(string texte, bool fin = false)
    {
        Erreur.Text = texte;
        Erreur.Visibility = Visibility.Visible;
        if (fin)
        {
            Acheter.Visibility = Visibility.Collapsed;
            Annuler.Content = Loc.T("boutique.confirmation.fermer");
        }
        else
        {
            Acheter.Content = Loc.T("boutique.confirmation.reessayer");
            Acheter.IsEnabled = !_terminee;   // la promotion a pu se terminer pendant l'essai
        }
    }

    private void Annuler_Click(object sender, RoutedEventArgs e) => Fermer();
    private void Voile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Fermer();
    /// <summary>
    /// Clicks inside the box are consumed so they never reach the veil, which closes.
    /// </summary>
    private void Boite_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    public void Fermer()
    {
        // Closing is refused while a purchase is awaited; Escape and the veil go through here too,
        // and Annuler is already disabled.
        if (_enCours) return;
        _seconde.Stop();
        // Restores what Montrer(fin: true) changed.
        Acheter.Visibility = Visibility.Visible;
        Annuler.Content = Loc.T("boutique.confirmation.annuler");
        // The article is returned only if it was not bought.
        Fermee?.Invoke(this, _achete ? null : _article);
        // This also keeps the countdown, if it ticks again, from raising ArticleRetire after
        // closing.
        _achete = true; // une nouvelle fermeture ne renvoie plus l'article
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape) Fermer();
    }
}
