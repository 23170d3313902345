using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace GameLauncher.Core;

/// <summary>
/// Proxy TCP en boucle locale entre les clients du jeu et le moteur son.
///
/// <para>Le proxy écoute côté jeu, transmet les messages au moteur son et diffuse
/// son retour à tous les clients connectés.</para>
///
/// <para>Multi-client : plusieurs instances du jeu lancées depuis le même launcher
/// partagent ce port. Le moteur son désigne le client principal (<c>MainClientId</c>).</para>
/// </summary>
public sealed class SoundProxy : IDisposable
{
    /// <summary>
    /// Per-read buffer of 8 KiB, one for each pump.
    /// </summary>
    const int BufferSize = 8 * 1024;
    // Cette limite évite seulement une accumulation illimitée si le jeu venait à
    // émettre un format inattendu.
    const int MaxPendingInspect = 64 * 1024;
    /// <summary>
    /// Both listeners bind to loopback only, so neither port is reachable from another machine.
    /// </summary>
    private readonly Socket _clientListener = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    private readonly Socket _regListener = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    private readonly ConcurrentDictionary<Guid, GameConnection> _clients = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards only the _reg reference. Sends happen outside the lock.
    /// </summary>
    private readonly Lock _regGate = new();
    private Socket? _reg;

    /// <summary>Vrai une fois le proxy à l'écoute.</summary>
    public bool Started { get; private set; }

    /// <summary>Port où le jeu doit se connecter à la place du moteur son.</summary>
    public int ClientPort { get; private set; }

    /// <summary>Port où le moteur son doit se connecter.</summary>
    public int RegPort { get; private set; }

    /// <summary>
    /// Set from "main_client_is():" replies. It stays 0 until one arrives, and the last one parsed
    /// wins.
    /// </summary>
    public long MainClientId { get; private set; }

    /// <summary>
    /// Ouvre les deux ports locaux. Retourne false si c'est impossible.
    /// </summary>
    public bool Start()
    {
        if (Started)
            return true;

        try
        {
            // Port 0 lets the OS pick a free port. The real port is read back from LocalEndPoint.
            _clientListener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            _clientListener.Listen(8);
            ClientPort = ((IPEndPoint)_clientListener.LocalEndPoint!).Port;

            _regListener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            _regListener.Listen(4);
            RegPort = ((IPEndPoint)_regListener.LocalEndPoint!).Port;
        }
        catch (SocketException ex)
        {
            Log.Error($"Proxy son : impossible d'ouvrir les ports ({ex.SocketErrorCode}). Le jeu sera lance sans son.");
            return false;
        }

        // Set only after both ports are bound; a failure above leaves it false.
        Started = true;
        Log.Info($"Proxy son demarre (clients={ClientPort}, reg={RegPort}).");

        _ = AcceptGameClientsAsync(_cts.Token);
        _ = AcceptRegAsync(_cts.Token);
        return true;
    }

    private async Task AcceptGameClientsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await _clientListener.AcceptAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                Log.Warn($"Proxy son : accept client ({ex.SocketErrorCode}).");
                // An accept error drops that one connection and keeps listening. Cancellation or
                // disposal ends the loop.
                continue;
            }

            var connection = new GameConnection(socket);
            // Registered before its pump starts, so Broadcast reaches it right away.
            _clients[connection.Key] = connection;
            Log.Info($"Proxy son : client connecte ({_clients.Count} au total).");

            _ = PumpGameClientAsync(connection, ct);
        }
    }

    /// <summary>
    /// Lit un client du jeu et relaie chaque paquet au moteur son. Tant que son
    /// identifiant n'est pas connu, inspecte ses trames pour le relever.
    /// </summary>
    private async Task PumpGameClientAsync(GameConnection connection, CancellationToken ct)
    {
        var buffer = new byte[BufferSize];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var count = await connection.Socket.ReceiveAsync(buffer, SocketFlags.None, ct);
                if (count == 0)
                    break; // client déconnecté proprement

                // Bytes are forwarded exactly as received. TCP chunk boundaries need not match '|'
                // commands.
                var envoye = SendToReg(buffer, count);
                if (!envoye)
                {
                    // Moteur son indisponible : plus de raison de garder ce client.
                    Log.Warn("Proxy son : moteur son indisponible, client deconnecte.");
                    // Returning still runs the finally, which removes and disposes this client.
                    return;
                }

                // Inspection happens after forwarding and stops once Id is non-zero, so
                // identification never delays traffic.
                if (connection.Id == 0)
                    InspectGameFrames(connection, buffer.AsSpan(0, count));
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException ex)
        {
            Log.Info($"Proxy son : client deconnecte ({ex.SocketErrorCode}).");
        }
        catch (Exception ex)
        {
            Log.Warn($"Proxy son : erreur client ({ex.Message}).");
        }
        finally
        {
            _clients.TryRemove(connection.Key, out _);
            connection.Dispose();
            Log.Info($"Proxy son : client retire ({_clients.Count} restant(s)).");
        }
    }

    /// <summary>
    /// Extrait les commandes <c>sayHello(id,seed)</c> pour relever l'identifiant du client.
    /// N'inspecte que les commandes terminées par <c>|</c>.
    /// </summary>
    private static void InspectGameFrames(GameConnection connection, ReadOnlySpan<byte> chunk)
    {
        connection.Pending.AddRange(chunk);
        // Past 64 KiB (65 536 bytes) without a match, the buffer is dropped and inspection
        // restarts with the next chunk.
        if (connection.Pending.Count > MaxPendingInspect)
        {
            connection.Pending.Clear();
            return;
        }

        var text = Encoding.UTF8.GetString(CollectionsMarshal.AsSpan(connection.Pending));
        // Only text before the last '|' is parsed. "a|sayHello(42,7)|b" yields "a" and
        // "sayHello(42,7)".
        var cut = text.LastIndexOf('|');
        if (cut < 0)
            return;

        foreach (var command in text[..cut].Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            // Les données asynchrones peuvent encadrer la trame sans être alignées sur elle.
            var idx = command.IndexOf("sayHello(", StringComparison.Ordinal);
            if (idx >= 0)
            {
                var args = idx + "sayHello(".Length;
                var comma = command.IndexOf(',', args);
                // The id is the text between "sayHello(" and the next comma: "sayHello(42,7)"
                // gives 42. Zero is rejected because 0 marks an unidentified client.
                if (comma >= 0 && long.TryParse(command[args..comma], out var id) && id != 0)
                {
                    connection.Id = id;
                    Log.Info($"Proxy son : client identifie (id={id}).");
                    break;
                }
            }
        }
        connection.Pending.Clear();
    }

    private bool SendToReg(byte[] buffer, int count)
    {
        Socket? reg;
        // The lock only copies the reference. A slow Send does not hold up AcceptRegAsync or
        // PumpRegAsync cleanup.
        lock (_regGate)
        {
            reg = _reg;
        }

        if (reg is null || !reg.Connected)
            return false;

        try
        {
            reg.Send(buffer, 0, count, SocketFlags.None);
            return true;
        }
        catch (SocketException ex)
        {
            Log.Warn($"Proxy son : envoi vers Reg impossible ({ex.SocketErrorCode}).");
            return false;
        }
    }

    // ---------------------------------------------------- retour moteur son → jeu

    private async Task AcceptRegAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await _regListener.AcceptAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                Log.Warn($"Proxy son : accept reg ({ex.SocketErrorCode}).");
                continue;
            }

            lock (_regGate)
            {
                var existing = _reg;
                // A second engine is refused while the first is connected. A dead one (Connected
                // false) is replaced.
                if (existing is not null && existing.Connected)
                {
                    // Moteur son dédoublé : on garde la première instance.
                    Log.Warn("Proxy son : instance Reg surnumeraire refusee.");
                    try { socket.Close(); }
                    catch { }
                    continue;
                }
                _reg = socket;
            }
            Log.Info("Proxy son : moteur son connecte.");

            _ = PumpRegAsync(socket, ct);
        }
    }

    /// <summary>
    /// Lit la sortie du moteur son par paquets et la diffuse à tous les clients du jeu.
    /// </summary>
    private async Task PumpRegAsync(Socket reg, CancellationToken ct)
    {
        var buffer = new byte[BufferSize];
        // On accumule pour repérer le client principal côté moteur son.
        var pending = new List<byte>();

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var count = await reg.ReceiveAsync(buffer, SocketFlags.None, ct);
                if (count == 0)
                    break;

                // Broadcasting comes before parsing, so clients never wait on MainClientId
                // tracking.
                Broadcast(buffer, count);
                TrackMainClient(pending, buffer.AsSpan(0, count));
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException ex)
        {
            Log.Info($"Proxy son : moteur son deconnecte ({ex.SocketErrorCode}).");
        }
        catch (Exception ex)
        {
            Log.Warn($"Proxy son : erreur moteur son ({ex.Message}).");
        }
        finally
        {
            lock (_regGate)
            {
                // Cleared only if still ours, so an engine accepted in the meantime is not
                // dropped.
                if (ReferenceEquals(_reg, reg))
                    _reg = null;
            }
            try { reg.Dispose(); }
            catch { }
            Log.Info("Proxy son : moteur son retire, en attente d'une reconnexion.");
        }
    }

    /// <summary>
    /// Repère l'id du client principal dans les réponses. Ne lit que les commandes
    /// terminées par <c>|</c>.
    /// </summary>
    private void TrackMainClient(List<byte> pending, ReadOnlySpan<byte> chunk)
    {
        pending.AddRange(chunk);
        if (pending.Count > MaxPendingInspect)
        {
            pending.Clear();
            return;
        }

        var text = Encoding.UTF8.GetString(CollectionsMarshal.AsSpan(pending));
        var cut = text.LastIndexOf('|');
        if (cut < 0)
            return;
        foreach (var command in text[..cut].Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = command.IndexOf("main_client_is():", StringComparison.Ordinal);
            // Everything after the marker up to '|' must parse as a number: "main_client_is():12"
            // gives 12. An unparsable value leaves MainClientId unchanged.
            if (idx >= 0 && long.TryParse(command[(idx + "main_client_is():".Length)..], out var id))
            {
                MainClientId = id;
            }
        }
        pending.Clear();
    }

    /// <summary>
    /// Diffuse un paquet du moteur son à tous les clients du jeu connectés. Un client
    /// injoignable est retiré aussitôt.
    /// </summary>
    private void Broadcast(byte[] buffer, int count)
    {
        // Enumerating a ConcurrentDictionary tolerates adds and removes from the pumps during the
        // loop.
        foreach (var connection in _clients.Values)
        {
            if (!connection.Socket.Connected)
                continue;

            try
            {
                connection.Socket.Send(buffer, 0, count, SocketFlags.None);
            }
            catch (SocketException ex)
            {
                Log.Info($"Proxy son : client injoignable, retire ({ex.SocketErrorCode}).");
                _clients.TryRemove(connection.Key, out _);
                connection.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed, typically by its own pump, so it is only removed here.
                _clients.TryRemove(connection.Key, out _);
            }
        }
    }

    public void Dispose()
    {
        // On a second call, Started is false and the source is already cancelled, so it returns at
        // once.
        if (!Started && _cts.IsCancellationRequested)
            return;

        // Cancel first: accept loops and pumps stop on the token before their sockets are
        // disposed.
        try { _cts.Cancel(); }
        catch { }

        foreach (var client in _clients.Values)
            client.Dispose();
        _clients.Clear();

        lock (_regGate)
        {
            try { _reg?.Dispose(); }
            catch { }
            _reg = null;
        }

        try { _clientListener.Dispose(); }
        catch { }
        try { _regListener.Dispose(); }
        catch { }
        _cts.Dispose();
        Started = false;
        Log.Info("Proxy son arrete.");
    }

    private sealed class GameConnection : IDisposable
    {
        public GameConnection(Socket socket)
        {
            // Key is separate from Id because Id is known only after sayHello and may stay 0.
            Key = Guid.NewGuid();
            Socket = socket;
            Pending = new List<byte>();
        }

        public Guid Key { get; }
        public Socket Socket { get; }
        public long Id { get; set; }
        public List<byte> Pending { get; }

        public void Dispose()
        {
            try { Socket.Dispose(); }
            catch { }
        }
    }
}
