using System.IO;
using System.Net.Http;
using System.Threading;
using GameLauncher.Ui;

namespace GameLauncher.Core;

/// <summary>
/// Le fuseau du serveur : Europe/Brussels. La zone du système suit les mises à jour de
/// Windows ; les règles codées en dur ne servent qu'en secours.
/// </summary>
public static class HeureServeur
{
    private static readonly TimeZoneInfo s_zone = ResoudreZone();

    public static TimeZoneInfo Zone => s_zone;

    /// <summary>L'instant du serveur, l'heure qu'il inscrit.</summary>
    public static DateTime Maintenant => VersZone(DateTime.UtcNow);

    public static DateTime Aujourdhui => Maintenant.Date;

    /// <summary>Un instant (UTC) ramené à l'heure du serveur.</summary>
    public static DateTime VersZone(DateTime instant)
    {
        // An Unspecified kind is taken as UTC, not as local time.
        DateTime utc = instant.Kind == DateTimeKind.Local ? instant.ToUniversalTime() : DateTime.SpecifyKind(instant, DateTimeKind.Utc);
        return TimeZoneInfo.ConvertTimeFromUtc(utc, s_zone);
    }

    private static TimeZoneInfo ResoudreZone()
    {
        // L'identifiant IANA d'abord, puis le nom Windows.
        foreach (string id in new[] { "Europe/Brussels", "Romance Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        }
        return ZoneDeSecours();
    }

    /// <summary>Les mêmes règles codées en dur, seulement pour une machine qui n'a ni l'une ni l'autre.</summary>
    private static TimeZoneInfo ZoneDeSecours()
    {
        // Week 5 means the last such Sunday of the month.
        var vMars = TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday);
        var vOct = TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday);
        TimeZoneInfo.AdjustmentRule regle = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(
            DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1), vMars, vOct);
        return TimeZoneInfo.CreateCustomTimeZone("Europe/Brussels", TimeSpan.FromHours(1),
            "Heure d'Europe centrale", "Heure normale d'Europe centrale", "Heure d'été d'Europe centrale",
            new[] { regle });
    }
}

/// <summary>
/// L'identité que le serveur donne au launcher : le logo et les textes de la maison.
/// Elle est lue après le démarrage, gardée sur disque et rejouée au démarrage suivant ;
/// un champ absent laisse la marque compilée en place.
/// </summary>
internal static class IdentiteDuServeur
{
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes.
    /// </summary>
    private const int PoidsMaximalDuLogo = 2 * 1024 * 1024;

    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    private static Marque? _fabriquee;

    public static string FichierCache => Path.Combine(Paths.DataDir, "identite.json");

    public static string LogoCache => Path.Combine(Paths.DataDir, "identite-logo.png");

    /// <summary>Le logo gardé, si un fichier est bien là et que ce n'est pas un aperçu.</summary>
    public static string? LogoEnCache() => !App.IsPreview && File.Exists(LogoCache) ? LogoCache : null;

    /// <summary>L'instantané de la dernière visite, appliqué au démarrage.</summary>
    public static void AppliquerLeCache()
    {
        try
        {
            if (File.Exists(FichierCache))
            {
                IdentiteRecue? gardee = System.Text.Json.JsonSerializer.Deserialize<IdentiteRecue>(File.ReadAllBytes(FichierCache), Json);
                if (gardee != null)
                    Appliquer(gardee);
            }
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            Log.Warn("Identité gardée illisible (" + e.GetType().Name + ") : celle de la fabrication reste.");
        }
    }

    public static async Task RafraichirAsync(HttpClient http, string site)
    {
        try
        {
            // One 15-second budget covers both the identity and the logo download.
            using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            string uri = site.TrimEnd('/') + "/api/launcher/identite";
            byte[] octets = await http.GetByteArrayAsync(uri, delai.Token);
            var reponse = System.Text.Json.JsonSerializer.Deserialize<IdentiteRecue>(octets, Json);
            // A missing fingerprint or one equal to the stored one means nothing is downloaded or
            // rewritten.
            if (reponse == null || reponse.Empreinte == null || reponse.Empreinte == EmpreinteGardee())
                return;

            string? logo = reponse.Logo;
            // Only a path starting with '/' is fetched, relative to the site; any other value
            // removes the stored logo.
            if (logo != null && logo.StartsWith('/'))
            {
                byte[] image = await http.GetByteArrayAsync(site.TrimEnd('/') + logo, delai.Token);
                // An oversized or non-matching image aborts the whole refresh: no texts are
                // applied and no fingerprint is kept.
                if (image.Length > PoidsMaximalDuLogo || !EstUnPng(image))
                    return;
                EcrireDUnCoup(LogoCache, image);
            }
            else if (File.Exists(LogoCache))
                File.Delete(LogoCache);

            // The fingerprint is stored only after the logo is written, so a rejected or failed
            // logo leaves the old fingerprint and the next start retries.
            EcrireDUnCoup(FichierCache, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(reponse, Json));
            Appliquer(reponse);
            Log.Info("Identité du serveur reçue : textes appliqués, logo au prochain démarrage.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            Log.Warn("Identité du serveur non reçue (" + e.GetType().Name + ") : le launcher garde la sienne.");
        }
    }

    /// <summary>Le serveur ajoute ses marques, il n'efface pas les tiennes : un champ absent reste compilé.</summary>
    private static void Appliquer(IdentiteRecue recue)
    {
        // The compiled brand is captured on the first apply only, so each later server identity is
        // layered on that original rather than on the previous one, and a field the server drops
        // goes back to its compiled value.
        _fabriquee ??= Marque.Actuelle;
        Marque marque = recue.PoseeSur(_fabriquee);
        if (marque != Marque.Actuelle)
            Marque.Definir(marque);
    }

    private static string? EmpreinteGardee()
    {
        try
        {
            return File.Exists(FichierCache) ? System.Text.Json.JsonSerializer.Deserialize<IdentiteRecue>(File.ReadAllBytes(FichierCache), Json)?.Empreinte : null;
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // An unreadable cache yields null, which never matches, so the refresh goes ahead.
            return null;
        }
    }

    /// <summary>
    /// Exactly 8 bytes is rejected; more are required.
    /// </summary>
    private static bool EstUnPng(byte[] octets) => octets.Length > 8 && octets.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

    private static void EcrireDUnCoup(string chemin, byte[] octets)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        // Writing to a side file and then moving it over the target keeps readers from ever seeing
        // a half-written file.
        string tmp = chemin + ".tmp";
        File.WriteAllBytes(tmp, octets);
        File.Move(tmp, chemin, overwrite: true);
    }
}
