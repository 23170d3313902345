using System.Windows;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>Une case d'équipement ou de sac, reconstruite à chaque changement.</summary>
public sealed class CaseVue : LigneAvecIcone
{
    /// <summary>L'emplacement dans l'ordre de l'interface.</summary>
    public int Emplacement { get; init; }

    /// <summary>L'objet posé, ou 0 quand l'emplacement est vide.</summary>
    public int ObjetId { get; init; }

    /// <summary>Une case du volet de comparatif.</summary>
    public bool Petite { get; init; }

    /// <summary>L'emplacement ne porte aucun objet.</summary>
    public bool Vide => ObjetId == 0;

    /// <summary><c>true</c> quand l'emplacement est réglé (verrouillé).</summary>
    public bool Reglee { get; init; }

    /// <summary><c>true</c> quand un objet peut être fabriqué pour cet emplacement.</summary>
    public bool Fabricable { get; init; }

    /// <summary><c>true</c> quand l'objet posé a été écarté.</summary>
    public bool Refusee { get; init; }

    /// <summary><c>true</c> quand l'objet est marqué comme voulu.</summary>
    public bool Choisie { get; init; }

    /// <summary>Le côté d'une case d'équipement, ou de sac.</summary>
    public double Taille => Petite ? 52 : 72;

    /// <summary>L'image de l'objet dans sa case, sensiblement plus petite qu'elle.</summary>
    public double TailleIcone => Petite ? 40 : 50;

    /// <summary>L'emplacement vide, avec son nom en clair.</summary>
    public Visibility VisibiliteLibelle => Vide && !Petite ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Une case avec un objet.</summary>
    public Visibility VisibiliteIcone => Vide ? Visibility.Collapsed : Visibility.Visible;

    public Visibility VisibiliteActions => !Vide && !Petite ? Visibility.Visible : Visibility.Collapsed;

    public Visibility VisibiliteFabrication =>
        Fabricable && !Petite ? Visibility.Visible : Visibility.Collapsed;

    public Visibility VisibiliteReglee => Reglee ? Visibility.Visible : Visibility.Collapsed;

    public Visibility VisibiliteRefusee => Refusee ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>L'infobulle de l'objet posé, bâtie à la demande.</summary>
    public System.Func<FrameworkElement>? Bulle { get; init; }

    public string Libelle { get; init; } = "";

    public string Nom { get; init; } = "";
}

/// <summary>Une carte de panoplie dans l'onglet Panoplies.</summary>
public sealed class CartePanoplieVue
{
    /// <summary>Identifiant Dofus de la panoplie, pour y aller en cliquant.</summary>
    public int Id { get; init; }

    public string Nom { get; init; } = "";

    /// <summary>Le décompte des pièces de la panoplie.</summary>
    public string Compte { get; init; } = "";

    /// <summary>Un carreau par pièce.</summary>
    public List<Brush> Morceaux { get; init; } = [];

    /// <summary>Les pastilles de bonus, comme dans la fenêtre de détail.</summary>
    public List<PastilleBonusVue> Bonus { get; init; } = [];
}

/// <summary>Une pièce de panoplie, avec ses effets.</summary>
public sealed class PiecePanoplieVue : LigneAvecIcone
{
    public int Id { get; init; }

    public string Nom { get; init; } = "";

    public string Niveau { get; init; } = "";

    public string SousTitre { get; init; } = "";

    public List<LigneEffet> Effets { get; init; } = [];

    public Visibility VisibiliteEffets => Effets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary><c>true</c> quand la pièce est déjà portée.</summary>
    public bool Portee { get; init; }

    public bool Cochee { get; init; }

    /// <summary>L'état de la case à cocher : indéterminé pour une pièce portée.</summary>
    public bool? Etat => Portee ? null : Cochee;

    public bool Selectionnable => !Portee;

    public Visibility VisibilitePortee => Portee ? Visibility.Visible : Visibility.Collapsed;
}

public sealed class PastilleBonusVue
{
    public ImageSource? Image { get; init; }

    /// La valeur, avec son unité. Seule affichée quand il n'y a pas d'image.
    public string Valeur { get; init; } = "";

    public Brush Couleur { get; init; } = TeintesGrimoire.Fort;

    public string Infobulle { get; init; } = "";

    public Visibility VisibiliteImage => Image is null ? Visibility.Collapsed : Visibility.Visible;

    public static PastilleBonusVue Depuis(BonusDePanoplie bonus)
    {
        var image = Icones.Caracteristique(bonus.Icone);

        var valeur = bonus.Valeur is { } v && image is not null
            ? (v >= 0 ? "+" + v.ToString("N0", Formats.Culture) : "−" + (-v).ToString("N0", Formats.Culture))
              + (string.IsNullOrEmpty(bonus.Unite) ? "" : "\u00A0" + bonus.Unite)
            : null;

        return new PastilleBonusVue
        {
            Image = valeur is null ? null : image,
            Valeur = valeur ?? bonus.Texte,
            Couleur = bonus.Malus || bonus.Valeur < 0 ? TeintesGrimoire.Moins : TeintesGrimoire.Fort,
            Infobulle = bonus.Texte,
        };
    }
}

public sealed class LigneStatVue
{
    public ImageSource? Image { get; init; }

    public string Nom { get; init; } = "";

    public string Valeur { get; init; } = "";

    /// <summary>Une quantité à côté de la valeur, sous forme de « (+3) » ; vide quand il n'y en a pas.</summary>
    public string Extra { get; init; } = "";

    public Brush CouleurValeur { get; init; } = TeintesGrimoire.Fort;

    public string Ecart { get; init; } = "";

    public Brush EcartCouleur { get; init; } = TeintesGrimoire.Plus;

    public Visibility VisibiliteEcart { get; init; } = Visibility.Collapsed;

    /// <summary>Le fond de la ligne.</summary>
    public Brush Fond { get; init; } = Brushes.Transparent;

    public Visibility VisibiliteExtra =>
        string.IsNullOrEmpty(Extra) ? Visibility.Collapsed : Visibility.Visible;
}

/// <summary>Une tuile du résumé du personnage coiffant les onglets.</summary>
public sealed class TuileVue
{
    public string Valeur { get; init; } = "";

    public string Libelle { get; init; } = "";

    public string Ecart { get; init; } = "";

    public Brush EcartCouleur { get; init; } = TeintesGrimoire.Plus;

    public Visibility VisibiliteEcart { get; init; } = Visibility.Collapsed;
}

/// <summary>Un objet proposé pour un emplacement, avec son score et ses effets.</summary>
public sealed class CandidatVue : LigneAvecIcone
{
    public int Id { get; init; }

    public string Nom { get; init; } = "";

    public string Niveau { get; init; } = "";

    public string SousTitre { get; init; } = "";

    public string Rang { get; init; } = "";

    public string Score { get; init; } = "";

    public string ScoreDetail { get; init; } = "";

    public string ScoreCoups { get; init; } = "";

    public Visibility VisibiliteNiveau =>
        string.IsNullOrEmpty(Niveau) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility VisibiliteRang =>
        string.IsNullOrEmpty(Rang) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility VisibiliteScore =>
        string.IsNullOrEmpty(Score) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility VisibiliteCoups =>
        string.IsNullOrEmpty(ScoreCoups) ? Visibility.Collapsed : Visibility.Visible;

    public bool Portee { get; init; }

    public double Opacite { get; init; } = 1;

    public List<LigneEffet> Effets { get; init; } = [];

    public Visibility VisibiliteEffets => Effets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Le nom de la panoplie de l'objet, s'il en a une.</summary>
    public string? Panoplie { get; init; }

    public int? PanoplieId { get; init; }

    public bool EstMonture { get; init; }
}

/// <summary>Une étape, avec son nombre de répétitions.</summary>
public sealed class EtapeVue : LigneAvecIcone
{
    public string Nom { get; init; } = "";

    public string Fois { get; init; } = "";

    public Visibility VisibiliteFois =>
        string.IsNullOrEmpty(Fois) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility VisibilitePlus { get; init; }
}

/// <summary>Une ligne de dégâts d'un sort.</summary>
public sealed class DegatsVue
{
    public ImageSource? Image { get; init; }

    public string Texte { get; init; } = "";

    public Brush Couleur { get; init; } = TeintesGrimoire.Neutre;

    public string? Infobulle { get; init; }
}

/// <summary>Un jet du comparatif.</summary>
public sealed class JetVue
{
    public int Effet { get; init; }

    public ImageSource? Image { get; init; }

    public string Nom { get; init; } = "";

    public int Min { get; init; }
    public int Max { get; init; }

    /// <summary>La valeur du jet, modifiable.</summary>
    public int Valeur { get; set; }

    /// <summary>Le jet vient d'un objet exotique.</summary>
    public bool Exo { get; init; }

    /// <summary>Un malus, affiché précédé de « − ».</summary>
    public bool Malus { get; init; }

    public string Affiche => (Malus ? "−" : "") + Valeur.ToString(System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>Une caractéristique, avec les moyens d'y ajouter ou d'en retirer des points.</summary>
public sealed class CaracVue
{
    public int Id { get; init; }

    public ImageSource? Image { get; init; }

    public string Nom { get; init; } = "";

    public string Total { get; init; } = "";

    public string Detail { get; init; } = "";

    public string Points { get; init; } = "0";

    public string Ecart { get; init; } = "";

    public Brush EcartCouleur { get; init; } = TeintesGrimoire.Plus;

    public Visibility VisibiliteEcart { get; init; } = Visibility.Collapsed;

    /// <summary>Le fond de la case.</summary>
    public Brush Fond { get; init; } = Brushes.Transparent;

    public bool PeutMoins { get; init; }

    public bool PeutPlus { get; init; }

    /// <summary>L'infobulle du bouton d'ajout, s'il y en a une.</summary>
    public string? InfobullePlus { get; init; }
}

/// <summary>Un degré de sort du tableau des grades.</summary>
public sealed class GradeVue
{
    /// <summary>Le sort lui-même.</summary>
    public int SortId { get; init; }

    /// <summary>Le degré du sort.</summary>
    public int Grade { get; init; }
    public string Texte => Grade.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary><c>true</c> pour un degré qui reçoit le clic.</summary>
    public bool Actif { get; init; }

    /// <summary><c>true</c> pour le degré coché.</summary>
    public bool Coche { get; init; }

    /// <summary>L'infobulle du degré, s'il y en a une.</summary>
    public string? Infobulle { get; init; }
}

public sealed class SortVue : LigneAvecIcone
{
    public int Id { get; init; }

    public string Nom { get; init; } = "";

    public string SousTitre { get; init; } = "";

    public List<GradeVue> Grades { get; init; } = [];

    public string Limite { get; init; } = "";

    public List<DegatsVue> Degats { get; init; } = [];

    public string Critique { get; init; } = "";

    /// <summary>Un sort sans rang permis s'efface, sans cacher ce qu'il fait.</summary>
    public double Opacite { get; init; } = 1;
}

/// <summary>Une ligne des Actions autres que les sorts du personnage.</summary>
public sealed class AutreSortVue : LigneAvecIcone
{
    public string Nom { get; init; } = "";

    public string Detail { get; init; } = "";
}

/// <summary>Une ligne du tableau comparatif des builds.</summary>
public sealed class BuildLigneVue
{
    public int Id { get; init; }

    public ImageSource? Tete { get; init; }

    public string Nom { get; init; } = "";

    public string Detail { get; init; } = "";

    public bool Courant { get; init; }

    /// <summary>La visibilité du bouton de partage.</summary>
    public Visibility VisibilitePartage { get; init; } = Visibility.Collapsed;
}

/// <summary>Une classe, dans le stepper de classe du tableau comparatif de builds.</summary>
public sealed class ClasseVue
{
    public int Id { get; init; }

    public ImageSource? Tete { get; init; }

    public string Nom { get; init; } = "";
}

public static class Groupes
{
    /// <summary>Joint par des espaces les groupes séparés par « | », chacun rendu insécable.</summary>
    public static string Insecables(string texte) =>
        string.Join(
            " ",
            texte.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(g => g.Replace(' ', '\u00A0')));
}
