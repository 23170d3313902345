using System.Net;
using System.Text;

namespace GameLauncher.Tests;

/// <summary>
/// Un serveur HTTP de test : chaque requête est notée (méthode, adresse, corps) et reçoit la réponse
/// que le test donne pour elle.
/// </summary>
internal sealed class FauxServeur(Func<HttpRequestMessage, HttpResponseMessage> repondre) : HttpMessageHandler
{
    /// <summary>
    /// Requests may arrive from several threads, so additions are made under a lock.
    /// </summary>
    public List<(HttpMethod Methode, string Adresse, string? Corps)> Requetes { get; } = [];

    public HttpClient Client() => new(this);

    public static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK)
        => new(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The body is empty rather than absent, so readers get no content instead of null.
    /// </summary>
    public static HttpResponseMessage Statut(HttpStatusCode code) => new(code) { Content = new ByteArrayContent([]) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage requete, CancellationToken ct)
    {
        // The body is read before the reply is built, so tests can assert on it even after the
        // request is disposed.
        string? corps = requete.Content is null ? null : await requete.Content.ReadAsStringAsync(ct);
        lock (Requetes) Requetes.Add((requete.Method, requete.RequestUri!.ToString(), corps));
        var reponse = repondre(requete);
        // Code that reads response.RequestMessage finds the request that produced it.
        reponse.RequestMessage ??= requete;
        return reponse;
    }
}
