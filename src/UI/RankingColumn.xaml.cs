using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GameLauncher.Ui;

/// <summary>
/// Une ligne de classement.
/// <paramref name="Sous"/> tient la deuxième ligne : elle reste à part du
/// <paramref name="Display"/> mis en valeur.
/// </summary>
public sealed record RankingLine(int Place, string Name, string Display, string? Sous = null);

/// <summary>
/// Une demi-colonne des classements : la vue habituelle et la liste complète,
/// qui gardent la même largeur. Le bouton se cache quand la liste est vide.
/// </summary>
public partial class RankingColumn : UserControl
{
    private bool _listeUtile;
    public event EventHandler? VueBasculee;

    public bool EnListe { get; private set; }

    public RankingColumn()
    {
        InitializeComponent();
    }

    public string Titre
    {
        get => TitreTexte.Text;
        set => TitreTexte.Text = value;
    }

    /// <summary>Pose la vue habituelle et, à part, son fond ; les listes viendront plus tard.</summary>
    public void PoserLaVue(UIElement vue, UIElement? fond = null)
    {
        VueHote.Child = vue;
        Decor.Child = fond;
        Appliquer();
    }

    public void RemplirLaListe(IReadOnlyList<RankingLine> lignes)
    {
        Liste.ItemsSource = lignes;
        _listeUtile = lignes.Count > 0;
        if (!_listeUtile) EnListe = false;   // pas de bascule, on revient au repos
        Appliquer();
    }

    public void Message(string? texte)
    {
        MessageVide.Text = texte ?? string.Empty;
        MessageVide.Visibility = texte is null ? Visibility.Collapsed : Visibility.Visible;
        if (texte is not null)
        {
            VueHote.Visibility = Visibility.Collapsed;
            ListeHote.Visibility = Visibility.Collapsed;
            Bascule.Visibility = Visibility.Collapsed;
            Decor.Visibility = Visibility.Collapsed;
        }
        else
        {
            Appliquer();
        }
    }

    private void Bascule_Click(object sender, RoutedEventArgs e)
    {
        EnListe = !EnListe;
        Appliquer();
        VueBasculee?.Invoke(this, EventArgs.Empty);
    }

    private void Appliquer()
    {
        if (MessageVide.Visibility == Visibility.Visible) return;
        VueHote.Visibility = EnListe ? Visibility.Collapsed : Visibility.Visible;
        ListeHote.Visibility = EnListe ? Visibility.Visible : Visibility.Collapsed;
        // Le décor est posé derrière la vue : il se plie à la même bascule qu'elle.
        Decor.Visibility = VueHote.Visibility;
        Bascule.Visibility = _listeUtile ? Visibility.Visible : Visibility.Collapsed;
        Bascule.Content = Loc.T(EnListe ? "classements.voirpodium" : "classements.voirplus");
    }
}
