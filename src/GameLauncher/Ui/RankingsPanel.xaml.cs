using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui
{
    /// <summary>
    /// Les classements : un sélecteur de serveur, puis quatre cartes : les niveaux et les succès, qui reprennent le podium tel qu'elles travaillent en jeu, puis la première guilde et la première alliance dressées chacune autour de son blason.
    /// Aucun chiffre n'est produit ici : la place dans la table, la valeur, la guilde de côté et l'apparence de chacun viennent du serveur. Il n'y a que la présentation.
    /// </summary>
    public partial class RankingsPanel : System.Windows.Controls.UserControl
    {
        public RankingsPanel()
        {
            InitializeComponent();
            // Any size change alters the hosts' room, so the shared scale is computed again.
            SizeChanged += (_, _) => AjusterLesEchelles();
            // Switching a column's view changes the size of its podium hosts, so the scale is
            // redone.
            foreach (var col in ToutesLesColonnes())
                col.VueBasculee += (_, _) => AjusterLesEchelles();
        }

        private RankingColumn[] ToutesLesColonnes() => [ColNiveaux, ColSucces, ColGuilde, ColAlliance];

        private readonly List<PlacePodium> _places = [];
        /// <summary>
        /// These two collections outlive each render and each server switch.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _blasons = [];
        private readonly HashSet<string> _blasonsAbsents = [];
        private IReadOnlyList<GameLauncher.Core.RankingServerInfo> _serveurs = Array.Empty<GameLauncher.Core.RankingServerInfo>();
        /// <summary>Site du serveur : les pages d'apparence y sont cherchées.</summary>
        public string? SiteBaseUrl { get; set; }
        /// <summary>
        /// Le récupérateur de portraits, partagé avec la page des joueurs.
        /// </summary>
        public CharacterShowcase? Atelier
        {
            get => _atelier;
            set
            {
                // Attaching the same workshop twice would subscribe its handlers twice, so
                // identical instances stop here.
                if (ReferenceEquals(_atelier, value)) return;
                // The previous workshop is detached so its later events no longer reach this
                // panel.
                if (_atelier != null) { _atelier.ApparencePrete -= OnApparencePrete; _atelier.IndisponibiliteChangee -= OnApercuIndisponible; }
                _atelier = value;
                // A workshop attached after Show still receives the render version of the rankings
                // already shown.
                if (_atelier != null) { _atelier.ApparencePrete += OnApparencePrete; _atelier.IndisponibiliteChangee += OnApercuIndisponible; TransmettreLaVersionDeRendu(); }
            }
        }
        private int _neige;
        private GameLauncher.Core.Rankings? _rankings;
        private CharacterShowcase? _atelier;
        private bool _apparencesAbsentes;
        public event EventHandler<ushort>? ServeurChoisi;
        private ushort _serveurActif;
        private bool _aucunServeurOuvert;

        /// <summary>
        /// Le blason est un dessin produit par le jeu : le serveur le reçoit sous forme d'une image, que cet appel demande. Il peut aussi échouer : l'absence du serveur ou le forfait d'un rendu au programme.
        /// </summary>
        public Func<GameLauncher.Core.RankingEmblem, Task<byte[]?>>? DemanderLeBlason { get; set; }

        public void PoserLesServeurs(System.Collections.Generic.IReadOnlyList<GameLauncher.Core.RankingServerInfo> serveurs, ushort serveurActif)
        {
            _serveurs = serveurs;
            _serveurActif = serveurActif;
            ConstruireLeSelecteurDeServeur();
        }

        private void ConstruireLeSelecteurDeServeur()
        {
            ServeurSwitcher.Children.Clear();
            // With one server or none there is nothing to choose, so the switcher is hidden.
            if (_serveurs.Count <= 1)
            {
                ServeurSwitcher.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            ServeurSwitcher.Visibility = System.Windows.Visibility.Visible;
            foreach (var serveur in _serveurs) ServeurSwitcher.Children.Add(ConstruirePastilleDeServeur(serveur));
        }

        private Border ConstruirePastilleDeServeur(GameLauncher.Core.RankingServerInfo serveur)
        {
            bool actif = serveur.Id == _serveurActif;
            var bouton = new Border
            {
                Background = Pinceau(actif ? "Accent" : "BgSubtle"),
                BorderBrush = Pinceau(actif ? "Accent" : "Stroke"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(4, 0, 4, 0),
                Cursor = Cursors.Hand, Tag = serveur.Id,
                Child = new TextBlock { Text = serveur.Nom, Foreground = actif ? Brushes.White : Pinceau("TextMuted"), FontFamily = Police("FontDisplay"), FontSize = 12.5, FontWeight = actif ? FontWeights.Bold : FontWeights.SemiBold }
            };
            // Clicking only raises ServeurChoisi, even for the active server. The highlight
            // changes only when PoserLesServeurs is called again.
            bouton.MouseLeftButtonUp += (_, _) => ServeurChoisi?.Invoke(this, serveur.Id);
            return bouton;
        }

        public void Show(GameLauncher.Core.Rankings rankings)
        {
            _rankings = rankings;
            // Any earlier no-open-server state ends as soon as rankings are shown.
            _aucunServeurOuvert = false;
            TransmettreLaVersionDeRendu();
            Render();
        }

        /// <summary>
        /// Aucun serveur ouvert : le panneau le dit, sans présenter un serveur qui ne lui appartient pas.
        /// </summary>
        public void MontrerAucunServeurOuvert()
        {
            _rankings = null;
            _aucunServeurOuvert = true;
            Render();
        }

        private void TransmettreLaVersionDeRendu()
        {
            // Tant que le serveur est absent (_rankings nul), l'atelier ne reçoit pas de version.
            if (_atelier != null && _rankings != null) _atelier.VersionRendu = _rankings.RenderVersion;
        }

        private void Render()
        {
            // Places are rebuilt on every render. Portraits that arrive for an earlier render find
            // no place and are ignored.
            _places.Clear();
            var boards = _rankings?.Boards;
            if (boards == null || boards.Count == 0)
            {
                Colonnes.Visibility = Visibility.Collapsed;
                MessageGlobal.Visibility = Visibility.Visible;
                // _rankings null veut dire que le serveur n'a pas répondu ; sinon le serveur a bien répondu mais il n'y a pas de classements à montrer.
                MessageGlobal.Text = _rankings != null ? Loc.T("classements.vide")
                    : _aucunServeurOuvert ? Loc.T("classements.aucunserveur")
                    : Loc.T("classements.indisponibles");
                return;
            }
            MessageGlobal.Visibility = Visibility.Collapsed;
            Colonnes.Visibility = Visibility.Visible;

            // Chaque classement est rangé par sa clé ; à défaut, le premier restant prend la place.
            var (niveaux, succes, guildes, alliances) = Repartir(boards);

            RemplirPodium(ColNiveaux, Loc.T("classements.niveaux"), niveaux);
            RemplirPodium(ColSucces, Loc.T("classements.succes"), succes);
            RemplirGuilde(ColGuilde, guildes);
            RemplirAlliance(ColAlliance, alliances);

            // Le message de l'atelier prend le pas ; à défaut, on signale que les apparences manquent.
            _apparencesAbsentes = _places.Count == 0 && (niveaux?.Rows.Count > 0 || succes?.Rows.Count > 0);
            DemanderLesApparences();
            AfficherLIndisponibilite();
            // This is queued at Loaded priority so the podium built just above has been measured
            // before the scale is computed.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(AjusterLesEchelles));
        }

        /// <summary>
        /// Range les classements par clé stable : le jeu ne les nomme pas de la même façon.
        /// </summary>
        private static (GameLauncher.Core.RankingBoard? Niveaux, GameLauncher.Core.RankingBoard? Succes, GameLauncher.Core.RankingBoard? Guildes, GameLauncher.Core.RankingBoard? Alliances) Repartir(IReadOnlyList<GameLauncher.Core.RankingBoard> boards)
        {
            var restants = boards.ToList();
            GameLauncher.Core.RankingBoard? niveaux = Prendre(restants, "level", "niveau");
            GameLauncher.Core.RankingBoard? succes = Prendre(restants, "achie", "succ");
            GameLauncher.Core.RankingBoard? guildes = Prendre(restants, "guild");
            GameLauncher.Core.RankingBoard? alliances = Prendre(restants, "allian");

            // Un serveur qui n'a pas nommé ses tables ainsi : le premier classement restant tient la place, plutôt que d'effacer une colonne qui, elle, a des données.
            niveaux ??= PrendreLePremier(restants);
            succes ??= PrendreLePremier(restants);
            guildes ??= PrendreLePremier(restants);

            return (niveaux, succes, guildes, alliances);
        }

        private static GameLauncher.Core.RankingBoard? Prendre(List<GameLauncher.Core.RankingBoard> restants, params string[] cles)
        {
            // This is a case-insensitive substring test on the key, and the first board matching
            // any of the keys wins. Because levels are matched before achievements, a key such as
            // "achievement_level" fills the levels column.
            var board = restants.FirstOrDefault(board => cles.Any(cle => board.Key.Contains(cle, StringComparison.OrdinalIgnoreCase)));
            // Removing the match keeps one board from filling two columns, including through the
            // fallbacks.
            if (board != null) restants.Remove(board);
            return board;
        }

        private static GameLauncher.Core.RankingBoard? PrendreLePremier(List<GameLauncher.Core.RankingBoard> restants)
        {
            if (restants.Count == 0) return null;
            var board = restants[0];
            restants.RemoveAt(0);
            return board;
        }

        private void RemplirPodium(RankingColumn colonne, string titre, GameLauncher.Core.RankingBoard? board)
        {
            colonne.Titre = titre;
            // A missing board and an empty board get different messages. The view and the list are
            // cleared either way, so nothing from the previous server stays visible.
            if (board == null) { colonne.PoserLaVue(null, null); colonne.RemplirLaListe(System.Array.Empty<RankingLine>()); colonne.Message(Loc.T("classements.nonservi")); return; }
            if (board.Rows.Count == 0) { colonne.PoserLaVue(null, null); colonne.RemplirLaListe(System.Array.Empty<RankingLine>()); colonne.Message(Loc.T("classements.personne")); return; }
            int podium = TaillePodium(board, 3);
            colonne.Message(null);
            colonne.PoserLaVue(ConstruireLePodium(board, podium), ConstruireLeFondDeCarte(true));
            colonne.RemplirLaListe(Lignes(board, podium));
        }

        /// <summary>Podium nul ou négatif : on retombe sur la taille par défaut.</summary>
        private static int TaillePodium(GameLauncher.Core.RankingBoard board, int defaut) => board.Podium > 0 ? board.Podium : defaut;

        /// <summary>
        /// Once the board has more rows than the podium, the list holds every row, including the
        /// podium places. With a podium of 3, a board of 3 rows gives an empty list and 5 rows give
        /// 5 lines.
        /// </summary>
        private static List<RankingLine> Lignes(GameLauncher.Core.RankingBoard board, int podium) =>
            board.Rows.Count > podium ? [.. board.Rows.Select(row => Ligne(row, board))] : [];

        private static RankingLine Ligne(GameLauncher.Core.RankingRow row, GameLauncher.Core.RankingBoard board) =>
            new(row.Place, row.Name, FormatValue(row.Value, board.Unit), Complement(row));

        /// <summary>
        /// Sous la valeur : l'expérience, sinon l'éventuel détail envoyé. Rien n'est prescrit : le connecteur peut compléter ce qu'il envoie sans que la table change.
        /// </summary>
        private static string? Complement(GameLauncher.Core.RankingRow row)
        {
            // Experience takes precedence, so a row with both shows only the experience in the
            // list. The emblem card shows both.
            if (row.Xp is { } xp) return Loc.F("classements.xp", Nombre(xp));
            return string.IsNullOrWhiteSpace(row.Detail) ? null : row.Detail.Trim();
        }

        /// <summary>
        /// Le podium en deux rangées : en haut les personnages sur leurs marches (second, premier, troisième),
        /// en bas leurs légendes, dans les mêmes colonnes.
        /// </summary>
        private UIElement ConstruireLePodium(GameLauncher.Core.RankingBoard board, int podium)
        {
            var rangees = new Grid();
            rangees.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            rangees.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Trois colonnes, la centrale un peu plus large pour le vainqueur.
            var plateforme = new Grid();
            var legendes = new Grid();
            foreach (var grille in new Grid[] { plateforme, legendes })
            {
                grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The centre column is 14% wider than either side to give the winner more room.
                grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.14, GridUnitType.Star) });
                grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            Grid.SetRow(plateforme, 0);
            Grid.SetRow(legendes, 1);
            rangees.Children.Add(plateforme);
            rangees.Children.Add(legendes);

            // L'horizon traverse la plateforme (les marches passent par-dessus).
            var horizon = ConstruireLHorizon();
            Grid.SetColumnSpan(horizon, 3);
            plateforme.Children.Add(horizon);

            for (int colonne = 0; colonne < OrdreVisuel.Length; colonne++)
            {
                // Rank comes from OrdreVisuel, so it stays within 0 to 2. That matches the lengths
                // of HauteurMarche and TailleDuRang, which are indexed without a bound check.
                int rang = OrdreVisuel[colonne];
                // With a podium of 1, only the centre column is filled. With fewer rows than the
                // podium, the missing steps are skipped.
                if (rang >= podium || rang >= board.Rows.Count) continue;
                var row = board.Rows[rang];
                var carte = ConstruireLaPlace(rang, row);
                Grid.SetColumn(carte, colonne);
                plateforme.Children.Add(carte);
                var legende = ConstruireLaLegende(rang, row, board);
                Grid.SetColumn(legende, colonne);
                legendes.Children.Add(legende);
            }
            return rangees;
        }

        /// <summary>Un personnage debout sur sa marche, avec la flaque de lumière à ses pieds.</summary>
        private FrameworkElement ConstruireLaPlace(int rang, GameLauncher.Core.RankingRow row)
        {
            var personnage = new Grid { Margin = new Thickness(2, 0, 2, 0) };
            personnage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            personnage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // No stretching is applied. The size comes only from the LayoutTransform set in
            // AjusterLesEchelles.
            var vignette = new Image { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, SnapsToDevicePixels = true };
            RenderOptions.SetBitmapScalingMode(vignette, BitmapScalingMode.HighQuality);
            var flaque = new Border { Height = 18, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Bottom, Background = FlaqueDePied(), Visibility = Visibility.Collapsed, IsHitTestVisible = false };
            // Cadre de l'image, rogné à ses bords.
            var cadre = new Border { ClipToBounds = true, Child = new Grid { Children = { flaque, vignette } } };
            Grid.SetRow(cadre, 0);
            personnage.Children.Add(cadre);
            // A row without a look gets no place. It is neither requested from the workshop nor
            // included in the scaling.
            if (!string.IsNullOrWhiteSpace(row.Look))
            {
                var place = new PlacePodium(cadre, vignette, flaque, row.Look);
                // A portrait already cached is posed at once. The place is still recorded so the
                // scaling and later ready events apply to it.
                if (_atelier?.DepuisLeCache(row.Look) is { } prete) Poser(place, prete);
                _places.Add(place);
            }

            // Any rank past bronze reuses the last metal.
            var (clair, fonce, encre) = Metaux[Math.Min(rang, Metaux.Length - 1)];
            var plat = new LinearGradientBrush(clair, fonce, 90);
            plat.Freeze();
            var bordClair = new SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 255, 255, 255));
            bordClair.Freeze();
            var encreRang = new SolidColorBrush(encre);
            encreRang.Freeze();
            var marche = new Border { Height = HauteurMarche[rang], Background = plat, BorderBrush = bordClair, BorderThickness = new Thickness(0, 1, 0, 0), CornerRadius = new CornerRadius(10, 10, 0, 0), SnapsToDevicePixels = true, Child = new TextBlock { Text = row.Place.ToString(CultureInfo.InvariantCulture), Foreground = encreRang, FontFamily = Police("FontTitre"), FontSize = TailleDuRang[rang], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            Grid.SetRow(marche, 1);
            personnage.Children.Add(marche);

            return personnage;
        }

        /// <summary>
        /// Le nom et la valeur, sous la marche : un nom d'accroche, la valeur, puis l'éventuel complément.
        /// </summary>
        private FrameworkElement ConstruireLaLegende(int rang, GameLauncher.Core.RankingRow row, GameLauncher.Core.RankingBoard board)
        {
            bool vainqueur = rang == 0;
            var legende = new StackPanel { Margin = new Thickness(3, 8, 3, 0) };
            legende.Children.Add(new TextBlock { Text = row.Name, Foreground = Pinceau("TextStrong"), FontFamily = Police("FontDisplay"), FontSize = vainqueur ? 14 : 12.5, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            legende.Children.Add(new TextBlock { Text = FormatValue(row.Value, board.Unit), Foreground = Pinceau("TextMain"), FontSize = 11, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
            if (Complement(row) is { } complement && !string.IsNullOrWhiteSpace(complement))
            {
                // Le détail numérique garde ses chiffres de même largeur : en chiffres d'un texte, ils sautent sinon d'une légende à l'autre.
                var detail = new TextBlock { Text = complement, Foreground = Pinceau("TextFaint"), FontSize = 10, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) };
                Typography.SetNumeralAlignment(detail, FontNumeralAlignment.Tabular);
                legende.Children.Add(detail);
            }
            return legende;
        }

        /// <summary>
        /// La carte du premier : le blason dans son cadre, le nom, le sous-titre, la valeur et les précisions.
        /// Le blason est un dessin produit par le jeu : la guilde et l'alliance envoient chacune le leur ; sans serveur ou sans lui, on retombe sur le texte de repli.
        /// </summary>
        private UIElement ConstruireLaCarteDeBlason(GameLauncher.Core.RankingBoard board, string sousTitre)
        {
            // Rows[0] is safe here because both callers return early on an empty board.
            var row = board.Rows[0];
            var corps = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var vignette = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(9), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(vignette, BitmapScalingMode.HighQuality);
            var repli = new TextBlock { Text = "Blason indisponible", Foreground = Pinceau("TextFaint"), FontSize = 11, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0), Visibility = Visibility.Collapsed };
            var blason = new Border { Width = 80, Height = 80, Background = Pinceau("BgSubtle"), BorderBrush = Pinceau("Stroke"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Center, SnapsToDevicePixels = true, Child = new Grid { Children = { vignette, repli } } };
            corps.Children.Add(blason);

            corps.Children.Add(new TextBlock { Text = row.Name, Foreground = Pinceau("TextStrong"), FontFamily = Police("FontDisplay"), FontSize = 15, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
            corps.Children.Add(new TextBlock { Text = sousTitre, Foreground = Pinceau("TextMuted"), FontSize = 11, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
            var valeur = new TextBlock { Text = FormatValue(row.Value, board.Unit), Foreground = Pinceau("AccentLight"), FontSize = 13, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
            Typography.SetNumeralAlignment(valeur, FontNumeralAlignment.Tabular);
            corps.Children.Add(valeur);
            // Les précisions du serveur, sur une ligne discrète : rien si le serveur n'en dit pas davantage.
            if (Precisions(row) is { } precisions) corps.Children.Add(LigneDiscrete(precisions));
            AfficherLeBlason(row.Emblem, vignette, repli);
            return corps;
        }

        /// <summary>Les pistes envoyées par le serveur sous le chiffre, sur une ligne.</summary>
        private static string? Precisions(GameLauncher.Core.RankingRow row)
        {
            var pistes = new List<string>();
            // Complément, puis expérience, puis détail : rien de prescrit, chacun complète le sien.
            if (!string.IsNullOrWhiteSpace(row.Extra)) pistes.Add(row.Extra.Trim());
            if (row.Xp is { } xp) pistes.Add(Loc.F("classements.xp", Nombre(xp)));
            // The detail is dropped when it repeats the extra or the experience text exactly,
            // after trimming.
            if (row.Detail?.Trim() is { Length: > 0 } detail && !pistes.Contains(detail)) pistes.Add(detail);
            // Pieces are joined with " · ". Because each piece's spaces become non-breaking, lines
            // can wrap only at a separator.
            return pistes.Count == 0 ? null : string.Join(" · ", pistes.Select(Insecable));
        }

        /// <summary>Un texte tenu ensemble : ses espaces deviennent insécables, seul le séparateur peut couper la ligne.</summary>
        private static string Insecable(string texte) => texte.Replace(' ', '\u00A0');

        /// <summary>Sous le chiffre, une ligne discrète à chiffres de même largeur.</summary>
        private TextBlock LigneDiscrete(string texte) =>
            new() { Text = texte, Foreground = Pinceau("TextFaint"), FontSize = 11, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Typography = { NumeralAlignment = FontNumeralAlignment.Tabular } };

        /// <summary>La première guilde du classement, avec son blason.</summary>
        private void RemplirGuilde(RankingColumn colonne, GameLauncher.Core.RankingBoard? board)
        {
            colonne.Titre = Loc.T("classements.guilde");
            if (board == null) { colonne.PoserLaVue(null, null); colonne.RemplirLaListe(System.Array.Empty<RankingLine>()); colonne.Message(Loc.T("classements.nonservi")); return; }
            if (board.Rows.Count == 0) { colonne.PoserLaVue(null, null); colonne.RemplirLaListe(System.Array.Empty<RankingLine>()); colonne.Message(Loc.T("classements.aucuneguilde")); return; }
            // The default podium of 1 means the list appears only when there is more than one row.
            int podium = TaillePodium(board, 1);
            colonne.Message(null);
            colonne.PoserLaVue(ConstruireLaCarteDeBlason(board, Loc.T("classements.premiere")), ConstruireLeFondDeCarte(false));
            colonne.RemplirLaListe(Lignes(board, podium));
        }

        /// <summary>La colonne des alliances n'apparaît que si le serveur envoie ce classement.</summary>
        private void RemplirAlliance(RankingColumn colonne, GameLauncher.Core.RankingBoard? board)
        {
            bool presente = board != null;
            colonne.Visibility = presente ? Visibility.Visible : Visibility.Collapsed;
            // A zero-height row lets the other columns take the space left by the hidden alliance
            // column.
            LigneAlliance.Height = presente ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            if (board == null) return;
            colonne.Titre = Loc.T("classements.alliance");
            if (board.Rows.Count == 0) { colonne.PoserLaVue(null, null); colonne.RemplirLaListe(System.Array.Empty<RankingLine>()); colonne.Message(Loc.T("classements.aucunealliance")); return; }
            int podium = TaillePodium(board, 1);
            colonne.Message(null);
            colonne.PoserLaVue(ConstruireLaCarteDeBlason(board, Loc.T("classements.premiere.alliance")), ConstruireLeFondDeCarte(false));
            colonne.RemplirLaListe(Lignes(board, podium));
        }

        /// <summary>
        /// Le blason un par un : l'absence du blason, du serveur ou une image illisible montrent le texte de repli ; un blason déjà refusé n'est pas redemandé.
        /// </summary>
        private void AfficherLeBlason(GameLauncher.Core.RankingEmblem? emblem, System.Windows.Controls.Image vignette, System.Windows.Controls.TextBlock repli)
        {
            string? cle = CleDuBlason(emblem);
            // Emblems already decoded are reused across renders, because the dictionary is never
            // cleared.
            if (cle != null && _blasons.TryGetValue(cle, out var deja))
            {
                vignette.Source = deja;
                return;
            }
            // A key in _blasonsAbsents is never requested again for the life of the panel.
            // Failures are not retried.
            if (cle == null || DemanderLeBlason == null || _blasonsAbsents.Contains(cle))
            {
                repli.Visibility = Visibility.Visible;
                return;
            }
            // Here emblem is not null, because a key is produced only from a non-null emblem.
            _ = ChargerLeBlasonAsync(cle, emblem!, vignette, repli);
        }

        /// <summary>La silhouette et les couleurs du dessin sont les seuls éléments variables d'un blason.</summary>
        private static string? CleDuBlason(GameLauncher.Core.RankingEmblem? emblem)
        {
            if (emblem == null) return null;
            // Two emblems with the same four fields share one key, and so one request and one
            // decoded image.
            return $"{emblem.BackgroundShape}:{emblem.BackgroundColor}:{emblem.SymbolShape}:{emblem.SymbolColor}";
        }

        private async Task ChargerLeBlasonAsync(string cle, GameLauncher.Core.RankingEmblem emblem, System.Windows.Controls.Image vignette, System.Windows.Controls.TextBlock repli)
        {
            try
            {
                var png = await DemanderLeBlason!(emblem);
                // A null or empty answer counts as a refusal, the same as an exception.
                if (png == null || png.Length == 0) { _blasonsAbsents.Add(cle); repli.Visibility = Visibility.Visible; return; }
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(png);
                // OnLoad decodes the whole stream during EndInit, so the image no longer depends
                // on the MemoryStream afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // Freezing makes the image immutable, so one decoded image can be shared by every
                // card showing the same emblem.
                image.Freeze();
                _blasons[cle] = image;
                vignette.Source = image;
                repli.Visibility = Visibility.Collapsed;
            }
            catch (Exception exc)
            {
                GameLauncher.Core.Log.Warn("Blason " + cle + " illisible : " + exc.Message);
                // An unreadable image is recorded as absent so the same key is not decoded again.
                _blasonsAbsents.Add(cle);
                repli.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Les portraits arrivent du site comme à la page des Joueurs et c'est l'atelier qui les prépare.
        /// </summary>
        private void DemanderLesApparences()
        {
            if (_atelier == null || _places.Count == 0) return;
            _atelier.Preparer(SiteBaseUrl, _places.Select(place => place.Look));
        }

        /// <summary>
        /// Une apparence prête est posée sur chaque place qui l'attend, puis les échelles sont refaites.
        /// </summary>
        private void OnApparencePrete(object? sender, ApparencePreteEventArgs e)
        {
            bool touche = false;
            // The same look may sit on several places, for example one character on both podiums,
            // and all of them receive it.
            foreach (var place in _places.Where(place => place.Look == e.Look))
            {
                Poser(place, e.Apparence);
                touche = true;
            }
            // Scaling is redone only when a portrait actually landed here.
            if (touche) AjusterLesEchelles();
        }

        private void OnApercuIndisponible(object? sender, System.EventArgs e)
        {
            AfficherLIndisponibilite();
        }

        private void AfficherLIndisponibilite()
        {
            // The workshop's own message wins. The local one is used only when no look was
            // available.
            string? message = _atelier?.MessageIndisponible ?? (_apparencesAbsentes ? Loc.T("classements.apparences") : null);
            // The message stays hidden when there is nothing to portray, so an empty board shows
            // no warning.
            bool montre = message != null && (_places.Count > 0 || _apparencesAbsentes);
            ApercuIndisponible.Text = message ?? string.Empty;
            ApercuIndisponible.Visibility = montre ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void Poser(PlacePodium place, Apparence apparence)
        {
            place.Geometrie = apparence.Geometrie;
            place.Vignette.Source = Recadrer(apparence);
            place.Lueur.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// L'image rognée au cadre du dessin que donne la géométrie ; sans géométrie exploitable, l'image entière.
        /// </summary>
        private static BitmapSource Recadrer(Apparence apparence)
        {
            var image = apparence.Image;
            var geometrie = apparence.Geometrie;
            if (geometrie == null || !geometrie.EstExploitable) return image;
            // The drawing rectangle is rounded outward and clamped to the bitmap. For example,
            // DessinX 10.4 with width 50.2 on a 64-pixel image gives columns 10 to 61, a width of
            // 51.
            int x0 = Math.Clamp((int)Math.Floor(geometrie.DessinX), 0, image.PixelWidth);
            int y0 = Math.Clamp((int)Math.Floor(geometrie.DessinY), 0, image.PixelHeight);
            int x1 = Math.Clamp((int)Math.Ceiling(geometrie.DessinX + geometrie.DessinLargeur), 0, image.PixelWidth);
            int y1 = Math.Clamp((int)Math.Ceiling(geometrie.DessinY + geometrie.DessinHauteur), 0, image.PixelHeight);
            // A rectangle that lies entirely outside the bitmap collapses to nothing after
            // clamping. In that case the whole image is shown instead of an empty crop.
            if (x1 - x0 < 1 || y1 - y0 < 1) return image;
            var crop = new CroppedBitmap(image, new Int32Rect(x0, y0, x1 - x0, y1 - y0));
            crop.Freeze();
            return crop;
        }

        /// <summary>
        /// Une seule échelle pour tous les personnages du podium : la plus petite qui les fait tenir chacun dans sa place, sans jamais agrandir au-delà du dessin.
        /// </summary>
        private void AjusterLesEchelles()
        {
            double echelle = double.PositiveInfinity;
            bool taillee = false;
            foreach (var place in _places)
            {
                if (place.Vignette.Source is not BitmapSource source) continue;
                double largeur = place.Hote.ActualWidth;
                double hauteur = place.Hote.ActualHeight;
                // Hosts measure 0 until layout has run, and such places are skipped rather than
                // forcing a zero scale. This is why the call is repeated after layout and on every
                // resize.
                if (largeur < 4 || hauteur < 4 || source.Width < 1 || source.Height < 1) continue;
                double densite = DensiteDe(place);
                taillee = true;
                echelle = Math.Min(echelle, largeur * densite / source.Width);
                echelle = Math.Min(echelle, hauteur * densite / source.Height);
                // Jamais au-dessus du dessin d'origine.
                echelle = Math.Min(echelle, densite);
            }
            // If no place could be measured, the existing transforms are kept instead of being
            // reset to an unusable scale.
            if (!taillee || echelle <= 0 || double.IsNaN(echelle) || double.IsInfinity(echelle)) return;
            foreach (var place in _places)
                if (place.Vignette.Source != null)
                {
                    // Converting back to this bitmap's own pixels: 0.8 / 2 = 0.4, so the 300-wide
                    // bitmap shows 120 wide. A place at density 1 gets 0.8, the same drawing-unit
                    // size.
                    double m = echelle / DensiteDe(place);
                    var transformation = new ScaleTransform(m, m);
                    transformation.Freeze();
                    place.Vignette.LayoutTransform = transformation;
                }
        }

        /// <summary>
        /// Without a usable geometry, one bitmap pixel counts as one drawing unit.
        /// </summary>
        private static double DensiteDe(PlacePodium place) =>
            place.Geometrie is { EstExploitable: true } g ? g.PixelsParUnite : 1.0;

        /// <summary>
        /// Le fond derrière une carte : la scène de nuit enneigée pour un podium, puis un voile sombre et une lueur d'accent.
        /// </summary>
        private UIElement ConstruireLeFondDeCarte(bool podium)
        {
            var fond = new Grid { IsHitTestVisible = false };
            if (podium)
            {
                Arrondi.SetRayon(fond, 15);
                fond.Children.Add(new SceneDeNuit { PositionY = 0.4, Lueur = false });
                // The seed alternates between 3 and 4 on successive podium backgrounds (3 + 0,
                // then 3 + 1), so neighbouring cards do not snow identically.
                fond.Children.Add(new Neige { Nombre = 12, Graine = 3 + _neige++ % 2 });
            }

            var sol = new Point(0.5, podium ? 0.78 : 0.44);
            var obscurcissement = new RadialGradientBrush { Center = new Point(0.5, 0.55), GradientOrigin = new Point(0.5, 0.55), RadiusX = 1, RadiusY = 1 };
            obscurcissement.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), 0.5));
            obscurcissement.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(42, 0, 0, 0), 1));
            obscurcissement.Freeze();
            fond.Children.Add(new Border { Background = obscurcissement });
            var lueur = new RadialGradientBrush { Center = sol, GradientOrigin = sol, RadiusX = podium ? 0.72 : 0.62, RadiusY = podium ? 1.05 : 0.55 };
            lueur.GradientStops.Add(new GradientStop(Teinte("Accent", 58), 0.0));
            lueur.GradientStops.Add(new GradientStop(Teinte("Accent", 24), 0.5));
            lueur.GradientStops.Add(new GradientStop(Teinte("Accent", 0), 1.0));
            lueur.Freeze();
            fond.Children.Add(new Border { Background = lueur });
            return fond;
        }

        /// <summary>
        /// Le trait d'horizon derrière les personnages, en dégradé d'accent.
        /// </summary>
        private UIElement ConstruireLHorizon()
        {
            var trait = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
            trait.GradientStops.Add(new GradientStop(Teinte("AccentLight", 0), 0.0));
            trait.GradientStops.Add(new GradientStop(Teinte("AccentLight", 46), 0.2));
            trait.GradientStops.Add(new GradientStop(Teinte("AccentLight", 89), 0.5));
            trait.GradientStops.Add(new GradientStop(Teinte("AccentLight", 46), 0.8));
            trait.GradientStops.Add(new GradientStop(Teinte("AccentLight", 0), 1.0));
            trait.Freeze();
            // Un trait d'un pixel, aligné sur les pixels de l'écran pour rester net.
            return new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Background = trait, IsHitTestVisible = false, SnapsToDevicePixels = true };
        }

        /// <summary>La flaque de lumière sous les pieds du personnage.</summary>
        private Brush FlaqueDePied()
        {
            var brosse = new RadialGradientBrush { Center = new Point(0.5, 0.5), GradientOrigin = new Point(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
            brosse.GradientStops.Add(new GradientStop(Teinte("AccentLight", 51), 0.0));
            brosse.GradientStops.Add(new GradientStop(Teinte("AccentLight", 20), 0.55));
            brosse.GradientStops.Add(new GradientStop(Teinte("AccentLight", 0), 1.0));
            brosse.Freeze();
            return brosse;
        }

        private System.Windows.Media.Color Teinte(string cle, byte alpha)
        {
            // A resource that is not a solid colour falls back to white so that only the alpha is
            // applied.
            var couleur = Pinceau(cle) is SolidColorBrush brosse ? brosse.Color : Colors.White;
            return System.Windows.Media.Color.FromArgb(alpha, couleur.R, couleur.G, couleur.B);
        }

        private static string Nombre(long valeur) => valeur.ToString("N0", Nombres);

        /// <summary>
        /// L'unité voyage seule, comme au serveur : chaque présentation choisit la place du nombre.
        /// </summary>
        private static string FormatValue(long value, string unit) => unit switch
        {
            "niveau" or "level" => Loc.F("classements.niveau", Nombre(value)),
            "points" => Loc.F("classements.points", Nombre(value)),
            "xp" or "experience" or "expérience" => Loc.F("classements.xp", Nombre(value)),
            "territoires" or "territories" => value == 1 ? Loc.T("classements.territoire") : Loc.F("classements.territoires", Nombre(value)),
            _ => string.IsNullOrWhiteSpace(unit) ? Nombre(value) : Nombre(value) + " " + unit,
        };

        /// <summary>
        /// FindResource throws when the key is missing, so every key used here must exist in the
        /// resources.
        /// </summary>
        private Brush Pinceau(string cle) => (Brush)FindResource(cle);
        private System.Windows.Media.FontFamily Police(string cle) => (System.Windows.Media.FontFamily)FindResource(cle);

        /// <summary>Ordre des places de gauche à droite : second, premier, troisième.</summary>
        private static readonly int[] OrdreVisuel = [1, 0, 2];
        private static readonly double[] HauteurMarche = [76, 56, 38];
        private static readonly double[] TailleDuRang = [22, 17, 15];

        /// <summary>Or, argent, bronze : clair, foncé, puis la couleur du chiffre.</summary>
        private static readonly (System.Windows.Media.Color Clair, System.Windows.Media.Color Fonce, System.Windows.Media.Color Encre)[] Metaux =
        [
            (System.Windows.Media.Color.FromRgb(255, 224, 138), System.Windows.Media.Color.FromRgb(201, 134, 26), System.Windows.Media.Color.FromRgb(58, 35, 6)),
            (System.Windows.Media.Color.FromRgb(233, 238, 246), System.Windows.Media.Color.FromRgb(142, 152, 174), System.Windows.Media.Color.FromRgb(42, 48, 64)),
            (System.Windows.Media.Color.FromRgb(242, 180, 130), System.Windows.Media.Color.FromRgb(154, 90, 46), System.Windows.Media.Color.FromRgb(58, 30, 10)),
        ];

        /// <summary>
        /// Thousands are grouped with dots regardless of the current culture, so 1234567 shows as
        /// "1.234.567".
        /// </summary>
        private static readonly NumberFormatInfo Nombres = new() { NumberGroupSeparator = ".", NumberGroupSizes = [3], NumberDecimalDigits = 0 };

        private sealed class PlacePodium
        {
            public PlacePodium(Border hote, Image vignette, UIElement lueur, string look)
            {
                Hote = hote;
                Vignette = vignette;
                Lueur = lueur;
                Look = look;
            }

            public Border Hote { get; }
            public Image Vignette { get; }
            public UIElement Lueur { get; }
            public string Look { get; }
            public GeometrieApparence? Geometrie { get; set; }
        }
    }
}
