using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>pos-ws.js setOnMessage 대응. app.js initNetworkWs 라우팅.</summary>
public sealed class PosNetworkHandler
{
    private readonly IPosWsServer _ws;
    private readonly IPosSyncHost _host;

    public PosNetworkHandler(IPosWsServer ws, IPosSyncHost host)
    {
        _ws = ws;
        _host = host;
    }

    public async Task<PosPacket> OnMessageAsync(PosWsClient client, PosPacket recv)
    {
        var send = new PosPacket { Id = 0, Data = "" };
        try
        {
            switch (recv.Id)
            {
                case EnumCSPacket.Startup:
                    send = HandleStartup(client, recv);
                    break;
                case EnumCSPacket.StartupTablePos:
                    send = HandleStartupTablePos(client, recv);
                    break;
                case EnumCSPacket.SyncTable:
                    await HandleSyncTableAsync(client, recv).ConfigureAwait(false);
                    break;
                case EnumCSPacket.ApplyOrderOps:
                    await HandleApplyOrderOpsAsync(client, recv).ConfigureAwait(false);
                    break;
                case EnumCSPacket.CancelTable:
                    await HandleCancelTableAsync(recv).ConfigureAwait(false);
                    break;
                case EnumCSPacket.Call:
                    HandleCall(recv);
                    break;
                case EnumCSPacket.Cooked:
                case EnumCSPacket.OnlineOrder:
                case EnumCSPacket.Preorder:
                case EnumCSPacket.EWalletQr:
                    // CS_* — 클라이언트가 보낸 응답 회신.
                    AppLog.Info($"[WS] CS {recv.Id} accepted, no local pipeline");
                    break;
                case EnumCSPacket.StartupQueue:
                    _ws.SetClient(client.Uuid, EnumPlaceId.Queue, 0);
                    send = new PosPacket { Id = EnumSCPacket.QueueAck, Data = PosPacketCodec.ToDataString(new { msgid = 0, key = "queue_init_failed" }) };
                    break;
                case EnumCSPacket.RequestQueueList:
                    send = new PosPacket { Id = EnumSCPacket.QueueAck, Data = PosPacketCodec.ToDataString(new { msgid = 0, key = "queue_fetch_failed" }) };
                    break;
                case EnumCSPacket.CallNext:
                    send = new PosPacket { Id = EnumSCPacket.QueueAck, Data = PosPacketCodec.ToDataString(new { msgid = 0, key = "call_failed" }) };
                    break;
                case EnumCSPacket.UpdateQueueStatus:
                    send = new PosPacket { Id = EnumSCPacket.QueueAck, Data = PosPacketCodec.ToDataString(new { msgid = 0, key = "update_failed" }) };
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error($"[WS] onMessage id={recv.Id}: {ex.Message}");
        }

        return send;
    }

    private PosPacket HandleStartup(PosWsClient client, PosPacket recv)
    {
        var type = PosPacketCodec.ParseIntData(recv.Data);
        _ws.SetClient(client.Uuid, type, 0);
        if (type != EnumPlaceId.Server)
            return new PosPacket();
        return new PosPacket { Id = EnumSCPacket.SyncTables, Data = PosSyncMapper.Serialize(BuildServerSyncTables()) };
    }

    private PosPacket HandleStartupTablePos(PosWsClient client, PosPacket recv)
    {
        var tableId = PosPacketCodec.ParseIntData(recv.Data);
        // SaleTabletPage.hydrateFromServer, kiosk.js BROADCAST_CHANNEL 대응 — 단일 인스턴스 잠금
        var existing = _ws.GetClientTablePos(tableId);
        if (existing is not null && existing.Uuid != client.Uuid)
        {
            return new PosPacket { Id = EnumSCPacket.TableOccupied, Data = PosSyncMapper.Serialize(new { tableId, msgid = "Table is already in use" }) };
        }

        _ws.SetClient(client.Uuid, EnumPlaceId.TableServer, tableId);
        var table = _host.FindTable(tableId);
        PosOrder? order = table is null ? null : _host.GetOrCreateOrder(table);
        var payload = BuildTablePosSyncTables(table, order);
        return new PosPacket { Id = EnumSCPacket.SyncTables, Data = PosSyncMapper.Serialize(payload) };
    }

    private async Task HandleSyncTableAsync(PosWsClient client, PosPacket recv)
    {
        var incoming = PosSyncMapper.ParseTable(recv.Data);
        var table = _host.FindTable(incoming.Id);
        if (table is null || incoming.Order is null) return;

        var prev = _host.GetOrCreateOrder(table);
        var savedPax = prev.PartySize;
        var clientDroppedId = incoming.Order.Id == 0;
        PosTableMerger.MergeOrderMetaFromPrev(incoming.Order, prev);
        if (clientDroppedId && prev.Id > 0)
            AppLog.Warn($"[GuardSyncOrderId] tableId={incoming.Id} restoredOrderId={prev.Id}");
        PosTableMerger.RebuildLines(prev, incoming.Order);
        PosTableMerger.MergeOrderMetaFromPrev(incoming.Order, prev);
        incoming.Order.PartySize = savedPax;
        incoming.Order.HasServiceCharge = 1;
        incoming.Order.RefId = table.Id;
        if (string.IsNullOrWhiteSpace(incoming.Order.RefName))
            incoming.Order.RefName = table.DisplayName;

        ApplyTableFields(table, incoming);
        await _host.PersistIncomingTableAsync(table, incoming.Order).ConfigureAwait(false);
        await _host.PrintUpdatedOrderAsync(incoming.Order).ConfigureAwait(false);
        _host.RefreshSelectedIf(table.Id);
    }

    private async Task HandleApplyOrderOpsAsync(PosWsClient sender, PosPacket recv)
    {
        var payload = OrderOpsApplier.ParseRequest(recv.Data);
        if (payload is null) return;

        var table = _host.FindTable(payload.TableId);
        if (table is null)
        {
            AppLog.Error($"[OrderOps] table not found tableId={payload.TableId}");
            return;
        }

        var order = _host.GetOrCreateOrder(table);
        var prevOrderId = order.Id;

        var apply = OrderOpsApplier.Apply(
            order,
            payload.Ops,
            menuId => _host.FindMenuItem(menuId),
            menu => _host.CreateOrderItem(menu));

        if (apply.Error is not null)
        {
            ErrorReporter.Post(
                $"[OrderOps] apply failed tableId={payload.TableId} seq={payload.ClientSeq} {apply.Error} " +
                $"ops={SummarizeOps(payload.Ops)} lines={string.Join(",", order.Items.Select(x => x.Line))}");
            SendOrderOpsAck(sender, payload.TableId, new
            {
                tableId = payload.TableId,
                clientSeq = payload.ClientSeq,
                success = false,
                message = apply.Error
            });

            // 서버 권위 복원
            var wireFail = new PosPacket { Id = EnumSCPacket.SyncTable, Data = PosPacketCodec.ToDataString(PosSyncMapper.ToWireTable(table, order)) };
            _ws.SendToPlaces(wireFail, [EnumPlaceId.Server]);
            _ws.SendToTablePos(wireFail, table.Id);
            return;
        }

        var slipType = prevOrderId > 0 ? "ADD" : "NEW";
        order.HasServiceCharge = 1;
        await _host.PersistIncomingTableAsync(table, order).ConfigureAwait(false);

        if (apply.AddPrintItems.Count > 0)
        {
            var printOrder = OrderJson.CloneOrder(order);
            printOrder.Items = apply.AddPrintItems;
            await _host.PrintsKitchenAsync(printOrder, slipType).ConfigureAwait(false);
        }

        if (apply.CancelPrintItems.Count > 0)
        {
            var cancelOrder = OrderJson.CloneOrder(order);
            cancelOrder.Items = apply.CancelPrintItems;
            await _host.PrintsKitchenAsync(cancelOrder, "CANCEL").ConfigureAwait(false);
        }

        SendOrderOpsAck(sender, payload.TableId, new { tableId = payload.TableId, clientSeq = payload.ClientSeq, success = true });
        _host.RefreshSelectedIf(table.Id);
    }

    private void SendOrderOpsAck(PosWsClient sender, int tableId, object ack)
    {
        var packet = new PosPacket { Id = EnumSCPacket.OrderOpsAck, Data = PosSyncMapper.Serialize(ack) };
        _ws.SendToTablePos(packet, tableId);
        var tablePos = _ws.GetClientTablePos(tableId);
        if (!string.IsNullOrEmpty(sender.Uuid) && tablePos?.Uuid != sender.Uuid)
            _ws.Send(sender.Uuid, packet);
    }

    private static string SummarizeOps(IReadOnlyList<JsonElement> ops)
    {
        var parts = ops.Select(op =>
        {
            var opStr = op.TryGetProperty("op", out var opEl) ? opEl.ToString() : "";
            if (opStr == "add" && op.TryGetProperty("item", out var item))
            {
                var itemId = item.TryGetProperty("itemId", out var idEl) ? idEl.ToString() : "0";
                var name = item.TryGetProperty("name", out var nEl) ? nEl.ToString() : "";
                var count = item.TryGetProperty("count", out var cEl) ? cEl.ToString() : "0";
                return $"add:{itemId}({(name.Length > 30 ? name[..30] : name)})x{count}";
            }

            var line = op.TryGetProperty("line", out var lEl) ? lEl.ToString() : "0";
            if (opStr == "removeLine")
                return $"rm:{line}";
            var qty = op.TryGetProperty("count", out var qEl) ? qEl.ToString() : "0";
            return $"qty:{line}={qty}";
        });

        var s = string.Join(",", parts);
        return s.Length > 1000 ? s[..1000] : s;
    }

    private async Task HandleCancelTableAsync(PosPacket recv)
    {
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(recv.Data) ? "{}" : recv.Data);
        var tableId = 0;
        if (doc.RootElement.TryGetProperty("tableId", out var tid))
            tableId = tid.ValueKind == JsonValueKind.Number ? tid.GetInt32() : int.TryParse(tid.GetString(), out var v) ? v : 0;

        var table = _host.FindTable(tableId);
        if (table is null) return;

        var current = _host.GetOrCreateOrder(table);
        var savedItems = current.Items.Where(x => x.Line > 0).ToList();
        if (savedItems.Count > 0)
        {
            var cancelOrder = OrderJson.CloneOrder(current);
            cancelOrder.Items = savedItems;
            await _host.PrintsKitchenAsync(cancelOrder, "CANCEL").ConfigureAwait(false);
        }

        await _host.CancelTableAsync(tableId).ConfigureAwait(false);
    }
    
    private void HandleCall(PosPacket recv)
    {
        var tableId = 0;
        var datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var requestCode = "";
        var requestLabel = "";
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(recv.Data) ? "{}" : recv.Data);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Number)
            {
                tableId = root.GetInt32();
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("tableId", out var tid))
                    tableId = tid.ValueKind == JsonValueKind.Number ? tid.GetInt32() : int.Parse(tid.GetString() ?? "0");
                if (root.TryGetProperty("datetime", out var dtEl) && dtEl.ValueKind == JsonValueKind.String)
                    datetime = dtEl.GetString() ?? datetime;
                if (root.TryGetProperty("requestLabel", out var lblEl) && lblEl.ValueKind == JsonValueKind.String)
                    requestLabel = lblEl.GetString() ?? "";
                if (root.TryGetProperty("request", out var reqEl) && reqEl.ValueKind == JsonValueKind.Object)
                {
                    if (reqEl.TryGetProperty("code", out var codeEl))
                        requestCode = codeEl.GetString() ?? "";
                    if (string.IsNullOrWhiteSpace(requestLabel)
                        && reqEl.TryGetProperty("label_en", out var labelEl))
                        requestLabel = labelEl.GetString() ?? "";
                }
            }
        }
        catch (JsonException)
        {
            tableId = PosPacketCodec.ParseIntData(recv.Data);
        }
        
        _host.SetStaffCall(tableId, datetime, requestCode, requestLabel);
    }

    // --- 서버 페이로드 빌더 (packet.sendSyncTables / sendTablePosSyncTables) ---

    public object BuildServerSyncTables()
    {
        var tables = _host.GetTables()
            .Where(t => t.Id > 0)
            .Select(t =>
            {
                var order = _host.GetOrCreateOrder(t);
                return PosSyncMapper.ToWireTable(t, order.Items.Count > 0 || order.Id > 0 ? order : PosSyncMapper.CreateEmptyOrder(t));
            })
            .ToList();
        var menus = FilterMenus();
        var cats = FilterCategories();
        var layouts = _host.GetZoneLayouts();
        return new
        {
            tables,
            menus,
            cats,
            sst = _host.Branch.Sst,
            serviceCharge = _host.Branch.ServiceCharge,
            sstWithPrice = _host.Branch.SstWithPrice == 1,
            options = PosSyncMapper.ToWireSystemOptions(_host.Branch, _host.Options),
            layouts,
            businessType = _host.Branch.BusinessType,
            zones = _host.GetTableZones(),
            staffs = _host.GetStaffs(),
        };
    }

    public object BuildTablePosSyncTables(PosTable? table, PosOrder? order)
    {
        var tables = _host.GetTables()
            .Where(t => t.Id > 0)
            .Select(t =>
            {
                var o = _host.GetOrCreateOrder(t);
                return PosSyncMapper.ToWireTable(t, o.Items.Count > 0 || o.Id > 0 ? o : PosSyncMapper.CreateEmptyOrder(t));
            })
            .ToList();
        object? wireTable = table is null ? null : PosSyncMapper.ToWireTable(table, order!);
        return new
        {
            tables,
            table = wireTable,
            menus = FilterMenus(),
            cats = FilterCategories(),
            sst = _host.Branch.Sst,
            serviceCharge = _host.Branch.ServiceCharge,
            sstWithPrice = _host.Branch.SstWithPrice == 1,
            options = PosSyncMapper.ToWireSystemOptions(_host.Branch, _host.Options),
            businessType = _host.Branch.BusinessType,
            branchName = _host.Branch.Name,
            occupiedTableIds = _ws.GetOccupiedTableIds(null),
        };
    }

    public object BuildOccupiedTableIdsPayload() =>
        new { occupiedTableIds = _ws.GetOccupiedTableIds(null) };

    private List<object> FilterMenus() =>
        _host.GetMenus().Select(PosSyncMapper.ToWireItem).Cast<object>().ToList();

    private List<object> FilterCategories() =>
        _host.GetCategories()
            .Where(c => c.Market != "T")
            .Select(PosSyncMapper.ToWireCategory)
            .Cast<object>()
            .ToList();

    private static void ApplyTableFields(PosTable table, PosSyncTable incoming)
    {
        if (!string.IsNullOrWhiteSpace(incoming.DisplayName)) table.DisplayName = incoming.DisplayName;
        if (!string.IsNullOrWhiteSpace(incoming.Name)) table.Name = incoming.Name;
        table.GuestCount = incoming.GuestCount;
        table.AdultCount = incoming.AdultCount;
        table.ChildCount = incoming.ChildCount;
        if (!string.IsNullOrWhiteSpace(incoming.Reserved)) table.Reserved = incoming.Reserved;
        table.GroupId = incoming.GroupId;
        if (incoming.ZoneId > 0) table.ZoneId = incoming.ZoneId;
    }
}
