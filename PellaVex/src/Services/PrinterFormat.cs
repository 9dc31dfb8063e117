using System.Globalization;
using System.Text;

namespace PellaVex.Services;

/// <summary>
/// Text layout for 80 mm slips: padded label/value columns, amounts, dividers and ref names.
/// Columns are kept at least two spaces apart because SmoothPrint.SplitParts splits a left-aligned
/// line on two or more spaces.
/// </summary>
public static class PrinterFormat
{
    /// <summary>Columns of a normal-size 80 mm line, the length of the plain divider.</summary>
    private static readonly int LineColumns = EscPosCommands.Hr80Mm.Length;
    private const int Gap = 2;

    /// <summary>One column of a label/value line; Width is a share of the line, 0 an equal share of the rest.</summary>
    public sealed class LabelCell
    {
        public string Text { get; init; } = "";
        public string Align { get; init; } = "LEFT";
        public double Width { get; init; }
    }

    /// <summary>
    /// Prints the cells as one padded left-aligned line, wrapping a cell that does not fit onto
    /// further lines. Double width and 4-square text (sent by the caller) halve the columns.
    /// <paramref name="bold"/> false leaves the caller's bold state alone.
    /// </summary>
    public static void PrintLabelValue(EscPosBuilder cmd, IReadOnlyList<LabelCell> cells, bool doubleWidth = false, bool bold = false, bool big = false)
    {
        var columns = doubleWidth || big ? LineColumns / 2 : LineColumns;
        var open = cells.Count(c => c.Width <= 0);
        var rest = Math.Max(0, 1 - cells.Sum(c => Math.Max(0, c.Width)));
        var widths = cells.Select(c => (int)Math.Floor((c.Width > 0 ? c.Width : rest / open) * columns)).ToArray();
        // Every cell after the first keeps the gap at its start.
        var chunks = cells.Select((c, i) => Wrap(c.Text ?? "", widths[i] - (i > 0 ? Gap : 0))).ToList();

        cmd.Align("left");
        if (bold) cmd.Bold(true);
        for (var row = 0; row < chunks.Max(c => c.Count); row++)
        {
            var line = new StringBuilder();
            for (var i = 0; i < cells.Count; i++)
            {
                var text = row < chunks[i].Count ? chunks[i][row] : "";
                var lead = i > 0 ? Gap : 0;
                var pad = Math.Max(0, widths[i] - lead - Columns(text));
                line.Append(string.Equals(cells[i].Align, "RIGHT", StringComparison.OrdinalIgnoreCase)
                    ? new string(' ', lead + pad) + text
                    : new string(' ', lead) + text + new string(' ', pad));
            }
            cmd.Line(line.ToString().TrimEnd());
        }
        if (bold) cmd.Bold(false);
    }

    public static void PrintLabelPrice(EscPosBuilder cmd, string label, decimal amount) =>
        PrintLabelValue(cmd, new[]
        {
            new LabelCell { Text = label, Align = "LEFT" },
            new LabelCell { Text = FormatAmount(amount, true), Align = "RIGHT" },
        });

    /// <summary>Invariant amount text: two fixed decimals, or only the decimals there are.</summary>
    public static string FormatAmount(decimal amount, bool fixedDecimals) =>
        amount.ToString(fixedDecimals ? "0.00" : "0.##", CultureInfo.InvariantCulture);

    /// <summary>The plain divider, or the lighter one of the grey style.</summary>
    public static string GetHorizontalLine(bool plain) => plain ? EscPosCommands.Hr80Mm : EscPosCommands.Hr2_80Mm;

    /// <summary>Indent before the "&gt;&gt;" child lines of an item.</summary>
    public static string GetChildLineSpace(bool wide) => wide ? "    " : "  ";

    /// <summary>The ref title of a slip; an order without a ref name goes by its daily number.</summary>
    public static string GetOrderRefName(string? refName, int dailyId) =>
        string.IsNullOrWhiteSpace(refName) ? "#" + dailyId : refName.Trim();

    public static string Lpad(int value, int width) =>
        value.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');

    /// <summary>Case-insensitive, as refs are "PRE-ORDER1234" while callers ask for "pre-order".</summary>
    public static bool IncludesKeyword(string? text, string keyword) =>
        (text ?? "").Contains(keyword, StringComparison.OrdinalIgnoreCase);

    /// <summary>Printed columns: GBK and UHC characters take two.</summary>
    private static int Columns(string text) => text.Sum(c => c < 0x80 ? 1 : 2);

    private static List<string> Wrap(string text, int limit)
    {
        limit = Math.Max(1, limit);
        var lines = new List<string>();
        var current = new StringBuilder();
        var used = 0;
        foreach (var c in text)
        {
            var width = c < 0x80 ? 1 : 2;
            if (used + width > limit && current.Length > 0)
            {
                lines.Add(current.ToString());
                current.Clear();
                used = 0;
            }
            current.Append(c);
            used += width;
        }
        lines.Add(current.ToString());
        return lines;
    }
}
