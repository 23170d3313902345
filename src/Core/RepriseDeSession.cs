using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher.Core;

/// <summary>Rouvre la session auprès du site quand elle a été perdue, puis reprend l'appel qui l'avait constaté.</summary>
public sealed class RepriseDeSession : DelegatingHandler
{
    /// <summary>Rouvre la session : vrai si elle a pu être rétablie.</summary>
    public Func<CancellationToken, Task<bool>> Reprendre { get; set; }

    public RepriseDeSession(HttpMessageHandler interieur) : base(interieur) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage requete, CancellationToken ct)
    {
        var chemin = requete.RequestUri?.AbsolutePath ?? "";
        if (Reprendre is null
            || !chemin.StartsWith("/api/launcher/", StringComparison.OrdinalIgnoreCase)
            || chemin.StartsWith("/api/launcher/auth/", StringComparison.OrdinalIgnoreCase))
        {
            return await base.SendAsync(requete, ct).ConfigureAwait(false);
        }

        // Recette gardée pour l'envoyer de nouveau si la session tombe : méthode, adresse et corps.
        var methode = requete.Method;
        var adresse = requete.RequestUri;
        byte[] corps = null;
        string typeDuCorps = null;
        if (requete.Content is not null)
        {
            corps = await requete.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            typeDuCorps = requete.Content.Headers.ContentType?.ToString();
        }
        // Les en-têtes aussi, pour que la requête rejouée porte les mêmes.
        var entetes = requete.Headers.ToList();

        var reponse = await base.SendAsync(requete, ct).ConfigureAwait(false);
        if (!SessionPerdue(reponse) || !await Reprendre(ct).ConfigureAwait(false))
            return reponse;

        Log.Info($"Session rouverte : {methode} {chemin} rejoue.");

        // Une requête déjà envoyée ne se rejoue pas : on en construit une nouvelle.
        var relancee = new HttpRequestMessage(methode, adresse);
        foreach (var (nom, valeurs) in entetes)
            relancee.Headers.TryAddWithoutValidation(nom, valeurs);
        if (corps is not null)
        {
            relancee.Content = new ByteArrayContent(corps);
            if (typeDuCorps is not null)
                relancee.Content.Headers.TryAddWithoutValidation("Content-Type", typeDuCorps);
        }
        reponse.Dispose();   // La réponse de la session perdue ; on ne la montre à personne.
        return await base.SendAsync(relancee, ct).ConfigureAwait(false);
    }

    /// <summary>Vrai si la réponse dit que la session est perdue : le 401 de l'API, ou, du site quand il nous
    /// prend pour un visiteur, la redirection vers la page de connexion.</summary>
    private static bool SessionPerdue(HttpResponseMessage reponse) =>
        reponse.StatusCode == HttpStatusCode.Unauthorized
        || (reponse.RequestMessage?.RequestUri?.AbsolutePath ?? "")
            .StartsWith("/compte/connexion", StringComparison.OrdinalIgnoreCase);
}
