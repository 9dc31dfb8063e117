/*
 * Immutable display row for one queue ticket; all text is set once at construction, and only
 * CanCancel is computed, which hides cancelling once Status reads cancelled in any letter case.
 */
using System;

namespace PellaVex.ViewModels;

/// <summary>队列页排队行的显示与按钮状态。</summary>
public sealed class QueueTicketRowViewModel
{
    public int Sn { get; init; }
    public int Seq { get; init; }
    public string TicketCode { get; init; } = "";
    public string PartySize { get; init; } = "";
    public string Phone { get; init; } = "";
    public string TimeText { get; init; } = "";
    public string Status { get; init; } = "";
    public string StatusLabel { get; init; } = "";
    public string StatusBrush { get; init; } = "#94A3B8";

    public bool CanCancel =>
        !string.Equals(Status, "cancelled", StringComparison.OrdinalIgnoreCase);
}
