using System.Windows;
using System.Windows.Controls;

namespace GameLauncher.Ui;

/// <summary>
/// Le choix de la langue au premier démarrage : chaque clic l'applique tout de suite (les textes changent
/// sous les yeux), « Continuer » le valide.
/// </summary>
public partial class LanguagePanel : UserControl
{
    /// <summary>Une langue vient d'être cliquée : son code.</summary>
    public event EventHandler<string>? LangueChoisie;

    /// <summary>Le choix est fait.</summary>
    public event EventHandler? Termine;

    public LanguagePanel()
    {
        InitializeComponent();
    }

    /// <summary>Redessine la liste, la langue <paramref name="code"/> cochée.</summary>
    public void Rafraichir(string code)
    {
        Liste.ItemsSource = Drapeaux.Lignes(code);
    }

    private void Langue_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string code })
            LangueChoisie?.Invoke(this, code);
    }

    private void Valider_Click(object sender, RoutedEventArgs e) => Termine?.Invoke(this, EventArgs.Empty);
}
