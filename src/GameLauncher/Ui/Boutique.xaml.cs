using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Onglet Boutique : bandeau de campagne, barre des moyens de paiement et cartes
/// des packs d'ogrines (ou des bons d'achat).
/// </summary>
public partial class BoutiquePanel : UserControl
{
    /// <summary>
    /// Passe la bannière en mode campagne (campagne du site en priorité, sinon le
    /// bon de premier achat en attente s'il est éligible) ou la retire.
    /// </summary>
    private void PoserCampagne()
    {
        var e = _etat;
        // La fin de campagne est en heure serveur : on la ramène à la zone locale.
        var reste = e is null ? TimeSpan.Zero : ResteDeLaCampagne(e);
        // An expired campaign falls through to the first-purchase bonus, not to an empty banner.
        if (e?.Campagne is { } c && reste > TimeSpan.Zero)
        {
            CampagnePourcent.Text = Loc.F("boutique.campagne.pourcent", c.Pourcent);
            CampagneSurtitre.Text = Loc.T("boutique.campagne.surtitre").ToUpper(Formats.Culture);
            PoserLesTextesDuBandeau(c.Titre, c.Texte);
            var fin = HeureServeur.VersZone(c.Fin);
            CampagneFin.Text = Loc.F("boutique.campagne.fin", fin.ToString(Loc.T("boutique.campagne.fin.format"), Formats.Culture));
            // Compte à rebours : jours et heures posés tels quels, les minutes
            // basculent quand elles changent.
            var minutes = (long)Math.Ceiling(reste.TotalMinutes);
            DecompteJours.Text = (minutes / 1440).ToString("00", Formats.Culture);
            DecompteHeures.Text = (minutes / 60 % 24).ToString("00", Formats.Culture);
            var mn = (minutes % 60).ToString("00", Formats.Culture);
            BasculerSiChange(DecompteMinutes, mn);

            CampagneDecompte.Visibility = Visibility.Visible;
            BandeauCampagne.Visibility = Visibility.Visible;
            // Called after the banner visibility is set in every branch, since it reads that
            // visibility.
            PoserLeTitreDesPacks();
        }
        else if (e?.PremierAchat is { Eligible: true } pa)
        {
            // Pas de campagne du site : le bon de premier achat en attente tient
            // la place du bandeau, avec son bonus.
            CampagnePourcent.Text = pa.Multiplicateur ?? Loc.F("boutique.campagne.pourcent", pa.Pourcent);
            CampagneSurtitre.Text = Loc.T("boutique.bienvenue.surtitre").ToUpper(Formats.Culture);
            PoserLesTextesDuBandeau(TitreDuBonus(pa), TexteDuBonus(e));
            CampagneDecompte.Visibility = Visibility.Collapsed;
            BandeauCampagne.Visibility = Visibility.Visible;
            PoserLeTitreDesPacks();
        }
        else
        {
            BandeauCampagne.Visibility = Visibility.Collapsed;
            PoserLeTitreDesPacks();
        }
    }

    /// <summary>
    /// Le titre de section des packs s'efface quand le bandeau de campagne est
    /// affiché.
    /// </summary>
    private void PoserLeTitreDesPacks() =>
        TitrePacks.Visibility = BandeauCampagne.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;

    /// <summary>
    /// Pose titre et description du bandeau ; chacun est repris en info-bulle, et
    /// la description disparaît quand elle est vide.
    /// </summary>
    private void PoserLesTextesDuBandeau(string titre, string texte)
    {
        CampagneTitre.Text = titre;
        CampagneTitre.ToolTip = titre;
        CampagneTexte.Text = texte;
        // Whitespace-only text gets neither tooltip nor space in the banner.
        CampagneTexte.ToolTip = string.IsNullOrWhiteSpace(texte) ? null : texte;
        CampagneTexte.Visibility = string.IsNullOrWhiteSpace(texte)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Les moyens de paiement font une série d'onglets à la place du titre des
    /// packs. L'onglet actif nourrit les packs ; la barre n'apparaît que s'il y a
    /// quelque chose à choisir (sinon la mention de paiement reste affichée).
    /// </summary>
    private void PoserBarreMoyens()
    {
        // Rebuilt on every tab or route click, so old tabs must go first.
        OngletsMoyens.Children.Clear();
        var onglets = new List<(string id, string titre, string frais)>();
        if (_etat is { } e)
        {
            // L'onglet reste absent tant que le catalogue n'a pas répondu (OngletCarteOuvert).
            if (OngletCarteOuvert)
            {
                onglets.Add((OngletCarte, Loc.T("bon.offre.nom"),
                    AvecDesBons
                        ? Loc.F("boutique.moyen.frais.carte", e.BonAchat!.CommissionPourcent)
                        : Loc.T("boutique.moyen.frais.carte.appli")));
                if (e.MoyensProposes.Contains("bitcoin"))
                    onglets.Add(("bitcoin", "Bitcoin", Loc.T("boutique.moyen.frais.bitcoin")));
                if (e.MoyensProposes.Contains("monero"))
                    onglets.Add(("monero", "Monero", Loc.T("boutique.moyen.frais.monero")));
            }
        }

        var avecBarre = onglets.Count > 0;
        BarreMoyens.Visibility = avecBarre ? Visibility.Visible : Visibility.Collapsed;
        MentionPaiement.Visibility = avecBarre ? Visibility.Collapsed : Visibility.Visible;
        // Reset before the early return, so the route choice never stays visible without the tab
        // bar.
        VoieCarte.Visibility = Visibility.Collapsed;
        if (!avecBarre)
        {
            return;
        }
        // PoserLeTitreDesPacks only looks at the banner, so calling it after this would show the
        // packs title again under the tab bar.
        TitrePacks.Visibility = Visibility.Collapsed;
        // The card tab is always first whenever the bar exists, so an active tab that is no longer
        // offered always falls back to a valid one.
        if (onglets.All(o => o.id != _ongletMoyen))
        {
            _ongletMoyen = OngletCarte;
        }

        if (_ongletMoyen == OngletCarte && AvecDesBons && CarteEnLightning)
        {
            VoieCarte.Visibility = Visibility.Visible;
            VoieBon.Content = Texte(Loc.T("boutique.carte.voie.bon"), "TextStrong", 13, FontWeights.SemiBold);
            VoieAppli.Content = Texte(Loc.T("boutique.carte.voie.appli"), "TextStrong", 13, FontWeights.SemiBold);
            VoieBon.IsChecked = !_voieAppli;
            VoieAppli.IsChecked = _voieAppli;
        }

        foreach (var (moyen, titre, frais) in onglets)
        {
            var contenu = new StackPanel { Orientation = Orientation.Horizontal };
            contenu.Children.Add(Texte(titre, "TextStrong", 13.5, FontWeights.SemiBold));
            var txtFrais = Texte(frais, "TextMuted", EcartPacks);
            txtFrais.Margin = new Thickness(10, 0, 0, 0);
            txtFrais.VerticalAlignment = VerticalAlignment.Center;
            contenu.Children.Add(txtFrais);
            // L'onglet actif est tenu : il nourrit les packs en dessous.
            var onglet = new ToggleButton
            {
                Style = (Style)FindResource("SousOnglet"),
                Height = 36,
                Content = contenu,
                IsChecked = moyen == _ongletMoyen,
            };
            // The rebuild clears this very button from the bar. PoserPacks must run after
            // PoserBarreMoyens because it reads the bar and route-choice visibility.
            onglet.Click += (_, _) =>
            {
                _ongletMoyen = moyen;
                PoserBarreMoyens();
                PoserPacks();
            };
            OngletsMoyens.Children.Add(onglet);
        }
    }

    /// <summary>Voie de la carte : bon (défaut) ou application.</summary>
    private void Voie_Click(object sender, RoutedEventArgs e)
    {
        _voieAppli = sender == VoieAppli;
        // Same order as a tab click: the bar first, then the packs that depend on its visibility.
        PoserBarreMoyens();
        PoserPacks();
    }

    /// <summary>
    /// Pose les cartes côte à côte dans la grille des packs, avec l'offre vedette
    /// mise en avant (ou les bons d'achat quand il y en a).
    /// </summary>
    private void PoserPacks()
    {
        Packs.Children.Clear();
        Packs.ColumnDefinitions.Clear();
        if (_etat is null)
        {
            return;
        }

        // Le bandeau, la barre de moyens et le choix de voie prennent chacun de la
        // hauteur : le visuel des cartes rétrécit d'autant.
        var bandeauVisible = BandeauCampagne.Visibility == Visibility.Visible;
        var barreVisible = BarreMoyens.Visibility == Visibility.Visible;
        var carteVisible = VoieCarte.Visibility == Visibility.Visible;
        // Visual size from what takes height above the cards: no banner gives 132, or 104 with the
        // payment-route choice; banner with tab bar gives 72, or 56 with the route choice; banner
        // alone gives 96.
        var cote = !bandeauVisible
            ? (carteVisible ? 104 : 132)
            : barreVisible
                ? (carteVisible ? 56 : 72)
                : 96;

        // Une carte qui porte un cadeau (objets ou pièce) est plus haute : le
        // visuel rétrécit d'un cran.
        if (_etat.Packs.Any(p => p.Cadeau is { } cadeau && (cadeau.Objets.Count > 0 || cadeau.Piece is not null)))
        {
            // Each rung shrinks the visual by one step so a taller gift card still fits: 132
            // becomes 100, 104 and 96 become 72, and below that 12 is taken off with a floor of 44
            // (72 gives 60, 56 gives 44).
            cote = cote >= 132 ? 100 : cote >= 96 ? 72 : Math.Max(44, cote - 12);
        }

        var etiquettes = new List<string>();
        etiquettes.AddRange(_etat.Packs.Select(p => p.Etiquette));
        // A negative index means no pack is featured; the checks below rely on that.
        var vedette = PacksVeillee.IndexVedette(etiquettes);

        List<FrameworkElement> visibles;
        // Vouchers replace the packs only while the tab bar is shown. An on-chain offer with a
        // non-empty scale gives one panel, otherwise one card per voucher.
        if (barreVisible && AvecUnBon && _etat.BonAchat is { } bons)
        {
            if (bons.OnChain is { Bareme: { Count: > 0 } } offre)
            {
                visibles = new List<FrameworkElement> { PanneauBons(offre, cote) };
            }
            else
            {
                visibles = bons.Tous().Select(bon => CarteBon(bon, cote)).ToList();
            }
        }
        else
        {
            visibles = _etat.Packs
                .Select((pack, i) => CartePack(pack, i, cote, i == vedette))
                .ToList();
        }

        // Spacer columns go between cards, so n cards take 2n − 1 columns and card i lands in
        // column 2i: 3 cards give 5 columns, cards in 0, 2 and 4.
        for (var i = 0; i < visibles.Count; i++)
        {
            if (i > 0)
            {
                Packs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(EcartPacks) });
            }
            Packs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(visibles[i], Packs.ColumnDefinitions.Count - 1);
            Packs.Children.Add(visibles[i]);
        }

        // En aperçu, la carte vedette (ou la première) est montrée survolée une
        // fois la scène posée.
        if (App.IsPreview && App.PreviewSurvol && visibles.Count > (vedette >= 0 ? vedette : 0) &&
            visibles[vedette >= 0 ? vedette : 0].Tag is Action survolCarte)
        {
            // ApplicationIdle delays the hover until layout and rendering are done, so it plays on
            // the laid-out card.
            Dispatcher.BeginInvoke(survolCarte, DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>
    /// Une carte de pack : visuel, étiquettes de campagne et de premier achat,
    /// nom, montants, détail, prix et bouton « Choisir ». L'offre vedette reçoit
    /// rayons, étincelles et reflet balayé.
    /// </summary>
    private FrameworkElement CartePack(PackOgrines pack, int rang, int cote, bool enVedette)
    {
        var etat = _etat!;
        var meilleureValeur = pack.Etiquette == PacksVeillee.MeilleureValeur;

        var dedans = GrilleDeCarte(cote, 16);
        var cadre = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            SnapsToDevicePixels = true,
            Child = dedans,
        };
        cadre.Background = FondDeCarte(enVedette);
        // Glow alpha follows the card's rank: 46 featured, 34 best value, 26 otherwise.
        dedans.Children.Add(LueurDeCarte(enVedette ? (byte)46 : meilleureValeur ? (byte)34 : (byte)26));

        var scene = new Grid
        {
            ClipToBounds = false,
            IsHitTestVisible = false,
        };
        Grid.SetRow(scene, 1);
        dedans.Children.Add(scene);
        if (enVedette)
        {
            // Smaller rays when the visual has been shrunk below its full size of 132.
            var rayons = new RayonsDeLumiere(cote < 132 ? 200 : 260, 18)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            scene.Children.Add(rayons);
        }

        var balancier = new RotateTransform();
        var visuel = VisuelDeLOffre(PacksVeillee.VisuelDOffre(rang, etat.Packs.Count), cote);
        // The pivot sits at 70 % of the height, so the swing rocks around the lower part of the
        // visual.
        visuel.RenderTransformOrigin = new Point(0.5, 0.7);
        visuel.RenderTransform = balancier;
        scene.Children.Add(visuel);
        // Étincelles autour du visuel : trois pour l'offre vedette, une pour la
        // meilleure valeur.
        if (enVedette || meilleureValeur)
        {
            var marques = enVedette
                ? new (HorizontalAlignment, Thickness, double, double, double)[]
                {
                    (HorizontalAlignment.Right, new Thickness(0, 4, 26, 0), 14, 2.6, 0),
                    (HorizontalAlignment.Left, new Thickness(24, 14, 0, 0), 10, 3.1, 1.2),
                    (HorizontalAlignment.Right, new Thickness(0, 0, 40, -6), 12, 2.8, 0.6),
                }
                : new (HorizontalAlignment, Thickness, double, double, double)[]
                {
                    (HorizontalAlignment.Right, new Thickness(0, 6, 34, 0), 12, 3, 0.4),
                };
            foreach (var (alignH, marge, taille, cadence, pause) in marques)
            {
                scene.Children.Add(new Etincelle(taille, cadence, pause)
                {
                    HorizontalAlignment = alignH,
                    VerticalAlignment = marge.Bottom < 0 ? VerticalAlignment.Bottom : VerticalAlignment.Top,
                    Margin = marge.Bottom < 0
                        ? new Thickness(marge.Left, 0, marge.Right, 6)
                        : marge,
                });
            }
        }

        if (pack.PourcentCampagne > 0)
        {
            var campagne = Etiquette(Loc.F("boutique.pack.evenement", pack.PourcentCampagne));
            campagne.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetRow(campagne, 1);
            dedans.Children.Add(campagne);
        }
        if (pack.PourcentPremierAchat > 0 && etat.PremierAchat is { Eligible: true } bienvenue)
        {
            var premierAchat = Etiquette(Loc.F("boutique.pack.premierachat", bienvenue.Multiplicateur ?? Loc.F("boutique.campagne.pourcent", pack.PourcentPremierAchat)));
            premierAchat.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetRow(premierAchat, 1);
            dedans.Children.Add(premierAchat);
        }

        var nom = Texte(PacksVeillee.NomCourt(pack.Nom), "TextStrong", 16, FontWeights.Normal, "FontTitre", true);
        nom.Margin = new Thickness(10, 2, 10, 0);
        nom.ToolTip = string.IsNullOrWhiteSpace(pack.Description) ? pack.Nom : pack.Nom + "\n" + pack.Description;
        Grid.SetRow(nom, 2);
        dedans.Children.Add(nom);

        // Le total est ce qu'on achète ; la base est rappelée barrée au-dessus
        // quand le total la dépasse.
        var du = pack.TotalSansFidelite;
        var montré = pack.BaseAffichee;
        var encadreOgrines = new StackPanel
        {
            Margin = new Thickness(0, 6, 0, 0),
        };
        var barré = Texte(Formats.Nombre(montré), "TextFaint", 12.5, FontWeights.Medium, "FontBody", true);
        barré.TextDecorations = TextDecorations.Strikethrough;
        // Hidden rather than Collapsed keeps the row height, so amounts line up across cards.
        barré.Visibility = du > montré ? Visibility.Visible : Visibility.Hidden;
        encadreOgrines.Children.Add(barré);

        var ligneOgrines = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var nbOgrines = Texte(Formats.Nombre(du), enVedette ? "Or" : "Ogrine", 26, FontWeights.ExtraBold, "FontDisplay", false);
        nbOgrines.VerticalAlignment = VerticalAlignment.Center;
        System.Windows.Documents.Typography.SetNumeralAlignment(nbOgrines, FontNumeralAlignment.Tabular);
        ligneOgrines.Children.Add(nbOgrines);
        var iconeOgrine = Icones.Piece(22);
        iconeOgrine.Margin = new Thickness(6, 1, 0, 0);
        iconeOgrine.ToolTip = Loc.T("boutique.pack.ogrines");
        ligneOgrines.Children.Add(iconeOgrine);
        encadreOgrines.Children.Add(ligneOgrines);
        Grid.SetRow(encadreOgrines, 3);
        dedans.Children.Add(encadreOgrines);

        // Decimal avoids integer truncation before rounding: a bonus of 250 on a base of 1000
        // gives 25.
        var pourcentAdditionnel = pack.OgrinesBase > 0 && pack.BonusPackOgrines > 0
            ? (int)Math.Round((decimal)pack.BonusPackOgrines * 100 / pack.OgrinesBase)
            : 0;
        var bonusPack = pourcentAdditionnel > 0
            ? Puce(Loc.F("boutique.pack.offerts.pourcent", pourcentAdditionnel), "OgrineWash", enVedette ? "Or" : "Ogrine")
            : Puce(Loc.T("boutique.pack.depart"), "BgElevated", "TextMuted");
        // The "starting" pill only shows on the first pack with a non-zero base. Elsewhere it is
        // hidden but keeps its space for alignment.
        if (pourcentAdditionnel == 0 && (rang > 0 || pack.OgrinesBase == 0))
        {
            bonusPack.Visibility = Visibility.Hidden;
        }
        bonusPack.Margin = new Thickness(0, 8, 0, 0);
        Grid.SetRow(bonusPack, 4);
        dedans.Children.Add(bonusPack);

        var info = new StackPanel { Margin = new Thickness(EcartPacks, EcartPacks, EcartPacks, 0) };
        var trait = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 9) };
        trait.SetResourceReference(Border.BackgroundProperty, "Stroke");
        info.Children.Add(trait);
        var devise = LibelleParUnite(pack.Devise);
        // Amount per currency unit, rounded: 5250 for a price of 25 gives 210. The zero check
        // avoids dividing by zero.
        if (devise is not null && pack.PrixMontant > 0)
        {
            info.Children.Add(LigneInfo(devise,
                Formats.Nombre((long)Math.Round(du / (decimal)pack.PrixMontant)),
                true));
        }

        // Offered amount is total minus base: 5250 − 5000 gives 250. A dash shows when nothing is
        // offered.
        info.Children.Add(du > montré
            ? LigneInfo(Loc.T("boutique.pack.offerts"), Formats.Nombre(du - montré), true)
            : LigneInfo(Loc.T("boutique.pack.offerts"), "—", false));
        info.Children.Add(BandeCadeau(pack, etat));
        Grid.SetRow(info, 5);
        dedans.Children.Add(info);

        var bas = new StackPanel { Margin = new Thickness(EcartPacks, EcartPacks, EcartPacks, EcartPacks) };
        // A server-supplied price string wins; euros are formatted only when it is blank.
        var prixAffiche = string.IsNullOrWhiteSpace(pack.PrixAffiche)
            ? Formats.Euros(pack.PrixEuros)
            : pack.PrixAffiche;
        bas.Children.Add(Texte(prixAffiche, "TextStrong", 20, FontWeights.ExtraBold, "FontDisplay", true));
        var paiementDisponible = etat.PaiementDisponible;
        var choisir = new Button
        {
            Content = Loc.T("boutique.pack.choisir"),
            Style = (Style)FindResource(enVedette ? "BoutonPrincipal" : "BoutonSecondaire"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 36,
            Margin = new Thickness(0, 10, 0, 0),
            IsEnabled = paiementDisponible,
        };
        bas.Children.Add(choisir);
        Grid.SetRow(bas, 6);
        dedans.Children.Add(bas);

        if (enVedette)
        {
            var reflet = new RefletBalaye(6, 1, 36);
            Grid.SetRowSpan(reflet, 7);
            dedans.Children.Add(reflet);
        }

        var calqueMagique = new Canvas
        {
            IsHitTestVisible = false,
            ClipToBounds = false,
        };
        // The effect layer joins the card further down. A click can only happen once both are in
        // the visual tree, so TranslatePoint has a common ancestor.
        choisir.Click += (_, _) =>
        {
            // Measurement is optional; the pack event still fires without it.
            Mesures?.PackChoisi(pack.Id);
            EffetsBoutique.Jaillir(calqueMagique, choisir.TranslatePoint(new Point(choisir.ActualWidth / 2, choisir.ActualHeight / 2), calqueMagique));
            PackChoisi?.Invoke(this, pack);
        };

        // Lueur de survol : bleue pour l'offre vedette et la meilleure valeur,
        // blanche discrète pour les autres.
        var carte = CarteSurvolable(cadre,
            enVedette
                ? Color.FromArgb(0x99, 0x01, 0x82, 0xF9)
                : meilleureValeur
                    ? Color.FromArgb(0x38, 0x6F, 0xD8, 0xFF)
                    : Color.FromArgb(0x17, 0xFF, 0xFF, 0xFF),
            16,
            paiementDisponible
                ? new Action(() => EffetsBoutique.Reflet(choisir,
                    EffetsBoutique.CouleurReflet,
                    12))
                : null,
            8,
            Color.FromArgb(0xE6, 0x6F, 0xD8, 0xFF),
            () => EffetsBoutique.ArreterLeReflet(choisir));
        carte.Children.Add(calqueMagique);

        if (Ruban(pack, enVedette, meilleureValeur) is { } ruban)
        {
            carte.Children.Add(ruban);
        }

        carte.Margin = new Thickness(0, 13, 0, 0);
        return carte;
    }
}
