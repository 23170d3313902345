/*
 * Defines the data classes for a market dashboard and for one item's detail. TableauMarche is the
 * root: it holds the overview, per-family and per-level-band figures, the best sellers and missing
 * items, and dictionaries of items and monsters keyed by string. DetailObjetMarche holds one
 * item's per-day sales, asked prices and order book, each grouped by lot size. The attributes come
 * from System.Text.Json, and the JsonIgnore properties are computed locally, so they are neither
 * read nor written by that serializer. Almost all members are plain properties; the only logic is
 * the visibility fallback in ObjetMarche and the lot helpers in DetailObjetMarche.
 */
using System.Globalization;

namespace GameLauncher.Core;

/// <summary>
/// Each collection and nested object starts out empty rather than null, so a section missing from
/// the data still reads as empty. Only GenereLe and Vedettes can be null.
/// </summary>
public sealed class TableauMarche
{
    public string? GenereLe { get; set; }
    public List<DetailObjetMarche>? Vedettes { get; set; }
    public MetaMarche Meta { get; set; } = new();
    public List<FamilleMarche> Familles { get; set; } = new();
    public List<TrancheMarche> Tranches { get; set; } = new();
    public VueEnsembleMarche VueEnsemble { get; set; } = new();
    public List<FamilleChiffres> ParFamille { get; set; } = new();
    public List<TrancheChiffres> ParTranche { get; set; } = new();
    public CeQuiSeVend CeQuiSeVend { get; set; } = new();
    public CeQuiManque CeQuiManque { get; set; } = new();
    /// <summary>
    /// The keys of Objets and Monstres are strings, while ObjetMarche and MonstreMarche carry their
    /// own int Id. Nothing here keeps the two in step.
    /// </summary>
    public Dictionary<string, ObjetMarche> Objets { get; set; } = new();
    public Dictionary<string, MonstreMarche> Monstres { get; set; } = new();
}

/// <summary>
/// Day and timestamp values in these classes are plain strings; no code here parses them or checks
/// their format.
/// </summary>
public sealed class MetaMarche { public string? Aujourdhui { get; set; } public string? DernierJourPublie { get; set; } public string? GenereLe { get; set; } }
public sealed class FamilleMarche { public string Cle { get; set; } = ""; public string Libelle { get; set; } = ""; }
public sealed class TrancheMarche { public string Cle { get; set; } = ""; public int De { get; set; } public int A { get; set; } public int PersosActifs7j { get; set; } public int PersosActifs30j { get; set; } }
public sealed class VueEnsembleMarche
{
    public List<JourMarche> Jours { get; set; } = new();
    public Dictionary<string, PeriodeMarche> Periodes { get; set; } = new();
    public MaintenantMarche Maintenant { get; set; } = new();
    public IssueMarche IssueDesMisesEnVente30j { get; set; } = new();
    public DelaiMarche DelaiDeVente30j { get; set; } = new();
}
public sealed class JourMarche
{
    /// <summary>
    /// Publie defaults to true, so a day whose data omits the flag counts as published. The
    /// nullable counters let a day have no value at all, which is different from zero. KamasMasque
    /// is kept as a separate flag next to the nullable Kamas.
    /// </summary>
    public string Jour { get; set; } = ""; public bool Publie { get; set; } = true;
    public int? Ventes { get; set; } public long? Kamas { get; set; } public bool KamasMasque { get; set; }
    public int? ObjetsVendus { get; set; } public int? MisesEnVente { get; set; } public int? Retraits { get; set; }
    public int? LotsEnVente { get; set; } public int? ObjetsEnVente { get; set; } public long? ValeurEnVente { get; set; }
}
public sealed class PeriodeMarche
{
    public string Du { get; set; } = ""; public string Au { get; set; } = "";
    public int Ventes { get; set; } public long? Kamas { get; set; } public int ObjetsVendus { get; set; } public int MisesEnVente { get; set; }
    public int? LotsEnVenteEnFin { get; set; } public int? ObjetsEnVenteEnFin { get; set; }
    /// <summary>
    /// Precedente is of the same type, so a period can hold the one before it for comparison.
    /// Variation holds one nullable double for each compared figure.
    /// </summary>
    public PeriodeMarche? Precedente { get; set; } public VariationsMarche? Variation { get; set; }
}
public sealed class VariationsMarche { public double? Ventes { get; set; } public double? Kamas { get; set; } public double? ObjetsVendus { get; set; } public double? MisesEnVente { get; set; } public double? LotsEnVenteEnFin { get; set; } public double? ObjetsEnVenteEnFin { get; set; } }
public sealed class MaintenantMarche { public int LotsEnVente { get; set; } public int ObjetsEnVente { get; set; } public int ComptesVendeurs { get; set; } public long ValeurEnVente { get; set; } public string? OuvertureDuJournal { get; set; } }
public sealed class IssueMarche { public int MisesEnVente { get; set; } public string AuSoirDu { get; set; } = ""; public int Vendues { get; set; } public int Retirees { get; set; } public int ToujoursEnVente { get; set; } public int FinInconnue { get; set; } }
/// <summary>
/// MedianeJours is a double, so a median delay can fall between whole days.
/// </summary>
public sealed class DelaiMarche { public int Ventes { get; set; } public double MedianeJours { get; set; } public int MemeJour { get; set; } public int MoinsDUneSemaine { get; set; } }
public sealed class FamilleChiffres { public string Famille { get; set; } = ""; public string Libelle { get; set; } = ""; public int LotsEnVente { get; set; } public int ObjetsEnRupture { get; set; } public int Opportunites { get; set; } public ChiffresFamille J7 { get; set; } = new(); public ChiffresFamille J30 { get; set; } = new(); }
/// <summary>
/// Every figure here is nullable, so a family can have J7 or J30 values only partly filled.
/// </summary>
public sealed class ChiffresFamille { public int? Ventes { get; set; } public long? Kamas { get; set; } public double? VariationVentesPct { get; set; } public double? PartDesKamasPct { get; set; } }
public sealed class TrancheChiffres { public string Tranche { get; set; } = ""; public int PersosActifs7j { get; set; } public int LotsEnVente { get; set; } public double LotsParPersoActif { get; set; } }
public sealed class CeQuiSeVend { public List<ObjetVendu> PlusVendus7j { get; set; } = new(); public List<ObjetVendu> PlusVendus30j { get; set; } = new(); public List<VariationObjet> Hausses { get; set; } = new(); public List<VariationObjet> Baisses { get; set; } = new(); public List<VariationObjet> Stables { get; set; } = new(); public List<EcartObjet> EcartsOffreVente { get; set; } = new(); public EnVenteMaintenant EnVente { get; set; } = new(); public NouveauxSurLeMarche NouveauxSurLeMarche7j { get; set; } = new(); }
/// <summary>
/// LotPrincipal defaults to 1, and so does Lot in VariationObjet and EcartObjet, so an entry with
/// no lot size is read as single units.
/// </summary>
public sealed class ObjetVendu { public int Id { get; set; } public int Rang { get; set; } public int Ventes { get; set; } public int LotPrincipal { get; set; } = 1; public double PrixMedianDuLot { get; set; } }
public sealed class VariationObjet { public int Id { get; set; } public int Lot { get; set; } = 1; public double MedianeSemaine { get; set; } public double MedianeSemainePrecedente { get; set; } public int VentesSemaine { get; set; } public double VariationPct { get; set; } }
public sealed class EcartObjet { public int Id { get; set; } public int Lot { get; set; } = 1; public double PrixDemandeMin { get; set; } public double MedianeVentes30j { get; set; } public int Ventes30jDuLot { get; set; } public double EcartPct { get; set; } }
public sealed class EnVenteMaintenant { public List<ObjetEnVente> PlusDeLots { get; set; } = new(); public List<ObjetEnVente> PlusGrosseValeur { get; set; } = new(); }
public sealed class ObjetEnVente { public int Id { get; set; } public int Lots { get; set; } public long Valeur { get; set; } public double PrixUnitaireMin { get; set; } }
public sealed class NouveauxSurLeMarche { public int Objets { get; set; } public int SemainePrecedente { get; set; } public List<NouvelObjet> Liste { get; set; } = new(); }
public sealed class NouvelObjet { public int Id { get; set; } public string PremiereMiseEnVente { get; set; } = ""; public int LotsEnVente { get; set; } }
public sealed class CeQuiManque { public RupturesMarche Ruptures { get; set; } = new(); public OpportunitesMarche Opportunites { get; set; } = new(); }
public sealed class RupturesMarche { public List<RuptureObjet> Liste { get; set; } = new(); }
/// <summary>
/// Source is initialised to null!, which only silences the nullable warning. If the data has no
/// source, the property is still null at run time.
/// </summary>
public sealed class RuptureObjet { public int Id { get; set; } public bool DetailVisible { get; set; } public SourceObjet Source { get; set; } = null!; public int? Ventes30j { get; set; } public double? DernierPrix { get; set; } public int? DernierLot { get; set; } }
public sealed class OpportunitesMarche { public TotauxOpportunites Totaux { get; set; } = new(); public List<CaseOpportunites> Grille { get; set; } = new(); public List<Opportunite> Liste { get; set; } = new(); }
public sealed class TotauxOpportunites { public int JamaisMisEnVente { get; set; } }
public sealed class CaseOpportunites { public string Tranche { get; set; } = ""; public string Famille { get; set; } = ""; public int Objets { get; set; } public int DansLaListe { get; set; } }
public sealed class Opportunite { public int Id { get; set; } public string Tranche { get; set; } = ""; public bool Fabricable { get; set; } public bool Droppable { get; set; } public InteretOpportunite Interet { get; set; } = new(); public SourceObjet Source { get; set; } = null!; }
public sealed class InteretOpportunite { public int PersosActifsTranche7j { get; set; } public int RecettesQuiLUtilisent { get; set; } }
public sealed class SourceObjet
{
    /// <summary>
    /// The four source members also start as null! instead of empty instances, so each one is null
    /// until the data sets it.
    /// </summary>
    public List<MetierNiveau> Fabrication { get; set; } = null!;
    public List<MetierNiveau> Recolte { get; set; } = null!;
    public ButinSource Butin { get; set; } = null!;
    public PnjSource Pnj { get; set; } = null!;
    public bool Boutique { get; set; }
}
public sealed class MetierNiveau { public int MetierId { get; set; } public string Metier { get; set; } = ""; public int Niveau { get; set; } }
public sealed class ButinSource { public List<int> Porteurs { get; set; } = new(); public int AutresPorteurs { get; set; } }
public sealed class PnjSource { public double? PrixKamas { get; set; } public bool Jeton { get; set; } public int Marchands { get; set; } }
public sealed class ObjetMarche
{
    public int Id { get; set; } public string Nom { get; set; } = ""; public int Niveau { get; set; }
    public string Type { get; set; } = ""; public string? Famille { get; set; } public string? Tranche { get; set; }
    public string? Panoplie { get; set; } public string? Icone { get; set; } public string? IconeHd { get; set; } public bool? Detail { get; set; }

    /// <summary>
    /// Detail, when set, always wins. Otherwise the value is true only if Marche and Ventes both
    /// exist and Ventes.DetailVisible is true; a null anywhere in that chain gives false. For
    /// example, Detail null with Marche null gives false, and Detail false with
    /// Ventes.DetailVisible true gives false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool DetailVisible => Detail ?? Marche?.Ventes?.DetailVisible == true;
    // Calcul local pour la recherche ; `Nom` reste affiché tel quel.
    [System.Text.Json.Serialization.JsonIgnore]
    public string CleDeRecherche { get; set; } = "";
    /// <summary>
    /// Marche is nullable, so an item can be listed without any market data.
    /// </summary>
    public MarcheObjet? Marche { get; set; }
}
public sealed class MarcheObjet
{
    public EnVenteObjet? EnVente { get; set; } public VentesObjet? Ventes { get; set; } public bool EnRupture { get; set; }
}
/// <summary>
/// PrixUnitaireMin is nullable, so a lot count can be recorded without a minimum price. ParLot is
/// keyed by string.
/// </summary>
public sealed class EnVenteObjet { public int Lots { get; set; } public double? PrixUnitaireMin { get; set; } public Dictionary<string, FourchetteLot> ParLot { get; set; } = new(); }
public sealed class FourchetteLot { public int Lots { get; set; } public double Min { get; set; } public double Max { get; set; } }
public sealed class VentesObjet
{
    public bool DetailVisible { get; set; } public int? Ventes30j { get; set; } public double? PrixUnitaireMedian30j { get; set; }
    public int? LotPrincipal { get; set; } public double? PrixMedianDuLot30j { get; set; }
    public double? DernierPrix { get; set; } public int? DernierLot { get; set; } public string? DerniereVente { get; set; }
    public List<PointPrixUnitaire>? Serie30j { get; set; }
}
/// <summary>
/// N sits next to each daily median, so a caller can weigh a point by how many sales it came from.
/// </summary>
public sealed class PointPrixUnitaire { public string Jour { get; set; } = ""; public int N { get; set; } public double PrixUnitaireMedian { get; set; } }
public sealed class MonstreMarche { public int Id { get; set; } public string Nom { get; set; } = ""; public List<string> Zones { get; set; } = new(); public List<string> Donjons { get; set; } = new(); public string? Rang { get; set; } public int NiveauMin { get; set; } public int NiveauMax { get; set; } }

/// <summary>
/// The three dictionaries are keyed by lot size written as text, and the helpers below turn an int
/// lot into that key.
/// </summary>
public sealed class DetailObjetMarche
{
    public int Id { get; set; }
    public bool? Detail { get; set; }
    public ResumeDetail? Resume { get; set; }
    /// <summary>
    /// Lots joins the keys of all three dictionaries. A key that fails int.TryParse maps to 0 and
    /// is then dropped with the non-positive ones. For example, keys "1" and "10" here plus "10"
    /// and "x" in Carnet give [1, 10]. The sort is numeric, so "10" comes after "2".
    /// </summary>
    public Dictionary<string, List<VenteDuJour>> VentesParJour { get; set; } = new();
    public Dictionary<string, List<PrixDemandeDuJour>> PrixDemande { get; set; } = new();
    public Dictionary<string, List<OffreDuCarnet>> Carnet { get; set; } = new();

    /// <summary>Tous les lots connus pour l'objet, sans doublons et croissants.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<int> Lots =>
    [
        .. VentesParJour.Keys
            .Concat(PrixDemande.Keys)
            .Concat(Carnet.Keys)
            .Select(k => int.TryParse(k, out var lot) ? lot : 0)
            .Where(lot => lot > 0)
            .Distinct()
            .Order()
    ];

    /// <summary>
    /// When a lot is missing, VentesDuLot and DemandesDuLot return a new empty list that is not
    /// stored in the dictionary, so anything added to it is lost. CarnetDuLot returns null instead,
    /// which lets a caller tell a missing book from an empty one.
    /// </summary>
    public List<VenteDuJour> VentesDuLot(int lot) => VentesParJour.GetValueOrDefault(Cle(lot)) ?? new();
    public List<PrixDemandeDuJour> DemandesDuLot(int lot) => PrixDemande.GetValueOrDefault(Cle(lot)) ?? new();
    public List<OffreDuCarnet>? CarnetDuLot(int lot) => Carnet.GetValueOrDefault(Cle(lot));
    /// <summary>
    /// Invariant culture makes the key the same whatever the current culture is. Lookups only match
    /// keys in that plain form: a key such as "010" appears in Lots as 10 but is not found through
    /// Cle(10).
    /// </summary>
    static string Cle(int lot) => lot.ToString(CultureInfo.InvariantCulture);
}
/// <summary>
/// LotPrincipal is nullable here, unlike the default of 1 in ObjetVendu.
/// </summary>
public sealed class ResumeDetail { public int? LotPrincipal { get; set; } }
/// <summary>
/// Each entry gives the count, the minimum, the median and the maximum for one day and one lot
/// size.
/// </summary>
public sealed class VenteDuJour { public string Jour { get; set; } = ""; public int N { get; set; } public double Min { get; set; } public double Mediane { get; set; } public double Max { get; set; } }
public sealed class PrixDemandeDuJour { public string Jour { get; set; } = ""; public double Min { get; set; } public int Lots { get; set; } }
/// <summary>Une offre du carnet d'un lot : le prix demandé et le nombre de lots à ce prix.</summary>
public sealed class OffreDuCarnet { public double Prix { get; set; } public int Lots { get; set; } }
