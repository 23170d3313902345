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
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace GameLauncher.Ui;

/// <summary>
/// L'onglet Boutique : l'achat en Ogrines direct — des packs, puis des articles cosmétiques propres au jeu.
///
/// La consultation de la boutique du jeu est un magasin vivant : des diapos en rotation, un décompte sur chaque
/// article daté. Quand une fin est passée, le catalogue est rechargé.
/// </summary>
public partial class BoutiquePanel : UserControl
{
    /// <summary>
    /// La bande cadeau d'un pack : les objets offerts, chacun dans sa vignette avec sa pastille de quantité, la pièce
    /// dans un cadre doré, et le mot du cadeau en dessous. Sans cadeau nulle part, la bande est repliée.
    /// </summary>
    FrameworkElement BandeCadeau(PackOgrines pack, EtatBoutique etat)
    {
        Border boîte = new()
        {
            Height = HauteurBandeCadeau,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(8, 5, 8, 5),
        };

        // The band is collapsed only when no pack in the catalogue has a gift. Once any pack has
        // one, every pack gets a band of the fixed height HauteurBandeCadeau, including packs with
        // nothing to offer.
        if (!etat.Packs.Any(p => p.Cadeau is { } t && (t.Objets.Count > 0 || t.Piece is not null)))
        {
            boîte.Visibility = Visibility.Collapsed;
            return boîte;
        }

        CadeauDePack? cadeau = pack.Cadeau;
        if (cadeau is null || (cadeau.Objets.Count == 0 && cadeau.Piece is null))
        {
            // Pas d'objets : une phrase est ce qu'on a. Neutre, comme les bannières qui n'ont rien.
            boîte.SetResourceReference(Border.BackgroundProperty, "BgElevated");
            boîte.SetResourceReference(Border.BorderBrushProperty, "Stroke");
            // With no CadeauDes, the notice is an empty string, but the band still takes its
            // height.
            TextBlock avis = Texte(etat.CadeauDes is { } des ? Loc.F("boutique.pack.cadeau.des", des) : "", "TextMuted",
                EcartPacks, FontWeights.SemiBold, "FontBody", centre: true);
            avis.VerticalAlignment = VerticalAlignment.Center;
            boîte.Child = avis;
            return boîte;
        }

        boîte.SetResourceReference(Border.BackgroundProperty, "OgrineWash");
        boîte.SetResourceReference(Border.BorderBrushProperty, "OgrineStroke");
        Grid grille = new();
        // Deux lignes : la pile proportionnelle à la hauteur de la bande, et là-dessous le mot, à sa taille.
        grille.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grille.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Objets et pièce ensemble, sur une seule ligne.
        StackPanel objets = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        foreach (ObjetDeCadeau objetOffert in cadeau.Objets)
        {
            FrameworkElement objet = Vignette(objetOffert.Nom, objetOffert.Icone, MargeDiapo);
            if (objetOffert.Quantite > 1)
            {
                Grid pile = new() { HorizontalAlignment = HorizontalAlignment.Center };
                pile.Children.Add(objet);
                pile.Children.Add(PastilleLot(objetOffert.Quantite, 9));
                objet = pile;
            }
            // The left gap is 4 after the first item, and 0 for the first. A stacked item adds 7
            // on the right because its badge hangs 7 past the tile's edge.
            objet.Margin = new Thickness(objets.Children.Count == 0 ? 0 : 4, 0, objetOffert.Quantite > 1 ? 7 : 0, 0);
            objet.ToolTip = objetOffert.Quantite > 1 ? $"{objetOffert.Nom} ×{Formats.Nombre(objetOffert.Quantite)}" : objetOffert.Nom;
            objets.Children.Add(objet);
        }

        if (cadeau.Piece is { } piece)
        {
            FrameworkElement piécette = Vignette(piece.Nom, piece.Icone, MargeDiapo);
            // The frame is gold-edged only when the tile is a Border, which is what Vignette
            // returns.
            if (piécette is Border cadre)
            {
                cadre.BorderThickness = new Thickness(1.5);
                cadre.SetResourceReference(Border.BorderBrushProperty, "Or");
            }
            piécette.Margin = new Thickness(objets.Children.Count == 0 ? 0 : 6, 0, 0, 0);
            piécette.ToolTip = Loc.F("boutique.pack.cadeau.piece", piece.Nom);
            objets.Children.Add(piécette);
        }
        // DownOnly lets the row shrink to fit the band's height but never enlarges the tiles.
        grille.Children.Add(new Viewbox
        {
            Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = objets,
        });

        // Ce que le vendeur écrit prime ; `piece.nom` le souffle quand il n'écrit rien.
        string mot = !string.IsNullOrWhiteSpace(cadeau.Texte) ? cadeau.Texte : (cadeau.Piece?.Nom ?? "");
        TextBlock phrase = Texte(mot, "Or", EcartPacks, FontWeights.SemiBold, "FontBody", centre: true);
        // There is no ellipsis; the surrounding Viewbox shrinks the whole phrase instead of
        // cutting it.
        phrase.TextTrimming = TextTrimming.None;
        Viewbox cadreMot = new() { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                                   Child = phrase, Margin = new Thickness(0, 3, 0, 0) };
        Grid.SetRow(cadreMot, 1);
        grille.Children.Add(cadreMot);

        boîte.Child = grille;
        // The tooltip has one line per object, with ×quantity when above 1, followed by the piece
        // line if there is one.
        boîte.ToolTip = string.Join('\n', cadeau.Objets.Select(o => o.Quantite > 1 ? $"{o.Nom} ×{Formats.Nombre(o.Quantite)}" : o.Nom)
                       .Concat(cadeau.Piece is { } p ? new[] { Loc.F("boutique.pack.cadeau.piece", p.Nom) } : Array.Empty<string>()));
        return boîte;
    }

    /// <summary>
    /// Une ligne d'information : le libellé à gauche, la valeur à droite, suivie de la pièce si c'est un montant en
    /// Ogrines.
    /// </summary>
    DockPanel LigneInfo(string libelle, string valeur, bool piece)
    {
        // LastChildFill is off so the value docks to the right edge instead of filling the space
        // left by the label.
        DockPanel ligne = new() { Margin = new Thickness(0, 0, 0, 4), LastChildFill = false };
        TextBlock nom = Texte(libelle, "TextMuted", EcartPacks, police: "FontBody");
        nom.HorizontalAlignment = HorizontalAlignment.Left;
        DockPanel.SetDock(nom, Dock.Left);
        ligne.Children.Add(nom);

        StackPanel droite = new() { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(droite, Dock.Right);
        TextBlock chiffre = Texte(valeur, "TextStrong", EcartPacks, FontWeights.SemiBold, "FontBody");
        chiffre.VerticalAlignment = VerticalAlignment.Center;
        // Tabulaire, pour que l'alignement à droite des chiffres tienne à l'œil.
        Typography.SetNumeralAlignment(chiffre, FontNumeralAlignment.Tabular);
        droite.Children.Add(chiffre);
        if (piece)
        {
            Image pastille = Icones.Piece(13);
            pastille.Margin = new Thickness(4, 1, 0, 0);
            droite.Children.Add(pastille);
        }

        ligne.Children.Add(droite);
        return ligne;
    }

    /// <summary>
    /// Le mot « l'euro », « le dollar » d'un solde. <c>null</c> pour un solde dans une devise inconnue.
    /// </summary>
    static string? LibelleParUnite(string devise)
    {
        // A missing or empty currency is treated as euros. Any other unknown code gives null.
        return devise switch
        {
            "USD" => Loc.T("boutique.pack.pardollar"),
            "EUR" or "" or null => Loc.T("boutique.pack.pareuro"),
            _ => null,
        };
    }

    /// <summary>
    /// Une carte qui monte sous le curseur et dont le bord s'illumine.
    /// <para>
    /// <paramref name="bordureSurvol"/> donne la teinte du bord au survol ; sans elle, l'indigo par défaut.
    /// <paramref name="clic"/> fait la carte cliquable : un halo apparaît derrière elle et le curseur devient une
    /// main. Sans action, pas de halo ni de main.
    /// </para>
    /// </summary>
    Grid CarteSurvolable(Border carte, Color bordureRepos, double rayon, Action? clic, double montee = 3,
        Color? bordureSurvol = null, Action? surEntree = null)
    {
        Border halo = new()
        {
            CornerRadius = new CornerRadius(rayon),
            Background = (Brush)FindResource("BgPanel"),
            Opacity = 0,
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { Color = Color.FromRgb(0x01, 0x82, 0xF9), BlurRadius = 22, ShadowDepth = 0, Opacity = 0.55 },
        };

        SolidColorBrush bordure = new(bordureRepos);
        carte.BorderBrush = bordure;
        Color survol = bordureSurvol ?? Color.FromArgb(0xE6, 0x7E, 0x6E, 0xFF);

        Duration entree = new(TimeSpan.FromMilliseconds(140));
        Duration sortie = new(TimeSpan.FromMilliseconds(160));
        CubicEase douceur = new() { EasingMode = EasingMode.EaseOut };

        TranslateTransform deplacement = new();
        // The halo comes first among the children, so it is drawn behind the card.
        Grid survolable = new()
        {
            RenderTransform = deplacement,
            Cursor = clic is null ? Cursors.Arrow : Cursors.Hand,
            Background = Brushes.Transparent, // sinon les marges autour de la carte ne captent pas la souris
            Children = { halo, carte },
        };
        survolable.MouseEnter += (_, _) =>
        {
            AnimerPouce(deplacement, TranslateTransform.YProperty, -montee, entree, douceur);
            AnimerCouleur(bordure, survol, entree);
            // The halo exists only for clickable cards, and it only fades when animation is
            // allowed. Without animation, it stays at opacity 0.
            if (clic is not null && Anime)
            {
                AnimerOpacite(halo, 1, entree);
            }
            surEntree?.Invoke();
        };
        // Tag holds an action that replays the hover entry, so the card can be shown as hovered
        // without a real mouse.
        survolable.Tag = new Action(() => SurvolPeutChanger(survolable));
        survolable.MouseLeave += (_, _) =>
        {
            AnimerPouce(deplacement, TranslateTransform.YProperty, 0, sortie, douceur);
            AnimerCouleur(bordure, bordureRepos, sortie);
            if (clic is not null && Anime)
            {
                AnimerOpacite(halo, 0, sortie);
            }
        };
        if (clic is not null)
        {
            // The click is bound to the card itself, so the transparent margins of the hover grid
            // react to hover but not to clicks.
            carte.MouseLeftButtonUp += (_, _) => clic();
        }

        return survolable;
    }

    /// <summary>Une valeur de transformation glisse vers sa cible, d'où qu'elle parte.</summary>
    static void AnimerPouce(TranslateTransform cible, DependencyProperty propriete, double vers, Duration duree, IEasingFunction douceur)
    {
        // The running animation is removed first; otherwise its animated value would keep
        // overriding the value set here.
        if (!Anime) { cible.BeginAnimation(propriete, null); cible.SetValue(propriete, vers); return; }
        // The animation has only a target value, so it starts from the current, possibly
        // mid-animation, value.
        cible.BeginAnimation(propriete, new DoubleAnimation(vers, duree) { EasingFunction = douceur });
    }

    /// <summary>La teinte d'un pinceau glisse vers <paramref name="vers"/>.</summary>
    static void AnimerCouleur(SolidColorBrush pinceau, Color vers, Duration duree)
    {
        if (!Anime) { pinceau.BeginAnimation(SolidColorBrush.ColorProperty, null); pinceau.Color = vers; return; }
        pinceau.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(vers, duree));
    }

    /// <summary>
    /// Anime is not checked here; callers check it before calling.
    /// </summary>
    static void AnimerOpacite(UIElement element, double vers, Duration duree) =>
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(vers, duree));

    /// <summary>Montre la carte comme sous le curseur (aperçu <c>--survol</c>) : son entrée de survol est jouée.</summary>
    static void SurvolPeutChanger(Grid carte) =>
        carte.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount) { RoutedEvent = Mouse.MouseEnterEvent });

    /// <summary>Affiche un avis au-dessus des packs.</summary>
    public void Avertir(string texte) => AvisPacks(texte);

    void AvisPacks(string? texte)
    {
        // Only null hides the notice; an empty string shows it empty.
        MessageOgrines.Text = texte ?? "";
        MessageOgrines.ToolTip = texte;
        AvisOgrines.Visibility = texte is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- Composants ----

    /// <summary>
    /// Un prix en Ogrines — la pièce, puis le chiffre. <paramref name="taille"/> est la taille du chiffre ; la pièce
    /// prend cette taille, arrondie vers le bas.
    /// </summary>
    public StackPanel PrixEnOgrines(long montant, double taille)
    {
        StackPanel ligne = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The coin uses the text size rounded down, e.g. 13.5 gives 13.
        Image piece = Icones.Piece(Math.Floor(taille));
        piece.Margin = new Thickness(0, 1, 5, 0);
        ligne.Children.Add(piece);
        TextBlock chiffre = Texte(Formats.Nombre(montant), "Ogrine", taille, FontWeights.Bold, "FontDisplay");
        chiffre.VerticalAlignment = VerticalAlignment.Center;
        ligne.Children.Add(chiffre);
        return ligne;
    }

    /// <summary>
    /// Une vignette carrée : l'initiale du nom (ou la pièce, sans nom) en attendant l'image, qui la remplace dès
    /// qu'elle arrive.
    /// </summary>
    public FrameworkElement Vignette(string nom, string relatif, double taille, int? generation = null)
    {
        FrameworkElement repli;
        if (string.IsNullOrWhiteSpace(nom))
        {
            // With no usable name, a coin at half the tile size stands in, e.g. 44 gives 22.
            repli = Icones.Piece(Math.Round(taille * 0.5));
        }
        else
        {
            // The name is known to hold a non-space character here, so its first character exists.
            // At 0.34 of the tile, a 60 tile gets a 20.4 letter.
            TextBlock initiale = Texte(nom.Trim().Substring(0, 1).ToUpper(Formats.Culture), "TextStrong", taille * 0.34,
                FontWeights.Bold, "FontDisplay", centre: true);
            initiale.VerticalAlignment = VerticalAlignment.Center;
            repli = initiale;
        }

        // The image is above the fallback in the grid and stays empty until loaded, so the
        // fallback shows through meanwhile.
        Image image = new() { Stretch = Stretch.Uniform, Margin = new Thickness(taille * 0.06) };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        Grid contenu = new();
        contenu.Children.Add(repli);
        contenu.Children.Add(image);

        Border cadre = new()
        {
            Width = taille,
            Height = taille,
            CornerRadius = new CornerRadius(taille * 0.19),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        cadre.Background = new RadialGradientBrush(Color.FromArgb(0x59, 0x01, 0x82, 0xF9), Color.FromRgb(0x0F, 0x23, 0x52))
        {
            Center = new Point(0.5, 0.35),
            GradientOrigin = new Point(0.5, 0.35),
            RadiusX = 0.65,
            RadiusY = 0.65,
        };
        cadre.Child = contenu;

        // With no service or no path, the fallback stays for good.
        if (_service is not null && !string.IsNullOrWhiteSpace(relatif))
        {
            // This is not awaited: the tile is returned at once and filled in later.
            _ = PoserImageAsync(image, repli, relatif, generation);
        }
        return cadre;
    }

    /// <summary>Une vignette, avec la pastille du nombre d'exemplaires quand il y en a plus d'un.</summary>
    public FrameworkElement VignetteAvecLot(string nom, string relatif, double taille, int lot, int? generation = null)
    {
        FrameworkElement vignette = Vignette(nom, relatif, taille, generation);
        if (lot <= 1)
        {
            return vignette;
        }
        Grid pile = new() { HorizontalAlignment = HorizontalAlignment.Center };
        pile.Children.Add(vignette);
        // Tiles of 60 or more get an 11-size badge; smaller ones get 10.
        pile.Children.Add(PastilleLot(lot, taille >= 60 ? 11 : 10));
        return pile;
    }

    // ---- Articles ----

    /// <summary>
    /// La pastille qui annonce le nombre d'exemplaires d'une vignette d'article. Flotte sur l'angle bas droit de la
    /// vignette.
    /// </summary>
    public Border PastilleLot(int quantite, double taille = 11)
    {
        // No trimming, so the count is never shortened to an ellipsis.
        TextBlock chiffre = Texte($"×{Formats.Nombre(quantite)}", "OgrineInk", taille, FontWeights.ExtraBold, "FontDisplay");
        chiffre.TextTrimming = System.Windows.TextTrimming.None;
        Border bulle = new()
        {
            Padding = new Thickness(6, 0, 6, 1),
            BorderThickness = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -7, -6),
            IsHitTestVisible = false,
            Child = chiffre,
        };
        bulle.SetResourceReference(Border.CornerRadiusProperty, "RayonPastille");
        bulle.SetResourceReference(Border.BackgroundProperty, "Ogrine");
        // The ring takes the panel's background colour, so it separates the badge from the tile
        // beneath.
        bulle.SetResourceReference(Border.BorderBrushProperty, "BgPanel");
        return bulle;
    }

    async Task PoserImageAsync(Image image, UIElement repli, string relatif, int? generation)
    {
        // The caller only starts this when _service is not null.
        ImageSource? vignette = await _service.VignetteAsync(relatif);
        // Le magasin s'est rafraîchi le temps que ça charge : l'image passerait sur un catalogue qui ne la mérite pas.
        if (vignette is null || generation is { } g && g != _generationArticles)
        {
            return;
        }
        image.Source = vignette;
        repli.Visibility = Visibility.Collapsed;
    }

    /// <summary>Oublie le catalogue ; s'il est affiché, il est rechargé aussitôt.</summary>
    public void OublierLeCatalogue()
    {
        _catalogue = null;
        // When the tab is hidden, the catalogue is only cleared here.
        if (IsVisible && SousOnglet == SousOngletBoutique.Jeu)
        {
            // This is not awaited; the reload runs on its own.
            ChargerLeCatalogueAsync();
        }
    }

    void Message(TextBlock cible, string texte)
    {
        cible.Text = texte;
        cible.ToolTip = texte;
        cible.Visibility = Visibility.Visible;
    }

    TextBlock Texte(string texte, string pinceau, double taille, FontWeight? graisse = null, string police = "FontBody",
        bool centre = false)
    {
        TextBlock bloc = new()
        {
            Text = texte,
            FontSize = taille,
            FontWeight = graisse ?? FontWeights.Normal,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = centre ? TextAlignment.Center : TextAlignment.Left,
        };
        bloc.SetResourceReference(TextBlock.ForegroundProperty, pinceau);
        bloc.SetResourceReference(TextBlock.FontFamilyProperty, police);
        return bloc;
    }

    /// <summary>Le pinceau d'une couleur écrite, ou <c>null</c> si elle est absente ou illisible.</summary>
    static Brush? TeintePinceau(string couleur)
    {
        // A blank colour gives null rather than an exception.
        if (string.IsNullOrWhiteSpace(couleur))
        {
            return null;
        }
        // Only FormatException is turned into null; any other exception propagates.
        try
        {
            return Pinceau(couleur);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    static SolidColorBrush Pinceau(string couleur)
    {
        SolidColorBrush pinceau = new((Color)ColorConverter.ConvertFromString(couleur));
        // A frozen brush is immutable and can be shared and read from any thread.
        pinceau.Freeze();
        return pinceau;
    }

    internal static Brush TeintePromo => s_promo;

    internal static Brush TeintePromoClair => s_promoClair;

    internal static Brush TeintePromoFond => s_promoFond;

    internal static Brush TeintePromoBord => s_promoBord;

    static SolidColorBrush Fige(Color couleur)
    {
        SolidColorBrush pinceau = new(couleur);
        pinceau.Freeze();
        return pinceau;
    }

    public CatalogueBoutique? Catalogue => _catalogue;

    /// <summary>
    /// Animation needs the global permission, and in preview it also needs PreviewAnimations.
    /// </summary>
    static bool Anime => Animer.Autorise && (!App.IsPreview || App.PreviewAnimations);

    /// <summary>
    /// Les minuteurs de la vitrine — la seconde des décomptes, la rotation des diapos — et la grille qui suit la
    /// largeur. Une seule fois.
    /// </summary>
    void PreparerLaVitrine()
    {
        // This runs once; further calls would add duplicate handlers and timers.
        if (_vitrinePrete)
        {
            return;
        }
        _vitrinePrete = true;

        _seconde = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _seconde.Tick += (_, _) => Seconde();

        _rotationDiapos = new DispatcherTimer { Interval = DureeDiapo };
        _rotationDiapos.Tick += (_, _) =>
        {
            // With fewer than two slides there is nothing to rotate, and the index is left as is.
            if (Diapos().Count < 2)
            {
                return;
            }
            // The index wraps, e.g. with 3 slides 2 becomes 0.
            _diapo = (_diapo + 1) % Diapos().Count;
            PoserHero();
        };

        IsVisibleChanged += (_, _) => ReglerLesMinuteurs();
        // Entering or leaving the hero re-evaluates Tourne, which pauses rotation while the mouse
        // is over it.
        Hero.MouseEnter += (_, _) => ReglerLesMinuteurs();
        Hero.MouseLeave += (_, _) => ReglerLesMinuteurs();

        DefilementArticles.SizeChanged += (_, e) =>
        {
            // For example, a width of 700 gives (700 + 4) / 176 = 4 columns, and a width of 400
            // gives 2, raised to the floor of 3. Section grids are kept at the same count.
            Articles.Columns = Math.Max(3, (int)((e.NewSize.Width + 4) / 176));
            foreach (UniformGrid grille in _grillesSections)
            {
                grille.Columns = Articles.Columns;
            }
        };
    }

    void ReglerLesMinuteurs()
    {
        // Nothing happens before PreparerLaVitrine has created both timers.
        if (_seconde is null || _rotationDiapos is null)
        {
            return;
        }

        // Countdowns tick only while the game shop is shown, whether or not the hero is hovered.
        if (IsVisible && SousOnglet == SousOngletBoutique.Jeu)
        {
            _seconde.Start();
        }
        else
        {
            _seconde.Stop();
        }

        bool tourne = Tourne();
        if (tourne && !_rotationDiapos.IsEnabled)
        {
            _rotationDiapos.Start();
            return;
        }
        if (!tourne)
        {
            _rotationDiapos.Stop();
        }
    }

    /// <summary>Les diapos tournent : la boutique du jeu est affichée, il y en a plusieurs, et la souris n'est pas dessus.</summary>
    bool Tourne()
    {
        return IsVisible && SousOnglet == SousOngletBoutique.Jeu && AccueilJeu.Visibility == Visibility.Visible
            && Diapos().Count > 1 && !Hero.IsMouseOver && (!App.IsPreview || App.PreviewAnimations);
    }

    /// <summary>
    /// Chaque seconde : les décomptes avancent, et si une fin vient de passer, le catalogue est rechargé — une seule
    /// fois par fin.
    /// </summary>
    void Seconde()
    {
        foreach (Action decompte in _decomptes)
        {
            decompte();
        }

        CatalogueBoutique? catalogue = _catalogue;
        // In preview the countdowns still advance, but nothing is reloaded.
        if (catalogue is null || App.IsPreview)
        {
            return;
        }

        long maintenant = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Every slide end is checked, but only articles with an end. Both are Unix milliseconds
        // compared to the current UTC time.
        List<long> echues = (catalogue.Accueil?.Diapos.Select(d => d.Fin) ?? Array.Empty<long>())
            .Concat(catalogue.Articles.Where(a => a.Fin.HasValue).Select(a => a.Fin!.Value))
            .Where(fin => fin <= maintenant && !_finsRelues.Contains(fin))
            .ToList();
        if (echues.Count == 0)
        {
            return;
        }

        // Each end is recorded before reloading, so the next tick does not reload again while the
        // load is pending. Two items sharing the same end trigger a single reload.
        foreach (long fin in echues)
        {
            _finsRelues.Add(fin);
        }
        ChargerLeCatalogueAsync();
    }
}
