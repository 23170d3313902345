using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// <para>Un relais du jeu dont l'annonce a été vérifiée.</para>
/// </summary>
/// <param name="Adresse">L'adresse IPv4 annoncée.</param>
/// <param name="Empreinte">L'empreinte SHA-256 du certificat, en hexadécimal
/// minuscule, à laquelle le launcher épingle sa confiance.</param>
public sealed record RelaisDuJeu(string Adresse, string Empreinte);

/// <summary>La réponse d'un GameRelay au défi du launcher.</summary>
public sealed class ReponseRelais
{
    [JsonPropertyName("adresse")] public string? Adresse { get; set; }
    [JsonPropertyName("empreinte")] public string? Empreinte { get; set; }
    [JsonPropertyName("signature")] public string? Signature { get; set; }
}

/// <summary>
/// <para>Découverte de GameRelay : un relais n'est accepté que si sa réponse,
/// qui couvre le défi, son adresse IPv4 et l'empreinte de son certificat, est
/// signée par la clef publique attendue.</para>
/// <para>Le launcher ne fait ensuite confiance qu'au certificat de cette
/// empreinte (épinglage).</para>
/// </summary>
public static class AnnonceDuRelais
{
    /// <summary>
    /// Les clients déjà créés, clef = empreinte
    /// (un par relais, réutilisé ensuite).
    /// </summary>
    private static readonly ConcurrentDictionary<string, HttpClient> Clients =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Un défi jetable.
    /// </summary>
    public static string NouveauDefi() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Vérifie qu'un relais est authentique <br/>
    /// • son adresse est une IPv4 <br/>
    /// • son empreinte est un SHA-256 en hexadécimal minuscule <br/>
    /// • le défi, l'adresse et l'empreinte sont signés avec la clef publique donnée. <br/>
    /// On retourne les infos du relais seulement si tout est OK.
    /// </summary>
    public static RelaisDuJeu? Verifier(string clePublique, string defi, ReponseRelais? reponse)
    {
        if (reponse is null
            || reponse.Adresse is not { } adresse
            || reponse.Empreinte is not { } empreinte
            || reponse.Signature is not { } signature)
            return null;

        if (!System.Net.IPAddress.TryParse(adresse, out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return null;
        if (empreinte.Length != 64 || !empreinte.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
            return null;

        try
        {
            using var verificateur = ECDsa.Create();
            verificateur.ImportSubjectPublicKeyInfo(Convert.FromBase64String(clePublique), out _);
            var message = Encoding.UTF8.GetBytes($"annonce-du-relais-1\n{defi}\n{adresse}\n{empreinte}");
            return verificateur.VerifyData(message, Convert.FromBase64String(signature),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
            ? new RelaisDuJeu(adresse, empreinte)
            : null;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// L'URL d'un fichier du client Flash servi par le relais, avec
    /// l'<strong>adresse IP en dur</strong> ; le MD5 en minuscules sert de
    /// paramètre de version.
    /// </summary>
    /// <param name="chemin">Chemin du fichier, par exemple "Launcher.swf".</param>
    /// <param name="md5">MD5 du fichier.</param>
    /// <returns>URL absolue du fichier sur le relais.</returns>
    public static string UrlFlash(RelaisDuJeu relais, string chemin, string md5) => $"https://{relais.Adresse}/patchfiles/{chemin}?v={md5.ToLowerInvariant()}";

    /// <summary>
    /// Le dossier <c>client-ts</c> du relais
    /// </summary>
    public static Uri BaseClientTs(RelaisDuJeu relais) => new($"https://{relais.Adresse}/client-ts/");

    /// <summary>
    /// Le certificat a exactement l'empreinte SHA-256 épinglée.
    /// </summary>
    public static bool CertificatAttendu(byte[]? certificat, string empreinte)
        => certificat is not null
           && Convert.ToHexStringLower(SHA256.HashData(certificat)) == empreinte;

    /// <summary>
    /// Le client du relais, qui n'accepte que le certificat épinglé.
    /// </summary>
    public static HttpClient Client(RelaisDuJeu relais) =>
        Clients.GetOrAdd(relais.Empreinte, empreinte =>
        {
            var http = new HttpClient(new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.None,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout = TimeSpan.FromSeconds(8),
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (_, certificat, _, _) =>
                        CertificatAttendu(certificat?.GetRawCertData(), empreinte),
                },
            })
            {
                Timeout = Timeout.InfiniteTimeSpan,
            };
            http.DefaultRequestHeaders.TryAddWithoutValidation(
                "User-Agent", Marque.Actuelle.NomDeFichier + "Launcher");
            return http;
        });
}
