using System.ComponentModel;
using System.Globalization;
using System.Windows;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Une ligne qui porte, en plus du texte, une icône : le chemin du fichier et
/// l'image chargée, signalée par <see cref="INotifyPropertyChanged"/>.
/// </summary>
public abstract class LigneAvecIcone : INotifyPropertyChanged
{
    private System.Windows.Media.ImageSource? _icone;

    /// <summary>Chemin du fichier image, si la ligne en porte un.</summary>
    public string? CheminIcone { get; init; }

    /// <summary>Image à afficher, chargée depuis <see cref="CheminIcone"/>.</summary>
    public System.Windows.Media.ImageSource? Icone
    {
        get => _icone;
        // CallerMemberName makes this raise PropertyChanged for "Icone". It fires even when the
        // same image is set again.
        set { _icone = value; Prevenir(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Prevenir([System.Runtime.CompilerServices.CallerMemberName] string? propriete = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propriete));
}

/// <summary>Ligne d'un effet de la fiche.</summary>
public sealed class LigneEffet
{
    public string Texte { get; init; } = "";
    public System.Windows.Media.ImageSource? Image { get; init; }
    /// <summary>Couleur du résumé : rouge pour un malus ou une valeur négative.</summary>
    public System.Windows.Media.Brush Couleur { get; init; } = Teintes.Texte;

    /// <summary>
    /// The line is shown in red when the effect is flagged as a malus or when its maximum is below
    /// zero.
    /// </summary>
    public static LigneEffet Depuis(EffetObjet effet) => new()
    {
        Texte = effet.Texte,
        Image = Icones.Caracteristique(effet.Icone),
        Couleur = effet.Malus || effet.Max < 0 ? Teintes.Malus : Teintes.Texte,
    };
}

/// <summary>Une case de la grille de statistiques d'une arme : libellé, icône, valeur.</summary>
public sealed class CaseArmeVue
{
    public string Libelle { get; init; } = "";
    public System.Windows.Media.ImageSource? Image { get; init; }

    public string Valeur { get; init; } = "";

    public static CaseArmeVue Depuis(CaseArme caseArme) => new()
    {
        Libelle = caseArme.Libelle,
        Image = Icones.Caracteristique(caseArme.Icone),
        Valeur = caseArme.Valeur,
    };
}

/// <summary>Une carte du catalogue : le nom, le niveau, le type et les effets.</summary>
public sealed class LigneObjet : LigneAvecIcone
{
    public int Id { get; init; }
    public int Niveau { get; init; }
    public string Nom { get; init; } = "";
    public string SousTitre { get; init; } = "";
    public List<LigneEffet> Effets { get; init; } = [];

    /// <summary>
    /// Effets is init-only, so this visibility never changes after construction and needs no
    /// notification.
    /// </summary>
    public Visibility VisibiliteEffets => Effets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public static LigneObjet Depuis(ObjetTrouve objet)
    {
        return new()
        {
            Id = objet.Id,
            Nom = objet.Nom,
            Niveau = objet.Niveau,
            SousTitre = Loc.F("encyclopedie.fiche.sous", objet.Niveau, objet.Type),
            Effets = [.. objet.Effets.Select(LigneEffet.Depuis)],
            CheminIcone = objet.Icone,
        };
    }
}

/// <summary>Une entrée du rail de l'encyclopédie.</summary>
public sealed class PuceRailVue : LigneAvecIcone
{
    /// <summary>Clé de l'entrée ; « tout » pour l'entrée générale.</summary>
    public string Cle { get; init; } = "";
    public int? Type { get; init; }
    public int? Categorie { get; init; }
    public string Libelle { get; init; } = "";

    /// <summary>
    /// Only the entry whose key is exactly "tout" shows this element.
    /// </summary>
    public Visibility VisibiliteTout => Cle == "tout" ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>Une pièce de panoplie : son nom, son icône, et si c'est l'objet affiché.</summary>
public sealed class PieceVue : LigneAvecIcone
{
    public int Id { get; init; }
    public string Nom { get; init; } = "";
    public bool EstCelleCi { get; init; }
}

/// <summary>Un ingrédient avec sa quantité.</summary>
public sealed class IngredientVue : LigneAvecIcone
{
    public int Id { get; init; }
    public string Nom { get; init; } = "";
    /// <summary>« 500 / 500 » : ce qu'il en faut, ce qu'il y en a.</summary>
    public string Quantite { get; init; } = "";
}

/// <summary>Une source de butin : son nom et son taux.</summary>
public sealed class SourceVue : LigneAvecIcone
{
    public string Nom { get; init; } = "";
    public string Taux { get; init; } = "";

    /// <summary>« 1,41 % » pour un taux sec, la plage pour un taux variable.</summary>
    public static SourceVue Depuis(SourceDeButin source) => new()
    {
        Nom = source.Nom,
        Taux = Formater(source.TauxMin, source.TauxMax),
        CheminIcone = source.Image,
    };

    private static string Formater(double min, double max)
    {
        // Up to three decimals, trailing zeros dropped, in the current culture: 1.41 gives "1,41"
        // under a French culture.
        static string Nombre(double valeur) =>
            valeur.ToString("0.###", CultureInfo.CurrentCulture);

        // A maximum of zero or less means no usable rate, so the rate text is empty.
        if (max <= 0) return string.Empty;
        // A range needs a positive minimum strictly below the maximum. Otherwise only the maximum
        // is shown, e.g. (0, 1.41) gives a single rate.
        return min > 0 && min < max
            ? Loc.F("encyclopedie.taux.plage", Nombre(min), Nombre(max))
            : Loc.F("encyclopedie.taux", Nombre(max));
    }
}

/// <summary>Un effet exigé : son id, son seuil et son texte.</summary>
public sealed class EffetExige
{
    public int Id { get; init; }
    public int Seuil { get; init; }
    public string Texte { get; init; } = "";
}

/// <summary>Une ligne du panier : la vignette, le nom, le détail et la quantité.</summary>
public sealed class LignePanierVue : LigneAvecIcone
{
    public int Id { get; init; }
    public int Quantite { get; init; }
    public string Nom { get; init; } = "";
    public string SousTitre { get; init; } = "";

    /// <summary>
    /// Une ligne non modifiable remplace le contrôle d'édition par la quantité lue.
    /// </summary>
    public bool Modifiable { get; init; } = true;

    public Visibility VisibiliteEdition => Modifiable ? Visibility.Visible : Visibility.Collapsed;
    public Visibility VisibiliteLecture => Modifiable ? Visibility.Collapsed : Visibility.Visible;
    public string QuantiteLue => Loc.F("encyclopedie.part.qte", Quantite);
}

/// <summary>
/// Un membre de la liste partagée, pour la rangée des membres du panneau Liste.
/// </summary>
public sealed class MembreVue : INotifyPropertyChanged
{
    private bool _arme;

    public int Id { get; init; }

    public string Nom { get; init; } = "";

    /// <summary>Le retrait du membre attend-il sa confirmation ?</summary>
    public bool Arme
    {
        get => _arme;
        set
        {
            // An unchanged value raises nothing. A real change also notifies the two visibilities
            // derived from it.
            if (_arme == value) return;
            _arme = value;
            PropertyChanged?.Invoke(this, new(nameof(Arme)));
            PropertyChanged?.Invoke(this, new(nameof(VisibiliteCroix)));
            PropertyChanged?.Invoke(this, new(nameof(VisibiliteConfirmer)));
        }
    }

    public Visibility VisibiliteCroix => _arme ? Visibility.Collapsed : Visibility.Visible;
    public Visibility VisibiliteConfirmer => _arme ? Visibility.Visible : Visibility.Collapsed;

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Une part d'un membre : son nom et sa quantité. La part de celui qui regarde
/// se distingue par sa couleur.
/// </summary>
public sealed class PastilleMembre
{
    public string Nom { get; init; } = "";
    public string Quantite { get; init; } = "";
    public bool Moi { get; init; }

    /// <summary>
    /// The viewer's own share uses the "Moi" colours for name, quantity and background.
    /// </summary>
    public System.Windows.Media.Brush CouleurNom => Moi ? Teintes.Moi : Teintes.TexteDiscret;
    public System.Windows.Media.Brush CouleurQuantite => Moi ? Teintes.Moi : Teintes.Texte;
    public System.Windows.Media.Brush Fond => Moi ? Teintes.MoiFond : Teintes.PastilleFond;

    public string Infobulle => Loc.F("atelier.membre.part", Nom, Quantite);
}

/// <summary>
/// Une liste d'atelier : son nom, son avancement, et si elle est partagée le
/// signe qui le dit.
/// </summary>
public sealed class LigneListeVue
{
    /// <summary>La largeur de la jauge.</summary>
    private const double LargeurJauge = 56d;

    public int Id { get; init; }

    public string Nom { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Pourcentage { get; init; } = "";
    /// <summary>Le remplissage de la jauge, en pixels.</summary>
    public double Remplissage { get; init; }
    public System.Windows.Media.Brush CouleurJauge { get; init; } = Teintes.Progression;

    public Visibility VisibiliteSigne { get; init; } = Visibility.Collapsed;
    /// <summary>U+E716 (Contact) pour une liste qu'on partage, U+E71B (Link) sinon.</summary>
    public string Signe { get; init; } = "";
    public string InfoSigne { get; init; } = "";

    /// <summary>Le nom, ou un défaut pour une liste sans nom.</summary>
    public static string NomAffiche(string nom) =>
        string.IsNullOrWhiteSpace(nom) ? Loc.T("atelier.liste.defaut") : nom;

    /// <summary>
    /// Le groupe des membres : rien pour une liste à soi-même, sinon le nombre de
    /// comptes — et pour celle qu'on suit, son propriétaire.
    /// </summary>
    public static string Groupe(GameLauncher.Core.ListeAtelier liste)
    {
        // A list with one member that is not followed has no group, and this empty result later
        // decides which sign is shown.
        if (liste.Membres <= 1 && !liste.Suivie) return string.Empty;
        // A count of exactly 1 can only get here for a followed list.
        string membres = liste.Membres == 1
            ? Loc.T("atelier.membres.un")
            : Loc.F("atelier.membres.n", liste.Membres);
        return liste.Suivie
            ? Loc.F("atelier.groupe.de", NomDuMembre(liste.De), membres)
            : Loc.F("atelier.groupe.commun", membres);
    }

    /// <summary>Le nom d'un membre, ou « Anonyme » pour un compte sans surnom.</summary>
    public static string NomDuMembre(string nom) =>
        string.IsNullOrWhiteSpace(nom) ? Loc.T("atelier.membre.anonyme") : nom;
    public static LigneListeVue Depuis(GameLauncher.Core.ListeAtelier liste)
    {
        // The object count uses N0 in the current culture, with a separate singular text for
        // exactly 1.
        string detail = liste.Objets == 1
            ? Loc.T("atelier.liste.objet")
            : Loc.F("atelier.liste.objets", liste.Objets.ToString("N0", CultureInfo.CurrentCulture));

        // A total of 0 or less gives 0. Otherwise the ratio is clamped to [0, 1], e.g. 30 of 40
        // gives 0.75, which is 42 px of the 56 px gauge.
        double ratio = liste.Total <= 0 ? 0 : Math.Clamp((double)liste.Reunis / liste.Total, 0d, 1d);
        // A list counts as complete only with a positive total, so an empty list is never
        // complete.
        bool complet = liste.Total > 0 && liste.Reunis >= liste.Total;

        string groupe = Groupe(liste);
        // A non-blank Code alone is enough to show the sign, even without a group.
        bool versionnee = !string.IsNullOrWhiteSpace(liste.Code);
        // The percentage is floored, so 99.6 % reads 99 until everything is gathered. A group
        // shows the Contact glyph with the group text. Otherwise the Link glyph is shown with the
        // generic shared text.
        return new()
        {
            Id = liste.Id,
            Nom = NomAffiche(liste.Nom),
            Detail = detail,
            Pourcentage = Loc.F("atelier.liste.pourcent", (int)Math.Floor(ratio * 100)),
            Remplissage = LargeurJauge * ratio,
            CouleurJauge = complet ? Teintes.Complet : Teintes.Progression,
            VisibiliteSigne = groupe.Length > 0 || versionnee ? Visibility.Visible : Visibility.Collapsed,
            Signe = groupe.Length > 0 ? "\uE716" : "\uE71B",
            InfoSigne = groupe.Length > 0 ? groupe : Loc.T("atelier.liste.partagee"),
        };
    }
}

/// <summary>
/// Un objet d'un aperçu : la vignette, le nom et la quantité.
/// </summary>
public sealed class ObjetApercuVue : LigneAvecIcone
{
    public int Id { get; init; }
    public string Nom { get; init; } = "";
    /// <summary>La quantité, vide pour un seul exemplaire.</summary>
    public string Quantite { get; init; } = "";

    public Visibility VisibiliteQuantite =>
        Quantite.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A quantity of 1 or less gives an empty string, which hides the quantity.
    /// </summary>
    public static ObjetApercuVue Depuis(GameLauncher.Core.ObjetApercu objet) => new()
    {
        Id = objet.Id,
        Nom = objet.Nom,
        Quantite = objet.Quantite > 1 ? Loc.F("encyclopedie.part.qte", objet.Quantite) : string.Empty,
        CheminIcone = objet.Icone,
    };
}

/// <summary>
/// Un ingrédient dans la liste de l'atelier : sa vignette, son nom, ce que le
/// compte en a, et une barre pour le voir d'un coup d'œil.
/// </summary>
public sealed class LigneIngredient : LigneAvecIcone
{
    private const double LargeurBarre = 72d;

    /// <summary>Hauteur d'une rangée de parts.</summary>
    public const double HauteurPastille = 20d;

    public int Id { get; init; }

    /// <summary>
    /// Les parts de l'ingrédient, une pastille par membre, dans l'ordre des
    /// membres. Vide quand la liste n'a qu'un compte.
    /// </summary>
    public IReadOnlyList<PastilleMembre> Parts { get; init; } = Array.Empty<PastilleMembre>();

    /// <summary>La hauteur occupée par les rangées de parts.</summary>
    public double HauteurParts { get; init; }
    public Visibility VisibiliteParts =>
        HauteurParts > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Part.Membre is used directly as an index into membres. Parts whose index is out of range or
    /// whose quantity is zero or less are dropped, and the rest are ordered by that index.
    /// </summary>
    public static IReadOnlyList<PastilleMembre> PastillesDe(
        GameLauncher.Core.IngredientAtelier ingredient,
        IReadOnlyList<GameLauncher.Core.MembreAtelier> membres) =>
        [.. ingredient.Parts.Where(part =>
                part.Membre >= 0 && part.Membre < membres.Count && part.Quantite > 0)
            .OrderBy(part => part.Membre)
            .Select(part => new PastilleMembre
            {
                Nom = membres[part.Membre].Moi ? Loc.T("atelier.membre.toi")
                    : LigneListeVue.NomDuMembre(membres[part.Membre].Nom),
                Quantite = part.Quantite.ToString("N0", CultureInfo.CurrentCulture),
                Moi = membres[part.Membre].Moi,
            })];

    public static LigneIngredient Depuis(GameLauncher.Core.IngredientAtelier ingredient,
        IReadOnlyList<GameLauncher.Core.MembreAtelier>? membres = null, int rangees = 0, bool modifiable = true)
    {
        // A crafted ingredient has no loot source. Otherwise only the first source is kept.
        SourceDeButin? source = ingredient.Fabrique ? null : ingredient.Sources.FirstOrDefault();

        // D'où vient l'ingrédient : le métier qui le fabrique, sa source de
        // butin, sinon ce qu'on en sait encore.
        string origine;
        // The first match wins: the crafting profession, then the first source, then the first
        // loot entry, then "craftable", then a positive average price, then empty.
        if (ingredient.Fabrique)
            origine = Loc.F("encyclopedie.fabrique.metier",
                ingredient.Metier ?? Loc.T("encyclopedie.metier.inconnu"), ingredient.NiveauMetier);
        else if (source is not null)
            origine = source.Nom;
        else if (ingredient.Butin.Count > 0)
            origine = ingredient.Butin[0];
        else if (ingredient.Fabricable)
            origine = Loc.T("encyclopedie.sefabrique");
        else if (ingredient.PrixMoyen is { } prix && prix > 0)
            origine = Loc.F("encyclopedie.prixmoyen", prix.ToString("N0", CultureInfo.CurrentCulture));
        else
            origine = string.Empty;

        // Shares are shown only with more than one member, which also guarantees membres is
        // non-null below. Row height is rangees × 20, e.g. 3 rows give 60. It is 0 when the list
        // is not shared, which hides the shares.
        bool partagee = membres is not null && membres.Count > 1;
        // The bar is 72 px wide with the ratio clamped, e.g. 250 of 500 fills 36 px, and a total
        // of 0 or less leaves it empty. The break-down button needs an editable line and an
        // ingredient that is decomposable or crafted.
        return new()
        {
            Id = ingredient.Id,
            Nom = ingredient.Nom,
            Compte = $"{ingredient.Possede:N0} / {ingredient.Total:N0}",
            Complet = ingredient.Manque <= 0,
            Remplissage = ingredient.Total <= 0
                ? 0d
                : LargeurBarre * Math.Clamp((double)ingredient.Possede / ingredient.Total, 0d, 1d),
            Origine = origine,
            Source = source is null ? null : SourceVue.Depuis(source),
            Fabrique = ingredient.Fabrique,
            Recette = ingredient.Composants.Count == 0
                ? null
                : string.Join("\n", ingredient.Composants.Select(composant =>
                    composant.Quantite.ToString("N0", CultureInfo.CurrentCulture) + " × " + composant.Nom)),
            CheminIcone = ingredient.Icone,
            Decompose = ingredient.Fabrique,
            VisibiliteDecomposer = modifiable && (ingredient.Decomposable || ingredient.Fabrique)
                ? Visibility.Visible
                : Visibility.Collapsed,
            Parts = partagee ? PastillesDe(ingredient, membres!) : Array.Empty<PastilleMembre>(),
            HauteurParts = partagee && rangees > 0 ? rangees * HauteurPastille : 0d,
        };
    }

    public bool Complet { get; init; }
    public Visibility VisibiliteCoche =>
        Complet ? Visibility.Visible : Visibility.Collapsed;

    public double Remplissage { get; init; }
    public System.Windows.Media.Brush CouleurBarre =>
        Complet ? Teintes.Complet : Teintes.Progression;
    public System.Windows.Media.Brush CouleurCompte =>
        Complet ? Teintes.Complet : Teintes.Texte;

    /// <summary>
    /// La source dont l'ingrédient tombe. Rien quand il est fabriqué.
    /// </summary>
    public SourceVue? Source { get; init; }

    public Visibility VisibiliteSource =>
        Source is null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Un ingrédient fabriqué se distingue par le bord de sa case.</summary>
    public bool Fabrique { get; init; }
    public System.Windows.Media.Brush BordCase =>
        Fabrique ? Teintes.Fabrique : Teintes.BordCase;

    /// <summary>
    /// Les composants d'un ingrédient fabriqué, une ligne chacun, pour l'info-bulle.
    /// </summary>
    public string? Recette { get; init; }

    public bool Decompose { get; init; }
    public Visibility VisibiliteDecomposer { get; init; } = Visibility.Collapsed;

    public string Nom { get; init; } = "";

    /// <summary>Ce que le compte possède, sur ce qu'il en faut.</summary>
    public string Compte { get; init; } = "";

    /// <summary>D'où l'objet vient — « Fabriqué Bûcheron (50) ».</summary>
    public string Origine { get; init; } = "";
}

/// <summary>Les pinceaux figés de l'encyclopédie.</summary>
internal static class Teintes
{
    private static System.Windows.Media.Brush Geler(string teinte)
    {
        // ConvertFromString takes #AARRGGBB and throws on a malformed string. In "#21…" the alpha
        // is 0x21, about 13 % opacity.
        System.Windows.Media.SolidColorBrush pinceau = new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(teinte));
        // A frozen brush cannot be modified, which is what allows one static instance to be shared
        // by every view.
        pinceau.Freeze();
        return pinceau;
    }

    public static readonly System.Windows.Media.Brush Hausse = Geler("#FF34D399");
    public static readonly System.Windows.Media.Brush HausseFond = Geler("#2134D399");
    public static readonly System.Windows.Media.Brush Baisse = Geler("#FFF26D6D");
    public static readonly System.Windows.Media.Brush BaisseFond = Geler("#21F26D6D");
    public static readonly System.Windows.Media.Brush Stable = Geler("#FF8E9CC4");
    public static readonly System.Windows.Media.Brush StableFond = Geler("#218E9CC4");
    public static readonly System.Windows.Media.Brush Texte = Geler("#FFF7F3E3");
    public static readonly System.Windows.Media.Brush Malus = Geler("#FFF26D6D");
    public static readonly System.Windows.Media.Brush Complet = Geler("#FF34D399");
    public static readonly System.Windows.Media.Brush Progression = Geler("#FF6FD8FF");
    public static readonly System.Windows.Media.Brush Fabrique = Geler("#FF6FD8FF");
    public static readonly System.Windows.Media.Brush BordCase = Geler("#12FFFFFF");
    public static readonly System.Windows.Media.Brush Moi = Geler("#FF6FD8FF");
    public static readonly System.Windows.Media.Brush MoiFond = Geler("#1F6FD8FF");
    public static readonly System.Windows.Media.Brush PastilleFond = Geler("#0FFFFFFF");
    public static readonly System.Windows.Media.Brush TexteDiscret = Geler("#FFB9C2DC");
}
