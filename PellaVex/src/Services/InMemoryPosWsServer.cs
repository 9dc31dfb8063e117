/*
 * Stands in for the WebSocket server with a locked in-memory client list, so tests can add, route
 * and close connections without a network. Tests drive it with AddClient, Receive and Close, which
 * raise the same events a real server would raise. Each Send is recorded in Sent, which lets tests
 * check which client got which packet. Routing by place or table reads the PlaceId and TableId set
 * through SetClient.
 */
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>Unit-test transport for <see cref="OrderPush"/> (no Kestrel).</summary>
public sealed class InMemoryPosWsServer : IPosWsServer
{
    private readonly List<PosWsClient> _clients = [];
    private readonly object _gate = new();

    public int Port { get; init; } = 8888;
    public bool IsListening { get; private set; }

    /// <summary>
    /// Outgoing packets are recorded here in send order. This list is not guarded by the lock.
    /// </summary>
    public List<(string Uuid, PosPacket Packet)> Sent { get; } = [];

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate it while clients are added or
    /// removed.
    /// </summary>
    public IReadOnlyList<PosWsClient> Clients
    {
        get { lock (_gate) { return _clients.ToList(); } }
    }

    public event Action<PosWsClient, PosPacket>? MessageReceived;
    public event Action<PosWsClient>? ClientClosed;
    public event Action<bool>? StatusChanged;

    /// <summary>
    /// Start and Stop only flip the flag and raise StatusChanged. Stop also forgets every client
    /// without raising ClientClosed for any of them.
    /// </summary>
    public void Start()
    {
        IsListening = true;
        StatusChanged?.Invoke(true);
    }

    public void Stop()
    {
        IsListening = false;
        lock (_gate)
        {
            _clients.Clear();
        }

        StatusChanged?.Invoke(false);
    }

    /// <summary>
    /// When no uuid is given, a new Guid in "N" format (32 hex digits without dashes) is used.
    /// Duplicate uuids are not rejected, and lookups then return the first match.
    /// </summary>
    public PosWsClient AddClient(string? uuid = null)
    {
        var client = new PosWsClient { Uuid = uuid ?? Guid.NewGuid().ToString("N") };
        lock (_gate)
        {
            _clients.Add(client);
        }

        return client;
    }

    /// <summary>
    /// A packet for an unknown uuid is dropped without raising MessageReceived.
    /// </summary>
    public void Receive(string uuid, PosPacket packet)
    {
        PosWsClient? client = GetClient(uuid);

        if (client == null)
        {
            return;
        }

        MessageReceived?.Invoke(client, packet);
    }

    /// <summary>
    /// The client is removed inside the lock, but ClientClosed is raised after the lock is
    /// released, so handlers can call back into this class.
    /// </summary>
    public void Close(string uuid)
    {
        PosWsClient? client;

        lock (_gate)
        {
            client = _clients.FirstOrDefault(x => x.Uuid == uuid);

            if (client != null)
            {
                _clients.Remove(client);
            }
        }

        if (client != null)
        {
            ClientClosed?.Invoke(client);
        }
    }

    public void SetClient(string uuid, int placeId, int tableId)
    {
        PosWsClient? client = GetClient(uuid);

        if (client == null)
        {
            return;
        }

        client.PlaceId = placeId;
        client.TableId = tableId;
    }

    public PosWsClient? GetClient(string uuid)
    {
        lock (_gate)
        {
            return _clients.FirstOrDefault(x => x.Uuid == uuid);
        }
    }

    public IReadOnlyList<PosWsClient> GetClients(int placeId)
    {
        lock (_gate)
        {
            return _clients.Where(x => x.PlaceId == placeId).ToList();
        }
    }

    public PosWsClient? GetClientTablePos(int tableId)
    {
        lock (_gate)
        {
            return _clients.FirstOrDefault(x => x.TableId == tableId);
        }
    }

    /// <summary>
    /// Only TableServer clients with a positive TableId count. For example, clients at tables 4, 4
    /// and 7 give [4, 7], and passing one of those uuids as excludeUuid leaves out that client's
    /// table.
    /// </summary>
    public IReadOnlyList<int> GetOccupiedTableIds(string? excludeUuid = null)
    {
        lock (_gate)
        {
            return _clients
                .Where(x => x.PlaceId == EnumPlaceId.TableServer && x.TableId > 0)
                .Where(x => excludeUuid == null || x.Uuid != excludeUuid)
                .Select(x => x.TableId)
                .Distinct()
                .ToList();
        }
    }

    /// <summary>
    /// Sending to an unregistered uuid records nothing.
    /// </summary>
    public void Send(string uuid, PosPacket packet)
    {
        if (GetClient(uuid) == null)
        {
            return;
        }

        Sent.Add((uuid, Clone(packet)));
    }

    /// <summary>
    /// A client is matched once for each entry in placeIds, so a place id that is listed twice
    /// makes its clients receive the packet twice.
    /// </summary>
    public void SendToPlaces(PosPacket packet, IReadOnlyList<int> placeIds)
    {
        foreach (int placeId in placeIds)
        {
            foreach (PosWsClient client in GetClients(placeId))
            {
                Send(client.Uuid, packet);
            }
        }
    }

    /// <summary>
    /// Only the first client registered for the table gets the packet.
    /// </summary>
    public void SendToTablePos(PosPacket packet, int tableId)
    {
        PosWsClient? client = GetClientTablePos(tableId);

        if (client != null)
        {
            Send(client.Uuid, packet);
        }
    }

    public void SendAll(PosPacket packet)
    {
        foreach (PosWsClient client in Clients)
        {
            Send(client.Uuid, packet);
        }
    }

    /// <summary>
    /// Copies only Id and Data. Data is assigned, not deep-copied, so a reference-type payload is
    /// shared with the original packet.
    /// </summary>
    private static PosPacket Clone(PosPacket packet) =>
        new()
        {
            Id = packet.Id,
            Data = packet.Data,
        };
}
