using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace GameLauncher.Core;

/// <summary>
/// Ouverture des connexions à la manière de Happy Eyeballs : les adresses de
/// l'hôte sont tentées l'une après l'autre, décalées de <see cref="Decalage"/>,
/// en alternant les familles, et la première qui répond est gardée.
/// </summary>
public static class ConnexionRapide
{
    /// <summary>Pour les hôtes joignables en IPv4 comme en IPv6.</summary>
    public static SocketsHttpHandler Creer(CookieContainer cookies) => new()
    {
        CookieContainer = cookies,
        ConnectCallback = (contexte, ct) => ConnecterAsync(contexte, AddressFamily.Unspecified, ct),
    };

    /// <summary>
    /// Pour les hôtes à joindre en IPv4 seulement : aucun socket IPv6 n'est ouvert.
    /// </summary>
    public static SocketsHttpHandler CreerIPv4(CookieContainer cookies) => new()
    {
        CookieContainer = cookies,
        ConnectCallback = (contexte, ct) => ConnecterAsync(contexte, AddressFamily.InterNetwork, ct),
    };

    /// <param name="famille">
    /// <see cref="AddressFamily.Unspecified"/>, ou <c>InterNetwork</c> pour n'ouvrir
    /// aucun socket IPv6.
    /// </param>
    private static async ValueTask<Stream> ConnecterAsync(SocketsHttpConnectionContext contexte, AddressFamily famille, CancellationToken ct)
    {
        // Passing InterNetwork to the resolver is what keeps the IPv4-only handler from ever
        // getting IPv6 addresses.
        var hote = contexte.DnsEndPoint;
        var brutes = await Dns.GetHostAddressesAsync(hote.Host, famille, ct).ConfigureAwait(false);
        var adresses = Alterner(brutes);
        // An empty resolution is reported as HostNotFound rather than falling through to
        // HostUnreachable.
        if (adresses.Count == 0) throw new SocketException((int)SocketError.HostNotFound);

        // Linked to the caller's token so that either source cancels every pending attempt.
        using var perdants = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var enCours = new List<Task<Socket>>();
        Exception? derniereErreur = null;
        var suivante = 0;
        try
        {
            // With three addresses and no failures, attempts start at 0, 250 and 500 ms.
            while (suivante < adresses.Count || enCours.Count > 0)
            {
                if (suivante < adresses.Count)
                    enCours.Add(TenterAsync(adresses[suivante++], hote.Port, perdants.Token));

                // Un échec connu remplace l'attente du décalage : il n'y a pas
                // de raison de laisser dormir une adresse de plus.
                var decalage = suivante < adresses.Count ? Task.Delay(Decalage, ct) : null;
                while (enCours.Count > 0)
                {
                    var surveillés = new List<Task>(enCours);
                    if (decalage is not null) surveillés.Add(decalage);
                    var fini = await Task.WhenAny(surveillés).ConfigureAwait(false);
                    // The delay has elapsed, so the next address starts while the current attempts
                    // keep running.
                    if (fini == decalage) break;

                    var tentative = (Task<Socket>)fini;
                    enCours.Remove(tentative);

                    // The stream owns the socket, so disposing it closes the connection.
                    if (tentative.IsCompletedSuccessfully) return new NetworkStream(tentative.Result, ownsSocket: true);
                    derniereErreur = tentative.Exception?.InnerException ?? derniereErreur;
                    // After a failure, the next address starts at once instead of waiting out the
                    // delay.
                    if (suivante < adresses.Count) break; // une adresse peut quitter l'attente
                }
            }
        }
        finally
        {
            // Les perdants sont annulés ; ceux qui ont tout de même abouti sont fermés.
            perdants.Cancel();
            // The winner was already removed from the list, so only losers that still connect are
            // disposed.
            foreach (var reste in enCours)
                reste.ContinueWith(t => { if (t.IsCompletedSuccessfully) t.Result.Dispose(); }, TaskScheduler.Default);
        }

        // Caller cancellation takes precedence over the last socket error.
        ct.ThrowIfCancellationRequested();
        throw derniereErreur ?? new SocketException((int)SocketError.HostUnreachable);
    }

    private static async Task<Socket> TenterAsync(IPAddress adresse, int port, CancellationToken ct)
    {
        Socket? socket = null;
        try
        {
            socket = new Socket(adresse.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            await socket.ConnectAsync(new IPEndPoint(adresse, port), ct).ConfigureAwait(false);
            return socket;
        }
        catch { socket?.Dispose(); throw; }
    }

    /// <summary>La famille de la première adresse en tête, puis les familles alternées.</summary>
    private static List<IPAddress> Alterner(IPAddress[] adresses)
    {
        if (adresses.Length == 0) return [];
        var premiere = adresses[0].AddressFamily;
        // For example, [v4a, v4b, v6a] gives the order v4a, v6a, v4b.
        var memeFamille = adresses.Where(x => x.AddressFamily == premiere).ToList();
        var autreFamille = adresses.Where(x => x.AddressFamily != premiere).ToList();

        var alternees = new List<IPAddress>(adresses.Length);
        for (var i = 0; i < Math.Max(memeFamille.Count, autreFamille.Count); i++)
        {
            if (i < memeFamille.Count) alternees.Add(memeFamille[i]);
            if (i < autreFamille.Count) alternees.Add(autreFamille[i]);
        }
        return alternees;
    }

    private static readonly TimeSpan Decalage = TimeSpan.FromMilliseconds(250);
}
