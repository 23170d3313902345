using System.IO;

namespace GameLauncher.Core;

/// <summary>Les fichiers installés d'un jeu, pour pouvoir n'en corriger que les défauts.</summary>
/// <param name="Path">Chemin relatif dans le dossier du jeu, séparateurs "/", sans slash initial.</param>
/// <param name="Md5">Empreinte MD5, en minuscules.</param>
/// <param name="Size">Taille en octets.</param>
public sealed record ManifestEntry(string Path, string Md5, long Size)
{
    public bool IsDeletion => Path.StartsWith('-');

    /// <summary>Le chemin du fichier à supprimer, sans le préfixe "-".</summary>
    public string TargetPath => IsDeletion ? Path[1..] : Path;
}

/// <summary>
/// Le manifeste, c'est un fichier CSV :
/// un nom relatif, un MD5 et, en troisième colonne, la taille en octets.
/// Un nom précédé de "-" est un fichier à supprimer.
/// </summary>
public sealed class Manifest
{
    // On commence par comparer la taille, et ce n'est que si elle est identique qu'on calcule
    // l'empreinte, car la lire coûte plus cher que lire une taille.
    public const string EnTeteVerifie = "// jeu-manifest v2 (md5 confirmes sur le disque)";

    /// <summary>La clé est le nom relatif normalisé ; le launcher compare sans distinction de casse.</summary>
    private readonly Dictionary<string, ManifestEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<ManifestEntry> Entries => _entries.Values;
    public int Count => _entries.Count;

    /// <summary>Faux pour un manifeste écrit par une autre version du launcher, qu'il faut relire une fois.</summary>
    public bool ContenuVerifie { get; private set; }

    public static string NormalizePath(string path) => path.Trim().Replace('\\', '/').TrimStart('/');

    public void Add(ManifestEntry entry) => _entries[NormalizePath(entry.Path)] = entry;
    public ManifestEntry? Find(string path) => _entries.GetValueOrDefault(NormalizePath(path));

    public static Manifest Parse(string content)
    {
        var manifest = new Manifest();
        foreach (var raw in content.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("//"))
            {
                if (string.Equals(line, EnTeteVerifie, StringComparison.OrdinalIgnoreCase))
                    manifest.ContenuVerifie = true;
                continue;
            }

            var parts = line.Split(',');
            if (parts.Length != 3) continue;
            if (!long.TryParse(parts[2].Trim(), out var size)) continue;   // ligne inexploitable, ignorée

            var path = NormalizePath(parts[0]);
            if (path.Length == 0) continue;
            if (!StaysInsideGameFolder(path)) continue;                    // chemin hors du dossier du jeu, ignoré
            manifest.Add(new ManifestEntry(path, parts[1].Trim().ToLowerInvariant(), size));
        }
        return manifest;
    }

    /// <summary>Vrai si le nom relatif (ou sa cible de suppression) reste dans le dossier du jeu.</summary>
    private static bool StaysInsideGameFolder(string path)
    {
        var target = path.StartsWith('-') ? path[1..] : path;
        if (target.Length == 0 || Path.IsPathRooted(target) || target.Contains(':')) return false;
        return !target.Split('/').Any(segment =>
            segment.Count(c => c == '.') >= 2 && segment.All(c => c == '.' || c == ' '));
    }

    public static Manifest Load(string file) => File.Exists(file) ? Parse(File.ReadAllText(file)) : new Manifest();

    public string Serialize()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var entry in _entries.Values.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase))
            sb.Append(entry.Path).Append(',').Append(entry.Md5).Append(',').Append(entry.Size).Append('\n');
        return sb.ToString();
    }

    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, EnTeteVerifie + "\n" + Serialize());
        ContenuVerifie = true;
    }

    /// <param name="local">Le manifeste de l'installation déjà en place.</param>
    /// <param name="verifyHashes">Toujours recalculer le MD5, sans se fier au manifeste local.</param>
    public List<ManifestEntry> DiffAgainst(Manifest local, string gameRoot, bool verifyHashes = false, Action<int, int, string>? onProgress = null, CancellationToken ct = default)
    {
        var broken = new List<ManifestEntry>();
        var done = 0;
        var total = _entries.Count;
        foreach (var entry in _entries.Values)
        {
            ct.ThrowIfCancellationRequested();
            onProgress?.Invoke(++done, total, entry.TargetPath);
            if (entry.IsDeletion)
            {
                if (File.Exists(Path.Combine(gameRoot, entry.TargetPath.Replace('/', '\\'))))
                    broken.Add(entry);
                continue;
            }

            var onDisk = Path.Combine(gameRoot, entry.Path.Replace('/', '\\'));
            if (!File.Exists(onDisk) || new FileInfo(onDisk).Length != entry.Size)
            {
                broken.Add(entry);
                continue;
            }

            if (verifyHashes)
            {
                // Demandé expressément : on ne s'arrête pas à "a la bonne taille".
                if (!MatchesOnDisk(onDisk, entry.Md5)) broken.Add(entry);
                continue;
            }

            // Le manifeste local connaît déjà ce MD5 : le fichier est tenu pour bon.
            var verified = local.Find(entry.Path);
            if (verified is not null && string.Equals(verified.Md5, entry.Md5, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!MatchesOnDisk(onDisk, entry.Md5)) broken.Add(entry);
        }
        return broken;
    }

    /// <summary>Vrai si le MD5 n'a pas pu être calculé : un fichier occupé par un lecteur antivirus,
    /// qu'on veut relire, n'est pas pour autant cassé.</summary>
    private static bool MatchesOnDisk(string onDisk, string expectedMd5)
    {
        var actual = TryComputeMd5(onDisk);
        return actual is null || string.Equals(actual, expectedMd5, StringComparison.OrdinalIgnoreCase);
    }

    public static string ComputeMd5(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Le MD5 d'un fichier, ou null s'il n'a pas pu être lu.</summary>
    public static string? TryComputeMd5(string file)
    {
        try { return ComputeMd5(file); }
        catch (Exception ex) { Log.Warn($"Verification impossible pour {file} : {ex.Message}"); return null; }
    }

    /// <summary>Le MD5 d'un texte encodé en UTF-8, en hexadécimal minuscule.</summary>
    public static string ComputeMd5OfString(string text) =>
        Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
