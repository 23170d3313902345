/*
 * Builds the account panel's Discord and Shield blocks in code and handles password changes
 * through the session. Each call to AfficherDiscord or AfficherLeBouclier rebuilds the
 * DiscordContenu or BouclierContenu StackPanel from scratch, using state reread from EarnService
 * and BouclierService. Configurer must hand over the services before Ouvrir, which resets the
 * short-lived flags, paints the known state, then rereads Discord and afterwards the Shield. Each
 * block keeps a busy flag that blocks a second request and, while set, stops a reread from
 * repainting over an action in progress. Linking Discord opens a URL and waits for the window to
 * regain focus; that activation rereads Discord and, on a first link, makes the Shield repaint ask
 * for its code at once. In preview mode the service calls are skipped or replaced by fixed sample
 * replies.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Le panneau « Mon compte » : le pseudonyme de la session,
/// le changement de mot de passe, la liaison Discord
/// et le Bouclier du compte.
/// </summary>
public partial class ComptePanel : UserControl
{
	// --- État du bloc Bouclier ---

	private BouclierService? _bouclier;
	/// <summary>
	/// Last Shield state read successfully. It is kept when a later read fails, and it is null
	/// until the first read, so the block shows loading or unreachable text until then.
	/// </summary>
	private BouclierState? _bouclierEtat;
	/// <summary>
	/// Set when no state could be read and none is known yet; it makes the block show the retry
	/// button instead of the loading text.
	/// </summary>
	private bool _bouclierInjoignable;
	/// <summary>
	/// True while a code request, validation, deactivation or removal runs. It ignores a second
	/// click, and it stops RelireLeBouclierAsync from repainting over the action.
	/// </summary>
	private bool _bouclierOccupe;
	/// <summary>
	/// When true, the block shows the code entry rather than the active or inactive state; it is
	/// set once a code has been sent.
	/// </summary>
	private bool _bouclierSaisie;
	/// <summary>
	/// Remembers whether the pending code activates the Shield or declares this computer, so the
	/// right success message is picked after validation.
	/// </summary>
	private bool _bouclierSaisiePourActiver;
	/// <summary>
	/// Discord name the code was sent to, shown in the entry prompt; the word Discord is used when
	/// it is null.
	/// </summary>
	private string? _bouclierDestinataire;
	/// <summary>
	/// Set by Fenetre_Activated only around the Shield reread after a first Discord link, so the
	/// inactive rendering sends the code without a click.
	/// </summary>
	private bool _bouclierCodeDeSuite;

	/// <summary>
	/// Reads the Shield state and repaints the block unless an action is in progress. A failed read
	/// leaves any known state in place and only turns on the unreachable view when nothing is known
	/// yet.
	/// </summary>
	private async Task RelireLeBouclierAsync()
	{
		if (App.IsPreview)
		{
			// Preview mode shows an inactive Shield with Discord linked, so the activation button
			// appears.
			_bouclierEtat = new BouclierState { Actif = false, DiscordLie = true, NomDiscord = "exemple" };
			BouclierChange?.Invoke(this, _bouclierEtat);
			AfficherLeBouclier();
			return;
		}
		if (_bouclier is null || _session?.Current is null)
		{
			// Sans service ou sans session : on ne peut pas lire l'état.
			// S'il y avait déjà un état, on le garde.
			_bouclierInjoignable = _bouclierEtat is null;
			AfficherLeBouclier();
			return;
		}
		var etat = await _bouclier.LireAsync(default);
		if (etat is null)
		{
			// Un échec de lecture n'écrase pas l'état déjà connu.
			_bouclierInjoignable = _bouclierEtat is null;
		}
		else
		{
			_bouclierEtat = etat;
			_bouclierInjoignable = false;
			BouclierChange?.Invoke(this, etat);
		}
		// Skipping the repaint while busy keeps a code entry or confirmation that is mid-request
		// on screen; the new state is still stored and raised for the next repaint.
		if (!_bouclierOccupe)
		{
			AfficherLeBouclier();
		}
	}

	/// <summary>
	/// Affiche l'état du Bouclier : la saisie du code, l'état inactif
	/// avec son bouton d'activation, ou l'état actif avec les ordinateurs
	/// de confiance et la désactivation.
	/// </summary>
	private void AfficherLeBouclier(string? message = null, string couleur = "TextMuted")
	{
		// The block is rebuilt from nothing each time, so handlers on old controls go away with
		// them, and every state change must call this again.
		BouclierContenu.Children.Clear();
		if (_bouclierEtat is null)
		{
			if (_bouclierInjoignable)
			{
				// État illisible : on le dit, et on propose de réessayer.
				BouclierContenu.Children.Add(Texte(
						Loc.T("bouclier.injoignable"),
						"TextMuted", 12));
				var reessayer = BoutonDiscret(Loc.T("moncompte.discord.reessayer"));
				reessayer.Margin = new Thickness(-12, 6, 0, 0);
				reessayer.Click += async (_, _) =>
				{
					_bouclierInjoignable = false;
					AfficherLeBouclier();
					await RelireLeBouclierAsync();
				};
				BouclierContenu.Children.Add(reessayer);
				return;
			}
			BouclierContenu.Children.Add(Texte(
					Loc.T("bouclier.chargement"),
					"TextMuted", 12));
			return;
		}

		// One message line is created here and handed to the chosen renderer, which adds it last.
		// Async handlers then update this same TextBlock in place instead of repainting.
		var ligneMessage = Texte(message ?? string.Empty, couleur, 12, new Thickness(0, 8, 0, 0));
		ligneMessage.Visibility = string.IsNullOrEmpty(message)
				? Visibility.Collapsed : Visibility.Visible;

		// Code entry takes precedence over the active or inactive view, so a pending code stays on
		// screen whatever the state says.
		if (_bouclierSaisie)
		{
			AfficherLaSaisie(ligneMessage);
		}
		else if (!_bouclierEtat.Actif)
		{
			AfficherLeBouclierInactif(ligneMessage);
		}
		else
		{
			AfficherLeBouclierActif(ligneMessage);
		}
	}

	private void AfficherLeBouclierInactif(TextBlock ligneMessage)
	{
		var titre = Texte(Loc.T("bouclier.inactif.titre"), "Danger", 13);
		titre.FontWeight = FontWeights.SemiBold;
		BouclierContenu.Children.Add(titre);
		BouclierContenu.Children.Add(Texte(
				Loc.T("bouclier.inactif.aide"),
				"TextMuted", 12, new Thickness(0, 4, 0, 10)));

		// Without a linked Discord no code can be sent, so no activation button is offered.
		if (!_bouclierEtat!.DiscordLie)
		{
			// L'activation passe par un code envoyé sur Discord.
			BouclierContenu.Children.Add(Texte(
					Loc.T("bouclier.discord.requis"), "TextMuted",
					12));
			BouclierContenu.Children.Add(ligneMessage);
			return;
		}

		var activer = new Button
		{
			Content = Loc.T("bouclier.activer"),
			Style = (Style)FindResource("PlayButton"),
			Height = 34,
			MinWidth = 200,
			Padding = new Thickness(16, 0, 16, 0),
			FontSize = 13,
			HorizontalAlignment = HorizontalAlignment.Left
		};
		activer.Click += async (_, _) => await DemanderLeCodeAsync(activer, ligneMessage, pourActiver: true);
		BouclierContenu.Children.Add(activer);
		BouclierContenu.Children.Add(ligneMessage);

		if (_bouclierCodeDeSuite)
		{
			// On vient de lier Discord : le code part tout seul.
			_bouclierCodeDeSuite = false;
			// The request is started without awaiting, on the button just built;
			// DemanderLeCodeAsync repaints the block into code entry once the code is sent.
			_ = DemanderLeCodeAsync(activer, ligneMessage, pourActiver: true);
		}
	}

	private void AfficherLeBouclierActif(TextBlock ligneMessage)
	{
		var etat = _bouclierEtat!;
		var titre = Texte(Loc.T("bouclier.actif.titre"), "Success", 13);
		titre.FontWeight = FontWeights.SemiBold;
		BouclierContenu.Children.Add(titre);
		BouclierContenu.Children.Add(Texte(
				Loc.T("bouclier.actif.aide"),
				"TextMuted", 12, new Thickness(0, 4, 0, 10)));

		// From a computer that is not trusted, a declare button is offered only if Discord is
		// linked. The per-computer remove buttons and the deactivation button below stay hidden.
		if (!etat.PosteDeConfiance)
		{
			var etatPoste = Texte(Loc.T("bouclier.poste.inconnu"),
					"Danger", 12, new Thickness(0, 0, 0, 10));
			BouclierContenu.Children.Add(etatPoste);
			if (etat.DiscordLie)
			{
				var declarer = new Button
				{
					Content = Loc.T("bouclier.declarer"),
					Style = (Style)FindResource("PlayButton"),
					Height = 34,
					MinWidth = 220,
					Padding = new Thickness(16, 0, 16, 0),
					FontSize = 13,
					HorizontalAlignment = HorizontalAlignment.Left,
					Margin = new Thickness(0, 0, 0, 10)
				};
				// pourActiver false makes a later successful validation report a declaration
				// rather than an activation.
				declarer.Click += async (_, _) => await DemanderLeCodeAsync(declarer, ligneMessage, pourActiver: false);
				BouclierContenu.Children.Add(declarer);
			}
			else
			{
				BouclierContenu.Children.Add(Texte(
						Loc.T("bouclier.discord.requis"), "TextMuted",
						12, new Thickness(0, 0, 0, 10)));
			}
		}

		// Les ordinateurs déclarés comme de confiance.
		BouclierContenu.Children.Add(Texte(
				Loc.F("bouclier.ordinateurs.titre", etat.Ordinateurs.Count, etat.MaxOrdinateurs),
				"TextMuted", 11, new Thickness(0, 4, 0, 4)));
		foreach (var ordinateur in etat.Ordinateurs)
		{
			BouclierContenu.Children.Add(LigneOrdinateur(ordinateur, etat.PosteDeConfiance));
		}
		if (etat.Ordinateurs.Count == 0)
		{
			BouclierContenu.Children.Add(Texte(Loc.T("bouclier.ordinateurs.aucun"),
					"TextMuted", 12));
		}

		// Deactivation, like removal, is only offered from a trusted computer.
		if (etat.PosteDeConfiance)
		{
			var desactiver = BoutonDiscret(Loc.T("bouclier.desactiver"));
			desactiver.Foreground = (Brush)FindResource("Danger");
			desactiver.Margin = new Thickness(-12, 8, 0, 0);
			desactiver.HorizontalAlignment = HorizontalAlignment.Left;
			desactiver.Click += (_, _) => DemanderLaDesactivation();
			BouclierContenu.Children.Add(desactiver);
		}

		BouclierContenu.Children.Add(ligneMessage);
	}

	// --- Un ordinateur déclaré comme de confiance ---

	/// <summary>
	/// Une ligne par ordinateur : son nom, quand il a servi, et un bouton
	/// rouge pour le retirer. Le bouton n'apparaît que depuis un poste de confiance.
	/// </summary>
	private Border LigneOrdinateur(OrdinateurBouclier ordinateur, bool posteDeConfiance)
	{
		// The star column takes the remaining width so a long name is cut with an ellipsis, while
		// the Auto column keeps the remove button at its natural size.
		var grille = new Grid { Margin = new Thickness(12, 8, 12, 8) };
		grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var infos = new StackPanel();
		var nom = Texte(ordinateur.Nom ?? Loc.T("bouclier.ordinateur.sansnom"),
				"TextStrong", 13);
		nom.FontWeight = FontWeights.SemiBold;
		nom.TextTrimming = TextTrimming.CharacterEllipsis;
		nom.TextWrapping = TextWrapping.NoWrap;
		infos.Children.Add(nom);
		// Picks the second line: the this-computer text if CeluiCi is true, else the last-seen
		// date if VuLe has a value, else the declaration date. The current computer is also drawn
		// in the success colour.
		var quand = ordinateur.CeluiCi
				? Loc.T("bouclier.ordinateur.celuici")
				: ordinateur.VuLe is { } vuLe
						? Loc.F("bouclier.ordinateur.vu", Formats.DateCourte(vuLe))
						: Loc.F("bouclier.ordinateur.declare", Formats.DateCourte(ordinateur.DeclareLe));
		infos.Children.Add(Texte(quand,
				ordinateur.CeluiCi ? "Success" : "TextMuted", 11, new Thickness(0, 2, 0, 0)));
		Grid.SetColumn(infos, 0);
		grille.Children.Add(infos);

		if (posteDeConfiance)
		{
			var retirer = BoutonDiscret(Loc.T("bouclier.ordinateur.retirer"));
			retirer.Foreground = (Brush)FindResource("Danger");
			retirer.VerticalAlignment = VerticalAlignment.Center;
			retirer.Click += (_, _) => DemanderLeRetrait(ordinateur);
			Grid.SetColumn(retirer, 1);
			grille.Children.Add(retirer);
		}

		return new Border
		{
			Background = (Brush)FindResource("BgSubtle"),
			BorderBrush = (Brush)FindResource("StrokeControl"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(8),
			Margin = new Thickness(0, 0, 0, 6),
			Child = grille
		};
	}

	// --- Le code envoyé sur Discord ---

	private async Task DemanderLeCodeAsync(Button bouton, TextBlock ligneMessage, bool pourActiver)
	{
		// Ignored while another Shield action runs, so a double click sends a single code request.
		if (_bouclierOccupe)
		{
			return;
		}
		_bouclierOccupe = true;
		bouton.IsEnabled = false;
		ligneMessage.Visibility = Visibility.Visible;
		ligneMessage.Foreground = (Brush)FindResource("TextMuted");
		ligneMessage.Text = Loc.T("bouclier.code.envoi");
		try
		{
			// A missing service gives a null reply, which is handled like a refusal and shows the
			// generic text.
			var reponse = App.IsPreview
					? new ReponseCodeBouclier { Envoye = true, NomDiscord = "exemple", Minutes = 15 }
					: _bouclier is null ? null : await _bouclier.DemanderLeCodeAsync(default);
			// On success the block switches to code entry and is repainted with the sent message.
			// The finally block then re-enables a button that the repaint has already removed.
			if (reponse is not null && reponse.Envoye)
			{
				_bouclierSaisie = true;
				_bouclierSaisiePourActiver = pourActiver;
				_bouclierDestinataire = reponse.NomDiscord;
				_bouclierOccupe = false;
				AfficherLeBouclier(Loc.F("bouclier.code.envoye", reponse.NomDiscord ?? "Discord", reponse.Minutes),
						"Success");
				return;
			}
			// On refusal the block stays as it is, and the message line explains the result code.
			ligneMessage.Foreground = (Brush)FindResource("Danger");
			ligneMessage.Text = PhraseDuRefus(reponse?.Resultat);
		}
		finally
		{
			bouton.IsEnabled = true;
			_bouclierOccupe = false;
		}
	}

	/// <summary>
	/// La saisie du code reçu, puis sa validation.
	/// </summary>
	private void AfficherLaSaisie(TextBlock ligneMessage)
	{
		BouclierContenu.Children.Add(Texte(
				Loc.F("bouclier.code.consigne", _bouclierDestinataire ?? "Discord"),
				"TextMain", 12, new Thickness(0, 0, 0, 10)));

		// The field accepts at most six characters, upper-cased as they are typed.
		var champ = new TextBox
		{
			Style = (Style)FindResource("ChampCode"),
			MaxLength = 6,
			CharacterCasing = CharacterCasing.Upper
		};
		var encadre = new Border
		{
			Style = (Style)FindResource("ChampCadre"),
			Width = 180,
			HorizontalAlignment = HorizontalAlignment.Left,
			Margin = new Thickness(0, 0, 0, 10),
			Child = champ
		};

		var valider = new Button
		{
			Content = Loc.T("bouclier.code.valider"),
			Style = (Style)FindResource("PlayButton"),
			Height = 34,
			MinWidth = 160,
			Padding = new Thickness(16, 0, 16, 0),
			FontSize = 13,
			HorizontalAlignment = HorizontalAlignment.Left
		};

		// Shared by the Enter key and the validate button; the busy flag keeps the two from
		// sending the same code twice.
		async Task ValiderAsync()
		{
			if (_bouclierOccupe)
			{
				return;
			}
			var code = champ.Text.Trim();
			// Trim runs before the length check, so six characters with a leading space count as
			// five and are refused locally, without a request.
			if (code.Length < 6)
			{
				ligneMessage.Visibility = Visibility.Visible;
				ligneMessage.Foreground = (Brush)FindResource("Danger");
				ligneMessage.Text = Loc.T("bouclier.code.court");
				return;
			}
			_bouclierOccupe = true;
			valider.IsEnabled = false;
			champ.IsEnabled = false;
			ligneMessage.Visibility = Visibility.Visible;
			ligneMessage.Foreground = (Brush)FindResource("TextMuted");
			ligneMessage.Text = Loc.T("bouclier.code.verification");
			try
			{
				var reponse = App.IsPreview
						? new ReponseValidationBouclier { Valide = true, Resultat = "Valide" }
						: _bouclier is null ? null : await _bouclier.ValiderAsync(code, default);
				if (reponse is not null && reponse.Valide)
				{
					// Leaving entry mode and clearing busy before the reread lets it repaint the
					// refreshed state. The next call repaints again to add the success text chosen
					// by _bouclierSaisiePourActiver.
					_bouclierSaisie = false;
					_bouclierOccupe = false;
					await RelireLeBouclierAsync();
					AfficherLeBouclier(Loc.T(_bouclierSaisiePourActiver
							? "bouclier.active" : "bouclier.declare"), "Success");
					return;
				}
				ligneMessage.Foreground = (Brush)FindResource("Danger");
				ligneMessage.Text = PhraseDuRefus(reponse?.Resultat);
				// Code brûlé ou inconnu : il n'y a plus rien à resaisir.
				// On revient à l'état courant avec le message d'erreur.
				if (reponse?.Resultat is "CodeBrule" or "AucunCode")
				{
					_bouclierSaisie = false;
					_bouclierOccupe = false;
					AfficherLeBouclier(ligneMessage.Text, "Danger");
					return;
				}
				// Any other refusal, such as a wrong code, keeps the entry open with an empty
				// field for another try.
				champ.Clear();
			}
			finally
			{
				// Also runs after the success and burnt-code returns, on controls the repaint has
				// already replaced.
				valider.IsEnabled = true;
				champ.IsEnabled = true;
				_bouclierOccupe = false;
				champ.Focus();
			}
		}

		// Enter is marked handled before validating, so the key goes no further.
		champ.KeyDown += async (_, e) =>
		{
			if (e.Key == Key.Enter)
			{
				e.Handled = true;
				await ValiderAsync();
			}
		};
		valider.Click += async (_, _) => await ValiderAsync();

		var annuler = BoutonDiscret(Loc.T("moncompte.discord.annuler"));
		// Cancel leaves entry mode and rereads the state rather than only repainting; the typed
		// code is dropped along with the rebuilt block.
		annuler.Click += async (_, _) =>
		{
			_bouclierSaisie = false;
			await RelireLeBouclierAsync();
		};

		var ligneBoutons = new StackPanel { Orientation = Orientation.Horizontal };
		ligneBoutons.Children.Add(valider);
		annuler.Margin = new Thickness(8, 0, 0, 0);
		ligneBoutons.Children.Add(annuler);
		BouclierContenu.Children.Add(encadre);
		BouclierContenu.Children.Add(ligneBoutons);
		BouclierContenu.Children.Add(ligneMessage);
		// Focus is queued at Input priority rather than called now, because the field has only
		// just been added to the block.
		Dispatcher.BeginInvoke(new Func<bool>(champ.Focus), DispatcherPriority.Input);
	}

	/// <summary>
	/// Replaces the block with a yes/no confirmation; cancel repaints the current state without
	/// sending a request.
	/// </summary>
	private void DemanderLaDesactivation()
	{
		if (_bouclierOccupe)
		{
			return;
		}
		BouclierContenu.Children.Clear();
		BouclierContenu.Children.Add(Texte(
				Loc.T("bouclier.desactiver.question"),
				"TextMain", 13, new Thickness(0, 0, 0, 10)));

		var message = Texte(string.Empty, "Danger", 12, new Thickness(0, 8, 0, 0));
		message.Visibility = Visibility.Collapsed;

		var ligne = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-12, 0, 0, 0) };
		var confirmer = BoutonDiscret(Loc.T("bouclier.desactiver.confirmer"));
		confirmer.Foreground = (Brush)FindResource("Danger");
		var annuler = BoutonDiscret(Loc.T("moncompte.discord.annuler"));
		annuler.Click += (_, _) => AfficherLeBouclier();
		confirmer.Click += async (_, _) =>
		{
			_bouclierOccupe = true;
			confirmer.IsEnabled = false;
			annuler.IsEnabled = false;
			try
			{
				var reponse = App.IsPreview
						? new ReponseRetraitBouclier { Fait = true, Resultat = "Fait" }
						: _bouclier is null ? null : await _bouclier.DesactiverAsync(default);
				// A refusal stays on the confirmation and shows the reason. Returning inside try
				// still runs finally, which re-enables both buttons.
				if (reponse is null || !reponse.Fait)
				{
					message.Text = PhraseDuRefus(reponse?.Resultat);
					message.Visibility = Visibility.Visible;
					return;
				}
			}
			finally
			{
				confirmer.IsEnabled = true;
				annuler.IsEnabled = true;
				_bouclierOccupe = false;
			}
			// Reached only on success, after finally has cleared busy so the reread can repaint;
			// the next call then adds the done message.
			await RelireLeBouclierAsync();
			AfficherLeBouclier(Loc.T("bouclier.desactive"));
		};
		ligne.Children.Add(confirmer);
		ligne.Children.Add(annuler);
		BouclierContenu.Children.Add(ligne);
		BouclierContenu.Children.Add(message);
	}

	// --- Retirer un ordinateur déclaré comme de confiance ---

	/// <summary>
	/// Oui/non dans le bloc, même forme que la désactivation.
	/// </summary>
	private void DemanderLeRetrait(OrdinateurBouclier ordinateur)
	{
		if (_bouclierOccupe)
		{
			return;
		}
		BouclierContenu.Children.Clear();
		BouclierContenu.Children.Add(Texte(
				Loc.F("bouclier.ordinateur.retirer.question", ordinateur.Nom ?? Loc.T("bouclier.ordinateur.sansnom")),
				"TextMain", 13, new Thickness(0, 0, 0, 4)));
		// Removing the computer currently in use gets an extra warning line.
		if (ordinateur.CeluiCi)
		{
			BouclierContenu.Children.Add(Texte(
					Loc.T("bouclier.ordinateur.retirer.celuici"),
					"Danger", 12, new Thickness(0, 0, 0, 6)));
		}

		var message = Texte(string.Empty, "Danger", 12, new Thickness(0, 8, 0, 0));
		message.Visibility = Visibility.Collapsed;

		var ligne = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-12, 6, 0, 0) };
		var confirmer = BoutonDiscret(Loc.T("bouclier.ordinateur.retirer.confirmer"));
		confirmer.Foreground = (Brush)FindResource("Danger");
		var annuler = BoutonDiscret(Loc.T("moncompte.discord.annuler"));
		annuler.Click += (_, _) => AfficherLeBouclier();
		confirmer.Click += async (_, _) =>
		{
			_bouclierOccupe = true;
			confirmer.IsEnabled = false;
			annuler.IsEnabled = false;
			try
			{
				var reponse = App.IsPreview
						? new ReponseRetraitBouclier { Fait = true, Resultat = "Fait" }
						: _bouclier is null ? null : await _bouclier.RetirerAsync(ordinateur.Id, default);
				if (reponse is null || !reponse.Fait)
				{
					message.Text = PhraseDuRefus(reponse?.Resultat);
					message.Visibility = Visibility.Visible;
					return;
				}
			}
			finally
			{
				confirmer.IsEnabled = true;
				annuler.IsEnabled = true;
				_bouclierOccupe = false;
			}
			await RelireLeBouclierAsync();
			AfficherLeBouclier(Loc.T("bouclier.ordinateur.retire"));
		};
		ligne.Children.Add(confirmer);
		ligne.Children.Add(annuler);
		BouclierContenu.Children.Add(ligne);
		BouclierContenu.Children.Add(message);
	}

	/// <summary>
	/// Le texte clair pour les codes d'erreur du Bouclier.
	/// </summary>
	private static string PhraseDuRefus(string? resultat) => resultat switch
	{
		"DiscordNonLie" => Loc.T("bouclier.erreur.discord"),
		"MessagePriveRefuse" => Loc.T("bouclier.erreur.mpferme"),
		"DiscordIndisponible" => Loc.T("bouclier.erreur.discordindispo"),
		"PosteNonIdentifiable" => Loc.T("bouclier.erreur.posteinconnu"),
		"DejaDeConfiance" => Loc.T("bouclier.erreur.dejadeclare"),
		"TropDOrdinateurs" => Loc.T("bouclier.erreur.tropdordinateurs"),
		"TropDeDemandes" => Loc.T("bouclier.erreur.tropdedemandes"),
		"CodeFaux" => Loc.T("bouclier.code.faux"),
		"CodeBrule" => Loc.T("bouclier.code.brule"),
		"AucunCode" => Loc.T("bouclier.code.aucun"),
		"PosteNonDeConfiance" => Loc.T("bouclier.erreur.postenondeconfiance"),
		_ => Loc.T("bouclier.erreur.generique")
	};

	// --- Le Discord ---

	private LauncherSession? _session;
	/// <summary>
	/// Service used to read, link and unlink Discord.
	/// </summary>
	private EarnService? _earn;
	/// <summary>
	/// Opens a link outside the panel; it is supplied by Configurer and used only by LierAsync.
	/// </summary>
	private Action<string>? _ouvrirUrl;
	/// <summary>
	/// Last known Discord state, either handed to Ouvrir or read from the service; it is kept when
	/// a later read fails.
	/// </summary>
	private DiscordState? _discord;
	private bool _discordInjoignable;
	/// <summary>
	/// Set once the link page has been opened. The next window activation rereads Discord only
	/// while this is set.
	/// </summary>
	private bool _attenteRetourDiscord;
	/// <summary>
	/// True while a link or unlink request runs. It ignores repeat clicks, makes Fenetre_Activated
	/// skip, and stops RelireDiscordAsync from repainting.
	/// </summary>
	private bool _discordOccupe;
	/// <summary>
	/// Window that the Loaded handler subscribed to; a non-null value means the Activated handler
	/// is already attached.
	/// </summary>
	private Window? _fenetre;

	/// <summary>Le panneau demande à être fermé.</summary>
	public event EventHandler? FermetureDemandee;

	/// <summary>Le Discord vient d'être lu ou modifié.</summary>
	public event EventHandler<DiscordState>? DiscordChange;

	/// <summary>
	/// Le Bouclier vient d'être relu ou modifié.
	/// </summary>
	public event EventHandler<BouclierState>? BouclierChange;

	public ComptePanel()
	{
		InitializeComponent();
		// Une fois chargé, on s'abonne à l'activation de la fenêtre, une seule fois.
		Loaded += (_, _) =>
		{
			// Loaded can run again each time the control re-enters the visual tree, hence the
			// check before subscribing.
			if (_fenetre is not null)
			{
				return;
			}
			_fenetre = Window.GetWindow(this);
			if (_fenetre is not null)
			{
				_fenetre.Activated += Fenetre_Activated;
			}
		};
	}

	/// <summary>
	/// Remet au panneau les services dont il a besoin pour relire l'état.
	/// </summary>
	public void Configurer(LauncherSession session, EarnService earn, BouclierService bouclier,
		Action<string> ouvrirUrl)
	{
		// Configurer must run before Ouvrir. While a service or the session is missing, the
		// rereads leave the state unread and show the unreachable view when nothing is known.
		_session = session;
		_earn = earn;
		_bouclier = bouclier;
		_ouvrirUrl = ouvrirUrl;
	}

	/// <summary>
	/// Affiche le panneau pour une session déjà ouverte, puis relit
	/// le Discord et le Bouclier.
	/// </summary>
	public async void Ouvrir(string pseudo, DiscordState? discordConnu)
	{
		// The password fields and message are reset on each opening, so nothing typed earlier
		// remains.
		PseudoText.Text = pseudo;
		ViderLesSecrets();
		MotDePasseMessage.Text = string.Empty;
		MotDePasseBouton.IsEnabled = true;
		MotDePasseBouton.Content = Loc.T("moncompte.mdp.bouton");

		_attenteRetourDiscord = false;
		_discordOccupe = false;
		// Showing the state handed in avoids the loading text while the reread runs; a null value
		// shows loading.
		_discord = discordConnu;
		_discordInjoignable = false;
		// Le panneau revient toujours à ses blocs, pas à une confirmation restée ouverte.
		_bouclierSaisie = false;
		_bouclierOccupe = false;
		_bouclierInjoignable = false;
		AfficherDiscord();
		// _bouclierEtat is not reset, so the Shield state from a previous opening shows until the
		// reread below replaces it.
		AfficherLeBouclier();
		// La touche Escape compte sur le focus : on le rend au panneau.
		Dispatcher.BeginInvoke(new Func<bool>(Focus), System.Windows.Threading.DispatcherPriority.Input);
		// Discord is reread before the Shield, one after the other.
		await RelireDiscordAsync();
		await RelireLeBouclierAsync();
	}

	private void Fermer_Click(object sender, RoutedEventArgs e) => Fermer();

	private void Voile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Fermer();

	private void Panneau_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			e.Handled = true;
			Fermer();
		}
	}

	/// <summary>
	/// Every way of closing clears the passwords and stops waiting for a Discord return, so a later
	/// activation of the window does nothing.
	/// </summary>
	private void Fermer()
	{
		ViderLesSecrets();
		_attenteRetourDiscord = false;
		FermetureDemandee?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Revenu de Discord : la fenêtre reprend le focus, et c'est à
	/// ce moment-là qu'on relit l'état. Si le compte vient d'être lié
	/// pour la première fois, le code du Bouclier part aussitôt.
	/// </summary>
	private async void Fenetre_Activated(object? sender, EventArgs e)
	{
		// Acts only while a link is pending, the panel is visible and no Discord request is
		// running.
		if (!_attenteRetourDiscord || !IsVisible || _discordOccupe)
		{
			return;
		}
		var avant = _discord;
		await RelireDiscordAsync();
		var apres = _discord;
		// Counts as a new link when Discord is now linked and was unlinked, unknown, or linked
		// under another name. For example, unlinked before and linked as x after gives the message
		// and a Shield code; linked as a before and b after gives the message only. Otherwise the
		// wait stays set and the next activation rereads again.
		if (apres is not null && apres.Lie && (avant is null || !avant.Lie || avant.NomDiscord != apres.NomDiscord))
		{
			_attenteRetourDiscord = false;
			AfficherDiscord(Loc.F("moncompte.discord.nouveau", apres.NomDiscord ?? "Discord"), "Success");
			// True only for a first link. It is cleared right after the reread, so a later repaint
			// does not send a code on its own.
			_bouclierCodeDeSuite = !(avant is not null && avant.Lie);
			await RelireLeBouclierAsync();
			_bouclierCodeDeSuite = false;
		}
	}

	/// <summary>
	/// Same pattern as the Shield reread; in preview mode it does nothing and leaves the state
	/// given to Ouvrir.
	/// </summary>
	private async Task RelireDiscordAsync()
	{
		if (App.IsPreview)
		{
			return;
		}
		if (_earn is null || _session?.Current is null)
		{
			// Sans service ou sans session : on ne peut pas lire l'état.
			// S'il y avait déjà un état, on le garde.
			_discordInjoignable = _discord is null;
			AfficherDiscord();
			return;
		}
		var etat = await _earn.GetDiscordAsync(default);
		if (etat is null)
		{
			_discordInjoignable = _discord is null;
		}
		else
		{
			_discord = etat;
			_discordInjoignable = false;
			DiscordChange?.Invoke(this, etat);
		}
		if (!_discordOccupe)
		{
			AfficherDiscord();
		}
	}

	private void AfficherDiscord(string? message = null, string couleur = "TextMuted")
	{
		// Rebuilt from nothing on each call, like the Shield block, so handlers on the old buttons
		// go with them.
		DiscordContenu.Children.Clear();
		if (_discord is null)
		{
			if (_discordInjoignable)
			{
				// État illisible : on le dit, et on propose de réessayer.
				DiscordContenu.Children.Add(Texte(Loc.T("moncompte.discord.injoignable"),
						"TextMuted", 12));
				var reessayer = BoutonDiscret(Loc.T("moncompte.discord.reessayer"));
				reessayer.Margin = new Thickness(-12, 6, 0, 0);
				reessayer.Click += async (_, _) =>
				{
					_discordInjoignable = false;
					AfficherDiscord();
					await RelireDiscordAsync();
				};
				DiscordContenu.Children.Add(reessayer);
				return;
			}
			DiscordContenu.Children.Add(Texte(Loc.T("moncompte.discord.chargement"),
					"TextMuted", 12));
			return;
		}

		var ligneMessage = Texte(message ?? string.Empty, couleur, 12, new Thickness(0, 8, 0, 0));
		ligneMessage.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;

		if (!_discord.Lie)
		{
			DiscordContenu.Children.Add(Texte(
					Loc.T("discord.lier.aide"), "TextMain", 12,
					new Thickness(0, 0, 0, 12)));
			var lier = new Button
			{
				Content = Loc.T("discord.lier"),
				Style = (Style)FindResource("PlayButton"),
				Height = 34, MinWidth = 160, Padding = new Thickness(16, 0, 16, 0),
				FontSize = 13, HorizontalAlignment = HorizontalAlignment.Left
			};
			// The consigne passed in is the text shown once the link page is open; it differs
			// between a first link and a change.
			lier.Click += async (_, _) => await LierAsync(lier, ligneMessage, Loc.T("discord.revenir"));
			DiscordContenu.Children.Add(lier);
			DiscordContenu.Children.Add(ligneMessage);
			return;
		}

		var etat = Texte(Loc.T("moncompte.discord.lie") + " ", "TextMuted", 13);
		// The name is appended as a separate bold, larger Run in the same TextBlock.
		etat.Inlines.Add(new Run(_discord.NomDiscord ?? "Discord")
		{
			Foreground = (Brush)FindResource("TextStrong"),
			FontWeight = FontWeights.SemiBold,
			FontSize = 15
		});
		DiscordContenu.Children.Add(etat);
		DiscordContenu.Children.Add(Texte(
				Loc.T("moncompte.discord.lie.aide"),
				"TextMuted", 12, new Thickness(0, 4, 0, 10)));

		var lignes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-12, 0, 0, 0) };
		var changer = BoutonDiscret(Loc.T("moncompte.discord.changer"));
		changer.Click += async (_, _) => await LierAsync(changer, ligneMessage, Loc.T("moncompte.discord.changer.aide"));
		var delier = BoutonDiscret(Loc.T("moncompte.discord.delier"));
		delier.Foreground = (Brush)FindResource("Danger");
		delier.Click += (_, _) => DemanderLaDeliaison();
		lignes.Children.Add(changer);
		lignes.Children.Add(delier);
		DiscordContenu.Children.Add(lignes);
		DiscordContenu.Children.Add(ligneMessage);
	}

	private async Task LierAsync(Button bouton, TextBlock ligneMessage, string consigne)
	{
		if (_discordOccupe)
		{
			return;
		}
		_discordOccupe = true;
		bouton.IsEnabled = false;
		ligneMessage.Visibility = Visibility.Visible;
		ligneMessage.Foreground = (Brush)FindResource("TextMuted");
		ligneMessage.Text = Loc.T("discord.ouverture");
		try
		{
			var lien = App.IsPreview
					? new LienDiscord { Disponible = true, Url = "https://discord.com/oauth2/authorize" }
					: _earn is null ? null : await _earn.DemanderLeLienDiscordAsync(default);
			// A link is used only when it is available and its Url is non-empty. Any other reply,
			// or a missing service, shows the unavailable text.
			if (lien is not null && lien.Disponible && lien.Url is { Length: > 0 } url)
			{
				// Preview mode opens nothing but still waits for the return.
				if (!App.IsPreview)
				{
					_ouvrirUrl?.Invoke(url);
				}
				// From here on, the reread happens on the next window activation, not now.
				_attenteRetourDiscord = true;
				ligneMessage.Text = consigne;
				return;
			}
			ligneMessage.Foreground = (Brush)FindResource("Danger");
			ligneMessage.Text = Loc.T("discord.indisponible");
		}
		finally
		{
			bouton.IsEnabled = true;
			_discordOccupe = false;
		}
	}

	private void DemanderLaDeliaison()
	{
		var lie = _discord;
		// Only acts for a linked account, and is refused while another Discord request runs.
		if (lie is null || !lie.Lie || _discordOccupe)
		{
			return;
		}
		DiscordContenu.Children.Clear();
		DiscordContenu.Children.Add(Texte(
				Loc.F("moncompte.discord.delier.question", lie.NomDiscord ?? "Discord"),
				"TextMain", 13, new Thickness(0, 0, 0, 10)));

		var message = Texte(string.Empty, "Danger", 12, new Thickness(0, 8, 0, 0));
		message.Visibility = Visibility.Collapsed;

		var ligne = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-12, 0, 0, 0) };
		var confirmer = BoutonDiscret(Loc.T("moncompte.discord.delier.confirmer"));
		confirmer.Foreground = (Brush)FindResource("Danger");
		var annuler = BoutonDiscret(Loc.T("moncompte.discord.annuler"));
		annuler.Click += (_, _) => AfficherDiscord();
		confirmer.Click += async (_, _) =>
		{
			_discordOccupe = true;
			confirmer.IsEnabled = false;
			annuler.IsEnabled = false;
			try
			{
				// In preview mode the unlink always succeeds; without the service it fails.
				var fait = App.IsPreview || (_earn is not null && await _earn.DelierDiscordAsync(default));
				if (!fait)
				{
					message.Text = Loc.T("moncompte.discord.delier.echec");
					message.Visibility = Visibility.Visible;
					return;
				}
				// The local state is rebuilt as unlinked, carrying over Gains and Serveurs from
				// the previous state. It is raised without a reread.
				_discord = new DiscordState { Lie = false, NomDiscord = null, Gains = lie.Gains, Serveurs = lie.Serveurs };
				_attenteRetourDiscord = false;
				DiscordChange?.Invoke(this, _discord);
			}
			finally
			{
				confirmer.IsEnabled = true;
				annuler.IsEnabled = true;
				_discordOccupe = false;
			}
			AfficherDiscord(Loc.T("moncompte.discord.delie"));
			// Délier le Discord peut changer l'état du Bouclier : on le relit.
			await RelireLeBouclierAsync();
		};
		ligne.Children.Add(confirmer);
		ligne.Children.Add(annuler);
		DiscordContenu.Children.Add(ligne);
		DiscordContenu.Children.Add(message);
	}

	/// <summary>
	/// Enter walks the three password fields in order and submits from the last one; any other
	/// sender also submits.
	/// </summary>
	private async void Secret_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter)
		{
			return;
		}
		e.Handled = true;
		if (sender == ActuelBox)
		{
			NouveauBox.Focus();
		}
		else if (sender == NouveauBox)
		{
			ConfirmationBox.Focus();
		}
		else
		{
			await ChangerLeMotDePasseAsync();
		}
	}

	private async void MotDePasse_Click(object sender, RoutedEventArgs e)
		=> await ChangerLeMotDePasseAsync();

	private async Task ChangerLeMotDePasseAsync()
	{
		// The disabled button doubles as the in-progress guard, so Enter and a click cannot submit
		// twice.
		if (!MotDePasseBouton.IsEnabled)
		{
			return;
		}
		// Premier contrôle local ; le site refait le sien.
		var actuel = ActuelBox.Password;
		var nouveau = NouveauBox.Password;
		var confirmation = ConfirmationBox.Password;
		// Checks run in the order empty, mismatch, rules, same as current, and stop at the first
		// failure; only a mismatch clears the confirmation field.
		if (actuel.Length == 0 || nouveau.Length == 0 || confirmation.Length == 0)
		{
			Erreur("moncompte.mdp.erreur.vide");
			return;
		}
		if (nouveau != confirmation)
		{
			Erreur("moncompte.mdp.erreur.confirmation");
			ConfirmationBox.Clear();
			ConfirmationBox.Focus();
			return;
		}
		// The rules are 8 to 49 characters, at least three distinct characters, and not equal to
		// the pseudonym ignoring case. For example, aaaaaaab has 8 characters but only two
		// distinct ones and is refused, abcabcab passes, and a 50-character password is refused.
		if (nouveau.Length is < 8 or > 49 || nouveau.Distinct().Count() < 3
				// Le mot de passe ne peut pas être le pseudonyme.
				|| string.Equals(nouveau, PseudoText.Text, StringComparison.OrdinalIgnoreCase))
		{
			Erreur("moncompte.mdp.erreur.regles");
			return;
		}
		if (nouveau == actuel)
		{
			Erreur("moncompte.mdp.erreur.identique");
			return;
		}

		MotDePasseBouton.IsEnabled = false;
		MotDePasseBouton.Content = Loc.T("moncompte.mdp.encours");
		MotDePasseMessage.Text = string.Empty;
		try
		{
			ResultatMotDePasse resultat;
			if (App.IsPreview)
			{
				// The preview pauses half a second to show the in-progress label, then reports
				// success.
				await Task.Delay(500);
				resultat = ResultatMotDePasse.Change;
			}
			else
			{
				// Without a session the change counts as a failure and shows the generic error.
				resultat = _session is null ? ResultatMotDePasse.Echec
						: await _session.ChangerLeMotDePasseAsync(actuel, nouveau, default);
			}

			// The fields are cleared whatever the result, so a rejected current password must be
			// typed again.
			ViderLesSecrets();
			switch (resultat)
			{
				case ResultatMotDePasse.Change:
					MotDePasseMessage.Foreground = (Brush)FindResource("Success");
					MotDePasseMessage.Text = Loc.T("moncompte.mdp.reussi");
					break;
				case ResultatMotDePasse.ActuelIncorrect:
					Erreur("moncompte.mdp.erreur.actuel");
					ActuelBox.Focus();
					break;
				case ResultatMotDePasse.TropDeTentatives:
					Erreur("moncompte.mdp.erreur.trop");
					break;
				case ResultatMotDePasse.Regles:
					Erreur("moncompte.mdp.erreur.regles");
					break;
				case ResultatMotDePasse.Identique:
					Erreur("moncompte.mdp.erreur.identique");
					break;
				case ResultatMotDePasse.Indisponible:
					Erreur("moncompte.mdp.erreur.indisponible");
					break;
				// Echec and any other result fall back to the generic failure text.
				default:
					Erreur("moncompte.mdp.erreur.echec");
					break;
			}
		}
		finally
		{
			MotDePasseBouton.IsEnabled = true;
			MotDePasseBouton.Content = Loc.T("moncompte.mdp.bouton");
		}
	}

	private void Erreur(string cle)
	{
		MotDePasseMessage.Foreground = (Brush)FindResource("Danger");
		MotDePasseMessage.Text = Loc.T(cle);
	}

	private void ViderLesSecrets()
	{
		ActuelBox.Clear();
		NouveauBox.Clear();
		ConfirmationBox.Clear();
	}

	/// <summary>
	/// Builds a wrapping TextBlock whose colour is a resource key. LineHeight is the size times
	/// 1.45, rounded, so 12 gives 17, 13 gives 19 and 11 gives 16.
	/// </summary>
	private TextBlock Texte(string texte, string couleur, double taille,
		Thickness marge = default) => new()
		{
			Text = texte,
			Foreground = (Brush)FindResource(couleur),
			FontSize = taille,
			TextWrapping = TextWrapping.Wrap,
			LineHeight = Math.Round(taille * 1.45),
			Margin = marge
		};

	/// <summary>
	/// Builds a GhostButton; callers set the margin, colour and click handler themselves.
	/// </summary>
	private Button BoutonDiscret(string texte) => new()
	{
		Content = texte,
		Style = (Style)FindResource("GhostButton"),
		Height = 32,
		FontSize = 13
	};
}
