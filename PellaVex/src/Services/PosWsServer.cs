/*
 * Implements a WebSocket server directly on a TcpListener. An accept loop starts one task per
 * connection. That task performs the HTTP upgrade handshake, registers the connection in _live
 * under a fresh uuid, and reads frames until a close frame, an error or cancellation. Text frames
 * are decoded into PosPacket and raised through MessageReceived on the reading task; pings get
 * pongs and close frames are echoed. Outbound packets are encoded once and written through each
 * connection's send lock, so concurrent senders never interleave frames. Routing by place or table
 * depends on the ids recorded through SetClient. When a connection task removes its entry from
 * _live, ClientClosed is raised for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// Minimal RFC 6455 WebSocket server for POS↔KDS sync (port 8888).
/// </summary>
public sealed class PosWsServer : IPosWsServer, IDisposable
{
    /// <summary>
    /// The fixed GUID from RFC 6455, which is appended to the client key when computing
    /// Sec-WebSocket-Accept.
    /// </summary>
    public const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    /// <summary>
    /// Keyed by connection uuid. It is concurrent because connection tasks add and remove entries
    /// while senders enumerate it.
    /// </summary>
    private readonly ConcurrentDictionary<string, LiveClient> _live = new();

    /// <summary>
    /// Rewritten after the listener starts to the actual bound port.
    /// </summary>
    public int Port { get; private set; }
    public bool IsListening { get; private set; }
    /// <summary>
    /// Returns a snapshot list, so later connects and disconnects do not change it.
    /// </summary>
    public IReadOnlyList<PosWsClient> Clients => _live.Values.Select(x => x.Info).ToList();

    /// <summary>
    /// Raised on the connection's read task, not on any UI thread.
    /// </summary>
    public event Action<PosWsClient, PosPacket>? MessageReceived;
    public event Action<PosWsClient>? ClientClosed;
    public event Action<bool>? StatusChanged;

    public PosWsServer(int port = 8888)
    {
        Port = port;
    }

    /// <summary>
    /// Returns immediately if already listening. If the listener cannot bind, its exception
    /// propagates to the caller.
    /// </summary>
    public void Start()
    {
        if (IsListening)
            return;

        _cts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Any, Port);
        _listener.Start();
        // For example, new PosWsServer(0) binds an OS-chosen port, and Port then reports that
        // port.
        if (_listener.LocalEndpoint is IPEndPoint ep)
            Port = ep.Port;

        IsListening = true;
        StatusChanged?.Invoke(true);
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
        AppLog.Info($"[WS] Listening on 0.0.0.0:{Port}");
    }

    /// <summary>
    /// Cancelling and stopping the listener ends the accept loop. Clearing _live before the
    /// connection tasks finish means their finally blocks find nothing to remove, so ClientClosed
    /// is not raised for connections closed here.
    /// </summary>
    public void Stop()
    {
        IsListening = false;
        try
        {
            _cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            _listener?.Stop();
        }
        catch (ObjectDisposedException)
        {
        }

        foreach (var c in _live.Values)
            c.Dispose();
        _live.Clear();

        StatusChanged?.Invoke(false);
    }

    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
    }

    /// <summary>
    /// Unknown uuids are ignored. The place and table ids are stored on the shared PosWsClient
    /// object, so routing sees them at once.
    /// </summary>
    public void SetClient(string uuid, int placeId, int tableId)
    {
        if (_live.TryGetValue(uuid, out var c))
        {
            c.Info.PlaceId = placeId;
            c.Info.TableId = tableId;
        }
    }

    public PosWsClient? GetClient(string uuid)
        => _live.TryGetValue(uuid, out var c) ? c.Info : null;

    public IReadOnlyList<PosWsClient> GetClients(int placeId)
        => _live.Values.Where(x => x.Info.PlaceId == placeId).Select(x => x.Info).ToList();

    /// <summary>
    /// Matches on table id alone, whatever the place, and returns whichever match the dictionary
    /// enumerates first.
    /// </summary>
    public PosWsClient? GetClientTablePos(int tableId)
        => _live.Values.FirstOrDefault(x => x.Info.TableId == tableId)?.Info;

    /// <summary>
    /// Counts only TableServer-place clients bound to a table. Distinct collapses two terminals on
    /// the same table into one id, and excludeUuid leaves one connection out.
    /// </summary>
    public IReadOnlyList<int> GetOccupiedTableIds(string? excludeUuid = null)
        => _live.Values
            .Where(x => x.Info.PlaceId == EnumPlaceId.TableServer && x.Info.TableId > 0)
            .Where(x => excludeUuid == null || x.Info.Uuid != excludeUuid)
            .Select(x => x.Info.TableId)
            .Distinct()
            .ToList();

    /// <summary>
    /// Packets for unknown uuids are dropped. The send is not awaited, and its errors are logged
    /// inside SendAsync.
    /// </summary>
    public void Send(string uuid, PosPacket packet)
    {
        if (!_live.TryGetValue(uuid, out var c))
            return;
        _ = c.SendAsync(PosPacketCodec.Encode(packet));
    }

    /// <summary>
    /// If placeIds lists a place twice, its clients receive the packet twice.
    /// </summary>
    public void SendToPlaces(PosPacket packet, IReadOnlyList<int> placeIds)
    {
        var text = PosPacketCodec.Encode(packet);
        foreach (var placeId in placeIds)
        {
            foreach (var c in _live.Values.Where(x => x.Info.PlaceId == placeId))
                _ = c.SendAsync(text);
        }
    }

    /// <summary>
    /// Sends only to the first client found with that table id.
    /// </summary>
    public void SendToTablePos(PosPacket packet, int tableId)
    {
        var c = _live.Values.FirstOrDefault(x => x.Info.TableId == tableId);
        if (c == null)
            return;
        _ = c.SendAsync(PosPacketCodec.Encode(packet));
    }

    public void SendAll(PosPacket packet)
    {
        var text = PosPacketCodec.Encode(packet);
        foreach (var c in _live.Values)
            _ = c.SendAsync(text);
    }

    /// <summary>
    /// Cancellation or disposal ends the loop. Other accept errors are logged, and the loop keeps
    /// accepting.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener != null)
        {
            TcpClient tcp;
            try
            {
                tcp = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                if (!ct.IsCancellationRequested)
                    AppLog.Warn($"[WS] accept: {ex.Message}");
                continue;
            }

            // Each connection runs on its own task, so a slow handshake or read does not block
            // accepting.
            _ = Task.Run(() => HandleClientAsync(tcp, ct), ct);
        }
    }

    private async Task HandleClientAsync(TcpClient tcp, CancellationToken ct)
    {
        // Uses a 32-hex-digit Guid without dashes as the _live key and client id.
        var uuid = Guid.NewGuid().ToString("N");
        LiveClient? live = null;
        try
        {
            tcp.NoDelay = true;
            var stream = tcp.GetStream();
            // A connection that fails the handshake is closed without ever being registered.
            if (!await TryHandshakeAsync(stream, ct).ConfigureAwait(false))
            {
                tcp.Close();
                return;
            }

            live = new LiveClient(uuid, tcp, stream);
            _live[uuid] = live;
            AppLog.Info($"[WS] open {uuid}");

            await ReadLoopAsync(live, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested)
                AppLog.Warn($"[WS] client {uuid}: {ex.Message}");
        }
        finally
        {
            // ClientClosed fires only when this task removes the entry. If Stop already cleared
            // _live, the connection is just disposed.
            if (_live.TryRemove(uuid, out var removed))
            {
                ClientClosed?.Invoke(removed.Info);
                removed.Dispose();
            }
            else
            {
                live?.Dispose();
            }
        }
    }

    /// <summary>
    /// Frames with other opcodes, such as binary, pong or continuation, are read and ignored.
    /// </summary>
    private async Task ReadLoopAsync(LiveClient live, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var (opCode, payload) = await live.ReadFrameAsync(ct).ConfigureAwait(false);
            switch (opCode)
            {
                case 0x8: // close
                    try
                    {
                        // The close payload is echoed back. Write errors are swallowed because the
                        // connection is ending anyway.
                        await live.SendFrameAsync(0x8, payload, ct).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                    }

                    return;
                case 0x9: // ping
                    await live.SendFrameAsync(0xA, payload, ct).ConfigureAwait(false);
                    break;
                case 0x1: // text
                    var text = Encoding.UTF8.GetString(payload);
                    PosPacket packet;
                    try
                    {
                        packet = PosPacketCodec.Decode(text);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn($"[WS] bad packet: {ex.Message}");
                        // A text frame that does not decode is skipped, and the connection stays
                        // open.
                        continue;
                    }

                    // Subscribers run synchronously here, so the next frame is not read until they
                    // return.
                    MessageReceived?.Invoke(live.Info, packet);
                    break;
            }
        }
    }

    private static async Task<bool> TryHandshakeAsync(NetworkStream stream, CancellationToken ct)
    {
        var header = await ReadHttpHeaderAsync(stream, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(header))
            return false;
        // Plain case-insensitive substring check on the raw header text.
        if (header.IndexOf("Upgrade: websocket", StringComparison.OrdinalIgnoreCase) < 0)
            return false;

        var key = FindHeader(header, "Sec-WebSocket-Key");
        if (string.IsNullOrWhiteSpace(key))
            return false;

        // Sec-WebSocket-Accept is the base64 form of SHA-1 over the trimmed client key followed by
        // WebSocketGuid.
        var accept = Convert.ToBase64String(
            SHA1.HashData(Encoding.ASCII.GetBytes(key.Trim() + WebSocketGuid)));
        var response =
            "HTTP/1.1 101 Switching Protocols\r\n" +
            "Upgrade: websocket\r\n" +
            "Connection: Upgrade\r\n" +
            $"Sec-WebSocket-Accept: {accept}\r\n\r\n";
        var bytes = Encoding.ASCII.GetBytes(response);
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        return true;
    }

    private static async Task<string> ReadHttpHeaderAsync(NetworkStream stream, CancellationToken ct)
    {
        // Reads until a blank line ends the header or at least 8192 characters are collected. If
        // the peer closes first, the result is empty or partial.
        var buf = new byte[4096];
        var sb = new StringBuilder();
        while (sb.Length < 8192)
        {
            var n = await stream.ReadAsync(buf, ct).ConfigureAwait(false);
            if (n <= 0)
                break;
            sb.Append(Encoding.ASCII.GetString(buf, 0, n));
            if (sb.ToString().Contains("\r\n\r\n", StringComparison.Ordinal))
                break;
        }

        return sb.ToString();
    }

    private static string FindHeader(string header, string name)
    {
        // Returns the trimmed value of the first matching header, or "" if none matches. Lines
        // with no colon, or a colon in first position, are skipped.
        using var reader = new StringReader(header);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var idx = line.IndexOf(':');
            if (idx <= 0)
                continue;
            if (line[..idx].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return line[(idx + 1)..].Trim();
        }

        return "";
    }

    /// <summary>
    /// Owns one accepted connection's TcpClient and stream, and serialises writes to them.
    /// </summary>
    private sealed class LiveClient : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        /// <summary>
        /// Lets only one frame write at a time, across SendAsync and the read loop's pong and close
        /// replies.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public LiveClient(string uuid, TcpClient tcp, NetworkStream stream)
        {
            _tcp = tcp;
            _stream = stream;
            Info = new PosWsClient { Uuid = uuid };
        }

        public PosWsClient Info { get; }

        /// <summary>
        /// Never throws: encoding or write failures are logged and the task completes.
        /// </summary>
        public async Task SendAsync(string text)
        {
            try
            {
                var payload = Encoding.UTF8.GetBytes(text);
                await SendFrameAsync(0x1, payload, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[WS] send {Info.Uuid}: {ex.Message}");
            }
        }

        /// <summary>
        /// Header and payload are written as two writes inside one lock hold, so no other frame can
        /// land between them.
        /// </summary>
        public async Task SendFrameAsync(byte opcode, byte[] payload, CancellationToken ct)
        {
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var frame = BuildServerFrame(opcode, payload);
                await _stream.WriteAsync(frame, ct).ConfigureAwait(false);
                if (payload.Length > 0)
                    await _stream.WriteAsync(payload, ct).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task<(int OpCode, byte[] Payload)> ReadFrameAsync(CancellationToken ct)
        {
            // The FIN bit is not examined, so each frame is treated on its own. For example, bytes
            // 0x81 0xFE then 0x01 0x00 mean a masked text frame with a 256-byte payload.
            var b1 = await ReadExactAsync(2, ct).ConfigureAwait(false);
            var opcode = b1[0] & 0x0F;
            var masked = (b1[1] & 0x80) != 0;
            var len = b1[1] & 0x7F;

            if (len == 126)
            {
                var ext = await ReadExactAsync(2, ct).ConfigureAwait(false);
                len = (ext[0] << 8) | ext[1];
            }
            else if (len == 127)
            {
                var ext = await ReadExactAsync(8, ct).ConfigureAwait(false);
                ulong longLen = 0;
                for (var i = 0; i < 8; i++)
                    longLen = (longLen << 8) | ext[i];
                // Lengths beyond the largest allowed array are rejected before the cast to int.
                if (longLen > (ulong)Array.MaxLength)
                    throw new IOException("frame too large");
                len = (int)longLen;
            }

            var mask = Array.Empty<byte>();
            if (masked)
                mask = await ReadExactAsync(4, ct).ConfigureAwait(false);

            var payload = len > 0
                ? await ReadPayloadAsync(len, ct).ConfigureAwait(false)
                : Array.Empty<byte>();

            if (masked)
            {
                // Client frames carry a 4-byte mask, and byte i is XORed with mask[i % 4].
                for (var i = 0; i < payload.Length; i++)
                    payload[i] ^= mask[i % 4];
            }

            return (opcode, payload);
        }

        public void Dispose()
        {
            try
            {
                _tcp.Close();
            }
            catch (Exception)
            {
            }

            // The socket is closed first. Close errors are ignored so the lock is still disposed.
            _sendLock.Dispose();
        }

        /// <summary>
        /// Payloads up to 64 KiB are read into one exact buffer. Larger ones are read in 64 KiB
        /// chunks into a MemoryStream.
        /// </summary>
        private async Task<byte[]> ReadPayloadAsync(int count, CancellationToken ct)
        {
            const int chunkSize = 65536;
            if (count <= chunkSize)
                return await ReadExactAsync(count, ct).ConfigureAwait(false);

            using var ms = new MemoryStream();
            var chunk = new byte[chunkSize];
            var remaining = count;
            while (remaining > 0)
            {
                var read = await _stream.ReadAsync(chunk.AsMemory(0, Math.Min(chunk.Length, remaining)), ct).ConfigureAwait(false);
                if (read <= 0)
                    throw new IOException("socket closed");
                ms.Write(chunk, 0, read);
                remaining -= read;
            }

            return ms.ToArray();
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked for, so this loops until the count is met. A
        /// 0-byte read means the peer closed and throws IOException, which ends the read loop.
        /// </summary>
        private async Task<byte[]> ReadExactAsync(int count, CancellationToken ct)
        {
            var buf = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = await _stream.ReadAsync(buf.AsMemory(offset, count - offset), ct).ConfigureAwait(false);
                if (read <= 0)
                    throw new IOException("socket closed");
                offset += read;
            }

            return buf;
        }

        /// <summary>
        /// Server frames set FIN and are never masked. Lengths under 126 fit in the second byte; up
        /// to 65535 use 126 plus a 2-byte big-endian length. For example, 300 bytes of text gives
        /// 0x81, 126, 0x01, 0x2C. Larger payloads use 127 plus an 8-byte big-endian length.
        /// </summary>
        private static byte[] BuildServerFrame(byte opcode, byte[] payload)
        {
            var len = payload.Length;
            if (len < 126)
                return new[] { (byte)(0x80 | opcode), (byte)len };
            if (len <= 65535)
                return new[] { (byte)(0x80 | opcode), (byte)126, (byte)(len >> 8), (byte)(len & 0xFF) };
            var h = new byte[10];
            h[0] = (byte)(0x80 | opcode);
            h[1] = 127;
            long l = len;
            for (var i = 9; i >= 2; i--)
            {
                h[i] = (byte)(l & 0xFF);
                l >>= 8;
            }

            return h;
        }
    }
}
