/*
 * Turns one ReservationRecord into ready-to-show strings in the constructor; each Has flag is just
 * whether its text came out non-empty, so the view binds visibility with no logic of its own.
 */
using System.Globalization;
using PellaVex.Services;

namespace PellaVex.ViewModels;

/// <summary>
/// 预约行的前端视图模型。
/// 预判/格式化下沉到 C#，XAML 只做显示。
/// </summary>
public sealed class ReservationListRowViewModel
{
    public ReservationListRowViewModel(ReservationRecord record)
    {
        Record = record;

        // Characters 11 to 15 are taken as the time, which fits a value of 16 or more characters
        // shaped like yyyy-MM-dd HH:mm; anything shorter shows --:--.
        TimeText = record.Date.Length >= 16 ? record.Date.Substring(11, 5) : "--:--";
        Name = record.Name;
        Phone = record.Phone;
        Adults = record.Adults.ToString(CultureInfo.InvariantCulture);
        Kids = record.Kids.ToString(CultureInfo.InvariantCulture);

        StatusText = record.Confirm switch
        {
            "S" => "(CONFIRMED)",
            "C" => "(CANCELED)",
            _ => ""
        };

        TableCountText = record.TableCount > 0
            ? record.TableCount.ToString(CultureInfo.InvariantCulture)
            : "";

        // AssignedArea wins when it is OUTDOOR or INDOOR in any letter case; otherwise AreaType is
        // checked, where the _only variants map to the same label, and any other value leaves the
        // area blank.
        AreaText = record.AssignedArea.ToUpperInvariant() switch
        {
            "OUTDOOR" => "Outdoor",
            "INDOOR" => "Indoor",
            _ => record.AreaType.ToLowerInvariant() switch
            {
                "outdoor" or "outdoor_only" => "Outdoor",
                "indoor" or "indoor_only" => "Indoor",
                _ => ""
            }
        };

        // A count of 1 or less shows nothing; a count of 3 reads 3x VISIT.
        VisitText = record.VisitCount > 1
            ? record.VisitCount.ToString(CultureInfo.InvariantCulture) + "x VISIT"
            : "";
    }

    public ReservationRecord Record { get; }

    public string TimeText { get; }
    public string Name { get; }
    public string Phone { get; }
    public string Adults { get; }
    public string Kids { get; }
    public string StatusText { get; }
    public string TableCountText { get; }
    public string AreaText { get; }
    public string VisitText { get; }

    public bool HasStatus => StatusText.Length > 0;
    public bool HasTableCount => TableCountText.Length > 0;
    public bool HasArea => AreaText.Length > 0;
    public bool HasVisit => VisitText.Length > 0;
}
