using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>Un effet d'objet et comment le lire.</summary>
public sealed class EffetObjet
{
    public int Id { get; set; }
    public int Min { get; set; }
    public int Max { get; set; }

    /// <summary>Le texte tout fait du site — effets conditionnels inclus.</summary>
    [JsonPropertyName("texte")] public string? TexteDuSite { get; set; }

    public string? Icone { get; set; }
    public bool Malus { get; set; }
    /// <summary>
    /// Site text wins whenever it is not blank. Otherwise a range shows only when Min differs from
    /// Max and Min is non-zero. Min 10, Max 30 gives "10 à 30 Nom"; Min 0, Max 30 gives "30 Nom";
    /// Min 20, Max 20 gives "20 Nom". It is computed on every read and kept out of JSON.
    /// </summary>
    [JsonIgnore] public string Texte => !string.IsNullOrWhiteSpace(TexteDuSite) ? TexteDuSite
        : Min != Max && Min != 0 ? $"{Min} à {Max} {Nom}" : $"{Max} {Nom}";
    /// <summary>
    /// Defaults to empty, so a text built from Min and Max then ends with a space, for example "30
    /// ".
    /// </summary>
    public string Nom { get; set; } = "";
}

/// <summary>
/// Une puce du rail d'icônes latéral :
/// Type pour un type d'objet, Categorie pour un groupe de types.
/// </summary>
public sealed class PuceRail
{
    public string Cle { get; set; } = "";
    public int? Type { get; set; }
    public int? Categorie { get; set; }
    public string? Icone { get; set; }
}

public sealed class PieceDePanoplie
{
    public int Id { get; set; }
    public string? Icone { get; set; }
    public string Nom { get; set; } = "";
}

/// <summary>Une case colorée de l'encadré d'arme.</summary>
public sealed class CaseArme
{
    public string Libelle { get; set; } = "";
    public string Valeur { get; set; } = "";
    public string? Icone { get; set; }
}

public sealed class ArmeEncyclopedie
{
    /// <summary>
    /// Both lists start empty, so an absent field gives an empty list rather than null.
    /// </summary>
    public List<CaseArme> Cases { get; set; } = [];
    public List<string> Particularites { get; set; } = [];
}

public sealed class SourceDeButin
{
    public int Monstre { get; set; }
    public string Nom { get; set; } = "";
    public string? Image { get; set; }
    public double TauxMin { get; set; }
    public double TauxMax { get; set; }
}

/// <summary>Un objet des résultats de recherche.</summary>
public sealed class ObjetTrouve
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string Type { get; set; } = "";
    public int Niveau { get; set; }
    public string? Icone { get; set; }
    public string? Panoplie { get; set; }
    public List<EffetObjet> Effets { get; set; } = [];
}

public sealed class ResultatRecherche
{
    public int Total { get; set; }
    public List<ObjetTrouve> Objets { get; set; } = [];
}

public sealed class IngredientRecette
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public int Quantite { get; set; }
    public string? Icone { get; set; }
}

public sealed class RecetteObjet
{
    public string Metier { get; set; } = "";

    public List<IngredientRecette> Ingredients { get; set; } = [];
}

/// <summary>La fiche complète d'un objet.</summary>
public sealed class FicheEncyclopedie
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string Type { get; set; } = "";
    public int Niveau { get; set; }
    public string? Icone { get; set; }
    public string? Description { get; set; }
    public string? Panoplie { get; set; }
    /// <summary>Conditions d'équipement.</summary>
    public string? Conditions { get; set; }

    /// <summary>Les conditions décomposées en titre et lignes.</summary>
    [JsonPropertyName("conditionsTitre")] public string? ConditionsTitre { get; set; }
    /// <summary>
    /// Nullable, unlike Effets, so an absent field stays null rather than becoming an empty list.
    /// </summary>
    [JsonPropertyName("conditionsLignes")] public List<string>? ConditionsLignes { get; set; }
    public int Poids { get; set; }

    /// <summary>Équipé à deux mains.</summary>
    public bool DeuxMains { get; set; }

    /// <summary>Renseigné quand l'objet est une arme.</summary>
    public ArmeEncyclopedie? Arme { get; set; }

    /// <summary>Section Dommages : titre + effets.</summary>
    public List<EffetObjet>? Dommages { get; set; }
    public string? DommagesTitre { get; set; }
    public string? EffetsTitre { get; set; }
    /// <summary>
    /// Unlike Dommages, this starts as an empty list, so an absent field reads as no effects rather
    /// than null.
    /// </summary>
    public List<EffetObjet> Effets { get; set; } = [];

    public List<string> Butin { get; set; } = [];
    public RecetteObjet? Recette { get; set; }

    /// <summary>L'image HD des fiches.</summary>
    public string? IconeHd { get; set; }

    public List<PieceDePanoplie>? PanoplieObjets { get; set; }
    public List<SourceDeButin>? ButinDetail { get; set; }
    public ResumeHdv? Hdv { get; set; }
    public List<int>? Emplacements { get; set; }
}

/// <summary>
/// Résumé HDV d'un objet : prix moyen de la semaine, tendance, volume,
/// en quantité-unité.
/// </summary>
public sealed class ResumeHdv
{
    /// <summary>
    /// Starts at 1 so a payload without a lot size still reads as single units. The deserializer
    /// keeps this value when the field is absent.
    /// </summary>
    public int Lot { get; set; } = 1;
    public bool Detail { get; set; }
    /// <summary>
    /// Nullable so that having no weekly price stays distinct from a price of zero.
    /// </summary>
    public long? PrixSemaine { get; set; }
    /// <summary>
    /// Nullable so that having no trend stays distinct from a change of 0 %.
    /// </summary>
    public int? VariationPct { get; set; }
    public int Ventes30j { get; set; }
    public int LotsEnVente { get; set; }
}

/// <summary>Un effet que l'on peut exiger d'un objet.</summary>
public sealed class EffetFiltrable
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
}

public sealed class GroupeEffets
{
    public string Nom { get; set; } = "";
    public List<EffetFiltrable> Effets { get; set; } = [];
}

public sealed class EntreeNommee
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    /// <summary>
    /// Any list that displays entries through ToString shows the name instead of the type name.
    /// </summary>
    public override string ToString() => Nom;
}

/// <summary>Une case de l'arborescence d'icônes du filtre avancé.</summary>
public sealed class CategorieObjets
{
    public int Id { get; set; }

    /// <summary>Clé de libellé — traduite juste à l'affichage.</summary>
    public string Cle { get; set; } = "";
}

public sealed class FiltresEncyclopedie
{
    /// <summary>Le niveau maximal, 200 par défaut.</summary>
    public int NiveauMax { get; set; } = 200;
    public List<EntreeNommee> Types { get; set; } = [];
    public List<CategorieObjets> Categories { get; set; } = [];
    public List<GroupeEffets> Groupes { get; set; } = [];
    public List<PuceRail> Rail { get; set; } = [];
}

/// <summary>Une ligne du panier.</summary>
public sealed class LignePanier
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Icone { get; set; }
    public int Quantite { get; set; }
    public bool Decompose { get; set; }
    public int Niveau { get; set; }
    public string? Metier { get; set; }
    public bool Decomposable { get; set; }
}

/// <summary>Un ingrédient du calcul.</summary>
public sealed class IngredientAtelier
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Icone { get; set; }
    public long Total { get; set; }
    public long Possede { get; set; }
    public long Manque { get; set; }
    public bool Fabricable { get; set; }
    public long? PrixMoyen { get; set; }
    public List<string> Butin { get; set; } = [];
    public List<SourceDeButin> Sources { get; set; } = [];
    public bool Decomposable { get; set; }
    public List<ComposantAtelier> Composants { get; set; } = [];
    public bool Fabrique { get; set; }
    public string? Metier { get; set; }
    public int NiveauMetier { get; set; }
    public List<PartDeMembre> Parts { get; set; } = [];
}

public sealed class PartDeMembre
{
    public int Membre { get; set; }
    public long Quantite { get; set; }
}

public sealed class MembreAtelier
{
    public int? Id { get; set; }
    public string Nom { get; set; } = "";
    public bool Moi { get; set; }
    public bool Createur { get; set; }
}

/// <summary>Un composant d'un objet à fabriquer.</summary>
public sealed class ComposantAtelier
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Icone { get; set; }
    public long Quantite { get; set; }
    public long Manque { get; set; }
    public bool Fabrique { get; set; }
}

/// <summary>Un métier du plan avec son niveau actuel.</summary>
public sealed class MetierDuPlan
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public int Niveau { get; set; }
}

public sealed class ListeAtelier
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    /// <summary>
    /// Starts at 1 when the field is absent, the same default as ApercuListe.Membres.
    /// </summary>
    public int Membres { get; set; } = 1;
    public int Objets { get; set; }
    public long Reunis { get; set; }
    public long Total { get; set; }
    public bool Suivie { get; set; }

    /// <summary>Pour les listes copiées : la liste mère.</summary>
    public string? De { get; set; }

    /// <summary>Code de liaison — renseigné pour les listes du compte.</summary>
    public string? Code { get; set; }

    /// <summary>Renseigné pour une copie.</summary>
    public string? CopieDe { get; set; }
}

/// <summary>
/// Ce que montre la fiche d'une liste partagée, lue par son code.
/// </summary>
public sealed class ApercuListe
{
    public bool Trouve { get; set; }
    public string Nom { get; set; } = "";
    public string? De { get; set; }
    /// <summary>
    /// Starts at 1 when the field is absent, matching ListeAtelier.Membres.
    /// </summary>
    public int Membres { get; set; } = 1;
    public long Reunis { get; set; }
    public long Total { get; set; }
    public List<ObjetApercu> Objets { get; set; } = [];

    /// <summary>Pourquoi la liste est fermée ; null quand on peut copier.</summary>
    public string? Refus { get; set; }

    /// <summary>Renseigné si je la copie déjà.</summary>
    public int? Suivie { get; set; }
}

public sealed class ObjetApercu
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Icone { get; set; }
    public int Quantite { get; set; }
}

/// <summary>Le résultat d'une action sur les listes.</summary>
public sealed record ResultatListe(int? Id, string Raison);
