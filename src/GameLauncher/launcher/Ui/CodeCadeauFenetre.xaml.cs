/*
 * Lets the player submit a gift code to a server and shows either a localized error or the reward
 * won. Configurer must run first to supply the service, a function giving an optional server
 * number and an image loader, since validation does nothing without the service. Ouvrir resets the
 * entry view, and the button or the Enter key sends the trimmed code. The returned status is
 * turned into a message, or into MontrerAsync, which swaps the entry panel for the reward panel. A
 * shared flag keeps a second submission from starting while one is pending.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui
{
    /// <summary>
    /// Le code-cadeau, dans le lanceur : le joueur en colle un, le serveur le valide
    /// et renvoie ce qu'il a gagné. Rien de local n'est écrit : l'écran n'a besoin
    /// que du serveur.
    /// </summary>
    public partial class CodeCadeauFenetre : UserControl
    {
        private EarnService? _service;
        private Func<ushort?>? _serveur;
        private Func<string, CancellationToken, Task<ImageSource?>>? _images;

        /// <summary>
        /// Set while a request is pending so that a repeated click or Enter press is ignored
        /// instead of sending the code twice.
        /// </summary>
        private bool _envoi;

        public CodeCadeauFenetre()
        {
            InitializeComponent();
            // Starts hidden; only Ouvrir makes it visible.
            Visibility = Visibility.Collapsed;
        }

        public void Configurer(EarnService service, Func<ushort?> serveur,
                               Func<string, CancellationToken, Task<ImageSource?>> images)
        {
            _service = service;
            _serveur = serveur;
            _images = images;
        }

        public void Ouvrir()
        {
            CodeTexte.Text = string.Empty;
            Erreur.Visibility = Visibility.Collapsed;
            Saisie.Visibility = Visibility.Visible;
            Obtenu.Visibility = Visibility.Collapsed;
            ValiderBouton.IsEnabled = true;
            Visibility = Visibility.Visible;
            // Focus is queued at Input priority so that it runs after this change of visibility
            // has been processed.
            Dispatcher.BeginInvoke(() => CodeTexte.Focus(),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        public void Fermer() => Visibility = Visibility.Collapsed;

        /// <summary>Aperçu de maquette : montre ce qu'un joueur voit quand un code lui rapporte.</summary>
        public Task MontrerEnMaquetteAsync()
            => MontrerAsync(new CodeCadeauRecompense
            {
                Nom = Marque.Actuelle.Montant(500, null),
                Monnaie = 500,
            });

        /// <summary>
        /// The logic lives in ValiderAsync so that the Enter key can reuse it.
        /// </summary>
        private async void Valider_Click(object sender, RoutedEventArgs e) => await ValiderAsync();

        private async Task ValiderAsync()
        {
            // Without a service, Configurer has not run yet.
            if (_service is null || _envoi)
            {
                return;
            }
            var code = CodeTexte.Text.Trim();
            if (code.Length == 0)
            {
                Dire("codecadeau.err.vide");
                return;
            }

            _envoi = true;
            ValiderBouton.IsEnabled = false;
            Erreur.Visibility = Visibility.Collapsed;
            try
            {
                // A null result is read as the server being unreachable, not as a rejected code.
                var resultat = await _service.UtiliserCodeCadeauAsync(code, _serveur?.Invoke(), Loc.Code);
                if (resultat is null)
                {
                    Dire("codecadeau.err.injoignable");
                }
                else if (resultat.Statut == "Success" && resultat.Recompense is { } recompense)
                {
                    // A Success status without a reward falls through to the last branch.
                    await MontrerAsync(recompense);
                }
                else if (resultat.Statut == "AlreadyUsed")
                {
                    Dire("codecadeau.err.deja");
                }
                else
                {
                    // Any text from the server replaces the generic invalid-code key.
                    Dire(string.IsNullOrWhiteSpace(resultat.Message)
                        ? "codecadeau.err.invalide"
                        : resultat.Message);
                }
            }
            finally
            {
                // Runs even if the service throws, so the button never stays disabled.
                _envoi = false;
                ValiderBouton.IsEnabled = true;
            }
        }

        private void Dire(string cle)
        {
            Erreur.Text = Loc.T(cle);
            Erreur.Visibility = Visibility.Visible;
        }

        private async Task MontrerAsync(CodeCadeauRecompense recompense)
        {
            Saisie.Visibility = Visibility.Collapsed;
            Obtenu.Visibility = Visibility.Visible;
            // Cleared first so that an icon from an earlier reward does not pile up.
            ObtenuIcone.Children.Clear();

            // A currency amount wins: the name, quantity and image of an item are then ignored.
            if (recompense.Monnaie is { } rc)
            {
                ObtenuNom.Text = Loc.F("streamer.recompense.rc", Formats.Nombre(rc));
                ObtenuAide.Text = Loc.T("codecadeau.obtenu.rc");
                ObtenuIcone.Children.Add(PieceMonnaie.Creer(rc, 56));
                return;
            }

            // With a quantity of 3, the quantity key formats the count with the name; with 1 or
            // less, only the bare name shows.
            ObtenuNom.Text = recompense.Quantite > 1
                ? Loc.F("streamer.recompense.quantite", recompense.Quantite, recompense.Nom)
                : recompense.Nom;
            ObtenuAide.Text = Loc.T("codecadeau.obtenu.objet");
            // With no loader, or when the loader returns null, the icon area stays empty.
            var image = _images is null ? null : await _images(recompense.Image, CancellationToken.None);
            if (image is not null)
            {
                ObtenuIcone.Children.Add(new System.Windows.Controls.Image { Source = image, Width = 52, Height = 52 });
            }
        }

        private void CodeTexte_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The task is discarded, and _envoi still blocks an overlapping send.
                _ = ValiderAsync();
            }
            else if (e.Key == Key.Escape)
            {
                Fermer();
            }
        }

        private void Fermer_Click(object sender, RoutedEventArgs e) => Fermer();

        private void Voile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Fermer();

        /// <summary>
        /// Marks the click as handled so that it does not bubble up to the veil and close the box.
        /// </summary>
        private void Boite_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
    }
}
