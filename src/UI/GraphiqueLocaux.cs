using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CultureInfo = System.Globalization.CultureInfo;
using FormattedText = System.Windows.Media.FormattedText;
using Media = System.Windows.Media;

namespace GameLauncher.Ui;

/// <summary>Prix d'un jour : nombre de ventes, médiane, minimum et maximum.</summary>
public sealed class JourDePrix
{
    public int Ventes { get; init; }
    public double Mediane { get; init; }
    public double Min { get; init; }
    public double Max { get; init; }
    public bool Unite { get; init; }
}

/// <summary>Demande d'un jour : prix minimum et nombre de lots.</summary>
public sealed class DemandeDuSoir
{
    public double Min { get; init; }
    public int Lots { get; init; }
}

/// <summary>Une série pour le graphique : dates, volumes, valeurs et bandes de prix par jour.
/// <see cref="Nombre"/> : la mise en forme d'une valeur.
/// <see cref="TexteVide"/> : ce qui s'affiche là où une série n'a rien mesuré.</summary>
public sealed class SerieDuGraphique
{
    public string[] Dates { get; init; } = Array.Empty<string>();
    public FormeDeCourbe Forme { get; init; }
    public bool Entier { get; init; }
    public double[] Volumes { get; init; }
    public double Max { get; init; }
    /// <summary>Bande de prix de chaque jour.</summary>
    public JourDePrix[] Prix { get; init; } = Array.Empty<JourDePrix>();
    /// <summary>La demande de chaque jour.</summary>
    public DemandeDuSoir[] Demandes { get; init; } = Array.Empty<DemandeDuSoir>();
    /// <summary>Valeurs par jour ; un jour sans valeur est une rupture de la courbe.</summary>
    public Nullable<double>[] Valeurs { get; init; } = Array.Empty<Nullable<double>>();
    /// <summary>Jours masqués, par jour.</summary>
    public bool[] Masques { get; init; } = Array.Empty<bool>();
    public string LibelleVolume { get; init; } = "";
    public string TexteVide { get; init; } = "";
    public Func<double, string> Nombre { get; init; } = v => v.ToString(CultureInfo.CurrentCulture);
    public int Jours => Dates.Length;
}

/// <summary>Couleurs et traits du graphique, gelés une fois pour toutes.</summary>
internal static class EncresGraphique
{
    private static Brush Geler(byte a, byte r, byte g, byte b)
    {
        var brosse = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brosse.Freeze();
        return brosse;
    }

    private static Pen Trait(Brush pinceau, double epaisseur)
    {
        var trait = new Pen(pinceau, epaisseur) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        trait.Freeze();
        return trait;
    }

    /// <summary>Trait en tirets de la courbe de demande ; dans WPF, les longueurs des tirets
    /// sont des multiples de l'épaisseur du trait.</summary>
    private static Pen TraitTirets()
    {
        var trait = new Pen(Muted, 1.5) { DashStyle = new DashStyle([8.0 / 3, 2.0], 0) };
        trait.Freeze();
        return trait;
    }

    public static readonly Brush Muted = Geler(255, 154, 160, 189);
    public static readonly Brush Strong = Geler(255, 243, 234, 214);
    public static readonly Brush Accent = Geler(255, 240, 138, 36);
    public static readonly Brush AccentLight = Geler(255, 255, 199, 106);
    public static readonly Brush Panel = Geler(255, 20, 27, 51);
    public static readonly Brush Aire = Geler(33, 240, 138, 36);
    public static readonly Brush Bande = Geler(61, 240, 138, 36);
    public static readonly Brush BandeActive = Geler(107, 240, 138, 36);
    public static readonly Brush Volume = Geler(255, 91, 102, 144);
    public static readonly Brush VolumeActif = Geler(255, 154, 160, 189);
    public static readonly Brush Masque = Geler(11, 255, 255, 255);
    public static readonly Pen Grille = Trait(Geler(23, 255, 255, 255), 1);
    public static readonly Pen Base = Trait(Geler(41, 255, 255, 255), 1);
    public static readonly Pen Ligne = Trait(Accent, 2);
    public static readonly Pen ContourPoint = Trait(Panel, 2);
    public static readonly Pen Demande = TraitTirets();
    public static readonly Pen MiniAvant = Trait(Volume, 1.5);
    public static readonly Pen MiniSemaine = Trait(Accent, 1.5);
    public static readonly Pen MiniLigne = Trait(Muted, 1.5);
}
