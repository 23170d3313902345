/*
 * Keeps a Discord rich presence for this process alive in the background by speaking Discord's
 * local IPC protocol over a named pipe. Demarrer starts one endless loop. Each pass opens the
 * first reachable discord-ipc pipe, performs the handshake, sends SET_ACTIVITY and then answers
 * pings until Discord sends a close frame or the pipe fails. Frames go through EcrireAsync and
 * LireAsync, which share the same 8-byte header layout.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;

namespace GameLauncher.Core;

/// <summary>
/// Le launcher tient la présence du jeu dans Discord en direct : il parle le
/// tube nommé de Discord. Tant que l'identifiant d'application manque, on se
/// tait.
/// </summary>
public static class PresenceDiscord
{
    private const string IdApplication = "DISCORD_APPLICATION_ID";

    /// <summary>
    /// Opcodes carried in the first four bytes of each frame header.
    /// </summary>
    private const int Poignee = 0, Trame = 1, Fermeture = 2, Ping = 3, Pong = 4;
    public static void Demarrer()
    {
        // Interlocked.Exchange sets the flag to 1 and returns the old value, so only the first
        // call starts the loop, even when calls race.
        if (string.IsNullOrEmpty(IdApplication) || Interlocked.Exchange(ref _demarre, 1) == 1) return;

        _ = Task.Run(BoucleAsync);
    }

    private static async Task BoucleAsync()
    {
        string? dernierRefus = null;
        // The delay goes back to one second on each pass; only a listed failure stretches it to
        // thirty seconds.
        for (var delai = Guet; ; delai = Guet)
        {
            try
            {
                // False means no pipe answered, so nothing is logged and the next try comes a
                // second later.
                if (await TenirAsync(IdApplication)) Log.Info("Discord : présence retirée (Discord fermé ou redémarré).");
                dernierRefus = null;
            }
            catch (Exception e) when (e is IOException or TimeoutException or JsonException or InvalidDataException or UnauthorizedAccessException or ObjectDisposedException)
            {
                // A failure that repeats the same message is logged once, until a pass ends
                // without an exception and resets it.
                if (e.Message != dernierRefus)
                    Log.Warn($"Discord : présence impossible ({e.GetType().Name} {e.Message}).");
                dernierRefus = e.Message;
                delai = ApresRefus;
            }

            await Task.Delay(delai);
        }
    }

    /// <summary>Couvre Discord parti puis revenu, un redémarrage du client,
    /// un refus le temps que Discord se lance.</summary>
    private static readonly TimeSpan Guet = TimeSpan.FromSeconds(1), ApresRefus = TimeSpan.FromSeconds(30);

    /// <summary>Retourne Faux si Discord n'était pas là pour nous l'offrir.</summary>
    internal static async Task<bool> TenirAsync(string idApplication, CancellationToken ct = default)
    {
        // The stream is disposed when the method leaves, whether through the close frame or an
        // exception.
        await using var tube = await OuvrirAsync(ct);
        if (tube == null) return false;

        await EcrireAsync(tube, Poignee, new { v = 1, client_id = idApplication }, ct);
        var (codeReponse, reponse) = await LireAsync(tube, ct);
        // Any opcode other than a frame in reply to the handshake counts as a refusal and ends
        // this pass through the caller's catch.
        if (codeReponse != Trame) throw new InvalidDataException("poignée de main refusée : " + reponse.GetRawText());
        await EcrireAsync(tube, Trame, new
        {
            cmd = "SET_ACTIVITY",
            nonce = Guid.NewGuid().ToString(),
            args = new
            {
                pid = Environment.ProcessId,
                activity = new
                {
                    instance = false,
                },
            },
        }, ct);
        var accuse = (await LireAsync(tube, ct)).Item2;
        // Discord reports a rejected command with evt set to ERROR.
        if (accuse.TryGetProperty("evt", out var evt) && evt.ValueKind == JsonValueKind.String && evt.GetString() == "ERROR")
            throw new InvalidDataException("présence refusée : " + accuse.GetRawText());

        Log.Info($"Discord : présence « {Marque.Actuelle.Nom} » affichée.");
        while (true)
        {
            // Pings are echoed with their own payload as a pong, and other opcodes are ignored. If
            // the pipe ends mid-read, ReadExactlyAsync raises EndOfStreamException, which is an
            // IOException, so the loop logs it and waits thirty seconds.
            var (code, trame) = await LireAsync(tube, ct);
            if (code == Ping) await EcrireAsync(tube, Pong, trame, ct);
            else if (code == Fermeture) break;
        }
        return true;
    }

    /// <summary>
    /// Essaie les tubes discord-ipc-* un à un, une seconde chacun. Le nom
    /// annoncé par le système fait foi ; la plage de dix ne joue qu'à défaut.
    /// </summary>
    private static async Task<NamedPipeClientStream?> OuvrirAsync(CancellationToken ct)
    {
        foreach (var nom in TubesDiscord())
        {
            var tube = new NamedPipeClientStream(".", nom, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // Each candidate gets one second. A stream that fails is disposed before moving
                // on, and the one that connects goes to the caller, who disposes it.
                await tube.ConnectAsync(1000, ct);
                return tube;
            }
            catch (Exception e) when (e is TimeoutException or IOException)
            {
                await tube.DisposeAsync();
            }
        }
        return null;
    }

    private static IEnumerable<string> TubesDiscord()
    {
        try
        {
            // ToArray forces the listing inside the try so its errors land in the catch. Ordinal
            // sorting puts discord-ipc-0 first and discord-ipc-10 before discord-ipc-2.
            return Directory.GetFiles(@"\\.\pipe\", "discord-ipc-*").Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal).ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Le système de fichiers qui ne se laisse pas explorer : la plage
            // de dix reste valable.
            return Enumerable.Range(0, 10).Select(i => $"discord-ipc-{i}");
        }
    }

    internal static async Task EcrireAsync<T>(Stream tube, int code, T contenu, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(contenu);
        // The header holds the opcode, then the payload length, both as little-endian 32-bit
        // values, followed by the UTF-8 JSON. An empty object payload of 2 bytes makes a 10-byte
        // frame whose bytes 4 to 7 read 02 00 00 00.
        var trame = new byte[8 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(trame.AsSpan(0), code);
        BinaryPrimitives.WriteInt32LittleEndian(trame.AsSpan(4), json.Length);
        json.CopyTo(trame, 8);
        await tube.WriteAsync(trame, ct);
        await tube.FlushAsync(ct);
    }

    internal static async Task<(int Code, JsonElement Contenu)> LireAsync(Stream tube, CancellationToken ct)
    {
        var entete = new byte[8];
        await tube.ReadExactlyAsync(entete, ct);
        var code = BinaryPrimitives.ReadInt32LittleEndian(entete.AsSpan(0));
        var longueur = BinaryPrimitives.ReadInt32LittleEndian(entete.AsSpan(4));
        // The length is checked before allocating, so a bad header cannot request a negative
        // buffer or one over 64 KiB.
        if (longueur is < 0 or > TailleMax) throw new InvalidDataException($"trame de {longueur} octets");

        var json = new byte[longueur];
        await tube.ReadExactlyAsync(json, ct);
        // An empty body is parsed as an empty object, since JsonDocument.Parse rejects empty
        // input. Clone keeps the element usable after the document is disposed.
        using var document = JsonDocument.Parse(longueur == 0 ? "{}"u8.ToArray() : json);
        return (code, document.RootElement.Clone());
    }

    private const int TailleMax = 65_536;

    // Une seule boucle dans le processus.
    private static int _demarre;
}
