/*
 * Supplies the launcher's shared visuals: coin, characteristic, mount and class-head bitmaps
 * loaded from pack resources, plus stroke glyphs parsed from path mini-language strings. Every
 * bitmap is built by Ressource and every glyph by Geometrie, and both freeze what they build, so a
 * single instance can sit in a static field or dictionary and be handed to many elements. Caches
 * fill lazily, so an asset is reused after its first successful load, and the class-head cache
 * also records failed loads as null. Piece and Trait wrap these sources in sized, centred WPF
 * elements. PourCategorie maps a category id, or failing that its lower-cased name, to one of the
 * glyph strings.
 */
namespace GameLauncher.Ui;

/// <summary>
/// Glyphes dessines en vecteur pour les menus d'action. Les en-tetes de categorie du jeu sont des icones arbitraires (epee, cape, telephone, pantalon) : j'imite chaque categorie par la forme la plus proche, sans tenter l'exact, et le texte de la categorie l'accompagne a cote.
/// </summary>
public static class Icones
{
    /// <summary>
    /// Stays null until the first read of PiecePetite or PieceGrande fills it.
    /// </summary>
    private static System.Windows.Media.ImageSource? _piecePetite;
    private static System.Windows.Media.ImageSource? _pieceGrande;

    /// <summary>Seuil en pixels : en dessous, la petite piece reste lisible, au-dela la grande tient.</summary>
    public const double SeuilPieceGrande = 32;

    /// <summary>
    /// The ??= loads only on the first read; if Ressource throws, the field stays null and the next
    /// read tries again.
    /// </summary>
    public static System.Windows.Media.ImageSource PiecePetite => _piecePetite ??= Ressource("monnaie-petit.png");
    public static System.Windows.Media.ImageSource PieceGrande => _pieceGrande ??= Ressource("monnaie-grand.png");

    /// <summary>Retourne la source de piece a partager selon lspace dispo</summary>
    public static System.Windows.Media.ImageSource SourcePiece(double taille) => !(taille < SeuilPieceGrande) ? PieceGrande : PiecePetite;

    /// <summary>Image de piece d'achetage d'une taille forcee (alignée au centre childs)</summary>
    public static System.Windows.Controls.Image Piece(double taille)
    {
        // The source comes from SourcePiece, which picks the bitmap by size: 24 gives the small
        // coin, while 32 and above give the large one. Because that test is negated, a NaN size
        // also gets the large coin.
        var image = new System.Windows.Controls.Image
        {
            Source = SourcePiece(taille),
            Width = taille,
            Height = taille,
            Stretch = System.Windows.Media.Stretch.Uniform,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        // Mise a l'echelle de haute qualite pour lisser la piece a toute taille.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.HighQuality);
        return image;
    }

    // Statistiques d'un objet, les noms correspondent au champ characteristics.

    private static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.ImageSource> _caracteristiques =
        new System.Collections.Generic.Dictionary<string, System.Windows.Media.ImageSource>(System.StringComparer.Ordinal);

    /// <summary>
    /// Allow-list that gates Caracteristique. A key outside it returns null without building any
    /// resource path, so only these names ever reach a URI. Ordinal comparison means case must
    /// match exactly, so "Agility" is rejected.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> CaracteristiquesConnues = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
    {
        "actionPoints", "agility", "attackAP", "attackMP", "chance", "criticalDamage", "criticalHit", "criticalReduction",
        "damage", "damagesPercent", "dodgeAP", "dodgeMP", "escape", "heal", "initiative", "intelligence", "lifePoints",
        "movementPoints", "neutral", "prospecting", "push", "pushReduction", "range", "return", "shieldPoints", "strength",
        "summonableCreaturesBoost", "tackle", "trap", "trapPercent", "vitality", "weaponDamage", "wisdom",
    };

    /// <summary>Icone d'une caracteristique (cle du champ characteristics), null si elle est absente de la liste</summary>
    public static System.Windows.Media.ImageSource? Caracteristique(string? cle)
    {
        // Null, empty and whitespace keys are turned away like unknown ones, before the list
        // lookup.
        if (string.IsNullOrWhiteSpace(cle) || !CaracteristiquesConnues.Contains(cle))
        {
            return null;
        }
        // Only listed keys reach this point, so the dictionary holds at most one bitmap per listed
        // name. A load failure from Ressource is not caught here: it propagates and nothing is
        // cached, so the next call retries.
        if (!_caracteristiques.TryGetValue(cle, out var source))
        {
            source = Ressource($"caracteristiques/{cle}.png");
            _caracteristiques[cle] = source;
        }
        return source;
    }

    /// <summary>
    /// Filled lazily on first read, with the same retry-on-throw behaviour as the coin fields.
    /// </summary>
    private static System.Windows.Media.ImageSource? _dragodinde;

    /// <summary>Silhouette d'une dragodinde (incarnation)</summary>
    public static System.Windows.Media.ImageSource Dragodinde => _dragodinde ??= Ressource("dragodinde.png");

    /// <summary>
    /// Keyed by classe * 10 + sex flag. A null value records a head whose asset failed to load, so
    /// it is not retried.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, System.Windows.Media.ImageSource?> _tetes = new System.Collections.Generic.Dictionary<int, System.Windows.Media.ImageSource?>();

    /// <summary>Portrait de tete de classe (tete-{classe * 10 + sexe}.png, 1 = feminin), null si l'asset manque</summary>
    public static System.Windows.Media.ImageSource? TeteDeClasse(int classe, bool feminin)
    {
        // For example, classe 3 with feminin true gives 31, which requests "classes/tete-31.png";
        // with feminin false it gives 30.
        var cle = classe * 10 + (feminin ? 1 : 0);
        if (_tetes.TryGetValue(cle, out var deja))
        {
            return deja;
        }
        System.Windows.Media.ImageSource? source;
        // Ressource decodes eagerly, so a missing pack resource surfaces here as an IOException.
        // Any other exception type is not caught and propagates.
        try
        {
            source = Ressource($"classes/tete-{cle}.png");
        }
        catch (System.IO.IOException)
        {
            source = null;
        }
        // Stored even when null, so a missing head costs one failed load only for the lifetime of
        // the process.
        _tetes[cle] = source;
        return source;
    }

    private static System.Windows.Media.Imaging.BitmapImage Ressource(string nom)
    {
        // Building the URI from this assembly's own name keeps it pointing at these resources even
        // when another assembly makes the call.
        var nomAssembly = typeof(Icones).Assembly.GetName().Name;
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        // For example, nom "dragodinde.png" resolves to .../component/Ui/Assets/dragodinde.png.
        // The file must be included as a WPF resource at that exact path.
        image.UriSource = new System.Uri($"pack://application:,,,/{nomAssembly};component/Ui/Assets/{nom}", System.UriKind.Absolute);
        // OnLoad decodes the whole image during EndInit, so a bad or missing resource fails inside
        // this method rather than at first render. TeteDeClasse's catch depends on this.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.EndInit();
        // Freezing makes the bitmap read-only and usable from any thread. This is what lets one
        // cached instance be shared by many Image elements.
        image.Freeze();
        return image;
    }

    /// <summary>Glyphe vectoriel, cache par sa description</summary>
    public static System.Windows.Media.Geometry Geometrie(string donnees)
    {
        // The cache key is the exact path string, so two strings that differ only in spacing are
        // parsed and stored separately.
        if (Cache.TryGetValue(donnees, out var deja))
        {
            return deja;
        }
        // Malformed path data throws here, before anything is cached.
        var geometrie = System.Windows.Media.Geometry.Parse(donnees);
        // A frozen geometry can be the Data of several Path elements at once, which Trait relies
        // on by reusing cached entries.
        geometrie.Freeze();
        Cache[donnees] = geometrie;
        return geometrie;
    }

    /// <summary>
    /// This field is declared below Geometrie, but as a static initializer it runs before any call
    /// to Geometrie can happen.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.Geometry> Cache = new System.Collections.Generic.Dictionary<string, System.Windows.Media.Geometry>();

    /// <summary>
    /// These strings are path mini-language data. They also serve as Geometrie's cache keys and as
    /// the values PourCategorie returns, so editing one changes every element that uses it.
    /// </summary>
    public const string Globe = "M12,3 A9,9 0 1 1 11.99,3 Z M3.2,12 L20.8,12 M12,3 C15.2,5.6 15.2,18.4 12,21 M12,3 C8.8,5.6 8.8,18.4 12,21";
    public const string Discord = "M5.2,6.2 C6.9,5.1 8.6,4.6 9.6,4.5 L10.1,5.5 C11.4,5.3 12.6,5.3 13.9,5.5 L14.4,4.5 C15.4,4.6 17.1,5.1 18.8,6.2 C20.6,8.9 21.4,12 21.2,15.3 C19.7,16.5 18.1,17.3 16.6,17.8 L15.7,16.3 C16.2,16.1 16.8,15.8 17.3,15.4 C13.8,17 10.2,17 6.7,15.4 C7.2,15.8 7.8,16.1 8.3,16.3 L7.4,17.8 C5.9,17.3 4.3,16.5 2.8,15.3 C2.6,12 3.4,8.9 5.2,6.2 Z M9,10.9 C8.2,10.9 7.6,11.6 7.6,12.5 C7.6,13.4 8.2,14.1 9,14.1 C9.8,14.1 10.4,13.4 10.4,12.5 C10.4,11.6 9.8,10.9 9,10.9 Z M15,10.9 C14.2,10.9 13.6,11.6 13.6,12.5 C13.6,13.4 14.2,14.1 15,14.1 C15.8,14.1 16.4,13.4 16.4,12.5 C16.4,11.6 15.8,10.9 15,10.9 Z";
    public const string Verifier = "M12,3 L19,5.8 L19,11 C19,15.4 16.1,18.9 12,21 C7.9,18.9 5,15.4 5,11 L5,5.8 Z M8.8,12.2 L11,14.4 L15.4,9.8";
    public const string Cadeau = "M3.5,11 L20.5,11 L20.5,21 L3.5,21 Z M2.5,7 L21.5,7 L21.5,11 L2.5,11 Z M12,7 L12,21 M12,7 C10.8,3.6 6.8,2.9 6.8,5.3 C6.8,6.9 9.6,7 12,7 M12,7 C13.2,3.6 17.2,2.9 17.2,5.3 C17.2,6.9 14.4,7 12,7";
    public const string Etoile = "M12,3.2 L14.6,8.6 L20.5,9.3 L16.1,13.3 L17.3,19.2 L12,16.3 L6.7,19.2 L7.9,13.3 L3.5,9.3 L9.4,8.6 Z";
    public const string Couronne = "M3.5,8 L7.5,12 L12,5 L16.5,12 L20.5,8 L18.8,18 L5.2,18 Z M5.2,21 L18.8,21";
    public const string Coffre = "M3.5,10.5 L20.5,10.5 L20.5,19.5 L3.5,19.5 Z M3.5,10.5 C3.5,6.5 6,5 12,5 C18,5 20.5,6.5 20.5,10.5 M10.5,10.5 L10.5,13.5 L13.5,13.5 L13.5,10.5";
    public const string Parchemin = "M8,4 L17,4 C18.4,4 19,4.8 19,6 L19,18 C19,19.5 18.2,20 16.5,20 L6.5,20 C5,20 4,19.4 4,17.8 L4,16 L14.5,16 L14.5,18 C14.5,19.2 15.5,20 16.5,20 M8,4 C6.5,4 6,4.9 6,6 L6,16 M9.5,8 L15.5,8 M9.5,11.5 L15.5,11.5";
    public const string Bouclier = "M12,3 L19,5.8 L19,11 C19,15.4 16.1,18.9 12,21 C7.9,18.9 5,15.4 5,11 L5,5.8 Z";
    public const string Oeuf = "M12,3 C8.3,3 5.2,9 5.2,13.8 C5.2,18 8.2,21 12,21 C15.8,21 18.8,18 18.8,13.8 C18.8,9 15.7,3 12,3 Z M8.2,12.5 L10.5,14 L13,12 L15.8,13.6";
    public const string Patte = "M12,12.5 C9.3,12.5 6.5,15.4 6.5,17.6 C6.5,19.4 8.2,19.8 9.4,19.4 C10.6,19 11.3,18.6 12,18.6 C12.7,18.6 13.4,19 14.6,19.4 C15.8,19.8 17.5,19.4 17.5,17.6 C17.5,15.4 14.7,12.5 12,12.5 Z M9.2,4.2 C8.1,4.2 7.4,5.4 7.4,6.8 C7.4,8.2 8.1,9.4 9.2,9.4 C10.3,9.4 11,8.2 11,6.8 C11,5.4 10.3,4.2 9.2,4.2 Z M14.8,4.2 C13.7,4.2 13,5.4 13,6.8 C13,8.2 13.7,9.4 14.8,9.4 C15.9,9.4 16.6,8.2 16.6,6.8 C16.6,5.4 15.9,4.2 14.8,4.2 Z M4.9,8.6 C3.9,8.6 3.4,9.6 3.4,10.7 C3.4,11.8 4.1,12.8 5.1,12.8 C6.1,12.8 6.6,11.8 6.6,10.7 C6.6,9.6 5.9,8.6 4.9,8.6 Z M19.1,8.6 C18.1,8.6 17.4,9.6 17.4,10.7 C17.4,11.8 17.9,12.8 18.9,12.8 C19.9,12.8 20.6,11.8 20.6,10.7 C20.6,9.6 20.1,8.6 19.1,8.6 Z";
    public const string Fer = "M6,4 C6,11 8.5,14 12,14 C15.5,14 18,11 18,4 M4.5,4 L7.5,4 M16.5,4 L19.5,4 M7.2,8 L8.4,8 M15.6,8 L16.8,8 M12,14 L12,20 M8.5,20 L15.5,20";
    public const string Potion = "M9,3 L15,3 M10,3 L10,8.5 L5.5,17 C4.7,18.6 5.8,20.5 7.6,20.5 L16.4,20.5 C18.2,20.5 19.3,18.6 18.5,17 L14,8.5 L14,3 M7.4,14 L16.6,14";
    public const string Cle = "M14.8,6.2 C13.2,4.6 10.6,4.9 9.4,6.8 C8.6,8 8.6,9.5 9.2,10.7 L3.8,16.1 L3.8,19.8 L7.5,19.8 L7.5,17.8 L9.5,17.8 L9.5,15.8 L11.4,15.8 L13.3,13.9 C14.6,14.5 16.1,14.4 17.3,13.6 C19.2,12.3 19.5,9.7 17.9,8.1 Z M15.3,8.8 L15.4,8.8";
    public const string Coeur = "M12,20 C12,20 3.8,15.2 3.8,9.4 C3.8,6.9 5.8,5 8.2,5 C9.8,5 11.2,5.8 12,7.1 C12.8,5.8 14.2,5 15.8,5 C18.2,5 20.2,6.9 20.2,9.4 C20.2,15.2 12,20 12,20 Z";
    public const string Etincelles = "M10,3.5 L11.7,9.3 L17.5,11 L11.7,12.7 L10,18.5 L8.3,12.7 L2.5,11 L8.3,9.3 Z M18,14.5 L18.8,17.2 L21.5,18 L18.8,18.8 L18,21.5 L17.2,18.8 L14.5,18 L17.2,17.2 Z M18,2.5 L18.6,4.4 L20.5,5 L18.6,5.6 L18,7.5 L17.4,5.6 L15.5,5 L17.4,4.4 Z";
    public const string Tenue = "M8.2,4 L3.8,6.8 L5.8,11 L8,10 L8,20 L16,20 L16,10 L18.2,11 L20.2,6.8 L15.8,4 C15,5.4 13.7,6.1 12,6.1 C10.3,6.1 9,5.4 8.2,4 Z";
    public const string Sourire = "M12,3 A9,9 0 1 1 11.99,3 Z M8.2,14 C9.2,15.6 10.5,16.3 12,16.3 C13.5,16.3 14.8,15.6 15.8,14 M9,9.5 L9,10.2 M15,9.5 L15,10.2";
    public const string Masque = "M3.8,6 C7.5,4.6 16.5,4.6 20.2,6 C20.2,13.5 17,19.5 12,19.5 C7,19.5 3.8,13.5 3.8,6 Z M7.5,10.5 C8.2,9.6 9.8,9.6 10.5,10.5 M13.5,10.5 C14.2,9.6 15.8,9.6 16.5,10.5 M9.5,15 C10.8,15.8 13.2,15.8 14.5,15";
    public const string Etiquette = "M3.5,12.3 L3.5,4.5 C3.5,4 4,3.5 4.5,3.5 L12.3,3.5 L20.5,11.7 C21,12.2 21,12.8 20.5,13.3 L13.3,20.5 C12.8,21 12.2,21 11.7,20.5 Z M8,8 L8.1,8";

    // Chemins pour la barre d'actions : globe, Discord, ecusson a coche, cadeau et couronne, en traits.
    public static System.Windows.Media.Geometry GeoGlobe => Geometrie(Globe);
    /// <summary>
    /// Each property read goes through the Geometrie cache, so repeated reads return the same
    /// frozen instance.
    /// </summary>
    public static System.Windows.Media.Geometry GeoDiscord => Geometrie(Discord);
    public static System.Windows.Media.Geometry GeoVerifier => Geometrie(Verifier);
    public static System.Windows.Media.Geometry GeoCadeau => Geometrie(Cadeau);
    public static System.Windows.Media.Geometry GeoCouronne => Geometrie(Couronne);

    /// <summary>Trace en traits, a la taille {taille} (colorie par la ressource pinceau)</summary>
    public static System.Windows.Shapes.Path Trait(string donnees, double taille, string pinceau, double epaisseur = 1.7)
    {
        // Only the Path wrapper is new on each call; its geometry is shared. Each returned element
        // can therefore be placed in one parent, while the drawing data is never copied.
        var chemin = new System.Windows.Shapes.Path
        {
            Data = Geometrie(donnees),
            Width = taille,
            Height = taille,
            // Stretch Uniform : le trace garde ses proportions dans le cadre.
            Stretch = System.Windows.Media.Stretch.Uniform,
            StrokeThickness = epaisseur,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            SnapsToDevicePixels = false,
        };
        // The stroke follows the resource key dynamically, so swapping the resource recolours
        // existing paths. No Fill is set, so only outlines are drawn.
        chemin.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, pinceau);
        return chemin;
    }

    /// <summary>Glyphe associe a une categorie (son id, a defaut selon le nom)</summary>
    public static string PourCategorie(int id, string nom) => id switch
    {
        18 => Couronne,
        22 => Coffre,
        3 => Parchemin,
        4 => Bouclier,
        7 => Oeuf,
        5 => Patte,
        6 => Fer,
        8 => Potion,
        9 => Cle,
        10 => Coeur,
        11 => Etincelles,
        20 => Tenue,
        21 => Sourire,
        23 => Masque,
        _ => PourNomCategorie(nom.ToLowerInvariant()),
    };

    // Glyphe deduit des mots du nom de categorie (en minuscules), en plusieurs langues ; etiquette a defaut.
    private static string PourNomCategorie(string nom)
    {
        // Tests run top to bottom and the first matching substring wins, so order matters.
        // "cosmetic set" matches "set" and gets Tenue before the "cosm" test is reached, and
        // "carpet" contains "pet" and gets Patte.
        if (nom.Contains("abonn") || nom.Contains("subscri") || nom.Contains("abbon") || nom.Contains("assina"))
        {
            return Couronne;
        }
        // The lower-casing done by the caller keeps accents, so "Baú" matches here only if the
        // accent is present in the name.
        if (nom.Contains("coffre") || nom.Contains("chest") || nom.Contains("cofre") || nom.Contains("forzier") || nom.Contains("baú"))
        {
            return Coffre;
        }
        if (nom.Contains("parchem") || nom.Contains("scroll") || nom.Contains("pergam"))
        {
            return Parchemin;
        }
        if (nom.Contains("famil") || nom.Contains("pet") || nom.Contains("mascot"))
        {
            return Patte;
        }
        if (nom.Contains("montu") || nom.Contains("mount") || nom.Contains("montil"))
        {
            return Fer;
        }
        // "set" is a short fragment that also matches inside longer words, so any name containing
        // it stops here unless an earlier test matched.
        if (nom.Contains("panopl") || nom.Contains("set") || nom.Contains("conjunt"))
        {
            return Tenue;
        }
        if (nom.Contains("attitude") || nom.Contains("emote") || nom.Contains("gest"))
        {
            return Sourire;
        }
        if (nom.Contains("consomm") || nom.Contains("consum"))
        {
            return Potion;
        }
        if (nom.Contains("service") || nom.Contains("servic") || nom.Contains("serviz"))
        {
            return Cle;
        }
        if (nom.Contains("cosm"))
        {
            return Etincelles;
        }
        if (nom.Contains("vivant") || nom.Contains("living") || nom.Contains("vivient") || nom.Contains("viven"))
        {
            return Coeur;
        }
        if (nom.Contains("incarn") || nom.Contains("encarn"))
        {
            return Masque;
        }
        // Checked near the end, so a name that also holds an earlier fragment, such as "pet", gets
        // that earlier glyph instead.
        if (nom.Contains("dofus"))
        {
            return Oeuf;
        }
        if (nom.Contains("boucl") || nom.Contains("shield") || nom.Contains("escud") || nom.Contains("scud"))
        {
            return Bouclier;
        }
        // Any name matching none of the fragments above, including an empty name, gets the tag
        // glyph.
        return Etiquette;
    }
}
