/*
 * Runs the POS-side sync hub over an IPosWsServer. It routes incoming packets to a
 * PosNetworkHandler and pushes table syncs, occupied-table lists and kitchen print backups to
 * clients selected by place id or table id. Attach must be called before messages are handled;
 * until then, incoming packets are dropped and occupied-table broadcasts do nothing. Each inbound
 * packet is processed on the WPF dispatcher and its reply goes back to the sender. When the
 * handler answers a StartupTablePos request with SyncTables, or a table-bound TablePOS client
 * disconnects, the occupied table ids are re-broadcast to all TablePOS clients. Start and Stop log
 * failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// POS ↔ KDS WebSocket hub (port 8888, packet 107 + KDS bootstrap).
/// </summary>
public sealed class PosSyncService : IKitchenPrintBackup, IDisposable
{
    public const int DefaultPort = 8888;

    private readonly IPosWsServer _server;
    /// <summary>
    /// Stays null until Attach, and every handling path checks it first.
    /// </summary>
    private PosNetworkHandler? _handler;
    /// <summary>
    /// Guards against a second Start and is cleared by Stop. A failed start leaves it false, so
    /// Start can be retried.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Subscribes to the server events here; Dispose unsubscribes from them.
    /// </summary>
    public PosSyncService(IPosWsServer server)
    {
        _server = server;
        _server.MessageReceived += OnMessage;
        _server.ClientClosed += OnClientClosed;
    }

    public IPosWsServer Server => _server;
    public bool IsListening => _server.IsListening;

    /// <summary>
    /// Each call builds a new handler, replacing any earlier one.
    /// </summary>
    public void Attach(IPosSyncHost host)
        => _handler = new PosNetworkHandler(_server, host);

    public void Start()
    {
        if (_started)
            return;
        try
        {
            // _started is set only after the server starts without throwing.
            _server.Start();
            _started = true;
            AppLog.Info($"[WS] Cashier server listening port={_server.Port}");
        }
        catch (Exception ex)
        {
            AppLog.Error($"[WS] start failed: {ex.Message}");
        }
    }

    public void Stop()
    {
        try
        {
            _server.Stop();
        }
        catch (Exception ex)
        {
            AppLog.Error($"[WS] stop failed: {ex.Message}");
        }
        // Cleared even when the server's Stop throws.
        _started = false;
    }

    public void Dispose()
    {
        // Unsubscribes before stopping, so closing connections no longer reach OnClientClosed
        // during shutdown. The server is disposed only if it implements IDisposable.
        _server.MessageReceived -= OnMessage;
        _server.ClientClosed -= OnClientClosed;
        Stop();
        (_server as IDisposable)?.Dispose();
    }

    /// <summary>Broadcast packet 201 to Table POS + KDS (used by POS UI push).</summary>
    public void BroadcastSyncTable(PosTable table, PosOrder? order)
    {
        // The same wire object goes to every Server-place client and to the terminal bound to this
        // table id.
        var data = PosSyncMapper.ToWireTable(table, order);
        // 홀(2) + 테이블 단말만 — 카운터(1) 등으로 중복 전송하지 않음.
        SendToPlaces(EnumSCPacket.SyncTable, data, new[] { EnumPlaceId.Server });
        SendToTablePos(EnumSCPacket.SyncTable, data, table.Id);
    }

    public void SendToPlaces(int packetId, object data, IReadOnlyList<int> placeIds)
    {
        // The data is encoded once into a single packet, which is shared by every target place.
        var packet = new PosPacket { Id = packetId, Data = PosPacketCodec.ToDataString(data) };
        _server.SendToPlaces(packet, placeIds);
    }

    public void SendToTablePos(int packetId, object data, int tableId)
    {
        var packet = new PosPacket { Id = packetId, Data = PosPacketCodec.ToDataString(data) };
        _server.SendToTablePos(packet, tableId);
    }

    // Sends packet 200 with the list of occupied table ids to every place-7 (TablePOS) client.
    // Called after packet 107 (OrderPlaced) processing.
    public void BroadcastOccupiedTableIdsToTablePos()
    {
        // Without a handler, there is no source for the occupied-table payload.
        if (_handler == null)
            return;
        var packet = new PosPacket
        {
            Id = EnumSCPacket.SyncTables,
            Data = PosSyncMapper.Serialize(_handler.BuildOccupiedTableIdsPayload())
        };
        // Each TableServer-place client is sent the same packet individually by uuid.
        foreach (var client in _server.GetClients(EnumPlaceId.TableServer))
            _server.Send(client.Uuid, packet);
    }

    /// <summary>
    /// Packet 214 — fan-out a copy of the just-printed slip to KDS clients in place 2.
    /// </summary>
    public void SendKitchenPrintBackup(PosOrder filteredOrder, int placeId, string slipType, string purpose, string message)
    {
        try
        {
            // Send failures are caught and only logged, so a broken KDS link does not interrupt
            // the caller's print flow.
            SendToPlaces(EnumSCPacket.KitchenPrintBackup, new
            {
                placeId,
                slipType,
                purpose,
                message = message ?? "",
                order = filteredOrder,
                createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }, new[] { EnumPlaceId.Server });
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[KDS] kitchenPrintBackup send failed: {ex.Message}");
        }
    }

    private void OnMessage(PosWsClient client, PosPacket packet)
    {
        if (_handler == null)
            return;
        // Fire-and-forget: HandleAsync catches and logs its own exceptions.
        _ = HandleAsync(client, packet);
    }

    private async Task HandleAsync(PosWsClient client, PosPacket packet)
    {
        try
        {
            // The handler runs on the UI thread. ConfigureAwait(true) keeps the reply send and the
            // broadcast on that thread as well.
            await RunOnUi(async () =>
            {
                var response = await _handler!.OnMessageAsync(client, packet).ConfigureAwait(true);
                // A response Id of 0 or less means no reply is sent.
                if (response.Id > 0)
                    _server.Send(client.Uuid, response);
                // After an order placement (107), broadcast occupied table ids
                if (packet.Id == EnumCSPacket.StartupTablePos && response.Id == EnumSCPacket.SyncTables)
                    BroadcastOccupiedTableIdsToTablePos();
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Error($"[WS] handle failed id={packet.Id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs the work inline when there is no application dispatcher or the caller is already on it.
    /// Otherwise it queues the work with BeginInvoke and exposes its completion through a
    /// TaskCompletionSource. The lambda is an async Action, so it runs as async void. The inner
    /// try/catch routes exceptions into the task, where HandleAsync can see them.
    /// RunContinuationsAsynchronously keeps the awaiting code from resuming inline inside
    /// TrySetResult.
    /// </summary>
    private static Task RunOnUi(Func<Task> work)
    {
        var d = Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess())
            return work();

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        d.BeginInvoke(new Action(async () =>
        {
            try
            {
                await work().ConfigureAwait(true);
                tcs.TrySetResult();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }));
        return tcs.Task;
    }

    private void OnClientClosed(PosWsClient client)
    {
        // Only TablePOS clients bound to a table affect the occupied set, so other disconnects
        // skip the broadcast.
        if (client.PlaceId == EnumPlaceId.TableServer && client.TableId > 0)
            BroadcastOccupiedTableIdsToTablePos();
    }
}
