using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// L'onglet « Écran » de la régie : l'écran que montre le stream, le décompte avant le
/// début, l'objectif, l'animation des déblocages, le tirage au sort et les raccourcis.
/// </summary>
public partial class RegieStreamPanel : System.Windows.Controls.UserControl
{
    /// <summary>Bat chaque seconde tant que l'onglet est visible : le décompte du tirage.</summary>
    private readonly DispatcherTimer _horloge = new() { Interval = TimeSpan.FromSeconds(1) };
    private ReglageurEcran? _reglageur;
    /// <summary>Le service du tirage au sort.</summary>
    private EcranStreamService? _service;
    private EarnService? _earn;
    private Func<EspaceStreamerState>? _espace;
    private Action? _relireLEspace;
    private TirageStream? _tirage;
    /// <summary>Le lot du gagnant, en monnaie. Zéro = pas de code à créer.</summary>
    private int _lot;
    /// <summary>
    /// In seconds. This matches the Duree120 button, which starts checked.
    /// </summary>
    private int _dureeTirage = 120;
    /// <summary>Le tirage dont on a créé le code : une fois par tirage, pas à chaque écho.</summary>
    private long _codeCreePour;
    /// <summary>Vrai pendant Poser : les champs qu'on remplit ne repartent pas au serveur.</summary>
    private bool _pose;
    private IReadOnlyList<string> _refuses = Array.Empty<string>();
    private IReadOnlyList<(string Ecran, string Action, Key Raccourci, string Controleur)> _compteurs =
        Array.Empty<(string Ecran, string Action, Key Raccourci, string Controleur)>();

    public RegieStreamPanel()
    {
        InitializeComponent();
        PoserLesTextes();
        _horloge.Tick += async (_, _) => await TicAsync();
        // L'horloge ne bat que quand l'onglet est visible.
        IsVisibleChanged += (_, _) => { if (IsVisible && !App.IsPreview) _horloge.Start(); else _horloge.Stop(); };
    }

    /// <summary>
    /// Branche la page sur le service et s'abonne : n'importe quel changement de l'état
    /// repasse par ici pour que le panneau s'accorde.
    /// </summary>
    public void Configurer(ReglageurEcran reglageur, EcranStreamService? service = null,
        EarnService? earn = null, Func<EspaceStreamerState>? espace = null,
        Action? relireLEspace = null)
    {
        _reglageur = reglageur;
        _service = service;
        _earn = earn;
        _espace = espace;
        _relireLEspace = relireLEspace;
        // Dispatcher.Invoke keeps control updates on the UI thread, whichever thread raises these
        // events. Each call to Configurer adds another pair of handlers.
        reglageur.Change += () => Dispatcher.Invoke(Poser);
        reglageur.Erreur += cle => Dispatcher.Invoke(() => MontrerErreur(cle));
    }

    /// <summary>
    /// À l'ouverture de l'onglet. Si le serveur ne répond pas et qu'aucun état n'est
    /// connu, le message dit pourquoi les boutons ne font rien.
    /// </summary>
    public async Task ShowAsync()
    {
        if (_reglageur == null) return;
        // The error shows only when loading failed and no earlier state is known. With a cached
        // state, a failed load stays silent.
        if (!await _reglageur.ChargerAsync() && _reglageur.Etat == null)
            MontrerErreur("ecran.err.reseau");
        await RelireLeTirageAsync();
    }

    /// <summary>Le contenu du panneau se pose en C#, donc ses textes avec : à reposer en
    /// changeant de langue.</summary>
    public void Retraduire()
    {
        PoserLesTextes();
        MontrerLesRaccourcis(_refuses, _compteurs);
        Poser();
    }

    /// <summary>Un raccourci a choisi un écran : le panneau le montre, avec l'erreur
    /// s'il y en a une.</summary>
    public async Task AfficherDepuisUnRaccourciAsync(string ecran)
    {
        if (_reglageur == null) return;
        // The state is loaded only if none is known yet. If that load fails, the shortcut is
        // silently ignored.
        if (_reglageur.Etat == null && !await _reglageur.ChargerAsync()) return;
        MontrerErreur(await _reglageur.AfficherAsync(ecran));
    }

    /// <summary>Liste les raccourcis globaux et ceux des compteurs ; les touches refusées
    /// sont pâlies et nommées sous la liste.</summary>
    public void MontrerLesRaccourcis(IReadOnlyList<string> refuses,
        IReadOnlyList<(string Ecran, string Action, Key Raccourci, string Controleur)>? compteurs = null)
    {
        _refuses = refuses;
        // A null list keeps the previous counters, so a later call with only refusals keeps them
        // listed.
        _compteurs = compteurs ?? _compteurs;
        ListeRaccourcis.Items.Clear();
        // For counters the second element is the controller rather than a screen. A refused entry
        // can therefore name either one.
        foreach (var (libelle, ecran, key) in RaccourcisGlobaux.ParDefaut
            .Select(r => (Libelle(r.Ecran), r.Ecran, r.Raccourci))
            .Concat(_compteurs.Select(c => (c.Ecran + " " + c.Action, c.Controleur, c.Raccourci))))
        {
            var ligne = new System.Windows.Controls.Grid { MinHeight = 32 };
            ligne.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = libelle,
                Style = (Style)FindResource("EcranLibelle"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var touches = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            foreach (var t in RaccourcisGlobaux.Touches(key))
                touches.Children.Add(new System.Windows.Controls.Border
                {
                    Style = (Style)FindResource("EcranTouche"),
                    Width = 38,
                    Opacity = refuses.Contains(ecran) ? 0.4 : 1,
                    Child = new System.Windows.Controls.TextBlock
                    {
                        Text = t,
                        FontSize = 11.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = (System.Windows.Media.Brush)FindResource("TextStrong"),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                });
            ligne.Children.Add(touches);
            ListeRaccourcis.Items.Add(ligne);
        }
        var occupes = refuses.Select(r =>
        {
            // If no counter matches, FirstOrDefault returns a default tuple with a null
            // Controleur, and the global label is used instead.
            var c = _compteurs.FirstOrDefault(c => c.Controleur == r);
            return c.Controleur is { Length: > 0 }
                ? c.Ecran + " " + c.Action
                : Libelle(r);
        });
        RaccourcisPris.Text = refuses.Count == 0
            ? ""
            : Loc.F("regie.raccourcis.pris", string.Join(", ", occupes));
        RaccourcisPris.Visibility = refuses.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Les touches sous les boutons d'écran
        ToucheBientot.Text = TouchesParDefaut("bientot");
        ToucheJeu.Text = TouchesParDefaut("jeu");
        TouchePause.Text = TouchesParDefaut("pause");
        ToucheFin.Text = TouchesParDefaut("fin");
    }

    /// <summary>
    /// Any name that is not one of the first three falls through to the label for "fin".
    /// </summary>
    private static string Libelle(string ecran) => ecran switch
    {
        "bientot" => Loc.T("regie.bientot"),
        "jeu" => Loc.T("regie.jeu"),
        "pause" => Loc.T("regie.pause"),
        _ => Loc.T("regie.fin"),
    };

    /// <summary>Les contrôles suivent l'état du serveur ; _pose empêche qu'ils ne le
    /// renvoient.</summary>
    private void Poser()
    {
        var etat = _reglageur?.Etat;
        if (etat == null) return;
        // _pose is reset in finally, because if it stayed true every later edit would stop
        // reaching the server.
        _pose = true;
        try
        {
            var r = etat.Reglages;
            foreach (var bouton in new[] { EcranBientot, EcranJeu, EcranPause, EcranFin })
                bouton.IsChecked = bouton.Tag as string == etat.Affiche;

            // Une heure posée, ou le champ en cours de saisie, l'emporte sur les minutes.
            var avecHeure = r.HeureBientot.Length > 0 || HeureBientot.IsKeyboardFocusWithin;
            foreach (var bouton in new[] { Minutes3, Minutes5, Minutes10 })
                bouton.IsChecked = !avecHeure && int.Parse((string)bouton.Tag!) == r.MinutesBientot;
            MinutesHeure.IsChecked = avecHeure;
            // The field also stays open when the user has opened it and typed something the server
            // does not hold yet.
            HeureBientot.Visibility = avecHeure || (HeureBientot.Visibility == Visibility.Visible && HeureBientot.Text.Length > 0)
                ? Visibility.Visible : Visibility.Collapsed;
            // Pendant la pose, HeureBientot_TextChanged ne renvoie rien au serveur.
            if (!HeureBientot.IsKeyboardFocusWithin && r.HeureBientot.Length > 0 && HeureBientot.Text != r.HeureBientot)
                HeureBientot.Text = r.HeureBientot;

            PauseWebcam.IsChecked = r.PauseCacheWebcam;

            // L'objectif et le prochain live : on ne touche pas au champ en cours de saisie.
            if (!Objectif.IsKeyboardFocusWithin && Objectif.Text != r.Objectif)
                Objectif.Text = r.Objectif;
            ObjectifVisible.IsChecked = r.ObjectifVisible;
            if (!ProchainLive.IsKeyboardFocusWithin && ProchainLive.Text != r.ProchainLive)
                ProchainLive.Text = r.ProchainLive;

            // L'animation des déblocages
            DeblocageCoffre.IsChecked = r.Deblocage == "coffre";
            DeblocageBanniere.IsChecked = r.Deblocage == "banniere";
            DeblocagePluie.IsChecked = r.Deblocage == "pluie";
        }
        finally
        {
            _pose = false;
        }
    }

    private async void Ecran_Click(object sender, RoutedEventArgs e)
    {
        if (_reglageur == null || sender is not ToggleButton { Tag: string ecran }) return;
        MontrerErreur(await _reglageur.AfficherAsync(ecran));
        // A ToggleButton flips itself on click, even when it is already checked. Poser puts the
        // checked state back to what the server shows.
        Poser();
    }

    /// <summary>Un choix de minutes efface l'heure fixe et replie son champ.</summary>
    private void Minutes_Click(object sender, RoutedEventArgs e)
    {
        if (!_pose && sender is ToggleButton { Tag: string minutes })
            _reglageur?.Modifier(r =>
            {
                r.MinutesBientot = int.Parse(minutes);
                r.HeureBientot = "";
            });
        HeureBientot.Visibility = Visibility.Collapsed;
        // This resyncs the toggles, which also undoes a click that would uncheck the current
        // minutes.
        Poser();
    }

    private void MinutesHeure_Click(object sender, RoutedEventArgs e)
    {
        HeureBientot.Visibility = Visibility.Visible;
        if (HeureBientot.Text.Length == 0)
            HeureBientot.Text = DateTime.Now.AddMinutes(15 - DateTime.Now.Minute % 15).ToString("HH:mm");
        // This is called directly because assigning Text only raises TextChanged when the text
        // differs. A time already in the field would otherwise never be sent. The handler never
        // reads its event args, so null is passed.
        HeureBientot_TextChanged(HeureBientot, null!);
        HeureBientot.Focus();
        HeureBientot.SelectAll();
        Poser();
    }

    /// <summary>
    /// Quatre chiffres tapés sans deux points se lisent comme une heure. Elle n'est
    /// reprise que valide.
    /// </summary>
    private void HeureBientot_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_pose || _reglageur?.Etat == null) return;
        var chiffres = new string(HeureBientot.Text.Where(char.IsDigit).ToArray());
        // Four digits, with or without a separator, become HH:mm: both "1430" and "14h30" give
        // "14:30". Any other input is sent as typed, trimmed.
        var heure = chiffres.Length == 4 ? chiffres[..2] + ":" + chiffres[2..] : HeureBientot.Text.Trim();
        // An unreadable time sends nothing, so the server keeps its previous value.
        if (ReglageurEcran.ProchaineHeure(heure, DateTime.Now) == null) return;
        // Sending only on a real change avoids echoing the server's own value back to it.
        if (heure != _reglageur.Etat.Reglages.HeureBientot)
            _reglageur.Modifier(r => r.HeureBientot = heure);
    }

    private void PauseWebcam_Click(object sender, RoutedEventArgs e)
    {
        if (!_pose) _reglageur?.Modifier(r => r.PauseCacheWebcam = PauseWebcam.IsChecked == true);
    }

    private void Objectif_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_pose && _reglageur?.Etat is { } etat && Objectif.Text != etat.Reglages.Objectif)
            _reglageur.Modifier(r => r.Objectif = Objectif.Text);
    }
    private void ObjectifVisible_Click(object sender, RoutedEventArgs e)
    {
        if (!_pose) _reglageur?.Modifier(r => r.ObjectifVisible = ObjectifVisible.IsChecked == true);
    }
    private void ProchainLive_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_pose && _reglageur?.Etat is { } etat && ProchainLive.Text != etat.Reglages.ProchainLive)
            _reglageur.Modifier(r => r.ProchainLive = ProchainLive.Text);
    }

    private void Deblocage_Click(object sender, RoutedEventArgs e)
    {
        if (!_pose && sender is ToggleButton { Tag: string animation })
            _reglageur?.Modifier(r => r.Deblocage = animation);
        // This resyncs so that exactly one animation stays checked, even after a click on the one
        // already selected.
        Poser();
    }

    private async void TesterDeblocage_Click(object sender, RoutedEventArgs e) =>
        await TesterAsync("debloque", TesterDeblocage);
    private async void TesterAnneau_Click(object sender, RoutedEventArgs e) =>
        await TesterAsync("monte", TesterAnneau);

    /// <summary>Joue un rendu de test sans toucher aux réglages ; le bouton reste grisé
    /// trois secondes.</summary>
    private async Task TesterAsync(string quoi, System.Windows.Controls.Button bouton)
    {
        if (_reglageur == null) return;
        bouton.IsEnabled = false;
        try
        {
            MontrerErreur(await _reglageur.TesterAsync(quoi));
            // The button stays disabled for three seconds after the result, error or not.
            await Task.Delay(TimeSpan.FromSeconds(3));
        }
        finally
        {
            bouton.IsEnabled = true;
        }
    }

    /// <summary>Chaque seconde le tirage se redessine ; une seconde sur deux, il est
    /// relu au serveur.</summary>
    private async Task TicAsync()
    {
        // Odd ticks only redraw from the cached draw, and even ticks fetch it again. The countdown
        // therefore moves every second while the server is asked every two seconds.
        if (++_tics % 2 == 0) await RelireLeTirageAsync();
        else PoserLeTirage();
    }
    private int _tics;

    /// <summary>Relit le tirage au serveur, puis le repose.</summary>
    private async Task RelireLeTirageAsync()
    {
        // Without a service, or in preview, only the local state is redrawn.
        if (_service == null || App.IsPreview) { PoserLeTirage(); return; }
        _tirage = await _service.TirageAsync();
        PoserLeTirage();
    }

    /// <summary>
    /// Les trois états du tirage : préparer (mot, lot, durée) — en cours (consigne,
    /// compte, derniers) — tiré (gagnant, ou personne, et le bouton pour créer le code).
    /// Le prochain écho du serveur corrige.
    /// </summary>
    private void PoserLeTirage()
    {
        var t = _tirage;
        // No draw means the setup panel is shown. Exactly one of the three panels is visible for
        // "ouvert", "tire" or "vide".
        TiragePreparer.Visibility = t == null ? Visibility.Visible : Visibility.Collapsed;
        TirageEnCours.Visibility = t is { Etat: "ouvert" } ? Visibility.Visible : Visibility.Collapsed;
        TirageTire.Visibility = t is { Etat: "tire" or "vide" } ? Visibility.Visible : Visibility.Collapsed;

        var reste = _espace?.Invoke()?.Semaine?.Reste;
        TirageReste.Text = reste is { } r ? Loc.F("tirage.reste", r.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo(Loc.Code))) : "";
        TirageReste.Visibility = reste == null ? Visibility.Collapsed : Visibility.Visible;
        // Un lot plus grand que le reste de la semaine est grisé.
        foreach (var b in new[] { Lot0, Lot100, Lot250, Lot500, Lot1000 })
        {
            var v = int.Parse((string)b.Tag!);
            // Zero and an unknown remainder always leave the lot enabled. With 300 left in the
            // week, 500 and 1000 are greyed out and 250 stays enabled.
            b.IsEnabled = v == 0 || reste == null || v <= reste.Value;
            b.IsChecked = v == _lot;
        }
        foreach (var b in new[] { Duree60, Duree120, Duree300 })
            b.IsChecked = int.Parse((string)b.Tag!) == _dureeTirage;

        if (t == null) return;
        if (t.Etat == "ouvert")
        {
            TirageConsigne.Text = Loc.F("tirage.consigne", t.Mot);
            TirageParticipants.Text = t.Participants == 1 ? Loc.T("tirage.participants.un") : Loc.F("tirage.participants", t.Participants);
            // The list is shown in reverse order, last entry first.
            TirageDerniers.Text = string.Join(", ", t.Derniers.AsEnumerable().Reverse());
            // The seconds left are rounded up and never go below zero. For example, 61.2 s left
            // gives 62, shown as "1:02". Once Fin has passed, the display holds at 0:00 until the
            // next server echo changes the state.
            var secs = Math.Max(0, (int)Math.Ceiling((t.Fin - DateTime.UtcNow).TotalSeconds));
            TirageCompte.Text = $"{secs / 60}:{secs % 60:00}";
            return;
        }
        TirageGagnantTitre.Text = t.Etat == "tire" ? Loc.T("tirage.gagnant") : Loc.T("tirage.titre");
        TirageGagnant.Text = t.Gagnant ?? Loc.T("tirage.personne");
        // The create button shows only for a won draw with a lot, and only until a code has been
        // made for that draw number.
        TirageCreerCode.Visibility = t.Etat == "tire" && t.Lot > 0 && _codeCreePour != t.Numero
            ? Visibility.Visible : Visibility.Collapsed;
        TirageCreerCode.Content = Loc.F("tirage.creer", t.Lot.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo(Loc.Code)));
        TirageRelancer.IsEnabled = t.Etat == "tire";
        // Le code créé reste affiché jusqu'au tirage suivant.
        if (_codeCreePour != t.Numero && TirageCode.Visibility == Visibility.Visible
            && TirageCode.Tag is long vu && vu != t.Numero) TirageCode.Visibility = Visibility.Collapsed;
    }

    private void Lot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { Tag: string lot }) _lot = int.Parse(lot);
        PoserLeTirage();
    }

    private void DureeTirage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { Tag: string duree }) _dureeTirage = int.Parse(duree);
        PoserLeTirage();
    }

    private async void TirageLancer_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null || App.IsPreview) return;
        TirageLancer.IsEnabled = false;
        try
        {
            MontrerErreur(await _service.LancerTirageAsync(TirageMot.Text.Trim(), _lot, _dureeTirage));
            // A new draw hides the code from the previous one.
            TirageCode.Visibility = Visibility.Collapsed;
            await RelireLeTirageAsync();
        }
        finally
        {
            TirageLancer.IsEnabled = true;
        }
    }

    private async void TirageTirer_Click(object sender, RoutedEventArgs e) => await ActionDuTirageAsync("tirer");

    private async void TirageRelancer_Click(object sender, RoutedEventArgs e)
    {
        // Restarting the draw hides the code before the next result.
        TirageCode.Visibility = Visibility.Collapsed;
        await ActionDuTirageAsync("relancer");
    }

    private async void TirageFermer_Click(object sender, RoutedEventArgs e) => await ActionDuTirageAsync("fermer");

    private async Task ActionDuTirageAsync(string action)
    {
        if (_service == null || App.IsPreview) return;
        MontrerErreur(await _service.ActionDuTirageAsync(action));
        await RelireLeTirageAsync();
    }

    /// <summary>
    /// Crée un code de monnaie du montant du lot pour le gagnant ; l'espace du streamer
    /// est relu ensuite.
    /// </summary>
    private async void TirageCreerCode_Click(object sender, RoutedEventArgs e)
    {
        // The pattern takes a snapshot of the draw. If the draw refreshes during the await, the
        // code still uses this lot, and this Numero is the one recorded.
        if (_earn == null || _tirage is not { Etat: "tire", Lot: > 0 } t || App.IsPreview) return;
        // The button stays disabled during the call so that a second click cannot create a second
        // code.
        TirageCreerCode.IsEnabled = false;
        try
        {
            var erreur = await _earn.CreerCodeMonnaieAsync(t.Lot);
            MontrerErreur(erreur);
            // On failure _codeCreePour is left unchanged, so the create button stays visible and
            // the action can be retried.
            if (erreur != null) return;
            _codeCreePour = t.Numero;
            TirageCode.Text = Loc.T("tirage.cree");
            TirageCode.Tag = t.Numero;
            TirageCode.Visibility = Visibility.Visible;
            _relireLEspace?.Invoke();
            PoserLeTirage();
        }
        finally
        {
            TirageCreerCode.IsEnabled = true;
        }
    }

    /// <summary>Pose un tirage fictif, ouvert ou tiré, sans serveur.</summary>
    public void MontrerUnTirageEnMaquette(bool tire)
    {
        // The lot is set to 500 so the matching button shows as checked in the mock.
        _lot = 500;
        _tirage = new TirageStream
        {
            Numero = 1, Mot = "orig", Lot = 500,
            Fin = DateTime.UtcNow.AddSeconds(42), Participants = 37,
            Derniers = ["Elwen", "Grobill", "Nalyss", "Kaelis"],
            Gagnant = tire ? "Kaelis" : null,
            Etat = tire ? "tire" : "ouvert"
        };
        PoserLeTirage();
    }

    private void MontrerErreur(string? cle)
    {
        Erreur.Text = cle == null ? string.Empty : Loc.T(cle);
        Erreur.Visibility = cle == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Les textes du panneau dans la langue courante. Les minutes et les durées
    /// viennent du Tag des boutons.</summary>
    private void PoserLesTextes()
    {
        foreach (var bouton in new[] { Minutes3, Minutes5, Minutes10 })
            bouton.Content = Loc.F("regie.minutes.valeur", (string)bouton.Tag!);
        EcranStreamPanel.Aide(AideEcran, "regie.ecran.aide");
        EcranStreamPanel.Aide(EcranBientot, "regie.bientot.aide");
        EcranStreamPanel.Aide(EcranJeu, "regie.jeu.aide");
        EcranStreamPanel.Aide(EcranPause, "regie.pause.aide");
        EcranStreamPanel.Aide(EcranFin, "regie.fin.aide");
        EcranStreamPanel.Aide(AideMinutes, "regie.minutes.aide");
        EcranStreamPanel.Aide(MinutesHeure, "regie.heure.aide");
        EcranStreamPanel.Aide(AidePauseWebcam, "regie.pause.webcam.aide");
        EcranStreamPanel.Aide(AideObjectif, "regie.objectif.aide");
        EcranStreamPanel.Aide(ObjectifVisible, "regie.objectif.afficher");
        EcranStreamPanel.Aide(AideProchain, "regie.prochain.aide");
        EcranStreamPanel.Aide(AideDeblocage, "regie.deblocage.aide");
        EcranStreamPanel.Aide(TesterDeblocage, "regie.tester.deblocage.aide");
        EcranStreamPanel.Aide(TesterAnneau, "regie.tester.anneau.aide");
        EcranStreamPanel.Aide(AideRaccourcis, "regie.raccourcis.aide");
        EcranStreamPanel.Aide(AideTirage, "tirage.aide");
        foreach (var bouton in new[] { Duree60, Duree120, Duree300 })
            bouton.Content = Loc.F("tirage.duree.valeur", int.Parse((string)bouton.Tag!) / 60);
    }

    /// <summary>Les touches du raccourci par défaut d'un écran, jointes par « + ».</summary>
    internal static string TouchesParDefaut(string ecran) =>
        string.Join(" + ", RaccourcisGlobaux.Touches(RaccourcisGlobaux.ParDefaut.First(r => r.Ecran == ecran).Raccourci));
}
