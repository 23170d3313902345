using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GameLauncher.Core;

/// <summary>Le format des lots, côté lanceur.  Rien qui parle de sockets ou de fichiers
/// temporaires : la traduction des octets en bords et tableaux est le travail du client
/// TypeScript, celle en chemins et en objets, celui du lanceur.</summary>
public static class FormatClientTs
{
    /// <summary>Seul format que ce lanceur sait lire.</summary>
    public const int FormatMaj = 1;

    /// <summary>Une entrée stockée au décalage que dit l'index : telle quelle, et posée
    /// telle quelle.</summary>
    public const int MethodeStockee = 0;

    /// <summary>Une entrée Brotli : posée comprimée sous <see cref="SuffixeBrotli"/>.</summary>
    public const int MethodeBrotli = 1;

    public const string CheminDuManifeste = "manifeste.json";

    public const string SuffixeBrotli = ".br";

    /// <summary>Préfixe des chemins d'assets : une entrée Brotli sous ce dossier est posée
    /// sous sa forme comprimée.</summary>
    public const string DossierDesAssets = "assets/";

    /// <summary>Noms de périphériques réservés par Windows, partagé : un Regex d'instance
    /// par entrée le recompilerait à chaque chemin vérifié.</summary>
    static readonly Regex Peripherique = new("^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\\.|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Ce qui se colle au chemin d'un lot (package/src/repertoire-maj.ts :
    /// cheminDeLIndex / cheminDesDonnees).</summary>
    public static string CheminDeLIndex(string cle) => $"index/{cle}.idx";
    public static string CheminDesDonnees(string cle) => $"lots/{cle}.lot";

    /// <summary>Chemin d'une entrée d'un lot, canonique.  Les frontières relatives (.., .,
    /// séparateur de tête) y sont refusées : un lot pourrait en sortir ou s'y installer en
    /// couvrant celui d'à côté.</summary>
    public static string NormaliserChemin(string chemin)
    {
        if (chemin.Length == 0 || chemin.Length > 400)
            throw new ErreurDeMiseAJour(RaisonDEchec.Chemin, $"chemin refusé : « {chemin} »");
        var parties = chemin.Replace('\\', '/').Split('/');
        foreach (var partie in parties)
            if (!NomOrdinaire(partie))
                throw new ErreurDeMiseAJour(RaisonDEchec.Chemin, $"chemin refusé : « {chemin} »");
        return string.Join('/', parties);
    }

    static bool NomOrdinaire(string nom) =>
        nom is not ("" or "." or "..") &&
        !Peripherique.IsMatch(nom) &&
        // Windows retire un point ou une espace final sans refuser l'entrée.
        !nom.EndsWith('.') && !nom.EndsWith(' ') &&
        !nom.Any(c => c < ' ' || c is '"' or '*' or ':' or '<' or '>' or '?' or '|');

    /// <summary>Clé de comparaison des chemins, insensible à la casse.</summary>
    public static string ClefDeCasse(string chemin) => chemin.ToLowerInvariant();

    /// <summary>Ordinal : c'est celui qu'utilise le Map de package/src/repertoire-maj.ts,
    /// et c'est lui qui doit trancher un conflit entre deux lots.</summary>
    public static int ComparerChemins(string a, string b) => string.CompareOrdinal(a, b);

    /// <summary>SHA-256 en hexadécimal, minuscules.</summary>
    public static string Sha256(ReadOnlySpan<byte> octets) =>
        Convert.ToHexStringLower(SHA256.HashData(octets));

    /// <summary>Identification du contenu (package/src/repertoire-maj.ts :
    /// empreinteDe) : les 128 premiers bits.</summary>
    public static string EmpreinteDe(ReadOnlySpan<byte> octets) =>
        Sha256(octets)[..32];

    public static string EmpreinteDuFichier(string chemin)
    {
        using var flux = new FileStream(chemin, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        return Convert.ToHexStringLower(SHA256.HashData(flux))[..32];
    }

    /// <summary>Identité d'un lot : sha256 de son canonicalJson —
    /// [1, famille, [[chemin, taille, empreinte], ...]] compact, chaînes sous
    /// JSON.stringify (package/src/repertoire-maj.ts : identiteDuLot, canonicalJson).</summary>
    public static string IdentiteDuLot(string famille, IEnumerable<(string Chemin, long Taille, string Empreinte)> entrees)
    {
        var sortie = new StringBuilder();
        sortie.Append('[').Append(FormatMaj.ToString(CultureInfo.InvariantCulture)).Append(',');
        ChaineJson(sortie, famille);
        sortie.Append(",[");
        var premier = true;
        foreach (var (chemin, taille, empreinte) in entrees)
        {
            if (!premier) sortie.Append(',');
            premier = false;
            sortie.Append('[');
            ChaineJson(sortie, chemin);
            sortie.Append(',').Append(taille.ToString(CultureInfo.InvariantCulture)).Append(',');
            ChaineJson(sortie, empreinte);
            sortie.Append(']');
        }
        sortie.Append("]]");
        return Sha256(Encoding.UTF8.GetBytes(sortie.ToString()));
    }

    /// <summary>Une chaîne JSON à la forme de JSON.stringify, octet pour octet : les
    /// guillemets et les barres obliques inverses échappés, les caractères de contrôle en
    /// \u001f (minuscules) ou sous leur forme courte, et le reste tel quel.  Les surrogates
    /// non appariés, eux, s'échappent en \uXXXX.</summary>
    internal static void ChaineJson(StringBuilder sortie, string valeur)
    {
        sortie.Append('"');
        for (var i = 0; i < valeur.Length; i++)
        {
            var c = valeur[i];
            switch (c)
            {
                case '"': sortie.Append("\\\""); break;
                case '\\': sortie.Append("\\\\"); break;
                case '\b': sortie.Append("\\b"); break;
                case '\f': sortie.Append("\\f"); break;
                case '\n': sortie.Append("\\n"); break;
                case '\r': sortie.Append("\\r"); break;
                case '\t': sortie.Append("\\t"); break;
                default:
                    // Un surrogate est échappé seulement s'il n'est pas apparié.
                    var solitaire = char.IsHighSurrogate(c) && (i + 1 >= valeur.Length || !char.IsLowSurrogate(valeur[i + 1])) ||
                                    char.IsLowSurrogate(c) && (i == 0 || !char.IsHighSurrogate(valeur[i - 1]));
                    if (c < 0x20 || solitaire)
                        sortie.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sortie.Append(c);
                    break;
            }
        }
        sortie.Append('"');
    }

    /// <summary>La forme pour la suite de la vérification : brute pour une entrée stockée,
    /// décompressée pour une entrée Brotli.  Exigée à la source — sinon un lot Brotli qui
    /// ment sur son empreinte n'échouerait qu'au milieu de la pose, un octet en moins sur
    /// le disque plus tard.</summary>
    public static byte[] ExtraireEntree(EntreeDeLot entree, ReadOnlySpan<byte> charge)
    {
        if (charge.Length != entree.Longueur)
            throw new ErreurDeMiseAJour(RaisonDEchec.Empreinte,
                $"{entree.Chemin} : {charge.Length} octets reçus, {entree.Longueur} attendus");
        byte[] octets;
        if (entree.Methode == MethodeBrotli)
        {
            octets = new byte[entree.Taille];
            if (!BrotliDecoder.TryDecompress(charge, octets, out var ecrits) || ecrits != entree.Taille)
                throw new ErreurDeMiseAJour(RaisonDEchec.Empreinte,
                    $"{entree.Chemin} : charge illisible ou de mauvaise taille");
        }
        else
            octets = charge.ToArray();
        if (octets.Length != entree.Taille || EmpreinteDe(octets) != entree.Empreinte)
            throw new ErreurDeMiseAJour(RaisonDEchec.Empreinte, $"{entree.Chemin} : empreinte fausse");
        return octets;
    }

    /// <summary>Une entrée Brotli posée sous le dossier des assets l'est sous le suffixe
    /// .br, sa charge comprimée.  Le préfixe est contrôlé sur le chemin, sans tenir compte
    /// de la casse.</summary>
    public static bool PoseeCompressee(EntreeDeLot entree) =>
        entree.Methode == MethodeBrotli && ClefDeCasse(entree.Chemin)
            .StartsWith(DossierDesAssets, StringComparison.Ordinal);

    public static string CheminPose(EntreeDeLot entree) =>
        PoseeCompressee(entree) ? entree.Chemin + SuffixeBrotli : entree.Chemin;

    /// <summary>L'autre forme d'un même contenu, pour la quarantaine : le chemin sans le
    /// suffixe pour une entrée posée comprimée, avec le suffixe sinon.</summary>
    public static string AutreForme(EntreeDeLot entree) =>
        PoseeCompressee(entree) ? entree.Chemin : entree.Chemin + SuffixeBrotli;

    /// <summary>Taille annoncée de ce qui doit rester sur le disque : les octets
    /// décompressés pour un fichier nu, la charge comprimée pour un asset posé
    /// comprimé.</summary>
    public static long TailleSurLeDisque(EntreeDeLot entree) =>
        PoseeCompressee(entree) ? entree.Longueur : entree.Taille;

    /// <summary>Ce qui est posé, sous le chemin que dit <see cref="CheminPose"/> : les
    /// octets décompressés pour les fichiers nus, comme le client décompresse à la pose ;
    /// la charge telle quelle pour les assets.  Le disque ne garde qu'une forme par asset.</summary>
    public static byte[] FormePosee(EntreeDeLot entree, ReadOnlySpan<byte> charge)
    {
        var octets = ExtraireEntree(entree, charge);
        return PoseeCompressee(entree) ? charge.ToArray() : octets;
    }

    /// <summary>Empreinte d'un fichier posé : celle des octets du disque pour un fichier
    /// nu, celle du contenu décompressé pour un asset posé comprimé.  null quand la taille
    /// ne correspond pas à l'entrée, ou quand le flux Brotli est illisible.</summary>
    public static string? EmpreinteDuFichierPose(string chemin, EntreeDeLot entree)
    {
        if (!PoseeCompressee(entree))
            // Une taille différente suffit : inutile de hacher le fichier.
            return new FileInfo(chemin).Length == entree.Taille ? EmpreinteDuFichier(chemin) : null;
        try
        {
            using var flux = new FileStream(chemin, FileMode.Open, FileAccess.Read,
                FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
            using var brotli = new BrotliStream(flux, CompressionMode.Decompress);
            using var hache = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var tampon = new byte[64 * 1024];
            long lus = 0;
            int lu;
            while ((lu = brotli.Read(tampon)) > 0)
            {
                lus += lu;
                // Un contenu déjà plus gros que l'entrée ne peut pas être le bon : inutile
                // de hacher jusqu'à la fin.
                if (lus > entree.Taille) return null;
                hache.AppendData(tampon, 0, lu);
            }
            return lus == entree.Taille ? Convert.ToHexStringLower(hache.GetHashAndReset())[..32] : null;
        }
        // Un flux tronqué ou qui n'est pas du Brotli valide : rien à comparer.
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException)
        {
            return null;
        }
    }

    public static IndexDeLot LireIndex(ReadOnlySpan<byte> octets, LotDuManifeste attendu)
    {
        var raccourci = attendu.Id.Length <= 12 ? attendu.Id : attendu.Id[..12];
        // L'empreinte avant de décoder : un octet changé dans un index décodable
        // passerait sinon pour un bon.
        if (octets.Length != attendu.Index.Octets || Sha256(octets) != attendu.Index.Cle)
            throw new ErreurDeMiseAJour(RaisonDEchec.Empreinte, $"index du lot {raccourci} : empreinte fausse");
        JsonDocument document;
        try
        {
            using var emballe = new MemoryStream(octets.ToArray());
            using var brotli = new BrotliStream(emballe, CompressionMode.Decompress);
            using var contenu = new MemoryStream();
            brotli.CopyTo(contenu);
            document = JsonDocument.Parse(contenu.ToArray());
        }
        catch (Exception e) when (e is not ErreurDeMiseAJour)
        {
            throw new ErreurDeMiseAJour(RaisonDEchec.Format, $"index du lot {raccourci} : illisible");
        }
        using (document)
        {
            var racine = document.RootElement;
            if (racine.ValueKind != JsonValueKind.Object || !EstLeFormat(racine) ||
                !racine.TryGetProperty("famille", out var familleElement) || familleElement.ValueKind != JsonValueKind.String ||
                !racine.TryGetProperty("entrees", out var entreesElement) || entreesElement.ValueKind != JsonValueKind.Array)
                throw new ErreurDeMiseAJour(RaisonDEchec.Format, $"index du lot {raccourci} : format inconnu");

            var entrees = new List<EntreeDeLot>(entreesElement.GetArrayLength());
            foreach (var entree in entreesElement.EnumerateArray())
            {
                if (entree.ValueKind != JsonValueKind.Array || entree.GetArrayLength() != 6)
                    throw new ErreurDeMiseAJour(RaisonDEchec.Format, "entrée mal formée");
                var (chemin, taille, empreinte, decalage, longueur, methode) =
                    (entree[0], entree[1], entree[2], entree[3], entree[4], entree[5]);
                if (chemin.ValueKind != JsonValueKind.String || !EntierPositif(taille, out var t) ||
                    empreinte.ValueKind != JsonValueKind.String || !Hex32.IsMatch(empreinte.GetString()!) ||
                    !EntierPositif(decalage, out var d) || !EntierPositif(longueur, out var l) ||
                    !EntierPositif(methode, out var m) || m > 1)
                    throw new ErreurDeMiseAJour(RaisonDEchec.Format, $"entrée mal formée : {Tronquer(entree.GetRawText(), 120)}");
                var brut = chemin.GetString()!;
                if (NormaliserChemin(brut) != brut)
                    throw new ErreurDeMiseAJour(RaisonDEchec.Chemin, $"chemin non canonique : {brut}");
                entrees.Add(new EntreeDeLot(brut, t, empreinte.GetString()!, d, l, (int)m));
            }

            var id = racine.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String ? idElement.GetString()! : "";
            var index = new IndexDeLot(id, familleElement.GetString()!,
                LireObjet(racine.TryGetProperty("donnees", out var donneesElement) ? donneesElement : default, "donnees"), entrees);

            // L'identifiant se recalcule du contenu des entrées : un index qui raconte autre
            // chose que ce que le manifeste a annoncé n'est pas la mise à jour voulue.
            if (index.Id != attendu.Id ||
                IdentiteDuLot(index.Famille, entrees.Select(e => (e.Chemin, e.Taille, e.Empreinte))) != attendu.Id ||
                index.Famille != attendu.Famille || index.Donnees != attendu.Donnees ||
                entrees.Count != attendu.Fichiers)
                throw new ErreurDeMiseAJour(RaisonDEchec.Empreinte, $"index du lot {raccourci} : ne correspond pas au manifeste");

            VerifierEntrees(index);
            return index;
        }
    }

    static void VerifierEntrees(IndexDeLot index)
    {
        // Les chemins doivent être triés et les entrées couvrir le lot sans trou.
        var raccourci = index.Id.Length <= 12 ? index.Id : index.Id[..12];
        long compteur = 0;
        string? dernier = null;
        foreach (var entree in index.Entrees)
        {
            if (dernier is not null && ComparerChemins(dernier, entree.Chemin) >= 0)
                throw new ErreurDeMiseAJour(RaisonDEchec.Format,
                    $"lot {raccourci} : chemins hors d'ordre ({entree.Chemin})");
            dernier = entree.Chemin;
            // Les entrées remplissent le lot en contigu : un trou, ou un recouvrement,
            // ferait poser sur un morceau qui n'est pas le sien le temps d'un tour.
            if (entree.Decalage != compteur)
                throw new ErreurDeMiseAJour(RaisonDEchec.Format, $"lot {raccourci} : trou avant {entree.Chemin}");
            if (entree.Methode == FormatClientTs.MethodeStockee && entree.Longueur != entree.Taille)
                throw new ErreurDeMiseAJour(RaisonDEchec.Format,
                    $"{entree.Chemin} : stocké mais de longueur {entree.Longueur}");
            compteur += entree.Longueur;
        }
        if (compteur != index.Donnees.Octets)
            throw new ErreurDeMiseAJour(RaisonDEchec.Format, $"lot {raccourci} : les entrées ne couvrent pas le lot");
    }

    public static Manifeste LireManifeste(string texte)
    {
        JsonDocument document;
        try { document = JsonDocument.Parse(texte); }
        catch (JsonException) { throw new ErreurDeMiseAJour(RaisonDEchec.Format, "manifeste illisible"); }
        using (document)
        {
            var racine = document.RootElement;
            if (racine.ValueKind != JsonValueKind.Object || !EstLeFormat(racine))
                throw new ErreurDeMiseAJour(RaisonDEchec.Format,
                    $"manifeste au format {(racine.ValueKind == JsonValueKind.Object && racine.TryGetProperty("format", out var brut) ? brut.GetRawText() : "?")}, {FormatMaj} attendu");
            if (!racine.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.String ||
                !racine.TryGetProperty("publieLe", out var publieLe) || publieLe.ValueKind != JsonValueKind.String ||
                !racine.TryGetProperty("lots", out var lots) || lots.ValueKind != JsonValueKind.Array)
                throw new ErreurDeMiseAJour(RaisonDEchec.Format, "manifeste mal formé");

            var deja = new HashSet<string>(StringComparer.Ordinal);
            var resultats = new List<LotDuManifeste>(lots.GetArrayLength());
            foreach (var lot in lots.EnumerateArray())
            {
                if (lot.ValueKind != JsonValueKind.Object ||
                    !lot.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || !Hex64.IsMatch(id.GetString()!) ||
                    !lot.TryGetProperty("famille", out var famille) || famille.ValueKind != JsonValueKind.String ||
                    !lot.TryGetProperty("fichiers", out var fichiers) || !EntierPositif(fichiers, out var nbFichiers) ||
                    !lot.TryGetProperty("taille", out var taille) || !EntierPositif(taille, out var tailleLot))
                    throw new ErreurDeMiseAJour(RaisonDEchec.Format, "lot mal formé dans le manifeste");
                var idTexte = id.GetString()!;
                // Deux lots sous la même identité feraient poser deux jeux dans le même
                // dossier, le second sans jamais que le premier ne soit vérifié.
                if (!deja.Add(idTexte))
                    throw new ErreurDeMiseAJour(RaisonDEchec.Format, $"lot {idTexte[..12]} en double");
                resultats.Add(new LotDuManifeste(idTexte, famille.GetString()!, (int)nbFichiers, tailleLot,
                    LireObjet(lot.TryGetProperty("index", out var index) ? index : default, $"index du lot {idTexte[..12]}"),
                    LireObjet(lot.TryGetProperty("donnees", out var donnees) ? donnees : default, $"données du lot {idTexte[..12]}")));
            }
            return new Manifeste(version.GetString()!, publieLe.GetString()!, resultats);
        }
    }

    static bool EstLeFormat(JsonElement racine) =>
        racine.TryGetProperty("format", out var valeur) && EntierPositif(valeur, out var format) && format == FormatMaj;

    /// <summary>Entier JSON exact : JSON.stringify n'écrit pas de nombre en notation
    /// scientifique, et un décimal ou un double tronqué changerait de lots entre les deux
    /// mondes — le serveur se refuserait aux nombres non exacts (package/src/repertoire-maj.ts :
    /// nombreSur/momentSur).</summary>
    static bool EntierPositif(JsonElement valeur, out long entier)
    {
        entier = 0;
        return valeur.ValueKind == JsonValueKind.Number && valeur.TryGetInt64(out entier) &&
            entier is >= 0 and <= 9007199254740991;
    }

    static ObjetPublie LireObjet(JsonElement valeur, string quoi)
    {
        if (valeur.ValueKind != JsonValueKind.Object ||
            !valeur.TryGetProperty("cle", out var cle) || cle.ValueKind != JsonValueKind.String || !Hex64.IsMatch(cle.GetString()!) ||
            !valeur.TryGetProperty("octets", out var octets) || !EntierPositif(octets, out var taille))
            throw new ErreurDeMiseAJour(RaisonDEchec.Format, $"{quoi} : objet mal formé");
        return new ObjetPublie(cle.GetString()!, taille);
    }

    static string Tronquer(string texte, int longueur) => texte.Length <= longueur ? texte : texte[..longueur];

    static readonly Regex Hex32 = new("^[0-9a-f]{32}$", RegexOptions.CultureInvariant);
    static readonly Regex Hex64 = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
}

/// <summary>Une ligne de l'index d'un lot.  Toujours telle qu'elle est dans le lot — la
/// forme sur le disque se décide dans la pose (<see cref="FormatClientTs.CheminPose"/>).</summary>
public sealed record EntreeDeLot(string Chemin, long Taille, string Empreinte, long Decalage, long Longueur, int Methode);

/// <summary>Un objet publié sur la poste, clé et octets de son contenu brut hors
/// enveloppe.</summary>
public sealed record ObjetPublie(string Cle, long Octets);
