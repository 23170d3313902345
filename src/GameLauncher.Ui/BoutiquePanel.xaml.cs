using System;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GameLauncher.Core;
using Path = System.Windows.Shapes.Path;

namespace GameLauncher.Ui;

/// <summary>
/// Onglet Boutique du launcher : les packs d'Ogrines (avec la fidélité et les
/// moyens de paiement) et le catalogue du jeu, rangé par rubriques.
/// </summary>
public partial class BoutiquePanel : UserControl
{
	public MesuresBoutique? Mesures { get; set; }

	/// <summary>Où en est la rubrique affichée.</summary>
	public SousOngletBoutique SousOnglet { get; private set; } = SousOngletBoutique.Ogrines;

	/// <summary>
	/// Service de la boutique. <c>null</c> tant que <see cref="Configurer"/>
	/// n'a pas été appelé ; inutilisé en mode maquette (<see cref="App.IsPreview"/>).
	/// </summary>
	private BoutiqueService? _service;

	/// <summary>Dernier état connu de la boutique.</summary>
	private EtatBoutique? _etat;

	/// <summary>Catalogue courant — <c>null</c> tant qu'il n'est pas posé.</summary>
	private CatalogueBoutique? _catalogue;

	/// <summary>La rubrique du jeu choisie.</summary>
	private int? _categorie;

	/// <summary>« Accueil » : la vitrine, sans rubrique choisie.</summary>
	private const int CategorieALaUne = -1;

	private readonly DispatcherTimer _minute;

	private int? _finRelue;

	/// <summary>Écarte le résultat d'un article longtemps attendu sur une page quittée.</summary>
	private int _generationArticles;

	private readonly InfobulleObjet _infobulle = new();

	private const string OngletCarte = "carte";
	private string _ongletMoyen = OngletCarte;

	private bool _voieAppli;

	private bool CarteEnLightning =>
		_etat?.MoyensProposes.Contains("lightning") ?? false;

	private bool AvecDesBons => _etat?.BonAchat is { Ouverts: true };

	private bool OngletCarteOuvert => AvecDesBons || CarteEnLightning;

	private bool AvecUnBon => _ongletMoyen == OngletCarte && AvecDesBons && (!_voieAppli || !CarteEnLightning);

	/// <summary>
	/// Moyen de paiement de l'onglet choisi ; <c>null</c> si la barre des
	/// moyens est masquée, ou si l'onglet carte n'offre pas Lightning.
	/// </summary>
	public string? MoyenDeLOnglet =>
		BarreMoyens.Visibility == Visibility.Visible
			? _ongletMoyen == OngletCarte ? (CarteEnLightning ? "lightning" : null) : _ongletMoyen
			: null;

	public event EventHandler<PackOgrines>? PackChoisi;

	public event EventHandler<BonChoisi>? BonDemande;

	public event EventHandler<ArticleBoutique>? ArticleChoisi;

	/// <summary>Un nouvel état de la boutique vient d'être posé.</summary>
	public event EventHandler<EtatBoutique>? EtatRecu;

	/// <summary>
	/// L'hôte remet le service de la boutique. À appeler <b>avant</b>
	/// <see cref="ShowAsync"/> : sans appel, rien n'est chargé.
	/// </summary>
	public void Configurer(BoutiqueService service)
	{
		_service = service;
	}

	public BoutiquePanel()
	{
		InitializeComponent();
		_minute = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
		_minute.Tick += Minute_Tick;
		PreparerLesEffetsVeillee();
		_infobulle.Ouverte += Article_Survole;
	}
	private DispatcherTimer? _seconde;

	private DispatcherTimer? _rotationDiapos;

	public EtatBoutique? Etat => _etat;

	private readonly Dictionary<int, FrameworkElement> _cartes = new();

	private readonly List<Action> _decomptes = new();

	private readonly List<UniformGrid> _grillesSections = new();

	private bool _vitrinePrete;

	private readonly HashSet<long> _finsRelues = new();

	private int _diapo;

	private const int CasesMax = 8;

	private const double MargeDiapo = 28d;

	private const double LargeurVisuel = 392d;

	private const double HauteurBandeCadeau = 62d;

	private const double LargeurAction = 208d;

	private const double LargeurTexteMin = 601d;

	private const double HauteurRuban = 26d;
	private const double EcartPacks = 12d;

	// Les traces des icônes de la boutique, en viewBox 24×24.
	private const string TraceHorloge = "M12,3 A9,9 0 1 1 11.99,3 Z M12,7.5 L12,12 L15,14";
	private const string TraceRotation = "M19.5,9.5 A8,8 0 0 0 4.6,8.2 M4.2,4.4 L4.2,8.6 L8.4,8.6 M4.5,14.5 A8,8 0 0 0 19.4,15.8 M19.8,19.6 L19.8,15.4 L15.6,15.4";
	private const string TraceAccueil = "M3.8,10.8 L12,4 L20.2,10.8 L20.2,20 L14.6,20 L14.6,14.4 L9.4,14.4 L9.4,20 L3.8,20 Z";
	private const string TraceChevron = "M9,5 L16,12 L9,19";

	/// <summary>Le montant en euros, sans décimales s'il est rond.</summary>
	private static string Euros(long cents)
	{
		decimal euros = cents / 100m;
		var nombre = euros == decimal.Truncate(euros) ? euros.ToString("N0", Formats.Culture) : euros.ToString("N2", Formats.Culture);
		return nombre.Replace(' ', '\u00A0') + "\u00A0€";
	}

	private static bool EstAtteint(FideliteCompte fidelite, string cle)
	{
		var paliers = fidelite.Paliers.Count > 0
			? fidelite.Paliers.Select(p => p.Palier).ToArray()
			: PaliersConnus;
		var rang = Array.IndexOf(paliers, cle);
		var compte = fidelite.Palier is { } actuel ? Array.IndexOf(paliers, actuel) : -1;
		return rang >= 0 && rang <= compte;
	}

	private static string? TeinteDuPalier(FideliteCompte fidelite, string cle) =>
		cle == fidelite.Palier ? fidelite.Teinte
		: cle == fidelite.Suivant?.Palier ? fidelite.Suivant.Teinte
		: null;

	/// <summary>Le pourcentage du palier <paramref name="cle"/> — 0 s'il n'est ni l'actuel ni le suivant.</summary>
	private static int PourcentDuPalier(FideliteCompte fidelite, string cle) =>
		cle == fidelite.Palier ? fidelite.Pourcent
		: cle == fidelite.Suivant?.Palier ? fidelite.Suivant.Pourcent
		: 0;

	/// <summary>Ouvert ou refermé au clic.</summary>
	private void Fidelite_Click(object sender, MouseButtonEventArgs e) =>
		PopupFidelite.IsOpen = !PopupFidelite.IsOpen;

	/// <summary>Le titre du bonus de premier achat.</summary>
	public static string TitreDuBonus(PremierAchat? premier) =>
		premier is { Pourcent: > 0 and not 100 }
			? Loc.F("boutique.bonus.titre.pourcent", premier.Pourcent)
			: Loc.T("boutique.bonus.titre");

	/// <summary>
	/// Le texte de bienvenue : générique si aucun pack, ou tous, n'ont de bonus
	/// de premier achat ; sinon, « à partir de » le prix du moins cher d'entre eux.
	/// </summary>
	private static string TexteDuBonus(EtatBoutique etat)
	{
		var tarif = etat.Packs
			.Where(p => p.PourcentPremierAchat > 0)
			.OrderBy(p => p.PrixEuros)
			.FirstOrDefault();
		if (tarif == null || etat.Packs.All(p => p.PourcentPremierAchat > 0))
			return Loc.T("boutique.bienvenue.texte");
		var prix = string.IsNullOrWhiteSpace(tarif.PrixAffiche)
			? Formats.Euros(tarif.PrixEuros)
			: tarif.PrixAffiche;
		return Loc.F("boutique.bienvenue.texte.apartir", prix.Replace(' ', '\u00A0'));
	}

	/// <summary>Le nom affiché d'un palier de fidélité.</summary>
	internal static string NomDuPalier(string cle) => cle switch
	{
		"bronze" => Loc.T("boutique.fidelite.palier.bronze"),
		"argent" => Loc.T("boutique.fidelite.palier.argent"),
		"or" => Loc.T("boutique.fidelite.palier.or"),
		"diamant" => Loc.T("boutique.fidelite.palier.diamant"),
		_ => "",
	};

	/// <summary>La mention des moyens de paiement proposés.</summary>
	internal static string MentionDuPaiement(IReadOnlyList<string> moyens)
	{
		if (moyens.Count == 0) return "";
		if (moyens is ["lightning"]) return Loc.T("boutique.paiement.carte");
		var aMonero = moyens.Contains("monero");
		var aBitcoin = moyens.Contains("bitcoin");
		return aMonero && aBitcoin
			? Loc.T("boutique.paiement.crypto")
			: !aBitcoin
				? Loc.T("boutique.paiement.monero")
				: Loc.T("boutique.paiement.bitcoin");
	}

	/// <summary>Un chiffre qui change glisse et réapparaît en fondu.</summary>
	private static void BasculerSiChange(TextBlock case_, string valeur)
	{
		var ancienne = case_.Text;
		case_.Text = valeur;
		if (string.IsNullOrEmpty(ancienne) || ancienne == valeur
			|| !Animer.Autorise || !case_.IsVisible || case_.RenderTransform is not TranslateTransform ty) return;
		var duree = TimeSpan.FromMilliseconds(260);
		ty.BeginAnimation(TranslateTransform.YProperty,
			new DoubleAnimation(-10, 0, duree) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
		case_.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duree));
	}

	private void PreparerLesEffetsVeillee()
	{
		// La pièce se retourne une fois toutes les sept secondes.
		var retourne = new ScaleTransform(1, 1);
		PieceDuTitre.RenderTransform = retourne;
		Animer.Brancher(PieceDuTitre,
			() => retourne.BeginAnimation(ScaleTransform.ScaleXProperty, Animer.Sobre(new DoubleAnimationUsingKeyFrames
			{
				Duration = TimeSpan.FromSeconds(7),
				RepeatBehavior = RepeatBehavior.Forever,
				KeyFrames =
				{
					new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0)),
					new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.70)),
					new EasingDoubleKeyFrame(-1, KeyTime.FromPercent(0.85), new SineEase { EasingMode = EasingMode.EaseInOut }),
					new EasingDoubleKeyFrame(1, KeyTime.FromPercent(1.00), new SineEase { EasingMode = EasingMode.EaseInOut }),
				},
			})),
			() => retourne.BeginAnimation(ScaleTransform.ScaleXProperty, null));

		RefletTuile.Child = new RefletBalaye(3.6, 0.5, 140);

		// Le bord de la campagne respire.
		var bord = new SolidColorBrush(Color.FromArgb(0x4D, 0xFB, 0xBF, 0x24));
		BandeauCampagne.BorderBrush = bord;
		Animer.Brancher(BandeauCampagne,
			() => bord.BeginAnimation(SolidColorBrush.ColorProperty, Animer.Sobre(new ColorAnimation(
				Color.FromArgb(0x4D, 0xFB, 0xBF, 0x24), Color.FromArgb(0xB3, 0xFB, 0xBF, 0x24), TimeSpan.FromSeconds(1.6))
			{
				AutoReverse = true,
				RepeatBehavior = RepeatBehavior.Forever,
				EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
			})),
			() => bord.BeginAnimation(SolidColorBrush.ColorProperty, null));

		DecompteMinutes.RenderTransform = new TranslateTransform();
	}

	/// <summary>Recharge la rubrique affichée : le catalogue pour le jeu, l'état sinon.</summary>
	public async Task ShowAsync()
	{
		if (_service == null || App.IsPreview)
			return;
		if (SousOnglet == SousOngletBoutique.Jeu)
			await ChargerLeCatalogueAsync();
		else
			await RafraichirEtatAsync();
	}

	/// <summary>Relit l'état de la boutique ; <c>null</c> si la lecture a échoué.</summary>
	public async Task<EtatBoutique?> RafraichirEtatAsync()
	{
		if (_service == null || App.IsPreview)
			return _etat;
		if (_etat == null)
			AvisPacks(Loc.T("boutique.chargement"));
		var reponse = await _service.EtatAsync(Loc.Code, default);
		if (reponse.Ok)
		{
			PoserEtat(reponse.Donnees);
			return _etat;
		}
		if (_etat == null)
			AvisPacks(Loc.T(reponse.Issue == IssueBoutique.Indisponible ? "boutique.indisponible" : "boutique.injoignable"));
		return null;
	}

	private async Task ChargerLeCatalogueAsync()
	{
		if (_service == null)
			return;
		if (_catalogue == null)
		{
			var connu = _service.CatalogueConnu(Loc.Code);
			if (connu != null)
				PoserCatalogue(connu);
		}
		if (_catalogue == null)
			Message(MessageJeu, Loc.T("boutique.chargement"));
		var reponse = await _service.CatalogueAsync(Loc.Code, default);
		if (reponse.Ok)
		{
			if (!ReferenceEquals(reponse.Donnees, _catalogue))
				PoserCatalogue(reponse.Donnees);
			return;
		}
		if (_catalogue == null)
			Message(MessageJeu, Loc.T(reponse.Issue == IssueBoutique.Indisponible ? "boutique.indisponible" : "boutique.injoignable"));
	}

	/// <summary>Pose un état et un catalogue fournis tels quels (mode maquette).</summary>
	public void MontrerMaquette(EtatBoutique etat, CatalogueBoutique catalogue)
	{
		PoserEtat(etat);
		PoserCatalogue(catalogue);
	}

	/// <summary>Réaffiche la boutique dans la langue courante.</summary>
	public void Retraduire()
	{
		if (App.IsPreview)
		{
			if (_etat != null)
				PoserEtat(_etat);
			if (_catalogue != null)
				PoserCatalogue(_catalogue);
			return;
		}
		if (_etat == null && _catalogue == null)
			return;
		_catalogue = null;
		_ = RafraichirEtatAsync();
		if (SousOnglet == SousOngletBoutique.Jeu)
			_ = ChargerLeCatalogueAsync();
	}

	public void ChoisirSousOnglet(SousOngletBoutique cible)
	{
		SousOnglet = cible;
		SousOngletOgrines.IsChecked = cible == SousOngletBoutique.Ogrines;
		SousOngletJeu.IsChecked = cible == SousOngletBoutique.Jeu;
		VueOgrines.Visibility = cible == SousOngletBoutique.Ogrines ? Visibility.Visible : Visibility.Collapsed;
		BandeauVeillee.Visibility = VueOgrines.Visibility;
		VueJeu.Visibility = cible == SousOngletBoutique.Jeu ? Visibility.Visible : Visibility.Collapsed;
		PoserEntete();
		ReglerLesMinuteurs();
	}

	/// <summary>Ouvre la rubrique du jeu demandée.</summary>
	public void OuvrirLaRubrique(int rubrique)
	{
		_categorie = rubrique;
		ChoisirSousOnglet(SousOngletBoutique.Jeu);
		if (_catalogue != null)
			PoserLaVitrine();
		Mesures?.SousOnglet(SousOngletBoutique.Jeu);
		Mesures?.Categorie(rubrique);
		_ = ShowAsync();
	}

	private void SousOnglet_Click(object sender, RoutedEventArgs e)
	{
		var cible = sender == SousOngletJeu ? SousOngletBoutique.Jeu : SousOngletBoutique.Ogrines;
		ChoisirSousOnglet(cible);
		Mesures?.SousOnglet(SousOnglet);
		_ = ShowAsync();
	}

	private void PoserEntete()
	{
		PoserFidelite(SousOnglet == SousOngletBoutique.Ogrines);
	}

	/// <summary>La pastille de fidélité, montrée seulement sur la rubrique des Ogrines.</summary>
	private void PoserFidelite(bool ogrines)
	{
		var fidelite = _etat?.Fidelite;
		if (!ogrines || fidelite == null)
		{
			PastilleFidelite.Visibility = Visibility.Collapsed;
			PopupFidelite.IsOpen = false;
			return;
		}
		PastilleFidelite.Visibility = Visibility.Visible;
		var classe = fidelite.Pourcent > 0 && fidelite.Palier != null;
		FideliteTitre.Text = classe
			? Loc.F("boutique.fidelite.pastille", NomDuPalier(fidelite.Palier!), fidelite.Pourcent)
			: Loc.T("boutique.fidelite.pastille.aucun");
		FideliteChevron.Fill = (classe ? TeintePinceau(fidelite.Teinte) : null) ?? (Brush)FindResource("TextFaint");
		FideliteTitre.SetResourceReference(TextBlock.ForegroundProperty, classe ? "TextStrong" : "TextMuted");
		PoserLEchelleDeFidelite(fidelite);
	}

	/// <summary>L'échelle des paliers dans la bulle de fidélité, puis la progression du compte.</summary>
	private void PoserLEchelleDeFidelite(FideliteCompte fidelite)
	{
		FideliteEchelle.Children.Clear();
		var paliers = fidelite.Paliers.Count > 0
			? fidelite.Paliers
			: PaliersConnus.Select(cle => new PalierFidelite
			{
				Palier = cle,
				Pourcent = PourcentDuPalier(fidelite, cle),
				Teinte = TeinteDuPalier(fidelite, cle),
			}).ToList();
		foreach (var palier in paliers)
		{
			var cle = palier.Palier;
			var atteint = EstAtteint(fidelite, cle);
			var ligne = new Grid { Margin = new Thickness(0, 0, 0, 5) };
			ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			var gemme = new Path
			{
				Width = 10,
				Height = 8,
				Stretch = Stretch.Fill,
				VerticalAlignment = VerticalAlignment.Center,
				Data = Geometry.Parse("M0,9 L5.5,0 L11,9 L5.5,5.4 Z"),
				Fill = TeintePinceau(palier.Teinte) ?? (Brush)FindResource("TextFaint"),
				Opacity = atteint ? 1 : 0.35,
			};
			Grid.SetColumn(gemme, 0);
			ligne.Children.Add(gemme);

			var nom = Texte(NomDuPalier(cle), atteint ? "TextStrong" : "TextFaint", 12.5,
				atteint ? FontWeights.SemiBold : FontWeights.Normal, "FontBody", false);
			nom.Margin = new Thickness(8, 0, 0, 0);
			Grid.SetColumn(nom, 1);
			ligne.Children.Add(nom);

			var pourcent = Texte(Loc.F("boutique.fidelite.pourcent", palier.Pourcent), atteint ? "Bonus" : "TextFaint", 12.5,
				FontWeights.SemiBold, "FontBody", false);
			pourcent.TextAlignment = TextAlignment.Right;
			Grid.SetColumn(pourcent, 2);
			ligne.Children.Add(pourcent);

			FideliteEchelle.Children.Add(ligne);
		}

		var investi = Loc.F("boutique.fidelite.investi", Euros(fidelite.CumulCents));
		FideliteProgres.Text = fidelite.Suivant is { } suivant
			? investi + " " + Loc.F("boutique.fidelite.manque", Euros(suivant.ManqueCents), NomDuPalier(suivant.Palier), suivant.Pourcent)
			: investi + " " + Loc.T("boutique.fidelite.sommet");
	}

	private void PoserEtat(EtatBoutique etat)
	{
		_etat = etat;
		AvisPacks(null);
		PoserEntete();
		PoserCampagne();
		PoserBarreMoyens();
		PoserPacks();
		if (etat.Packs.Count == 0)
			AvisPacks(Loc.T("boutique.ferme"));
		else if (!etat.PaiementDisponible)
			AvisPacks(Loc.T("boutique.paiement.indisponible"));
		MentionPaiement.Text = MentionDuPaiement(etat.MoyensProposes);
		EtatRecu?.Invoke(this, etat);
	}

	/// <summary>Le temps restant de la campagne, compté depuis la réception de l'état.</summary>
	public static TimeSpan ResteDeLaCampagne(EtatBoutique etat)
	{
		var campagne = etat.Campagne;
		if (campagne == null)
			return TimeSpan.Zero;
		return TimeSpan.FromSeconds(campagne.SecondesRestantes) - (DateTime.UtcNow - etat.RecuLeUtc);
	}
}
