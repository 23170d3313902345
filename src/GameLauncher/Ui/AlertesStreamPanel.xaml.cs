/*
 * Shows each stream alert's settings and passes every user edit to the ReglageurEcran, which holds
 * the shared state. The constructor builds the rows with no values. Configurer must then give it
 * the reglageur and the service. ShowAsync loads the state and shows it. Poser writes the state
 * into the controls and raises _pose while it does, so the controls' own change handlers send
 * nothing back. The reglageur's Change event calls Poser again, and Retraduire rebuilds the rows
 * in the current language before filling them again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Les alertes de l'écran de stream : pour chacune, montrée ou non, son son et son volume ; la durée à
/// l'écran, l'écoute du son ici et l'essai sur le stream. Chaque retouche passe par le réglageur.
/// </summary>
public partial class AlertesStreamPanel : UserControl
{
    /// <summary>Les alertes venues de Kick, puis celles du prochain cadeau.</summary>
    private static readonly string[] AlertesKick = ["follow", "sub", "offerts", "kicks"];
    private static readonly string[] AlertesPalier = ["monte", "debloque"];

    private ReglageurEcran? _reglageur;
    private EcranStreamService? _service;
    private readonly MediaPlayer _lecteur = new();
    /// <summary>
    /// One entry for each row built by Remplir, holding the controls that Poser fills. It is
    /// cleared only in PoserLesTextes, so it always matches the rows on screen.
    /// </summary>
    private readonly List<(string Type, CheckBox Actif, ComboBox Son, Slider Volume)> _lignes = [];

    /// <summary>Vrai pendant que <c>Poser</c> écrit l'état : les contrôles ne renvoient rien.</summary>
    private bool _pose;

    public AlertesStreamPanel()
    {
        InitializeComponent();
        Duree.ValueChanged += (_, _) =>
        {
            // The label is updated even while Poser runs, but Modifier drops the edit then.
            DureeValeur.Text = Loc.F("alertes.duree.valeur", (int)Duree.Value);
            Modifier(r => r.DureeAlerte = (int)Duree.Value);
        };
        PoserLesTextes();
    }

    public void Configurer(ReglageurEcran reglageur, EcranStreamService service)
    {
        _reglageur = reglageur;
        _service = service;
        // Both handlers touch controls, so Dispatcher.Invoke runs them on this control's UI
        // thread, whatever thread raised the event.
        reglageur.Change += () => Dispatcher.Invoke(Poser);
        reglageur.Erreur += cle => Dispatcher.Invoke(() => MontrerErreur(cle));
    }

    /// <summary>Charge les réglages de l'écran, puis les montre.</summary>
    public async Task ShowAsync()
    {
        if (_reglageur is null) return;
        // An error shows only when the load fails and no earlier state exists. If the load fails
        // but an old state is still held, that state is shown with no message.
        if (!await _reglageur.ChargerAsync() && _reglageur.Etat is null) MontrerErreur("ecran.err.reseau");
        Poser();
    }

    public void Retraduire()
    {
        PoserLesTextes();
        Poser();
    }

    private void Poser()
    {
        // Does nothing until a state with settings has been loaded.
        if (_reglageur?.Etat?.Reglages is not { } r) return;
        // Setting IsChecked, SelectedValue and Value below raises the rows' change handlers. _pose
        // makes Modifier ignore them, so showing the state does not echo it back as an edit.
        _pose = true;
        try
        {
            foreach (var (type, actif, son, volume) in _lignes)
            {
                var alerte = r.Alerte(type);
                actif.IsChecked = alerte.Actif;
                son.SelectedValue = alerte.Son;
                volume.Value = alerte.Volume;
            }
            Duree.Value = r.DureeAlerte;
            DureeValeur.Text = Loc.F("alertes.duree.valeur", r.DureeAlerte);
        }
        finally
        {
            _pose = false;
        }
    }

    private void Modifier(Action<ReglagesEcran> retouche)
    {
        // This is the only path from the controls to the reglageur.
        if (!_pose) _reglageur?.Modifier(retouche);
    }

    /// <summary>Les titres et les lignes, rebâtis dans la langue courante.</summary>
    private void PoserLesTextes()
    {
        TitreKick.Text = Loc.T("alertes.kick");
        EcranStreamPanel.Aide(TitreKick, "alertes.kick.aide");
        TitrePalier.Text = Loc.T("alertes.palier");
        EcranStreamPanel.Aide(TitrePalier, "alertes.palier.aide");
        TitreDuree.Text = Loc.T("alertes.duree");
        EcranStreamPanel.Aide(TitreDuree, "alertes.duree.aide");
        // The rows are rebuilt, so the old tuples are dropped here. The caller must run Poser
        // after this, or the new controls stay empty.
        _lignes.Clear();
        Remplir(ListeKick, AlertesKick);
        Remplir(ListePalier, AlertesPalier);
    }

    /// <summary>Une ligne par alerte : montrée, son, écoute, volume, essai.</summary>
    private void Remplir(Panel liste, string[] types)
    {
        liste.Children.Clear();
        // One shared list for every combo box in this panel. Key is the sound id and Value is the
        // translated label. An entry with id 0 is placed first and means no sound.
        var sons = SonsEcran.Liste.Select(s => new KeyValuePair<int, string>(s, Loc.T("son." + s))).Prepend(new(0, Loc.T("alertes.sans"))).ToList();
        foreach (var type in types)
        {
            var ligne = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };

            var actif = new CheckBox { Content = Loc.T("alertes." + type), Width = 200, VerticalAlignment = VerticalAlignment.Center };
            actif.SetResourceReference(StyleProperty, "EcranInterrupteur");
            EcranStreamPanel.Aide(actif, "alertes.actif");
            // Click is raised only by the user, not when Poser sets IsChecked.
            actif.Click += (_, _) => Modifier(r => r.Alerte(type).Actif = actif.IsChecked == true);
            ligne.Children.Add(actif);

            var son = new ComboBox { Width = 170, ItemsSource = sons, DisplayMemberPath = "Value", SelectedValuePath = "Key" };
            EcranStreamPanel.Aide(son, "alertes.son");
            son.SelectionChanged += (_, _) =>
            {
                // When the selection is cleared, SelectedValue is not an int and nothing is sent.
                if (son.SelectedValue is int id) Modifier(r => r.Alerte(type).Son = id);
            };
            ligne.Children.Add(son);

            var volume = new Slider { Width = 120, Minimum = 0, Maximum = 100, TickFrequency = 1, IsSnapToTickEnabled = true,
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            EcranStreamPanel.Aide(volume, "alertes.volume");
            volume.ValueChanged += (_, _) => Modifier(r => r.Alerte(type).Volume = (int)volume.Value);

            var ecouter = new Button { Content = Loc.T("alertes.ecouter"), Margin = new Thickness(6, 0, 0, 0) };
            // Plays the sound chosen now and the slider's current value. With no selection it
            // passes 0, which Ecouter ignores.
            ecouter.Click += (_, _) => Ecouter(son.SelectedValue as int? ?? 0, volume.Value);
            // The listen button is added before the slider, so the row reads: box, sound, listen,
            // volume, test.
            ligne.Children.Add(ecouter);
            ligne.Children.Add(volume);

            var tester = new Button { Content = Loc.T("alertes.tester"), Margin = new Thickness(12, 0, 0, 0) };
            EcranStreamPanel.Aide(tester, "alertes.tester.aide");
            tester.Click += async (_, _) => await TesterAsync(type, tester);
            ligne.Children.Add(tester);

            liste.Children.Add(ligne);
            _lignes.Add((type, actif, son, volume));
        }
    }

    /// <summary>Joue ici le son choisi, tel qu'il est servi au stream, au volume réglé.</summary>
    private void Ecouter(int son, double volume)
    {
        // Nothing plays for id 0 or when the service gives no address for the sound.
        if (son == 0 || _service?.AdresseDuSon(son) is not { } adresse) return;
        _lecteur.Open(adresse);
        // MediaPlayer volume runs from 0 to 1, so a slider value of 75 becomes 0.75.
        _lecteur.Volume = volume / 100;
        _lecteur.Play();
    }

    /// <summary>Montre l'alerte sur le stream ; le bouton reste grisé trois secondes.</summary>
    private async Task TesterAsync(string type, Button bouton)
    {
        if (_reglageur is null) return;
        bouton.IsEnabled = false;
        try
        {
            // A null key from the test hides the error. The three-second wait starts only after
            // the test answers.
            MontrerErreur(await _reglageur.TesterAsync(type));
            await Task.Delay(TimeSpan.FromSeconds(3));
        }
        finally
        {
            // Runs even if the test throws, so the button never stays disabled.
            bouton.IsEnabled = true;
        }
    }

    private void MontrerErreur(string? cle)
    {
        Erreur.Text = cle is null ? string.Empty : Loc.T(cle);
        Erreur.Visibility = cle is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
