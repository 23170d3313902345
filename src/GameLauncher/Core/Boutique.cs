/*
 * These are the data types that System.Text.Json fills from the launcher's shop responses: shop
 * state with packs, campaign and loyalty, the catalogue with categories, articles, item sheets,
 * home slides and rotations, and purchase replies. Each JSON key is bound explicitly through
 * JsonPropertyName, so renaming a C# property does not change the wire format. Members marked
 * JsonIgnore are computed on every read from the deserialized fields and are never serialized
 * back. CatalogueBoutique ties an article to its item sheet through the first entry of its
 * content, and timestamps sent as Unix milliseconds are turned into UTC DateTime values on demand.
 * List and object initializers keep those members non-null when their key is missing from the
 * JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// A shop campaign: a percentage, a start and end, a remaining-seconds figure and the ids of the
/// packs it covers. Packs stays null when the key is absent or null, which differs from an empty
/// list.
/// </summary>
public sealed class CampagneBoutique
{
    [JsonPropertyName("id")]                    public int       Id               { get; set; }
    [JsonPropertyName("pourcent")]              public int       Pourcent         { get; set; }
    [JsonPropertyName("titre")]                 public string    Titre            { get; set; } = "";
    [JsonPropertyName("texte")]                 public string    Texte            { get; set; } = "";
    [JsonPropertyName("debut")]                 public DateTime  Debut            { get; set; }
    [JsonPropertyName("fin")]                   public DateTime  Fin              { get; set; }
    /// <summary>
    /// This is the figure from the response and nothing here updates it afterwards;
    /// EtatBoutique.RecuLeUtc records when the containing state was built, which a countdown can
    /// use as its starting instant.
    /// </summary>
    [JsonPropertyName("secondesRestantes")]     public long      SecondesRestantes { get; set; }
    [JsonPropertyName("packs")]                 public List<int>? Packs           { get; set; }
}

/// <summary>
/// An Ogrine pack offer with its price and its Ogrine breakdown. TotalSansFidelite subtracts
/// FideliteOgrines from OgrinesTotal with no clamping, so a total of 1200 with 50 loyalty Ogrines
/// gives 1150, and a loyalty part larger than the total gives a negative value. BaseAffichee uses
/// OgrinesBase only when it is above zero: a base of 0 with Ogrines of 1000 shows 1000, and a
/// negative base also falls back to Ogrines.
/// </summary>
public sealed class PackOgrines
{
    [JsonPropertyName("id")]                 public int        Id               { get; set; }
    [JsonPropertyName("nom")]                public string     Nom              { get; set; } = "";
    [JsonPropertyName("description")]        public string     Description      { get; set; } = "";
    /// <summary>
    /// A preformatted price string taken as sent; nothing here derives it from PrixEuros,
    /// PrixMontant or Devise, so it can drift from them if the server sends inconsistent values.
    /// </summary>
    [JsonPropertyName("prixAffiche")]        public string     PrixAffiche      { get; set; } = "";
    [JsonPropertyName("prixEuros")]          public decimal    PrixEuros        { get; set; }
    [JsonPropertyName("prixMontant")]        public decimal    PrixMontant      { get; set; }
    [JsonPropertyName("devise")]             public string     Devise           { get; set; } = "";
    [JsonPropertyName("ogrines")]            public long       Ogrines          { get; set; }
    [JsonPropertyName("ogrinesBase")]        public long       OgrinesBase      { get; set; }
    [JsonPropertyName("bonusPourcent")]      public int        BonusPourcent    { get; set; }
    [JsonPropertyName("bonusOgrines")]       public long       BonusOgrines     { get; set; }
    [JsonPropertyName("fideliteOgrines")]    public long       FideliteOgrines  { get; set; }
    [JsonPropertyName("bonusPackOgrines")]   public long       BonusPackOgrines { get; set; }
    [JsonPropertyName("ogrinesTotal")]       public long       OgrinesTotal     { get; set; }
    [JsonPropertyName("pourcentPremierAchat")] public int      PourcentPremierAchat { get; set; }
    [JsonPropertyName("pourcentCampagne")]   public int        PourcentCampagne { get; set; }
    [JsonPropertyName("image")]              public string?    Image            { get; set; }
    [JsonPropertyName("etiquette")]          public string?    Etiquette        { get; set; }
    [JsonPropertyName("badge")]              public string?    Badge            { get; set; }
    [JsonPropertyName("cadeau")]             public CadeauDePack? Cadeau        { get; set; }

    /// <summary>Le total sans la part de fidélité.</summary>
    [JsonIgnore]
    public long TotalSansFidelite => OgrinesTotal - FideliteOgrines;

    /// <summary>La base quand elle est renseignée, sinon le montant d'Ogrines.</summary>
    [JsonIgnore]
    public long BaseAffichee => OgrinesBase > 0 ? OgrinesBase : Ogrines;
}

/// <summary>
/// A gift object attached to a pack; when the JSON omits "quantite", Quantite keeps its default of
/// 1 rather than 0.
/// </summary>
public sealed class ObjetDeCadeau
{
    [JsonPropertyName("itemId")]   public int     ItemId   { get; set; }
    [JsonPropertyName("nom")]      public string  Nom      { get; set; } = "";
    [JsonPropertyName("quantite")] public int     Quantite { get; set; } = 1;
    [JsonPropertyName("icone")]    public string? Icone    { get; set; }
}

/// <summary>
/// The gift of a pack: an optional single Piece plus a list of objects that stays empty, not null,
/// when "objets" is missing.
/// </summary>
public sealed class CadeauDePack
{
    [JsonPropertyName("piece")]            public ObjetDeCadeau?              Piece { get; set; }
    [JsonPropertyName("objets")]           public List<ObjetDeCadeau>         Objets { get; set; } = new();
    [JsonPropertyName("texte")]            public string                      Texte { get; set; } = "";
}

/// <summary>
/// The account's loyalty standing: current percentage and tier, cumulative spend in cents, the next
/// tier if sent, and the full tier grid. Suivant is null whenever the key is absent, so callers
/// must handle a missing next tier.
/// </summary>
public sealed class FideliteCompte
{
    [JsonPropertyName("pourcent")]     public int    Pourcent { get; set; }
    [JsonPropertyName("palier")]       public string? Palier { get; set; }
    [JsonPropertyName("teinte")]       public string? Teinte { get; set; }
    /// <summary>
    /// An amount in cents held as a long, on the same scale as the SeuilCents thresholds of the
    /// tiers in Paliers.
    /// </summary>
    [JsonPropertyName("cumulCents")]   public long   CumulCents { get; set; }
    [JsonPropertyName("suivant")]      public PalierSuivant? Suivant { get; set; }
    [JsonPropertyName("paliers")]      public List<PalierFidelite> Paliers { get; set; } = new();
}

/// <summary>Un palier de la grille de fidélité.</summary>
public sealed class PalierFidelite
{
    [JsonPropertyName("pourcent")]   public int    Pourcent { get; set; }
    [JsonPropertyName("palier")]     public string Palier { get; set; } = "";
    [JsonPropertyName("teinte")]     public string? Teinte { get; set; }
    [JsonPropertyName("seuilCents")] public long   SeuilCents { get; set; }
}

/// <summary>Le palier suivant du compte, avec ce qu'il manque pour l'atteindre.</summary>
public sealed class PalierSuivant
{
    [JsonPropertyName("pourcent")]    public int    Pourcent { get; set; }
    [JsonPropertyName("palier")]      public string Palier { get; set; } = "";
    [JsonPropertyName("teinte")]      public string? Teinte { get; set; }
    [JsonPropertyName("seuilCents")]  public long   SeuilCents { get; set; }
    /// <summary>
    /// The missing amount is taken from the server as sent; it is not recomputed here from
    /// SeuilCents and the account's CumulCents.
    /// </summary>
    [JsonPropertyName("manqueCents")] public long   ManqueCents { get; set; }
}


/// <summary>
/// A snapshot of the shop for the account. MoneroOuvert and BitcoinOuvert test Moyens
/// case-insensitively, so "Monero" and "MONERO" both count. MoyensProposes calls
/// MoyensDePaiement.Proposes on Moyens on each read and keeps no cached result. RecuLeUtc has only
/// an initializer and no setter, so it holds the UTC instant at which the object was constructed,
/// which is when it is deserialized; it is never read from JSON.
/// </summary>
public sealed class EtatBoutique
{
    /// <summary>
    /// Nullable, so a missing balance stays distinct from a balance of zero.
    /// </summary>
    [JsonPropertyName("solde")]               public long?      Solde            { get; set; }
    /// <summary>
    /// Initialized to a new instance so it is non-null when the key is absent; an explicit JSON
    /// null would still overwrite it with null.
    /// </summary>
    [JsonPropertyName("premierAchat")]        public PremierAchat PremierAchat   { get; set; } = new();
    [JsonPropertyName("campagne")]            public CampagneBoutique? Campagne  { get; set; }
    [JsonPropertyName("plusChoisi")]          public int?       PlusChoisi       { get; set; }
    [JsonPropertyName("meilleureValeur")]     public int?       MeilleureValeur  { get; set; }
    [JsonPropertyName("cadeauDes")]           public string?    CadeauDes        { get; set; }
    [JsonPropertyName("paiementDisponible")]  public bool       PaiementDisponible { get; set; }
    [JsonPropertyName("bonAchat")]            public BonsAchat? BonAchat         { get; set; }
    /// <summary>
    /// A credit amount in cents, as a long; it is zero when the key is absent.
    /// </summary>
    [JsonPropertyName("avoirCents")]          public long       AvoirCents       { get; set; }
    [JsonPropertyName("fidelite")]            public FideliteCompte?  Fidelite   { get; set; }
    [JsonPropertyName("factureEnCours")]      public FactureEnCours? FactureEnCours { get; set; }

    /// <summary>Si la Monero fait partie des moyens proposés.</summary>
    [JsonIgnore]
    public bool MoneroOuvert => Moyens.Contains("monero", StringComparer.OrdinalIgnoreCase);

    /// <summary>Si le Bitcoin fait partie des moyens proposés.</summary>
    [JsonIgnore]
    public bool BitcoinOuvert => Moyens.Contains("bitcoin", StringComparer.OrdinalIgnoreCase);

    /// <summary>Les moyens à proposer dans la boutique du launcher.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> MoyensProposes => MoyensDePaiement.Proposes(Moyens);

    /// <summary>Les moyens de paiement proposés, dans l'ordre d'affichage du site.</summary>
    [JsonPropertyName("moyens")]
    public List<string> Moyens { get; set; } = new();

    /// <summary>
    /// The pack list, non-null when the key is absent; Campagne.Packs refers to packs by their Id.
    /// </summary>
    [JsonPropertyName("packs")] public List<PackOgrines> Packs { get; set; } = new();

    /// <summary>L'instant de réception, du côté du launcher.</summary>
    [JsonIgnore]
    public DateTime RecuLeUtc { get; } = DateTime.UtcNow;
}

/// <summary>
/// A quantity tier of an article with its own price and crossed-out price. Pourcent returns 0
/// unless PrixBarre is strictly above Prix, which also avoids dividing by a zero PrixBarre when
/// Prix is zero or positive. For example, Prix 80 and PrixBarre 100 give round(100 × 0.2) = 20.
/// Math.Round rounds half to even by default, so Prix 875 and PrixBarre 1000 give 12.5, which
/// rounds to 12.
/// </summary>
public sealed class LotBoutique
{
    [JsonPropertyName("quantite")]  public int Quantite { get; set; }
    [JsonPropertyName("prix")]      public long Prix { get; set; }
    [JsonPropertyName("prixBarre")] public long PrixBarre { get; set; }
    [JsonIgnore] public int Pourcent => PrixBarre <= Prix ? 0 : (int)Math.Round(100.0 * (1 - (double)Prix / PrixBarre));
}

/// <summary>
/// The scheduled refresh of one catalogue section, looked up by CatalogueBoutique.Rotation.
/// </summary>
public sealed class RotationRubrique
{
    [JsonPropertyName("rubrique")]  public int     Rubrique { get; set; }
    [JsonPropertyName("fin")]       public long    Fin      { get; set; }
    [JsonPropertyName("libelleFin")] public string LibelleFin { get; set; } = "";

    /// <summary>
    /// Fin holds Unix milliseconds and is converted on every read; 0 yields the Unix epoch, and a
    /// value outside the range DateTimeOffset accepts makes FromUnixTimeMilliseconds throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    [JsonIgnore] public DateTime FinUtc => DateTimeOffset.FromUnixTimeMilliseconds(Fin).UtcDateTime;
}

/// <summary>
/// A home slide. Genre is compared with == against "tournante" and "week_end" in CatalogueBoutique,
/// an ordinal and case-sensitive match, and a slide whose Rubrique is null never matches a section
/// lookup.
/// </summary>
public sealed class DiapoAccueil
{
    [JsonPropertyName("genre")]      public string     Genre     { get; set; } = "";
    [JsonPropertyName("titre")]      public string     Titre     { get; set; } = "";
    [JsonPropertyName("onglet")]     public string     Onglet    { get; set; } = "";
    [JsonPropertyName("fin")]        public long       Fin       { get; set; }
    [JsonPropertyName("libelleFin")] public string     LibelleFin { get; set; } = "";
    [JsonPropertyName("article")]    public int?       Article   { get; set; }
    [JsonPropertyName("rubrique")]   public int?       Rubrique  { get; set; }
    [JsonPropertyName("pourcent")]   public int?       Pourcent  { get; set; }
    [JsonPropertyName("bouton")]     public string?    Bouton    { get; set; }
    [JsonPropertyName("vignettes")]  public List<int>  Vignettes { get; set; } = new();
    [JsonPropertyName("fond")]       public string     Fond      { get; set; } = "";

    /// <summary>
    /// The same millisecond-to-UTC conversion as RotationRubrique.FinUtc, with the same epoch and
    /// range behaviour.
    /// </summary>
    [JsonIgnore]
    public DateTime FinUtc => DateTimeOffset.FromUnixTimeMilliseconds(Fin).UtcDateTime;
}

/// <summary>
/// The home layout: slides plus several integer lists, each empty rather than null when its key is
/// absent.
/// </summary>
public sealed class AccueilBoutique
{
    [JsonPropertyName("diapos")]      public List<DiapoAccueil> Diapos      { get; set; } = new();
    [JsonPropertyName("cases")]       public List<int>          Cases       { get; set; } = new();
    [JsonPropertyName("casesEnPlus")] public List<int>          CasesEnPlus { get; set; } = new();
    [JsonPropertyName("portes")]      public List<int>          Portes      { get; set; } = new();
}

/// <summary>Une ligne d'un bloc d'effets de la fiche objet, avec son style de rendu.</summary>
public sealed class LigneEffet
{
    [JsonPropertyName("texte")] public string Texte { get; set; } = "";
    /// <summary>
    /// The rendering style defaults to "p" when the JSON gives none.
    /// </summary>
    [JsonPropertyName("style")] public string Style { get; set; } = "p";
}

/// <summary>Un bloc d'effets de la fiche objet.</summary>
public sealed class BlocEffets
{
    [JsonPropertyName("titre")]  public string           Titre  { get; set; } = "";
    [JsonPropertyName("lignes")] public List<LigneEffet> Lignes { get; set; } = new();
}

/// <summary>Les conditions d'une fiche objet.</summary>
public sealed class BlocConditions
{
    [JsonPropertyName("titre")]  public string       Titre  { get; set; } = "";
    [JsonPropertyName("lignes")] public List<string> Lignes { get; set; } = new();
}

/// <summary>Un palier de panoplie : le nombre d'objets requis et ses effets.</summary>
public sealed class PalierPanoplie
{
    /// <summary>
    /// The number of set items that must be worn to reach this tier.
    /// </summary>
    [JsonPropertyName("objets")] public int          Objets { get; set; }
    [JsonPropertyName("titre")]  public string       Titre  { get; set; } = "";
    [JsonPropertyName("effets")] public List<string> Effets { get; set; } = new();
}

/// <summary>La panoplie d'un objet et ses paliers.</summary>
public sealed class PanoplieObjet
{
    [JsonPropertyName("id")]      public int                  Id      { get; set; }
    [JsonPropertyName("objets")]  public int                  Objets  { get; set; }
    [JsonPropertyName("nom")]     public string               Nom     { get; set; } = "";
    [JsonPropertyName("paliers")] public List<PalierPanoplie> Paliers { get; set; } = new();
}

/// <summary>
/// Weapon values kept as strings as received, so no numeric parsing happens here.
/// </summary>
public sealed class ArmeObjet
{
    [JsonPropertyName("pa")]   public string Pa  { get; set; } = "";
    [JsonPropertyName("po")]   public string Po  { get; set; } = "";
}

/// <summary>La fiche complète d'un objet du catalogue.</summary>
public sealed class FicheObjet
{
    [JsonPropertyName("nom")]         public string           Nom         { get; set; } = "";
    /// <summary>
    /// Defaults to "normal" when the JSON has no name style.
    /// </summary>
    [JsonPropertyName("styleNom")]    public string           StyleNom    { get; set; } = "normal";
    [JsonPropertyName("niveau")]      public int              Niveau      { get; set; }
    [JsonPropertyName("niveauTexte")] public string           NiveauTexte { get; set; } = "";
    [JsonPropertyName("type")]        public string           Type        { get; set; } = "";
    [JsonPropertyName("categorie")]   public string           Categorie   { get; set; } = "";
    [JsonPropertyName("entete")]      public List<string>     Entete      { get; set; } = new();
    [JsonPropertyName("effets")]      public List<BlocEffets> Effets      { get; set; } = new();
    [JsonPropertyName("apercu")]      public List<LigneEffet> Apercu      { get; set; } = new();
    [JsonPropertyName("arme")]        public ArmeObjet?       Arme        { get; set; }
    [JsonPropertyName("conditions")]  public BlocConditions?  Conditions  { get; set; }
    [JsonPropertyName("panoplie")]    public PanoplieObjet?   Panoplie    { get; set; }
    [JsonPropertyName("description")] public string?          Description { get; set; }
    [JsonPropertyName("plages")]      public bool             Plages      { get; set; }
}

/// <summary>
/// The catalogue payload and its lookups. Tournante and WeekEnd return the first slide, in list
/// order, whose Genre and Rubrique both match, or null when Accueil is null or nothing matches.
/// Rotation likewise returns the first rotation with the section. FicheDe formats the article's
/// first content item id with the invariant culture, so item 1234 looks up the key "1234"; an
/// article with empty Contenu or an id missing from Objets gives null.
/// </summary>
public sealed class CatalogueBoutique
{
    /// <summary>
    /// Bound to the JSON key "etag", which differs from the property name.
    /// </summary>
    [JsonPropertyName("etag")]        public string?                      Etiquette      { get; set; }
    [JsonPropertyName("categories")]  public List<CategorieBoutique>      Categories     { get; set; } = new();
    [JsonPropertyName("articles")]    public List<ArticleBoutique>       Articles       { get; set; } = new();
    /// <summary>
    /// JSON object keys are strings, so item ids arrive as decimal text and FicheDe must format ids
    /// the same way to find them.
    /// </summary>
    [JsonPropertyName("objets")]      public Dictionary<string, FicheObjet> Objets       { get; set; } = new();
    /// <summary>L'accueil visuel de la boutique, optionnel.</summary>
    [JsonPropertyName("accueil")]     public AccueilBoutique?             Accueil        { get; set; }
    [JsonPropertyName("rotations")]   public List<RotationRubrique>       Rotations      { get; set; } = new();

    /// <summary>La diapo tournante d'une rubrique s'il y en a une dans ce catalogue.</summary>
    public DiapoAccueil? Tournante(int rubrique) =>
        Accueil?.Diapos.FirstOrDefault(d => d.Genre == "tournante" && d.Rubrique == rubrique);

    /// <summary>La diapo week-end d'une rubrique s'il y en a une dans ce catalogue.</summary>
    public DiapoAccueil? WeekEnd(int rubrique) =>
        Accueil?.Diapos.FirstOrDefault(d => d.Genre == "week_end" && d.Rubrique == rubrique);

    /// <summary>Le rafraîchissement prévu pour une rubrique, s'il y en a un.</summary>
    public RotationRubrique? Rotation(int rubrique) =>
        Rotations.FirstOrDefault(r => r.Rubrique == rubrique);

    /// <summary>La fiche de l'objet principal d'un article s'il en a un que le catalogue connaît.</summary>
    public FicheObjet? FicheDe(ArticleBoutique article)
        => article.ObjetPrincipal is { } id && Objets.TryGetValue(id.ToString(System.Globalization.CultureInfo.InvariantCulture), out var f) ? f : null;
}

/// <summary>Une catégorie du catalogue, avec le nombre d'articles qu'elle contient.</summary>
public sealed class CategorieBoutique
{
    [JsonPropertyName("id")]       public int     Id       { get; set; }
    [JsonPropertyName("nom")]      public string  Nom      { get; set; } = "";
    /// <summary>Le parent dans la hiérarchie.</summary>
    [JsonPropertyName("parent")]   public int?    Parent   { get; set; }
    [JsonPropertyName("ordre")]    public int     Ordre    { get; set; }
    /// <summary>
    /// A count of articles in the category, not the articles themselves; those are matched through
    /// ArticleBoutique.Categorie.
    /// </summary>
    [JsonPropertyName("articles")] public int     Articles { get; set; }
}

/// <summary>Un objet du contenu d'un article.</summary>
public sealed class LigneDeContenu
{
    [JsonPropertyName("itemId")]   public int ItemId   { get; set; }
    [JsonPropertyName("quantite")] public int Quantite { get; set; }
}

/// <summary>Un article du catalogue.</summary>
public sealed class ArticleBoutique
{
    [JsonPropertyName("id")]           public int                  Id           { get; set; }
    [JsonPropertyName("categorie")]    public int                  Categorie    { get; set; }
    [JsonPropertyName("nom")]          public string               Nom          { get; set; } = "";
    [JsonPropertyName("description")]  public string               Description  { get; set; } = "";
    [JsonPropertyName("bandeau")]      public string               Bandeau      { get; set; } = "";
    [JsonPropertyName("vignette")]     public string               Vignette     { get; set; } = "";
    [JsonPropertyName("prix")]         public long                 Prix         { get; set; }
    /// <summary>
    /// Reduit is true only when PrixBarre is present and strictly above Prix. PourcentAffiche
    /// prefers a positive Pourcent; otherwise, with a higher crossed-out price, Prix 750 and
    /// PrixBarre 1000 give round(100 × 0.25) = 25, and without one it gives 0, so a Pourcent of 0
    /// or below falls through to the computed value.
    /// </summary>
    [JsonPropertyName("prixBarre")]    public long?                PrixBarre    { get; set; }
    [JsonPropertyName("vedette")]      public bool                 Vedette      { get; set; }
    [JsonPropertyName("unique")]       public bool                 Unique       { get; set; }
    [JsonPropertyName("jetsParfaits")] public bool                 JetsParfaits { get; set; }
    /// <summary>
    /// Defaults to 1 when absent, like Lot below.
    /// </summary>
    [JsonPropertyName("quantiteMax")]  public int                  QuantiteMax  { get; set; } = 1;
    /// <summary>
    /// Order matters: the first entry is ObjetPrincipal, the item whose sheet
    /// CatalogueBoutique.FicheDe returns, and an empty list leaves the article with no sheet.
    /// </summary>
    [JsonPropertyName("contenu")]      public List<LigneDeContenu> Contenu      { get; set; } = new();
    [JsonPropertyName("pourcent")]     public int?                 Pourcent     { get; set; }
    /// <summary>
    /// Unix milliseconds. FinPromo converts it only when the article is Reduit and Fin is above
    /// zero, so an article that has a Pourcent but no higher crossed-out price has no promotion
    /// end.
    /// </summary>
    [JsonPropertyName("fin")]          public long?                Fin          { get; set; }
    [JsonPropertyName("origine")]      public string?              Origine      { get; set; }
    [JsonPropertyName("section")]      public string?              Section      { get; set; }
    [JsonPropertyName("lot")]          public int                  Lot          { get; set; } = 1;
    [JsonPropertyName("lots")]         public List<LotBoutique>    Lots         { get; set; } = new();

    /// <summary>Le premier objet du contenu, s'il y en a un.</summary>
    [JsonIgnore]
    public int? ObjetPrincipal => Contenu.Count > 0 ? Contenu[0].ItemId : null;

    /// <summary>Si l'article a un prix barré supérieur à son prix.</summary>
    [JsonIgnore]
    public bool Reduit => PrixBarre is long barre && barre > Prix;

    /// <summary>Le pourcentage reçu s'il est positif, sinon celui tiré du prix barré.</summary>
    [JsonIgnore]
    public int PourcentAffiche =>
        Pourcent is int p && p > 0 ? p
        : PrixBarre is long barre && barre > Prix ? (int)Math.Round(100.0 * (1 - (double)Prix / barre))
        : 0;

    /// <summary>La fin de la promotion, seulement pour un article réduit.</summary>
    [JsonIgnore]
    public DateTime? FinPromo =>
        Reduit && Fin is long fin && fin > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(fin).UtcDateTime : null;
}

/// <summary>Un achat effectué depuis le launcher.</summary>
public sealed class AchatLauncher
{
    /// <summary>
    /// A purchase record. Nouveau is JsonIgnore, so it is false after deserialization and only code
    /// that sets it afterwards marks an entry as new for the session.
    /// </summary>
    [JsonPropertyName("id")]        public int       Id        { get; set; }
    [JsonPropertyName("articleId")] public int       ArticleId { get; set; }
    [JsonPropertyName("nom")]       public string    Nom       { get; set; } = "";
    /// <summary>
    /// Nullable, so a purchase without a price stays distinct from one priced at zero.
    /// </summary>
    [JsonPropertyName("prix")]      public long?     Prix      { get; set; }
    [JsonPropertyName("quantite")]  public int       Quantite  { get; set; } = 1;
    [JsonPropertyName("lot")]       public int       Lot       { get; set; } = 1;
    [JsonPropertyName("objets")]    public int       Objets    { get; set; } = 1;
    [JsonPropertyName("vignette")]  public string    Vignette  { get; set; } = "";
    /// <summary>
    /// System.Text.Json sets the DateTime kind from the text: a trailing "Z" gives Utc, an explicit
    /// offset gives Local, and no offset gives Unspecified.
    /// </summary>
    [JsonPropertyName("acheteLe")]  public DateTime  AcheteLe  { get; set; }
    /// <summary>Achat de la session courante.</summary>
    [JsonIgnore]                    public bool      Nouveau   { get; set; }
}

/// <summary>La réponse à un achat.</summary>
public sealed class ReponseAchat
{
    /// <summary>
    /// The outcome as a string, set to empty when the key is absent; Solde and Achat are only
    /// present when the server sends them.
    /// </summary>
    [JsonPropertyName("resultat")] public string    Resultat { get; set; } = "";
    [JsonPropertyName("solde")]    public long?     Solde    { get; set; }
    [JsonPropertyName("achat")]    public AchatLauncher? Achat { get; set; }
    [JsonPropertyName("message")]  public string?   Message  { get; set; }
}

/// <summary>La réponse à l'envoi d'un achat.</summary>
public sealed class ReponseEnvoiAchat
{
    /// <summary>
    /// The result of sending a purchase, with an optional server value that is null when omitted.
    /// </summary>
    [JsonPropertyName("resultat")] public string   Resultat { get; set; } = "";
    [JsonPropertyName("serveur")]  public string?  Serveur  { get; set; }
}
