/*
 * Builds the step-by-step wallet tutorial that can replace the payment cards. Etapes and Phases
 * return a Bitcoin set of 4 steps in 2 phases when _moyen is "bitcoin", and otherwise a set of 11
 * steps in 4 phases. MontrerTuto shows or hides the panel, and PeindreLeTuto redraws it from
 * _etape and the current invoice: a frieze of clickable step dots grouped by phase, the
 * instruction with its optional block and note, footer buttons, and a visual made of a drawn
 * panel, the invoice QR code or bundled screenshots. Every control is rebuilt in code on each
 * repaint, so Aller, the frieze dots and the footer buttons only change _etape and repaint. Once
 * the invoice is being confirmed, a congratulation view replaces the steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GameLauncher.Core;


namespace GameLauncher.Ui;

public sealed partial class EcranPaiement : UserControl
{
    /// <summary>
    /// Store and wallet pages that tutorial buttons open through the host's OuvrirLien callback.
    /// </summary>
    private const string AppStore = "https://apps.apple.com/app/id1334702542";
    private const string GooglePlay = "https://play.google.com/store/apps/details?id=com.cakewallet.cake_wallet";
    private const string Coinbase = "https://www.coinbase.com";

    // Les captures du tutoriel sont servies en local avec le launcher, et lues une seule fois.
    private static readonly Dictionary<int, BitmapImage> CapturesLues = new();

    /// <summary>
    /// Loads a numbered screenshot from the application resources once and shares it across
    /// instances through the static cache.
    /// </summary>
    private static BitmapImage? Capture(int numero)
    {
        if (CapturesLues.TryGetValue(numero, out var lue)) return lue;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri($"pack://application:,,,/Ui/Assets/TutoMonero/{numero}.jpg", UriKind.Absolute);
            // OnLoad reads the file now, and Freeze makes the bitmap immutable so the cached
            // instance can be reused.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            CapturesLues[numero] = image;
            return image;
        }
        catch (Exception ex) { Log.Warn($"Paiement : capture {numero} du tuto illisible ({ex.Message})."); return null; }
    }

    /// <summary>
    /// Extra block shown under a step's text, built by Bloc.
    /// </summary>
    private enum BlocTuto { Aucun, Boutiques, Secours, Montant, Arrivee }

    /// <summary>
    /// Drawn panel used in place of screenshots, built by Panneau.
    /// </summary>
    private enum PanneauTuto { Aucun, SansAppli, Solde, Reseau }

    /// <summary>
    /// One tutorial step. Captures are screenshot numbers passed to Capture, Legendes match them by
    /// index, Scan puts the invoice QR before the captures, and Attention frames the note as a
    /// warning.
    /// </summary>
    private sealed record EtapeTuto(string Titre, string Texte, string? Note = null, bool Attention = false,
        int[]? Captures = null, string[]? Legendes = null, BlocTuto Bloc = BlocTuto.Aucun, string? Complement = null, bool Scan = false,
        PanneauTuto Panneau = PanneauTuto.Aucun);

    // Des étapes, pas des pages continues : une capture ou un panneau à la fois.
    private EtapeTuto[] Etapes(FactureCrypto facture) => Bitcoin ? new EtapeTuto[]
    {
        new(Loc.T("paiement.tuto.btc.e1.titre"), Loc.T("paiement.tuto.btc.e1.texte"), Loc.T("paiement.tuto.btc.e1.note"),
            Bloc: BlocTuto.Montant, Panneau: PanneauTuto.SansAppli),
        new(Loc.T("paiement.tuto.btc.e2.titre"), Loc.F("paiement.tuto.btc.e2.texte", facture.RecevoirAuMoins), Loc.T("paiement.tuto.btc.e2.note"),
            Panneau: PanneauTuto.Solde),
        new(Loc.T("paiement.tuto.btc.e3.titre"), Loc.T("paiement.tuto.btc.e3.texte"), Loc.T("paiement.tuto.btc.e3.note"), Attention: true,
            Panneau: PanneauTuto.Reseau),
        new(Loc.T("paiement.tuto.btc.e4.titre"), Loc.T("paiement.tuto.btc.e4.texte"), Loc.T("paiement.tuto.btc.e4.note"), Scan: true),
    } : new EtapeTuto[]
    {
        new(Loc.T("paiement.tuto.e1.titre"), Loc.T("paiement.tuto.e1.texte"), Captures: new[] { 1 }, Bloc: BlocTuto.Boutiques),
        new(Loc.T("paiement.tuto.e2.titre"), Loc.T("paiement.tuto.e2.texte"), Bloc: BlocTuto.Secours, Complement: Loc.T("paiement.tuto.e2.secours")),
        new(Loc.T("paiement.tuto.e3.titre"), Loc.T("paiement.tuto.e3.texte"), Loc.T("paiement.tuto.e3.note"), Captures: new[] { 2 }),
        new(Loc.T("paiement.tuto.e4.titre"), Loc.T("paiement.tuto.e4.texte"), Loc.T("paiement.tuto.e4.note"), Captures: new[] { 3, 4 },
            Legendes: new[] { Loc.T("paiement.tuto.e4.l1"), Loc.T("paiement.tuto.e4.l2") }),
        new(Loc.T("paiement.tuto.e5.titre"), Loc.T("paiement.tuto.e5.texte"), Captures: new[] { 5, 6 },
            Legendes: new[] { Loc.T("paiement.tuto.e5.l1"), Loc.T("paiement.tuto.e5.l2") }),
        new(Loc.T("paiement.tuto.e6.titre"), Loc.T("paiement.tuto.e6.texte"), Loc.T("paiement.tuto.e6.note"), Bloc: BlocTuto.Montant),
        new(Loc.T("paiement.tuto.e7.titre"), Loc.T("paiement.tuto.e7.texte"), Loc.T("paiement.tuto.e7.note"), Attention: true, Captures: new[] { 7 }),
        new(Loc.T("paiement.tuto.e8.titre"), Loc.F("paiement.tuto.e8.texte", facture.RecevoirAuMoins), Loc.T("paiement.tuto.e8.note"), Captures: new[] { 8 }),
        new(Loc.T("paiement.tuto.e9.titre"), Loc.T("paiement.tuto.e9.texte"), Loc.T("paiement.tuto.e9.note"), Attention: true, Captures: new[] { 9 }),
        new(Loc.T("paiement.tuto.e10.titre"), Loc.T("paiement.tuto.e10.texte"), Bloc: BlocTuto.Arrivee, Complement: Loc.T("paiement.tuto.e10.arrivee")),
        new(Loc.T("paiement.tuto.e11.titre"), Loc.T("paiement.tuto.e11.texte"), Loc.T("paiement.tuto.e11.note"), Scan: true, Captures: new[] { 10, 11 },
            Legendes: new[] { Loc.T("paiement.tuto.e11.l1"), Loc.T("paiement.tuto.e11.l2") }),
    };

    /// <summary>
    /// The phase ranges must cover the step counts: 1–2 and 3–4 for Bitcoin's 4 steps, and 1–2,
    /// 3–7, 8–10 and 11 for the other 11. DerniereEtape repeats these totals.
    /// </summary>
    private PhaseTuto[] Phases() => Bitcoin ? new PhaseTuto[]
    {
        new(Loc.T("paiement.tuto.btc.phase.acheter"), 1, 2), new(Loc.T("paiement.tuto.phase.envoyer"), 3, 4),
    } : new PhaseTuto[]
    {
        new(Loc.T("paiement.tuto.phase.installer"), 1, 2), new(Loc.T("paiement.tuto.phase.commander"), 3, 7),
        new(Loc.T("paiement.tuto.phase.dfx"), 8, 10), new(Loc.T("paiement.tuto.phase.envoyer"), 11, 11),
    };

    /// <summary>Ouvre le tutoriel à l'étape donnée.</summary>
    public void OuvrirLeTuto(int etape)
    {
        // Out-of-range steps are clamped. Example: 0 opens step 1, and 20 opens step 11, or step 4
        // for Bitcoin.
        _etape = Math.Clamp(etape, 1, DerniereEtape);
        MontrerTuto(true);
    }

    private void MontrerTuto(bool ouvert)
    {
        // The tutorial opens only when an invoice exists, since every step reads it.
        _tutoOuvert = ouvert && _facture != null;
        // Each toggle starts with the floating code hidden.
        _codeVolant = false;
        Tuto.Visibility = _tutoOuvert ? Visibility.Visible : Visibility.Collapsed;
        Paiement.Visibility = _tutoOuvert ? Visibility.Collapsed : Visibility.Visible;
        CodeVolant.Visibility = Visibility.Collapsed;
        Loupe.Visibility = Visibility.Collapsed;
        // Repaints the header for the invoice's pack; PoserLEnTete switches to the tutorial header
        // when the tutorial is open.
        if (_pack is { } pack) PoserLEnTete(PackDe(_facture?.PackId) ?? pack);
        if (_tutoOuvert) PeindreLeTuto();
    }

    /// <summary>Le montant à régler et le compte à rebours vivent aussi dans l'en-tête du tutoriel.</summary>
    private void ActualiserLeTuto() { PoserLEnTeteDuTuto(); PeindreLeTuto(); }

    private void PoserLEnTeteDuTuto()
    {
        if (_facture is not { } facture) return;
        var pack = PackDe(facture.PackId) ?? _pack;
        var reste = facture.ExpireLe.ToUniversalTime() - DateTime.UtcNow;
        // While money is still awaited the subtitle shows the remaining amount and, before expiry,
        // the countdown, for example "·  0.0123 XMR  ·  04:09"; otherwise it shows the detected or
        // received state.
        var attend = facture.EnAttente || facture.Partielle;

        SurTitre.Text = Loc.T(Bitcoin ? "paiement.tuto.titre.bitcoin" : "paiement.tuto.titre").ToUpper(Formats.Culture);
        SousTitreMontant.Text = pack == null ? "" : PrixAffiche(pack);
        SousTitreMontant.Foreground = (Brush)FindResource("TextStrong"); SousTitrePiece.Visibility = Visibility.Collapsed;
        SousTitreTexte.Text = attend ? "·  " + EnMonnaie(facture.Reste) + (reste > TimeSpan.Zero ? "  ·  " + Duree(reste) : "")
            : "·  " + Loc.T(facture.EnConfirmation ? "paiement.etat.detecte" : "paiement.etat.recu");

        TexteGauche.Text = Loc.T("paiement.tuto.retour");
        IconeDroite.Text = "\uED14"; IconeDroite.FontFamily = new FontFamily("Segoe MDL2 Assets");
        TexteDroite.Text = Loc.T(_codeVolant ? "paiement.tuto.masquer.code" : "paiement.tuto.voir.code");
        // The floating code is allowed only while money is awaited and before the last step;
        // elsewhere it is forced off and its button disabled.
        var surPaiement = attend && _etape < DerniereEtape;
        BoutonDroite.IsEnabled = surPaiement;
        if (!surPaiement) _codeVolant = false;
        CodeVolant.Visibility = _codeVolant ? Visibility.Visible : Visibility.Collapsed;
        // The floating amount follows each tick, so a partial payment is reflected at once.
        MontantVolant.Text = EnMonnaie(facture.Reste);
    }

    /// <summary>
    /// Must equal the length of the array Etapes returns for the same method.
    /// </summary>
    private int DerniereEtape => Bitcoin ? 4 : 11;

    /// <summary>
    /// True while the invoice is being confirmed, which switches the tutorial to the congratulation
    /// view.
    /// </summary>
    private bool Bravo => _facture is { EnConfirmation: true };

    private void Aller(int numero)
    {
        // Clamped, so the previous button on step 1 or a jump past the end stays in range.
        _etape = Math.Clamp(numero, 1, DerniereEtape);
        _codeVolant = false;
        PoserLEnTeteDuTuto();
        PeindreLeTuto();
    }

    private void PeindreLeTuto()
    {
        if (!_tutoOuvert || _facture is not { } facture) return;
        var etapes = Etapes(facture);
        // Clamped again because the method may change while the tutorial is open. Example: step 9
        // becomes step 4 when the set switches to Bitcoin.
        _etape = Math.Clamp(_etape, 1, etapes.Length);
        var etape = etapes[_etape - 1];

        // sans visuel, la consigne se centre seule
        var centree = Bravo || (!etape.Scan && etape.Panneau == PanneauTuto.Aucun && (etape.Captures is not { Length: > 0 }));
        ColonneTexte.Width = new GridLength(centree ? 1 : 5, GridUnitType.Star);
        ColonneEcart.Width = new GridLength(centree ? 0 : 28);
        ColonneVisuel.Width = centree ? new GridLength(0) : new GridLength(7, GridUnitType.Star);
        VisuelTuto.Visibility = centree ? Visibility.Collapsed : Visibility.Visible;
        ColonneConsigne.MaxWidth = centree ? 560 : double.PositiveInfinity;
        // Hidden rather than Collapsed, so the body does not move up in the congratulation view.
        Frise.Visibility = Bravo ? Visibility.Hidden : Visibility.Visible;

        PoserLEnTeteDuTuto();
        PeindreLaFrise(etapes);
        PeindreLaConsigne(etapes.Length, etape, facture);
        PeindreLeVisuel(etape, facture);
    }

    private void PeindreLaFrise(EtapeTuto[] etapes)
    {
        // The frieze is rebuilt on every repaint, so dot colours and ticks always match _etape.
        Frise.Children.Clear();
        var phases = Phases();
        for (var p = 0; p < phases.Length; p++)
        {
            var phase = phases[p];
            // The phase containing the current step gets a highlighted label.
            var encours = _etape >= phase.De && _etape <= phase.A;
            var libelle = new TextBlock
            {
                Text = phase.Nom.ToUpper(Formats.Culture), FontSize = 10.5, TextWrapping = TextWrapping.NoWrap,
                FontWeight = encours ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = (Brush)FindResource(encours ? "AccentLight" : "TextFaint"),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6),
            };
            var traits = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // Also bounded by the number of steps, in case a phase range reaches past them.
            for (var i = phase.De; i <= phase.A && i <= etapes.Length; i++)
            {
                var numero = i;      // capturé par la closure : une variable de boucle serait lue après la boucle
                // Steps before the current one show a tick, the current one is filled with the
                // accent, and later ones are outlined.
                var faites = numero < _etape;
                var courante = numero == _etape;
                var point = new Button { Style = (Style)FindResource("PointFrise") };
                point.Content = faites ? "✓" : numero.ToString(Formats.Culture);
                point.Background = (Brush)FindResource(faites ? "SuccesDoux" : courante ? "Accent" : "BgElevated");
                point.Foreground = (Brush)FindResource(faites ? "SuccesTexte" : courante ? "TextStrong" : "TextMuted");
                point.BorderBrush = (Brush)FindResource("StrokeStrong");
                point.BorderThickness = new Thickness(faites || courante ? 0 : 1);
                point.Margin = new Thickness(i == phase.De ? 0 : 6, 0, 0, 0);
                point.ToolTip = etapes[numero - 1].Titre;
                // Clicking a dot jumps straight to its step.
                point.Click += (_, _) => Aller(numero);
                traits.Children.Add(point);
            }
            var bloc = new StackPanel { Margin = new Thickness(p == 0 ? 0 : 26, 0, 0, 0) };
            bloc.Children.Add(libelle);
            bloc.Children.Add(traits);
            Frise.Children.Add(bloc);
        }
    }

    private void PeindreLaConsigne(int total, EtapeTuto etape, FactureCrypto facture)
    {
        // Both areas are cleared because the whole instruction is rebuilt.
        TexteTuto.Children.Clear();
        PiedTuto.Children.Clear();

        // Congratulation view: an icon, title and text, and a single back button that takes the
        // full width because the right button is null.
        if (Bravo)
        {
            TexteTuto.Children.Add(new Border
            {
                Width = 76, Height = 76, CornerRadius = new CornerRadius(38), Background = (Brush)FindResource("SuccesDoux"),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 18),
                Child = new TextBlock { Text = "\uE73E", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 32,
                    Foreground = (Brush)FindResource("SuccesTexte"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            });
            TexteTuto.Children.Add(Titre(Loc.T("paiement.tuto.bravo.titre"), TextAlignment.Center));
            TexteTuto.Children.Add(Paragraphe(Loc.T(Bitcoin ? "paiement.tuto.bravo.texte.bitcoin" : "paiement.tuto.bravo.texte"), "TextMain", 14, 10, TextAlignment.Center));
            PiedTuto.Children.Add(BoutonsDuPied((Loc.T("paiement.tuto.retour"), false, () => MontrerTuto(false)), null));
            return;
        }

        // Name of the phase containing the current step, or empty when none matches.
        var phase = Phases().FirstOrDefault(p => _etape >= p.De && _etape <= p.A)?.Nom ?? "";
        var repere = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.NoWrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
        // Label built from the current step number and the total.
        repere.Inlines.Add(new Run(Loc.F("paiement.tuto.etape", _etape, total).ToUpper(Formats.Culture)) { Foreground = (Brush)FindResource("AccentLight"), FontWeight = FontWeights.SemiBold });
        repere.Inlines.Add(new Run("  ·  " + phase.ToUpper(Formats.Culture)) { Foreground = (Brush)FindResource("TextMuted") });
        TexteTuto.Children.Add(repere);
        TexteTuto.Children.Add(Titre(etape.Titre, TextAlignment.Center));
        TexteTuto.Children.Add(Paragraphe(etape.Texte, "TextMain", 14, 10, TextAlignment.Center));

        if (Bloc(etape, facture, true) is { } bloc) TexteTuto.Children.Add(bloc);
        // A note marked Attention is framed with the warning colours; other notes are plain muted
        // text.
        if (etape.Note is { Length: > 0 } note)
            TexteTuto.Children.Add(etape.Attention
                ? new Border
                {
                    Background = (Brush)FindResource("AlerteDoux"), BorderBrush = (Brush)FindResource("AlerteTrait"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(0, 16, 0, 0),
                    Child = Paragraphe(note, "TextStrong", 13, 0, TextAlignment.Center),
                }
                : new Border { Margin = new Thickness(0, 14, 0, 0), Child = Paragraphe(note, "TextMuted", 13, 0, TextAlignment.Center) });

        // On the last step the right button leaves the tutorial instead of moving on; the previous
        // button is disabled on step 1.
        var derniere = _etape == total;
        PiedTuto.Children.Add(BoutonsDuPied((Loc.T("paiement.tuto.precedent"), false, () => Aller(_etape - 1)),
            derniere ? (Loc.T("paiement.tuto.retour"), true, () => MontrerTuto(false)) : (Loc.T("paiement.tuto.fait"), true, () => Aller(_etape + 1)),
            _etape > 1));
        // Shortcuts on step 1 only: Bitcoin jumps to the last step, the other set to step 3 or to
        // the last step.
        if (_etape == 1)
        {
            // raccourcis pour qui a déjà un portefeuille
            var raccourcis = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
            if (Bitcoin) raccourcis.Children.Add(Lien(Loc.T("paiement.tuto.deja.btc"), () => Aller(DerniereEtape)));
            else
            {
                raccourcis.Children.Add(Lien(Loc.T("paiement.tuto.deja.cake"), () => Aller(3)));
                raccourcis.Children.Add(new TextBlock { Text = "·", Foreground = (Brush)FindResource("TextFaint"), Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
                raccourcis.Children.Add(Lien(Loc.T("paiement.tuto.deja.xmr"), () => Aller(DerniereEtape)));
            }
            PiedTuto.Children.Add(raccourcis);
        }
    }

    /// <summary>
    /// Single line trimmed with an ellipsis, so a long title never wraps.
    /// </summary>
    private TextBlock Titre(string texte, TextAlignment alignement) => new()
    {
        Text = texte, FontFamily = (FontFamily)FindResource("FontDisplay"), FontSize = 23, FontWeight = FontWeights.Bold,
        Foreground = (Brush)FindResource("TextStrong"), TextAlignment = alignement, TextWrapping = TextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>Un paragraphe dont les passages entre &lt;b&gt; et &lt;/b&gt; ressortent en gras.</summary>
    private TextBlock Paragraphe(string texte, string couleur, double taille, double haut, TextAlignment alignement)
    {
        // Line height is 1.55 times the font size. Example: size 14 gives 21.7.
        var paragraphe = new TextBlock
        {
            FontSize = taille, LineHeight = taille * 1.55, Foreground = (Brush)FindResource(couleur),
            TextWrapping = TextWrapping.Wrap, TextAlignment = alignement, Margin = new Thickness(0, haut, 0, 0),
        };
        // Groupes runs first, so "|" groups stay unbroken inside both plain and bold pieces.
        foreach (var (morceau, enGras) in Morceaux(Groupes(texte)))
            paragraphe.Inlines.Add(enGras
                ? new Run(morceau) { FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextStrong") }
                : new Run(morceau));
        return paragraphe;
    }

    /// <summary>
    /// Example: "Send &lt;b&gt;0.5 XMR&lt;/b&gt; now" yields ("Send ", false), ("0.5 XMR", true)
    /// and (" now", false). Text without tags comes back as one plain piece.
    /// </summary>
    private static IEnumerable<(string Texte, bool EnGras)> Morceaux(string texte)
    {
        var debut = 0;
        foreach (Match m in Gras().Matches(texte))
        {
            if (m.Index > debut) yield return (texte.Substring(debut, m.Index - debut), false);
            yield return (m.Groups[1].Value, true);
            debut = m.Index + m.Length;
        }
        if (debut < texte.Length) yield return (texte.Substring(debut), false);
    }

    /// <summary>
    /// The lazy quantifier keeps two bold passages on one line as separate matches; an unclosed
    /// &lt;b&gt; stays as literal text.
    /// </summary>
    [GeneratedRegex("<b>(.*?)</b>")]
    private static partial Regex Gras();

    /// <summary>Deux boutons côte à côte à parts égales ; une seule action occupe toute la largeur.</summary>
    private Grid BoutonsDuPied((string Nom, bool Principal, Action Action) gauche, (string Nom, bool Principal, Action Action)? droite, bool precedentActif = true)
    {
        // A single action takes the one star column. A second action adds a 12-unit gap and a
        // second star column at index 2, giving equal halves.
        var rang = new Grid();
        rang.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var a = Bouton(gauche);
        // precedentActif disables only the left button.
        a.IsEnabled = precedentActif;
        rang.Children.Add(a);
        if (droite is { } b)
        {
            rang.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            rang.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var d = Bouton(b);
            Grid.SetColumn(d, 2);
            rang.Children.Add(d);
        }
        return rang;
    }

    /// <summary>
    /// Principal picks the primary style, otherwise the secondary one.
    /// </summary>
    private Button Bouton((string Nom, bool Principal, Action Action) bouton) =>
        new Button { Content = bouton.Nom, Style = (Style)FindResource(bouton.Principal ? "BoutonPrincipal" : "BoutonSecondaire"), Height = 40 }
            .Avec(b => b.Click += (_, _) => bouton.Action());

    private Button Lien(string texte, Action action)
    {
        var bouton = new Button { Content = texte, Style = (Style)FindResource("LienTuto") };
        bouton.Click += (_, _) => action();
        return bouton;
    }

    /// <summary>
    /// One muted line trimmed with an ellipsis, used under panel titles.
    /// </summary>
    private TextBlock Note(string texte, double haut) => new()
    {
        Text = texte, FontSize = 13, Foreground = (Brush)FindResource("TextMuted"), TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, haut, 0, 0),
    };

    /// <summary>
    /// centre set to false aligns the amount card to the left; the instruction calls it with true.
    /// </summary>
    private FrameworkElement? Bloc(EtapeTuto etape, FactureCrypto facture, bool centre)
    {
        switch (etape.Bloc)
        {
            case BlocTuto.Boutiques:
                var boutiques = new Grid { Margin = new Thickness(0, 16, 0, 0) };
                boutiques.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                boutiques.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                boutiques.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Two buttons in columns 0 and 2 around the 12-unit gap; each click handler
                // captures its own adresse from the deconstruction.
                foreach (var (colonne, nom, adresse) in new[] { (0, "App Store", AppStore), (2, "Google Play", GooglePlay) })
                {
                    var lien = new Button { Content = nom, Style = (Style)FindResource("BoutonSecondaire"), Height = 38 };
                    lien.Click += (_, _) => OuvrirLien?.Invoke(adresse);
                    Grid.SetColumn(lien, colonne);
                    boutiques.Children.Add(lien);
                }
                return boutiques;

            case BlocTuto.Montant:
                // The suggested purchase in euros, formatted as currency without decimals in the
                // application's culture.
                var conseil = facture.AchatConseilleEuros;
                var chiffres = conseil.ToString("C0", Formats.Culture).Replace(' ', ' ');
                var carte = new StackPanel { HorizontalAlignment = centre == false ? HorizontalAlignment.Left : HorizontalAlignment.Center };
                carte.Children.Add(new TextBlock { Text = chiffres, FontFamily = (FontFamily)FindResource("FontDisplay"), FontSize = 30,
                    FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("TextStrong"), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.NoWrap });
                carte.Children.Add(new TextBlock { Text = Loc.T("paiement.tuto.montant.conseil"), FontSize = 12.5, Foreground = (Brush)FindResource("TextMuted"),
                    HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 2, 0, 0) });
                return new Border
                {
                    Background = (Brush)FindResource("OgrineWash"), BorderBrush = (Brush)FindResource("OgrineStroke"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12), Padding = new Thickness(26, 12, 26, 12), Margin = new Thickness(0, 16, 0, 0),
                    HorizontalAlignment = centre == false ? HorizontalAlignment.Left : HorizontalAlignment.Center, Child = carte,
                };

            case BlocTuto.Secours:
            case BlocTuto.Arrivee:
                var rangee = new Grid();
                rangee.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rangee.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var pastille = new Border
                {
                    Width = 36, Height = 36, CornerRadius = new CornerRadius(10), Background = (Brush)FindResource("BgActive"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
                    Child = new TextBlock { Text = etape.Bloc == BlocTuto.Secours ? "\uE192" : "\uE896", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 15, Foreground = (Brush)FindResource("AccentLight"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                };
                // The step's Complement goes next to an icon; a missing Complement gives an empty
                // paragraph.
                var texte = Paragraphe(etape.Complement ?? "", "TextMain", 13.5, 0, TextAlignment.Left);
                texte.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(texte, 1);
                rangee.Children.Add(pastille); rangee.Children.Add(texte);
                return new Border
                {
                    Background = (Brush)FindResource("BgDeep"), BorderBrush = (Brush)FindResource("Stroke"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12, 16, 12), Margin = new Thickness(0, 16, 0, 0),
                    Child = rangee,
                };

            default: return null;
        }
    }

    // Le tutoriel Bitcoin n'a pas de captures : un panneau dessiné en tient lieu.
    private Border Panneau(PanneauTuto panneau, FactureCrypto facture)
    {
        // Icon and title by panel type; SansAppli takes the default arm.
        var (icone, titre) = panneau switch
        {
            PanneauTuto.Solde => ("\uE825", Loc.T("paiement.tuto.btc.solde.titre")),
            PanneauTuto.Reseau => ("\uE909", Loc.T("paiement.tuto.btc.reseau.titre")),
            _ => ("\uE8C7", Loc.T("paiement.tuto.btc.appli.titre")),
        };
        var contenu = new StackPanel();
        contenu.Children.Add(new Border
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(28), Background = (Brush)FindResource("BgActive"), HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock { Text = icone, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 22, Foreground = (Brush)FindResource("AccentLight"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        contenu.Children.Add(new TextBlock { Text = titre, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("TextStrong"),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 14, 0, 0) });

        switch (panneau)
        {
            case PanneauTuto.SansAppli:
                // The no-wallet panel adds a button that opens the wallet page through the host.
                contenu.Children.Add(Note(Loc.T("paiement.tuto.btc.appli.texte"), 6));
                var coinbase = new Button { Content = "Coinbase", Style = (Style)FindResource("BoutonSecondaire"), Height = 40, Margin = new Thickness(0, 20, 0, 0) };
                coinbase.Click += (_, _) => OuvrirLien?.Invoke(Coinbase);
                contenu.Children.Add(coinbase);
                break;

            case PanneauTuto.Solde:
                // The Solde panel shows the minimum to receive, in the invoice's currency.
                contenu.Children.Add(new TextBlock { Text = EnMonnaie(facture.RecevoirAuMoins), FontFamily = new FontFamily("Consolas"), FontSize = 24, FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("Ogrine"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 16, 0, 0) });
                contenu.Children.Add(Note(Loc.T("paiement.tuto.btc.solde.texte"), 4));
                break;

            case PanneauTuto.Reseau:
                var premiere = true;
                // Only the first network row is marked correct and the others are struck through;
                // the first row gets a 16-unit top margin, the rest 8.
                foreach (var (reseau, bon) in new[] { ("Bitcoin", true), ("Lightning", false), ("BEP20", false), ("ERC20", false) })
                {
                    contenu.Children.Add(LigneDeReseau(reseau, bon, premiere ? 16 : 8));
                    premiere = false;
                }
                break;
        }

        return new Border
        {
            Width = 360, Background = (Brush)FindResource("BgDeep"), BorderBrush = (Brush)FindResource("Stroke"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(24), VerticalAlignment = VerticalAlignment.Center, Child = contenu,
        };
    }

    /// <summary>Une ligne du choix de réseau : le bon coché, les autres barrés.</summary>
    private Border LigneDeReseau(string reseau, bool bon, double haut)
    {
        // The empty third column, as wide as the icon column, keeps the network name centred.
        var rangee = new Grid();
        rangee.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        rangee.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rangee.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        var couleur = (Brush)FindResource(bon ? "SuccesTexte" : "TextFaint");
        rangee.Children.Add(new TextBlock { Text = bon ? "\uE73E" : "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12, Foreground = couleur,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        var nom = new TextBlock { Text = reseau, FontSize = 14, FontWeight = bon ? FontWeights.SemiBold : FontWeights.Normal, Foreground = couleur,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap,
            TextDecorations = bon ? null : TextDecorations.Strikethrough };
        Grid.SetColumn(nom, 1);
        rangee.Children.Add(nom);
        return new Border
        {
            Height = 36, CornerRadius = new CornerRadius(10), Background = (Brush)FindResource(bon ? "SuccesDoux" : "BgActive"),
            BorderBrush = (Brush)FindResource(bon ? "SuccesTexte" : "Stroke"), BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, haut, 0, 0), Child = rangee,
        };
    }

    private void PeindreLeVisuel(EtapeTuto etape, FactureCrypto facture)
    {
        VisuelTuto.Children.Clear();
        // The congratulation view has no visual.
        if (Bravo) return;
        // A panel replaces captures entirely.
        if (etape.Panneau != PanneauTuto.Aucun) { VisuelTuto.Children.Add(Panneau(etape.Panneau, facture)); return; }
        var captures = etape.Captures ?? Array.Empty<int>();
        // With several captures, 30 units are kept for legends; the arrows use the same amount as
        // a bottom margin so they line up with the images.
        var hauteurLegendes = captures.Length > 1 ? 30 : 0;
        // Forces a layout pass so ActualHeight reflects the current size before the images are
        // sized.
        CorpsTuto.UpdateLayout();

        // Example: a 600-unit body with two captures gives 600 − 50 − 30 = 520, clamped to 470; a
        // body not yet laid out uses 400.
        var disponible = CorpsTuto.ActualHeight > 0 ? CorpsTuto.ActualHeight - 50 - hauteurLegendes : 400;
        var borne = Math.Clamp(disponible, 240, 470);

        // à l'étape du scan, le QR code de la facture précède les captures
        if (etape.Scan && facture is { EnAttente: true } or { Partielle: true } && Qr.Source is { } code)
            VisuelTuto.Children.Add(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Border
                    {
                        Background = Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new Image { Source = code, Width = CodeQr.TailleNette(code, Math.Min(220, borne - 60)), Height = CodeQr.TailleNette(code, Math.Min(220, borne - 60)) }
                            .Avec(i => RenderOptions.SetEdgeMode(i, EdgeMode.Aliased)),
                    },
                    new TextBlock { Text = EnMonnaie(facture.Reste), FontFamily = new FontFamily("Consolas"), FontSize = 15, FontWeight = FontWeights.Bold,
                        Foreground = (Brush)FindResource("Ogrine"), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 10, 0, 0) },
                },
            });

        for (var i = 0; i < captures.Length; i++)
        {
            // An arrow goes before every item except the first, including between the QR code and
            // the first capture.
            if (i > 0 || VisuelTuto.Children.Count > 0)
                VisuelTuto.Children.Add(new TextBlock { Text = "\uE72A", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
                    Foreground = (Brush)FindResource("TextFaint"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, hauteurLegendes) });

            var image = Capture(captures[i]);
            if (image is null) continue;
            // Portrait captures take the bound as height and a width from their aspect ratio.
            // Example: bound 470 and a 1080×1920 image give 264 wide.
            var bordure = new Border
            {
                Height = borne, Width = borne * image.PixelWidth / Math.Max(1, image.PixelHeight),
                CornerRadius = new CornerRadius(14), BorderBrush = (Brush)FindResource("StrokeStrong"), BorderThickness = new Thickness(1),
                Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill }, Cursor = Cursors.Hand, ToolTip = Loc.T("paiement.tuto.agrandir"),
            };
            // une capture plus large que haute est bornée en largeur
            if (image.PixelWidth > image.PixelHeight)
            {
                // Example: bound 470 gives a width of min(517, 520) = 517, and a 1920×1080 image
                // is then about 291 tall.
                bordure.Width = Math.Min(borne * 1.1, 520);
                bordure.Height = bordure.Width * image.PixelHeight / image.PixelWidth;
            }
            // Clicking a capture opens it full screen, keeping its aspect ratio.
            bordure.MouseLeftButtonUp += (_, _) => MontrerLaLoupe(image, false);

            var capture = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            capture.Children.Add(bordure);
            // Numbered legends appear only when a step has several captures, and only for indexes
            // that have a legend.
            if (captures.Length > 1 && etape.Legendes is { } noms && i < noms.Length)
            {
                var ligne = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
                ligne.Children.Add(new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = (Brush)FindResource("BgActive"), Margin = new Thickness(0, 0, 7, 0),
                    Child = new TextBlock { Text = (i + 1).ToString(Formats.Culture), FontSize = 11, Foreground = (Brush)FindResource("TextStrong"),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                });
                ligne.Children.Add(new TextBlock { Text = noms[i], FontSize = 12.5, Foreground = (Brush)FindResource("TextMuted"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap });
                capture.Children.Add(ligne);
            }
            VisuelTuto.Children.Add(capture);
        }
    }
}
