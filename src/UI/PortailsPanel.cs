using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// La carte des trois portails du Chemin des Mondes (J39). Sur l'accueil
/// et le flanc du classement, là où vivaient l'assistance, les idéalistes
/// récents et le salon des câblés.
///
/// L'état n'est pas tiré à chaque ouverture de l'accueil : la minuterie
/// ne court que lorsque le panneau et la fenêtre sont visibles, sur le
/// serveur affiché, toutes les minutes. On relit aussi au retour, on ne
/// sonde pas dans le vide.
/// </summary>
public partial class PortailsPanel : UserControl
{
    // Les portails bougent lentement : une minute suffit, et quand le channel
    // n'est pas atteignable le signal doit être là depuis plus longtemps
    // avant de le dire à WPF.
    private static readonly TimeSpan Rythme = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan RythmeDeDepart = TimeSpan.FromSeconds(10);
    private const int EchecsAvantDeLeDire = 2;

    private readonly DispatcherTimer _minuterie = new();
    private bool _demande, _dejaAffiche;
    private Window? _fenetre;
    private PortailsService? _service;
    private Func<ushort?>? _serveur;
    private DateTime _derniereLecture = DateTime.MinValue;
    private int _echecs;
    private bool _lectureEnCours;

    public PortailsPanel()
    {
        InitializeComponent();
        // Polling starts at ten seconds and moves to one minute only after the first usable state.
        _minuterie.Interval = RythmeDeDepart;
        _minuterie.Tick += async (_, _) => await RelireAsync();
        IsVisibleChanged += (_, _) => { _ = ReprendreAsync(); };
        Loaded += (_, _) =>
        {
            var fenetre = Window.GetWindow(this);
            // Loaded can fire again after the panel is reparented, so StateChanged is subscribed
            // once per window.
            if (fenetre is not null && !ReferenceEquals(fenetre, _fenetre))
            {
                _fenetre = fenetre;
                fenetre.StateChanged += (_, _) => { _ = ReprendreAsync(); };
            }
        };
    }

    /// <summary>Le service d'état, le serveur courant, et la façon de rouvrir un
    /// équipement (les sprites passent par le même décodeur que le reste).</summary>
    public void Configurer(PortailsService service, Func<ushort?> serveur,
        Func<string, System.Threading.CancellationToken, Task<ImageSource?>> sprites,
        Func<string, ImageSource?> spritesDuCache)
    {
        _service = service;
        _serveur = serveur;
        foreach (var carte in new[] { Portail1, Portail2, Portail3 })
            carte.Configurer(sprites, spritesDuCache);
    }

    /// <summary>L'accueil ouvre ses modes, ou revient sur l'accueil : on lit
    /// et on écoute. Appelé par l'hôte — la visibilité d'un panneau ne dit pas,
    /// à elle seule, s'il se montre.</summary>
    public async Task AfficherAsync()
    {
        _demande = true;
        await ReprendreAsync();
    }

    /// <summary>Le pied de l'accueil a quitté l'affiche : on se tait.</summary>
    public void Masquer()
    {
        _demande = false;
        _minuterie.Stop();
        // Clearing the last read time makes the next AfficherAsync read straight away instead of
        // waiting up to a minute.
        _derniereLecture = DateTime.MinValue;
    }

    private async Task ReprendreAsync()
    {
        // With no window known yet, the panel counts as not minimised.
        var visible = _demande && IsVisible
            && (_fenetre is null || _fenetre.WindowState != WindowState.Minimized);
        if (!visible) { _minuterie.Stop(); return; }
        // A resume reads at once only if the last successful read is more than ten seconds old.
        if (!_minuterie.IsEnabled) _minuterie.Start();
        // Le délai se refait quand on reprend : un retour après cinq minutes
        // ne doit pas se donner l'air d'une lecture récente.
        if (DateTime.UtcNow - _derniereLecture > TimeSpan.FromSeconds(10))
            await RelireAsync();
    }

    /// <summary>Le texte d'en-tête est posé pendant que le panneau est caché :
    /// on relit pour reprendre dans la langue tout de suite, au lieu d'attendre
    /// le rythme d'une minute (qui ne s'applique pas aux premières
    /// lectures). L'appel des langues (Hôte) passe ici — pas par Poser, qui ne
    /// prend que l'état déjà lu.</summary>
    public async Task RetraduireAsync()
    {
        if (_demande) await RelireAsync();
    }

    /// <summary>L'état est déjà là : on l'affiche, sans lire.</summary>
    public void Poser(EtatDesPortails etat) => Afficher(etat);

    private async Task RelireAsync()
    {
        // A timer tick and a resume can both reach this point. The flag drops any read that starts
        // while another is still awaiting, and the finally block clears it even when GetAsync
        // throws.
        if (_service is null || App.IsPreview || _lectureEnCours) return;
        _lectureEnCours = true;
        try
        {
            var etat = await _service.GetAsync(_serveur?.Invoke());
            Afficher(etat);
        }
        finally
        {
            _lectureEnCours = false;
        }
    }

    private void Afficher(EtatDesPortails etat)
    {
        // Pas d'état possible (première lecture ratée, channel en panne) :
        // les cartes d'avant restent où elles sont.
        if (etat is null || !etat.Disponible || etat.Portails is not { Count: > 0 } portails)
        {
            // The unavailable notice appears only before any state has been shown, and only after
            // two failed reads in a row. Once cards are shown, later failures leave them in place
            // without a notice.
            if (!_dejaAffiche && ++_echecs >= EchecsAvantDeLeDire)
            {
                Indisponible.Text = Loc.T("portails.indisponible");
                Indisponible.Visibility = Visibility.Visible;
            }
            return;
        }

        // Disponible est le signal du port d'état du Chemin, pas de l'intérieur :
        // une réponse sans aucun portail n'est pas une image, c'est rien à montrer.
        _derniereLecture = DateTime.UtcNow;
        _echecs = 0;
        // Un état valable ramène le rythme de croisière, où qu'il ait été pris.
        _minuterie.Interval = Rythme;
        Indisponible.Visibility = Visibility.Collapsed;
        var cartes = new[] { Portail1, Portail2, Portail3 };
        // Only the first three portals are shown. For example, with two portals, cards 1 and 2 are
        // filled and card 3 is collapsed.
        for (var i = 0; i < cartes.Length; i++)
        {
            if (i < portails.Count)
            {
                cartes[i].Visibility = Visibility.Visible;
                cartes[i].Poser(portails[i]);
            }
            else
            {
                cartes[i].Visibility = Visibility.Collapsed;
            }
        }
        _dejaAffiche = true;
    }
}
