/*
 * Holds the fixed ESC/POS byte sequences and the divider strings used when building receipts.
 * EscPosBuilder matches some of these arrays by content to track text size, so changing their
 * bytes also changes that tracking.
 */
namespace PellaVex.Services;

/// <summary>
/// CPPos.toEscPos4… 가 쓰는 EPSON/PSVII ESC/POS 바이트. <c>const G52cmd</c> 등을 그대로 따온다.
/// </summary>
public static class EscPosCommands
{
    public const string Hr80Mm = "................................................";  // toEscPos4Body 80mm 일반 구분선
    public const string Hr2_80Mm = ".......................................";         // toEscPos4Body_GrayStyle 80mm 구분선
    public static readonly byte[] Lf = [10];
    public static readonly byte[] Beeper = [27, 66, 4, 2];         // 삐- (벨)
    public static readonly byte[] HwInit = [27, 64];               // RESET

    /// <summary>
    /// ESC p m t1 t2: m selects drawer pin 0 or 1, and 25 and 250 are the pulse on and off times.
    /// </summary>
    public static readonly byte[] CdKick2 = [27, 112, 0, 25, 250];
    public static readonly byte[] CdKick5 = [27, 112, 1, 25, 250];

    public static readonly byte[] PaperFullCut = [29, 86, 0];

    /// <summary>
    /// ESC ! n: bit value 16 doubles the height and 32 doubles the width, so 48 does both.
    /// </summary>
    public static readonly byte[] TxtNormal = [27, 33, 0];
    public static readonly byte[] Txt2Height = [27, 33, 16];
    public static readonly byte[] Txt2Width = [27, 33, 32];
    public static readonly byte[] Txt4Square = [27, 33, 48];

    public static readonly byte[] TxtBoldOff = [27, 69, 0];
    public static readonly byte[] TxtBoldOn = [27, 69, 1];

    public static readonly byte[] TxtAlignLt = [27, 97, 0];
    public static readonly byte[] TxtAlignCt = [27, 97, 1];
    public static readonly byte[] TxtAlignRt = [27, 97, 2];
}
