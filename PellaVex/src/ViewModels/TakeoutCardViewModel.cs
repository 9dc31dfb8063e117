/*
 * Two card view models for the order screen. TakeoutCardViewModel and TicketCardViewModel wrap a
 * live takeout or ticket and compute every label, colour and visibility from it on each read,
 * storing only the selection flag and, for tickets, optional online pre-order info. Because those
 * reads are not observed, the owning panel has to call Refresh after changing the wrapped object,
 * set Online (or call RefreshOnline) after fetching online data, and use the static SelectOnly
 * helpers to move the highlight between cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

/// <summary>外卖卡片的前端状态，对齐 Android MainActivity 里的 mu 卡片。</summary>
public sealed class TakeoutCardViewModel : ViewModelBase
{
    // takeout 卡片只有 NEW / ORDERED / PAID，永远不标 CALLED。
    private bool _isSelected;

    public TakeoutCardViewModel(PosTakeout takeout)
    {
        Takeout = takeout;
    }

    public PosTakeout Takeout { get; }
    public int Id => Takeout.Id;
    /// <summary>
    /// A blank name falls back to TakeOut plus the id, so id 7 shows TakeOut7.
    /// </summary>
    public string Name => !string.IsNullOrWhiteSpace(Takeout.Name) ? Takeout.Name : $"TakeOut{Takeout.Id}";
    /// <summary>
    /// Shows the due amount after OrderCalc.GetRoundedDue, not AmountDue as stored.
    /// </summary>
    public string AmountText => Money.FormatRm(OrderCalc.GetRoundedDue(Takeout.Order.AmountDue));

    /// <summary>
    /// Paid status overrides everything; otherwise having at least one item separates ORDERED from
    /// NEW.
    /// </summary>
    public string StatusText =>
        Takeout.Status == EnumTableStatus.Paid
            ? "PAID"
            : (Takeout.Order.Items.Count > 0 ? "ORDERED" : "NEW");

    /// <summary>被选中（当前正在编辑的卡片）。</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                RaisePropertyChanged(nameof(CardBrush));
                RaisePropertyChanged(nameof(SelectionBrush));
                RaisePropertyChanged(nameof(SelectionThickness));
            }
        }
    }

    public string CardBrush => IsSelected ? "#DBEAFE" : "#FFFFFF";
    public string SelectionBrush => IsSelected ? "#35515C" : "#E2E8F0";
    public double SelectionThickness => IsSelected ? 2 : 1;

    /// <summary>
    /// Passing null clears every card; otherwise each card is tested on its own, so two cards
    /// wrapping takeouts with the same positive id would both be selected.
    /// </summary>
    public static void SelectOnly(IEnumerable<TakeoutCardViewModel> cards, PosTakeout? selected)
    {
        foreach (var card in cards)
            card.IsSelected = selected != null && SameTakeout(card.Takeout, selected);
    }

    /// <summary>
    /// The same object always matches; otherwise the ids must be equal and positive, so two
    /// distinct takeouts that both have id 0 are never treated as the same.
    /// </summary>
    private static bool SameTakeout(PosTakeout left, PosTakeout right)
    {
        if (ReferenceEquals(left, right)) return true;
        return left.Id > 0 && left.Id == right.Id;
    }

    /// <summary>
    /// Raises change for every computed property after the wrapped takeout was modified elsewhere,
    /// since none of them track the model themselves.
    /// </summary>
    public void Refresh()
    {
        RaisePropertyChanged(nameof(Name));
        RaisePropertyChanged(nameof(AmountText));
        RaisePropertyChanged(nameof(StatusText));
        RaisePropertyChanged(nameof(CardBrush));
        RaisePropertyChanged(nameof(SelectionBrush));
        RaisePropertyChanged(nameof(SelectionThickness));
    }
}

/// <summary>单卡片的前端状态，对齐 Android MainActivity 里的 st 卡片。</summary>
public sealed class TicketCardViewModel : ViewModelBase
{
    private bool _isSelected;
    /// <summary>
    /// Stays null until the panel supplies online pre-order data; every online property treats null
    /// as not online.
    /// </summary>
    private PreOrderOnlineInfo? _online;

    public TicketCardViewModel(PosTicket ticket)
    {
        Ticket = ticket;
    }

    public PosTicket Ticket { get; }
    public int Id => Ticket.Id;
    public string Kind => Ticket.Kind;
    /// <summary>
    /// A blank name falls back to kind plus id, so kind takeout with id 12 gives takeout12.
    /// </summary>
    public string Name => !string.IsNullOrWhiteSpace(Ticket.Name) ? Ticket.Name : $"{Ticket.Kind}{Ticket.Id}";
    public string AmountText => Money.FormatRm(OrderCalc.GetRoundedDue(Ticket.Order.AmountDue));

    /// <summary>外带电话，对齐安卓 input_phone。</summary>
    public string Phone
    {
        get => Ticket.Phone;
        set
        {
            // Null is stored as empty, and an unchanged value returns early without notifying;
            // ShowPhoneHint is raised as well because it reads Phone.
            var v = value ?? "";
            if (Ticket.Phone == v) return;
            Ticket.Phone = v;
            RaisePropertyChanged(nameof(Phone));
            RaisePropertyChanged(nameof(ShowPhoneHint));
        }
    }

    /// <summary>Grab 订单号，对齐安卓 ExternalOrderId。</summary>
    public string ExternalOrderId
    {
        get => Ticket.ExternalOrderId;
        set
        {
            // Same pattern as Phone, but ExtraText and ShowGrabHint are also raised because both
            // read ExternalOrderId.
            var v = value ?? "";
            if (Ticket.ExternalOrderId == v) return;
            Ticket.ExternalOrderId = v;
            RaisePropertyChanged(nameof(ExternalOrderId));
            RaisePropertyChanged(nameof(ExtraText));
            RaisePropertyChanged(nameof(ShowGrabHint));
        }
    }

    public bool ShowPhoneInput => Kind == "takeout";
    /// <summary>
    /// The Grab input appears only on takeout tickets whose order is marked for delivery;
    /// IsDelivery reads the order directly, so this updates only after Refresh once delivery is
    /// toggled.
    /// </summary>
    public bool ShowGrabInput => Kind == "takeout" && IsDelivery;

    public bool ShowPhoneHint => ShowPhoneInput && string.IsNullOrEmpty(Phone);
    public bool ShowGrabHint => ShowGrabInput && string.IsNullOrEmpty(ExternalOrderId);

    /// <summary>
    /// Non-takeout cards show phone and extra info as read-only text, while takeout cards edit them
    /// through the inputs instead.
    /// </summary>
    public bool ShowPhoneText => Kind != "takeout" && !string.IsNullOrWhiteSpace(Phone);
    public bool ShowExtraText => Kind != "takeout" && !string.IsNullOrWhiteSpace(ExtraText);

    public string ExtraText
    {
        // Priority order: the external order id, then the source table name, then the contact
        // name, which is returned even when blank.
        get
        {
            if (!string.IsNullOrWhiteSpace(Ticket.ExternalOrderId)) return Ticket.ExternalOrderId;
            if (!string.IsNullOrWhiteSpace(Ticket.SourceTableName)) return Ticket.SourceTableName;
            return Ticket.ContactName;
        }
    }

    /// <summary>卡片上的菜品摘要：单品显示名字，多品 +N。</summary>
    public string ItemSummary
    {
        get
        {
            // With items Soup, Rice and Tea the summary reads Soup +2; a single item shows just
            // its name and an empty order shows nothing.
            var items = Ticket.Order.Items;
            if (items.Count == 0) return "";
            var first = items[0].Name;
            return items.Count == 1 ? first : $"{first} +{items.Count - 1}";
        }
    }

    /// <summary>整组餐品列表。UI 用来堆叠渲染彩色 pill。</summary>
    public IReadOnlyList<PellaVex.Models.PosOrderItem> Items => Ticket.Order.Items;

    public string StatusText =>
        Ticket.Status == EnumTableStatus.Paid ? "PAID" : (Ticket.Order.Items.Count > 0 ? "ORDERED" : "NEW");

    public bool ShowPaidBadge => Ticket.Status == EnumTableStatus.Paid;

    // takeout 卡片显示复选框，有菜品后才能勾选切换运送/自提；运送时卡片名字变红。
    public bool ShowDeliveryCheck => Kind == "takeout";
    public bool CanToggleDelivery => Kind == "takeout" && HasItems;
    public bool IsDelivery => Ticket.Order.Delivery;
    public string NameBrush => Ticket.Order.Delivery ? "#DC2626" : "#1F2A33";

    /// <summary>是否已有订单；没有时才显示"please order"提示。</summary>
    public bool HasOrder => Ticket.OrderId > 0 || Ticket.Order.Id > 0;

    public bool ShowPleaseOrder => !HasOrder;
    public bool HasItems => Ticket.Order.Items.Count > 0;
    /// <summary>
    /// The amount can still show with no items as long as AmountDue is positive.
    /// </summary>
    public bool ShowAmount => HasItems || Ticket.Order.AmountDue > 0m;

    // 清台按钮：未支付显示 "Not paid"，已支付显示 "Complete"。
    public bool ShowComplete => Ticket.Status == EnumTableStatus.Paid && Kind == "takeout";
    /// <summary>
    /// CompleteLabel depends only on paid status, while ShowComplete additionally limits the button
    /// to takeout cards.
    /// </summary>
    public string CompleteLabel => Ticket.Status == EnumTableStatus.Paid ? "Complete" : "Not paid";

    /// <summary>取号，显示为 # 加每日序号。</summary>
    public string DailyIdText => Ticket.Order.DailyId > 0
        ? "#" + Ticket.Order.DailyId.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : "";

    /// <summary>卡片时钟，24 小时制 HH:mm。</summary>
    public string TimeText =>
        TryParseCreated(out var t) ? t.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "";

    /// <summary>下单后经过的时间。</summary>
    public string TimerText
    {
        get
        {
            // Minutes, hours and days are truncated, not rounded: 59 minutes reads 59 minutes ago
            // and 90 minutes reads 1 hours ago. A creation time in the future gives a negative
            // span, which counts as under one minute and reads just now.
            if (!TryParseCreated(out var t)) return "";
            var span = DateTime.Now - t;
            if (span.TotalMinutes < 1) return "just now";
            if (span.TotalHours < 1) return ((int)span.TotalMinutes) + " minutes ago";
            if (span.TotalDays < 1) return ((int)span.TotalHours) + " hours ago";
            return ((int)span.TotalDays) + " days ago";
        }
    }

    public bool TimerOverdue
    {
        get
        {
            if (!TryParseCreated(out var t)) return false;
            // The 20-minute threshold drives TimerBrush and TimerBack; these time-based values
            // only update on screen when Refresh raises them.
            return (DateTime.Now - t).TotalMinutes >= 20;
        }
    }

    // 超 20 分钟的卡片计时徽章变成红底白字。
    public string TimerBrush => TimerOverdue ? "#FFFFFF" : "#94A3B8";
    public string TimerBack => TimerOverdue ? "#E54848" : "#EEF1F4";
    /// <summary>拉取到 Online 时由面板设置，之后只刷新相关展示属性。</summary>
    public PreOrderOnlineInfo? Online
    {
        get => _online;
        set
        {
            // Assigns without an equality check, so setting the same object again still re-raises
            // every online property.
            _online = value;
            RefreshOnline();
        }
    }

    /// <summary>
    /// RefreshOnline is the only place these names are raised, so a property derived from Online
    /// that is missing here will not update its binding when Online changes.
    /// </summary>
    private static readonly string[] OnlinePropertyNames =
    {
        nameof(IsOnlinePreOrder), nameof(IsOnlineDelivery), nameof(AddressText), nameof(ShowAddress),
        nameof(RestaurantNote), nameof(ShowRestaurantNote), nameof(DeliveryNote), nameof(ShowDeliveryNote),
        nameof(DeliveryStatusText), nameof(DeliveryStatusIcon), nameof(DeliveryStatusBrush),
        nameof(DeliveryPanelBack), nameof(DeliveryPanelAccent), nameof(DriverEtaText), nameof(ShowDriverEta),
        nameof(DriverInfoText), nameof(ShowDriverInfo), nameof(CanCallRider), nameof(CallRiderLabel),
        nameof(CanCancelRider), nameof(ShowDeliveryActions), nameof(IsQrPending), nameof(ShowSendWhatsApp),
        nameof(ShowCardActions), nameof(IsWaitingRiderLong),
    };

    public void RefreshOnline()
    {
        foreach (var name in OnlinePropertyNames) RaisePropertyChanged(name);
    }

    public bool IsOnlinePreOrder => Kind == "preorder" && Online != null;
    /// <summary>
    /// The null-forgiving access holds because IsOnlinePreOrder already requires Online to be set.
    /// </summary>
    public bool IsOnlineDelivery => IsOnlinePreOrder && Online!.Type == "delivery";

    public string AddressText => Online?.Address ?? "";
    public bool ShowAddress => IsOnlineDelivery && !string.IsNullOrWhiteSpace(AddressText);

    // memo = 店内备注（所有线上预约卡都显示），
    // delivery_memo = 外送备注（只有外送卡才显示）。
    public string RestaurantNote => Online?.Memo ?? "";
    public bool ShowRestaurantNote => IsOnlinePreOrder && !string.IsNullOrWhiteSpace(RestaurantNote);
    public string DeliveryNote => Online?.DeliveryMemo ?? "";
    public bool ShowDeliveryNote => IsOnlineDelivery && !string.IsNullOrWhiteSpace(DeliveryNote);

    private string DeliveryStatus => Online?.DeliveryStatus ?? "";
    /// <summary>
    /// Read as an integer flag where only 1 counts as called.
    /// </summary>
    private bool RiderCalled => Online != null && Online.RiderCalled == 1;

    /// <summary>
    /// Grab 的终局状态：订单不再进行中（外送员失败 / 已完成）。
    /// COMPLETED 也算终局。
    /// </summary>
    public static bool IsDeliveryFinalStatus(string? s)
        => s is "COMPLETED" or "CANCELED" or "EXPIRED" or "REJECTED";

    /// <summary>只有下面三个终态代表"得重叫"；COMPLETED 是成功终态。</summary>
    public static bool IsDeliveryFailedStatus(string? s)
        => s is "CANCELED" or "EXPIRED" or "REJECTED";

    /// <summary>CANCELED / EXPIRED / REJECTED —— 外卖员没有成行。</summary>
    public bool IsDeliveryFailed => IsOnlineDelivery && IsDeliveryFailedStatus(DeliveryStatus);

    /// <summary>老板叫车到现在过去多少分钟。有时间戳才算得出来。</summary>
    public int? RiderWaitMinutes
    {
        get
        {
            // Returns null when there is no online data or the request time is missing or
            // unparsable; the text is read as local time, and a future timestamp is clamped to 0
            // instead of going negative.
            if (Online == null || string.IsNullOrWhiteSpace(Online.DeliveryRequestedAt)) return null;
            if (!DateTime.TryParse(Online.DeliveryRequestedAt,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal, out var t)) return null;
            // The cast truncates, so 9 minutes 59 seconds counts as 9 and does not yet trigger
            // IsWaitingRiderLong.
            var diff = (int)(DateTime.Now - t).TotalMinutes;
            return diff < 0 ? 0 : diff;
        }
    }

    /// <summary>
    /// 叫了外送员但 10 分钟还没分到司机 —— 该亮红色让老板重叫或改自送。
    /// </summary>
    public bool IsWaitingRiderLong =>
        IsOnlineDelivery && DeliveryStatus == "ASSIGNING_DRIVER" && (RiderWaitMinutes ?? 0) >= 10;

    public string DeliveryStatusText
    {
        get
        {
            // Failure text is chosen before the rider-called check, so a failed status is reported
            // even while RiderCalled is 0.
            if (!IsOnlineDelivery) return "";
            var s = DeliveryStatus;
            if (IsDeliveryFailedStatus(s))
            {
                // 失败态把终态说清楚 —— 外送员不会再来了，提示老板再叫一次。
                return s switch
                {
                    "EXPIRED" => "Delivery expired - call rider again",
                    "REJECTED" => "Delivery rejected - call rider again",
                    _ => "Delivery canceled - call rider again"
                };
            }
            if (!RiderCalled) return "No rider called";
            // With a known wait of 12 minutes and status ASSIGNING_DRIVER the text is Waiting for
            // rider (12 min); unrecognised statuses fall through and show the raw status string.
            var waitedSuffix = RiderWaitMinutes is { } n ? $" ({n} min)" : "";
            return s switch
            {
                // 没司机的时候可能是等司机，也可能只是刚叫车还没结果回来。
                // 别当成"外送员失联"，10 分钟以上由 IsWaitingRiderLong 升级成红色。
                "" or "ASSIGNING_DRIVER" => "Waiting for rider" + waitedSuffix,
                "ON_GOING" => "Rider on the way",
                "PICKED_UP" => "Rider picked up",
                "COMPLETED" => "Delivered",
                _ => s
            };
        }
    }

    /// <summary>外送状态分档，给面板上的徽章换底色用 —— 红=失败、橙=等、蓝=在途、绿=已送达。</summary>
    private string DeliveryStateKey
    {
        get
        {
            // Checked in order: failed first, then none when no rider is called, then by status;
            // unrecognised statuses land in none and get the neutral styling.
            if (IsDeliveryFailed) return "failed";
            if (!RiderCalled) return "none";
            return DeliveryStatus switch
            {
                "ASSIGNING_DRIVER" or "" => "assigning",
                "ON_GOING" or "PICKED_UP" => "going",
                "COMPLETED" => "done",
                _ => "none",
            };
        }
    }

    public string DeliveryStatusIcon
        => DeliveryStateKey switch
        {
            "failed" => "⚠",
            "assigning" => "⏳",
            "going" => "🛵",
            "done" => "✔",
            _ => "•"
        };

    /// <summary>
    /// Only the text colour turns red for long waits; the panel colours still follow
    /// DeliveryStateKey.
    /// </summary>
    public string DeliveryStatusBrush => IsWaitingRiderLong ? "#D32F2F" : "#1F2A33";

    // 对齐 Android ic_bg_ob_status：等待中橙底、在途蓝底、已送达绿底。
    public string DeliveryPanelBack => DeliveryStateKey switch
    {
        "failed" => "#FEF2F2",
        "assigning" => "#FFFBEB",
        "going" => "#EFF6FF",
        "done" => "#F0FDF4",
        _ => "#F3F4F6",
    };

    public string DeliveryPanelAccent => DeliveryStateKey switch
    {
        "failed" => "#DC2626",
        "assigning" => "#F59E0B",
        "going" => "#2563EB",
        "done" => "#16A34A",
        _ => "#9CA3AF",
    };

    /// <summary>
    /// 外送员预计到店分钟数，只在 ON_GOING 下显示。
    /// </summary>
    public string DriverEtaText
    {
        get
        {
            // Needs an ON_GOING online delivery with a known ETA; a missing DriverEtaMin hides the
            // line.
            if (Online is null || !IsOnlineDelivery || DeliveryStatus != "ON_GOING") return "";
            if (Online.DriverEtaMin is not { } min) return "";
            // min>0 显示预计分钟和距离，≤0 显示即将到达 —— 文案分语言。
            var lang = UiText.LoadSavedLang();
            if (min <= 0)
                return lang == "ko" ? "기사 곧 도착" : lang == "cn" ? "外送员即将到达" : "Rider arriving now";
            // Distance is added only when positive, divided by 1000 for the km label: 1800 becomes
            // (1.8 km), while zero or missing adds nothing.
            var km = Online.DriverDistanceM is { } m && m > 0
                ? m / 1000.0 : 0.0;
            var dist = km > 0 ? " (" + km.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " km)" : "";
            return lang == "ko" ? $"매장 도착 약 {min}분{dist}" : lang == "cn" ? $"约 {min} 分钟到店{dist}" : $"Arriving in ~{min} min{dist}";
        }
    }
    public bool ShowDriverEta => !string.IsNullOrEmpty(DriverEtaText);

    /// <summary>车牌/姓名/电话 —— 外送员去拿货时你得知道是谁、开什么车。</summary>
    public string DriverInfoText
    {
        get
        {
            if (!IsOnlineDelivery || DeliveryStatus is not ("ON_GOING" or "PICKED_UP")) return "";
            // Blank name, plate or phone parts are dropped, so a driver with only a name and plate
            // reads Name · Plate with no dangling separator.
            var parts = new[] { Online!.DriverName, Online!.DriverPlate, Online!.DriverPhone }
                .Where(x => !string.IsNullOrWhiteSpace(x));
            return string.Join(" · ", parts);
        }
    }
    public bool ShowDriverInfo => !string.IsNullOrEmpty(DriverInfoText);

    /// <summary>
    /// A rider can be called only while RiderCalled is 0, and for Qr or Fpx payments only once
    /// PayStatus is PAID; any other or missing payment type skips the paid check.
    /// </summary>
    public bool CanCallRider
        => IsOnlineDelivery && Online!.RiderCalled == 0
           && ((Online!.Payment ?? "") is not ("Qr" or "Fpx")
               || (Online!.PayStatus ?? "") == "PAID");

    // CANCELED/EXPIRED/REJECTED 时再点即重叫。
    public string CallRiderLabel => IsDeliveryFailed ? "Re-call Rider" : "Call Rider";

    /// <summary>
    /// The or belongs to the pattern, so this reads as online delivery, rider called, and status
    /// either ASSIGNING_DRIVER or ON_GOING.
    /// </summary>
    public bool CanCancelRider => IsOnlineDelivery && RiderCalled
                                  && DeliveryStatus is "ASSIGNING_DRIVER" or "ON_GOING";

    public bool ShowDeliveryActions => CanCallRider || CanCancelRider;

    /// <summary>
    /// As above, the or is a pattern combinator: payment must be Qr and PayStatus either PENDING or
    /// UNPAID.
    /// </summary>
    public bool IsQrPending => IsOnlinePreOrder && (Online!.Payment ?? "") == "Qr"
                               && (Online!.PayStatus ?? "") is "PENDING" or "UNPAID";

    /// <summary>
    /// Shown only while SentSms is 0; any other value hides the button.
    /// </summary>
    public bool ShowSendWhatsApp => IsOnlinePreOrder && Online!.SentSms == 0;
    public bool ShowCardActions => IsQrPending || ShowSendWhatsApp;

    /// <summary>被选中（当前正在编辑的卡片）。</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                RaisePropertyChanged(nameof(CardBrush));
                RaisePropertyChanged(nameof(SelectionBrush));
                RaisePropertyChanged(nameof(SelectionThickness));
            }
        }
    }

    public string CardBrush => IsSelected ? "#DBEAFE" : "#FFFFFF";
    public string SelectionBrush => IsSelected ? "#35515C" : "#E2E8F0";
    public double SelectionThickness => IsSelected ? 2 : 1;

    /// <summary>
    /// A card is selected only when both id and kind match, so a takeout and a preorder sharing an
    /// id stay distinct; an id of 0 or below clears every card.
    /// </summary>
    public static void SelectOnly(IEnumerable<TicketCardViewModel> cards, int id, string? kind)
    {
        foreach (var card in cards)
            card.IsSelected = id > 0 && card.Id == id && card.Kind == kind;
    }

    public void Refresh()
    {
        // Covers the ticket-derived properties but not the online ones, which RefreshOnline raises
        // separately.
        RaisePropertyChanged(nameof(Name));
        RaisePropertyChanged(nameof(AmountText));
        RaisePropertyChanged(nameof(StatusText));
        RaisePropertyChanged(nameof(Phone));
        RaisePropertyChanged(nameof(ExternalOrderId));
        RaisePropertyChanged(nameof(ShowPhoneInput));
        RaisePropertyChanged(nameof(ShowGrabInput));
        RaisePropertyChanged(nameof(ShowPhoneHint));
        RaisePropertyChanged(nameof(ShowGrabHint));
        RaisePropertyChanged(nameof(ShowPhoneText));
        RaisePropertyChanged(nameof(ShowExtraText));
        RaisePropertyChanged(nameof(ExtraText));
        RaisePropertyChanged(nameof(ItemSummary));
        RaisePropertyChanged(nameof(Items));
        RaisePropertyChanged(nameof(CardBrush));
        RaisePropertyChanged(nameof(SelectionBrush));
        RaisePropertyChanged(nameof(SelectionThickness));
        RaisePropertyChanged(nameof(ShowPaidBadge));
        RaisePropertyChanged(nameof(ShowDeliveryCheck));
        RaisePropertyChanged(nameof(CanToggleDelivery));
        RaisePropertyChanged(nameof(IsDelivery));
        RaisePropertyChanged(nameof(NameBrush));
        RaisePropertyChanged(nameof(HasOrder));
        RaisePropertyChanged(nameof(ShowPleaseOrder));
        RaisePropertyChanged(nameof(HasItems));
        RaisePropertyChanged(nameof(ShowAmount));
        RaisePropertyChanged(nameof(ShowComplete));
        RaisePropertyChanged(nameof(CompleteLabel));
        RaisePropertyChanged(nameof(DailyIdText));
        RaisePropertyChanged(nameof(TimeText));
        RaisePropertyChanged(nameof(TimerText));
        RaisePropertyChanged(nameof(TimerOverdue));
        RaisePropertyChanged(nameof(TimerBrush));
        RaisePropertyChanged(nameof(TimerBack));
    }

    private bool TryParseCreated(out DateTime time)
    {
        // Tries an invariant-culture parse first and then the current culture, so either format is
        // accepted; a blank value returns false with a default time.
        var createRaw = Ticket.Order.Created;
        if (string.IsNullOrWhiteSpace(createRaw)) { time = default; return false; }
        return DateTime.TryParse(createRaw, System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.None, out time)
               || DateTime.TryParse(createRaw, out time);
    }
}
