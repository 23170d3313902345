using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// Une construction : quoi porter, quelles caracteristiques poussees, quelle monture,
/// a quel niveau, dans quelle classe.
///
/// Les cles des dictionnaires sont des identifiants en texte.
/// </summary>
public sealed class BuildGrimoire
{
    public int Classe { get; set; } = 8;
    public bool Feminin { get; set; }
    public int Niveau { get; set; } = 200;
    public int Monture { get; set; } = 0;
    public int NiveauMonture { get; set; } = 200;

    /// <summary>caracteristique -> points poussés (id en texte)</summary>
    public Dictionary<string, int> Points { get; set; } = new();

    /// <summary>caracteristique -> parchemins</summary>
    public Dictionary<string, int> Parchemins { get; set; } = new();

    /// <summary>emplacement -> objet. Cle : l'id de l'emplacement, en texte ("1", "7"…) ;
    /// valeur : l'id de l'objet.</summary>
    public Dictionary<string, int> Objets { get; set; } = new();

    /// <summary>emplacement -> { id d'effet -> jet } : le roule voulu.</summary>
    public Dictionary<string, Dictionary<string, int>> Jets { get; set; } = new();

    /// <summary>sort -> grade</summary>
    public Dictionary<string, int> Grades { get; set; } = new();

    public BuildGrimoire Copie()
    {
        return new BuildGrimoire
        {
            Classe = Classe,
            Feminin = Feminin,
            Niveau = Niveau,
            Points = new Dictionary<string, int>(Points),
            Parchemins = new Dictionary<string, int>(Parchemins),
            Objets = new Dictionary<string, int>(Objets),
            Jets = Jets.ToDictionary(
                paire => paire.Key,
                paire => new Dictionary<string, int>(paire.Value)),
            Monture = Monture,
            NiveauMonture = NiveauMonture,
            Grades = new Dictionary<string, int>(Grades),
        };
    }

    /// <summary>L'objet place a cet emplacement, 0 s'il n'y en a pas.</summary>
    public int ObjetEn(int emplacement)
    {
        return Objets.TryGetValue(Cle(emplacement), out var id) ? id : 0;
    }

    public static string Cle(int nombre) =>
        nombre.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class ClasseGrimoire
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Illustration { get; set; }

    [JsonPropertyName("illustrationF")]
    public string? IllustrationFeminine { get; set; }
}

public sealed class EmplacementGrimoire
{
    public int Id { get; set; }
    public string Cle { get; set; } = "";
    public string Nom { get; set; } = "";
}

public sealed class ClassesGrimoire
{
    public int NiveauMax { get; set; } = 200;
    public List<ClasseGrimoire> Classes { get; set; } = new();
    public List<EmplacementGrimoire> Emplacements { get; set; } = new();
}

public sealed class CapitalGrimoire
{
    public int Disponible { get; set; }
    public int Depense { get; set; }
    public int Reste { get; set; }
    public bool Depasse { get; set; }
}

/// <summary>Une caracteristique de la feuille : total, base, parchemins,
/// equipement, plafond, cout du prochain point et maximum abordable.</summary>
public sealed class CaracGrimoire
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Cle { get; set; }
    public int Total { get; set; }
    public int Base { get; set; }
    public int Parchemins { get; set; }
    public int Equipement { get; set; }
    public int Plafonne { get; set; }
    public int CoutProchain { get; set; }
    public int MaxAbordable { get; set; }
}

/// <summary>Les 4 principales.</summary>
public sealed class PrincipalesGrimoire
{
    public int Pv { get; set; }
    public int Pa { get; set; }
    public int Pm { get; set; }
    public int Po { get; set; }
}

/// <summary>Une ligne de degats, resistance ou secondaire de la feuille.</summary>
public sealed class LigneFeuille
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Cle { get; set; }
    public int Valeur { get; set; }
    public string? Unite { get; set; }

    public int? Fixe { get; set; }
}

/// <summary>Ou le perso en est dans une panoplie de son build.</summary>
public sealed class PanoplieGrimoire
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public int Pieces { get; set; }
    public int Total { get; set; }
    public List<BonusDePanoplie> Bonus { get; set; } = new();
}

/// <summary>Une ligne de bonus de panoplie.</summary>
public sealed class BonusDePanoplie
{
    public string Texte { get; set; } = "";
    public string? Icone { get; set; }
    public bool Malus { get; set; }
    public int? Valeur { get; set; }
    public string? Unite { get; set; }
}

/// <summary>Une panoplie entiere : ses pieces et ses paliers.</summary>
public sealed class PanoplieComplete
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public List<PieceDUnePanoplie> Pieces { get; set; } = new();
    public List<PalierDePanoplie> Paliers { get; set; } = new();
}

/// <summary>Une piece de la panoplie.</summary>
public sealed class PieceDUnePanoplie
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public int Niveau { get; set; }
    public string? Icone { get; set; }
    public List<int> Emplacements { get; set; } = new();
    public List<EffetObjet> Effets { get; set; } = new();
}

/// <summary>Un palier : a partir de combien de pieces, quel bonus.</summary>
public sealed class PalierDePanoplie
{
    public int Pieces { get; set; }
    public List<BonusDePanoplie> Bonus { get; set; } = new();
}

/// <summary>Un souci du build, bloquant ou pas.</summary>
public sealed class ProblemeGrimoire
{
    public string Type { get; set; } = "";
    public int? Emplacement { get; set; }
    /// <summary>Le texte pret a afficher.</summary>
    public string Texte { get; set; } = "";
    public bool Bloquant { get; set; }
}

/// <summary>La feuille complete du build.</summary>
public sealed class FeuilleGrimoire
{
    public CapitalGrimoire Capital { get; set; } = new();
    public List<CaracGrimoire> Caracs { get; set; } = new();
    public PrincipalesGrimoire Principales { get; set; } = new();
    public List<LigneFeuille> Dommages { get; set; } = new();
    public List<LigneFeuille> Resistances { get; set; } = new();
    public List<LigneFeuille> Secondaires { get; set; } = new();
    public List<PanoplieGrimoire> Panoplies { get; set; } = new();
    public List<ProblemeGrimoire> Problemes { get; set; } = new();
    public Dictionary<string, int> Equipees { get; set; } = new();
    public List<int> Refusees { get; set; } = new();
    public List<PieceDuBuild> Pieces { get; set; } = new();
    public MontureGrimoire? Monture { get; set; }
}

/// <summary>Un objet porte par le build, a son emplacement.</summary>
public sealed class PieceDuBuild
{
    public int Emplacement { get; set; }
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public int Niveau { get; set; }
    public string? Icone { get; set; }
    public bool Fabricable { get; set; }
    public string? Panoplie { get; set; }
    public int? PanoplieId { get; set; }
    public List<EffetObjet> Effets { get; set; } = new();
}

/// <summary>La monture du perso : nom et bonus.</summary>
public sealed class MontureGrimoire
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public List<EffetObjet> Bonus { get; set; } = new();
}

/// <summary>Un objet candidat : icone, nom, effets, et le score la ou il est donne.</summary>
public sealed class CandidatGrimoire
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public int Niveau { get; set; }
    public string? Icone { get; set; }
    public List<EffetObjet> Effets { get; set; } = new();
    /// <summary>Sa panoplie.</summary>
    public string? Panoplie { get; set; }
    public int? PanoplieId { get; set; }
    public bool Trop { get; set; }
    public double? Score { get; set; }
    public double? ParCoup { get; set; }
    public int? Coups { get; set; }
    public int? Pa { get; set; }
}

/// <summary>Les choix offerts : montures et objets candidats.</summary>
public sealed class ChoixGrimoire
{
    public int Total { get; set; }
    public List<MontureGrimoire>? Montures { get; set; }

    public List<CandidatGrimoire> Objets { get; set; } = new();

}

/// <summary>Un effet pousse sur un objet, avec ses bornes et sa valeur.</summary>
public sealed class JetGrimoire
{
    public int Effet { get; set; }
    public string Nom { get; set; } = "";
    public string? Icone { get; set; }
    public int Min { get; set; }
    public int Max { get; set; }
    public int Valeur { get; set; }
    public bool Exo { get; set; }
    public bool Regle { get; set; }
    public bool Malus { get; set; }
}

/// <summary>Un exo propose.</summary>
public sealed class ExoGrimoire
{
    public int Effet { get; set; }
    public string Nom { get; set; } = "";
}

/// <summary>Les jets et les exos offerts.</summary>
public sealed class JetsGrimoire
{
    public List<JetGrimoire> Lignes { get; set; } = new();
    public List<ExoGrimoire> Exos { get; set; } = new();
}

/// <summary>Une ligne de degats : element, fourchette et fourchette critique.</summary>
public sealed class LigneDegats
{
    public int Element { get; set; }
    public int Min { get; set; }
    public int Max { get; set; }
    public int? CritiqueMin { get; set; }
    public int? CritiqueMax { get; set; }
    public string? Nature { get; set; }
}

/// <summary>Une case du tour : un sort ou l'arme, et combien de fois.</summary>
public sealed class EtapeDuTour
{
    public string Nom { get; set; } = "";
    public int Fois { get; set; } = 1;
    public string? Icone { get; set; }
    public bool Arme { get; set; }
}

/// <summary>Le tour : bornes de degats, PA, degats par PA et les etapes jouees.</summary>
public sealed class TourGrimoire
{
    public int Min { get; set; }
    public int Max { get; set; }
    public int Pa { get; set; }
    public double ParPa { get; set; }
    /// <summary>Les etapes dans l'ordre du tour.</summary>
    public List<EtapeDuTour> Etapes { get; set; } = new();
}

/// <summary>L'arme equipee.</summary>
public sealed class ArmeGrimoire
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Icone { get; set; }
    public int Pa { get; set; }
    public int PorteeMin { get; set; }
    public int PorteeMax { get; set; }
    public int Critique { get; set; }
    public int Coups { get; set; } = 1;
    public List<LigneDegats> Lignes { get; set; } = new();
    public int Min { get; set; }
    public int Max { get; set; }
}

public sealed class FourchetteDegats
{
    public int Min { get; set; }
    public int Max { get; set; }
}

public sealed class SortGrimoire
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    /// <summary>Le bouton du sort, chemin relatif du jeu.</summary>
    public string? Icone { get; set; }
    public int Grade { get; set; }
    public int GradeMax { get; set; }
    public int Pa { get; set; }
    public int PorteeMin { get; set; }
    public int PorteeMax { get; set; }

    /// <summary>La limite du sort, lue en texte ou en nombre.</summary>
    [JsonConverter(typeof(TexteOuNombre))]
    public string? Limite { get; set; }
    public List<LigneDegats> Lignes { get; set; } = new();

    public bool Verrouille { get; set; }
    public List<int> NiveauxDesGrades { get; set; } = new();

    public FourchetteDegats? Critique { get; set; }
}

/// <summary>Un autre sort de la classe.</summary>
public sealed class AutreSortGrimoire
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Icone { get; set; }
    public int Pa { get; set; }
    public int Niveau { get; set; }
}
