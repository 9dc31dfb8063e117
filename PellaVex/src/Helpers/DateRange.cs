using System.Globalization;

namespace PellaVex.Helpers;

// A begin..end date span, always normalized to begin <= end with the time of
// day dropped.
public sealed class DateRange
{
    public DateRange(DateTime begin, DateTime end)
    {
        Begin = begin.Date;
        End = end.Date;
        if (End < Begin)
            (Begin, End) = (End, Begin);
    }

    public DateTime Begin { get; }
    public DateTime End { get; }

    /// <summary>
    /// Compares only the date parts, so times of day on the arguments are ignored.
    /// </summary>
    public bool SameAs(DateTime begin, DateTime end) => Begin == begin.Date && End == end.Date;
}

// Quick-pick date spans.
public static class DateRangePresets
{
    public static IReadOnlyList<string> Names { get; } =
        ["Today", "Yesterday", "Last 7 Days", "Last 30 Days", "This Month", "Last Month"];

    /// <summary>
    /// Unknown names fall back to today alone. Spans include both ends: "Last 7 Days" on the 10th
    /// runs from the 4th to the 10th.
    /// </summary>
    public static DateRange Build(string name, DateTime today)
    {
        var day = today.Date;
        return name switch
        {
            "Today" => new DateRange(day, day),
            "Yesterday" => new DateRange(day.AddDays(-1), day.AddDays(-1)),
            "Last 7 Days" => new DateRange(day.AddDays(-6), day),
            "Last 30 Days" => new DateRange(day.AddDays(-29), day),
            "This Month" => Month(day),
            "Last Month" => Month(day.AddMonths(-1)),
            _ => new DateRange(day, day),
        };
    }

    // The preset name a concrete selection corresponds to, or null when the
    // dates were picked by hand.
    public static string? Match(DateTime begin, DateTime end, DateTime today)
        => Names.FirstOrDefault(name => Build(name, today).SameAs(begin, end));

    // Formats the span as dd/MMM/yyyy - dd/MMM/yyyy.
    public static string Format(DateTime begin, DateTime end) =>
        begin.ToString("dd/MMM/yyyy", CultureInfo.InvariantCulture) + " - "
        + end.ToString("dd/MMM/yyyy", CultureInfo.InvariantCulture);

    private static DateRange Month(DateTime day)
    {
        var first = new DateTime(day.Year, day.Month, 1);
        // Last day of the month: first day of the next month minus one, e.g. 1 Feb gives 29 Feb in
        // a leap year.
        return new DateRange(first, first.AddMonths(1).AddDays(-1));
    }
}

// Click-twice range selection for a calendar: the first click anchors a
// single-day range, the second one spans from the anchor to that day in
// either order. Begin/End always reflect the latest completed selection.
public sealed class DateRangeSelection
{
    private DateTime? _anchor;

    /// <summary>
    /// Both start on today's date, so a fresh selection shows a one-day range.
    /// </summary>
    public DateTime Begin { get; private set; } = DateTime.Today;
    public DateTime End { get; private set; } = DateTime.Today;

    // True between the first and second click.
    public bool WaitingForEnd => _anchor is not null;

    public void Reset(DateTime begin, DateTime end)
    {
        // Normalizes order and drops times, and clears any half-finished click pair.
        var range = new DateRange(begin, end);
        Begin = range.Begin;
        End = range.End;
        _anchor = null;
    }

    // Returns true when this click completed a range.
    public bool Click(DateTime day)
    {
        // Times are dropped so clicks on the same day compare equal.
        day = day.Date;
        if (_anchor is null)
        {
            _anchor = day;
            Begin = day;
            End = day;
            return false;
        }

        // DateRange swaps the ends when the second day precedes the anchor.
        var range = new DateRange(_anchor.Value, day);
        Begin = range.Begin;
        End = range.End;
        _anchor = null;
        return true;
    }
}
