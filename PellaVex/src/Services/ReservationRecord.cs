/*
 * Holds one reservation as plain init-only data, with no logic of its own. Strings default to
 * empty and numbers to zero, so readers need no null checks. Day, Date and EndDate are kept as
 * strings, so no format is checked or parsed here.
 */
namespace PellaVex.Services;

public sealed class ReservationRecord
{
    public int Sn { get; init; }

    public string Name { get; init; } = "";

    public string Phone { get; init; } = "";

    public int Adults { get; init; }

    public int Kids { get; init; }

    public int TableCount { get; init; }

    public string Day { get; init; } = "";

    public string Date { get; init; } = "";

    public string Memo { get; init; } = "";

    public string Option { get; init; } = "";

    public string AreaType { get; init; } = "";

    public string AssignedArea { get; init; } = "";

    public string TableChoice { get; init; } = "";

    public string EndDate { get; init; } = "";

    public int Alarm { get; init; }

    public int SentSms { get; init; }

    public int VisitCount { get; init; }

    public string Confirm { get; init; } = "";

    public int DurationMinutes { get; init; }
}
