/*
 * Builds a raw ESC/POS byte stream for receipt printers through a fluent chain of calls that
 * append to one in-memory buffer. Text is encoded with the current code page, and control
 * sequences come from EscPosCommands. Align and the size commands passed through Raw are
 * remembered, so that when SmoothFont is on, Line can hand the current alignment and scale to
 * SmoothPrint for a graphic rendering. If that rendering returns null, Line falls back to plain
 * encoded text. Encode snapshots everything written so far.
 */
using System.IO;
using System.Text;

namespace PellaVex.Services;

/// <summary>
/// CPPos.toEscPos4… 의 ESC/POS 생산부. 텍스트는 코드페이지를 따라 인코딩하고 명령은 <see cref="EscPosCommands"/> 상수를 사용한다.
/// </summary>
public sealed class EscPosBuilder
{
    private readonly MemoryStream _buffer = new();
    /// <summary>
    /// Code page 936 is the default until Codepage picks otherwise.
    /// </summary>
    private Encoding _encoding = Encoding.GetEncoding(936); // cp936 (ANSI/zh-CN)
    private string _align = "left";
    private int _heightScale = 1;
    private int _widthScale = 1;

    public bool SmoothFont { get; private set; }

    /// <summary>
    /// On .NET Core the 936 and 949 code pages are only available after this provider is
    /// registered, so registration runs once before any instance's field initializer calls
    /// GetEncoding.
    /// </summary>
    static EscPosBuilder()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public EscPosBuilder Initialize()
    {
        Raw(EscPosCommands.HwInit);
        return this;
    }

    /// <summary>
    /// Only "cp949", in any letter case, selects code page 949; every other name, including null,
    /// falls back to 936.
    /// </summary>
    public EscPosBuilder Codepage(string name)
    {
        _encoding = string.Equals(name, "cp949", StringComparison.OrdinalIgnoreCase)
            ? Encoding.GetEncoding(949)
            : Encoding.GetEncoding(936);
        return this;
    }

    public EscPosBuilder UseSmoothFont(bool on)
    {
        SmoothFont = on;
        return this;
    }

    /// <summary>
    /// Any value other than "center" or "right" becomes "left". The normalized value is kept so
    /// that later smooth-font lines are laid out the same way as the printer's own alignment.
    /// </summary>
    public EscPosBuilder Align(string align)
    {
        _align = align switch
        {
            "center" => "center",
            "right" => "right",
            _ => "left",
        };

        byte[] cmd = _align switch
        {
            "center" => EscPosCommands.TxtAlignCt,
            "right" => EscPosCommands.TxtAlignRt,
            _ => EscPosCommands.TxtAlignLt,
        };

        Raw(cmd);
        return this;
    }

    public EscPosBuilder Bold(bool on)
    {
        Raw(on ? EscPosCommands.TxtBoldOn : EscPosCommands.TxtBoldOff);
        return this;
    }

    /// <summary>그래픽 폰트 한글 줄(JS <c>toEscPos4GF_HighDensity</c> ≈ 24dot 밴드). 실패 시 코드페이지 텍스트로 폴백.</summary>
    public EscPosBuilder Line(string text)
    {
        // The graphic path appends only the bytes SmoothPrint returns and writes no Lf of its own.
        // A null result drops through to the code-page text path below.
        if (SmoothFont)
        {
            byte[]? gf = SmoothPrint.EncodeLine(text ?? "", _align, _heightScale, _widthScale);

            if (gf != null)
            {
                Raw(gf);
                return this;
            }
        }

        WriteText(text ?? "");
        Raw(EscPosCommands.Lf);
        return this;
    }

    public EscPosBuilder Newline()
    {
        Raw(EscPosCommands.Lf);
        return this;
    }

    /// <summary>
    /// Every command written through here is first checked against the text-size commands, so the
    /// scale used by smooth-font lines follows what was sent to the printer.
    /// </summary>
    public EscPosBuilder Raw(byte[] bytes)
    {
        ApplyTextSize(bytes);
        _buffer.Write(bytes, 0, bytes.Length);
        return this;
    }

    /// <summary>
    /// Only an exact byte-for-byte match with one of the four ESC ! constants changes the scale;
    /// any other array leaves the current scale unchanged.
    /// </summary>
    private void ApplyTextSize(byte[] bytes)
    {
        if (Same(bytes, EscPosCommands.Txt4Square))
        {
            _heightScale = 2;
            _widthScale = 2;
        }
        else if (Same(bytes, EscPosCommands.Txt2Width))
        {
            _heightScale = 1;
            _widthScale = 2;
        }
        else if (Same(bytes, EscPosCommands.Txt2Height))
        {
            _heightScale = 2;
            _widthScale = 1;
        }
        else if (Same(bytes, EscPosCommands.TxtNormal))
        {
            _heightScale = 1;
            _widthScale = 1;
        }
    }

    private static bool Same(byte[] data, byte[] signature)
    {
        if (data.Length != signature.Length)
        {
            return false;
        }

        for (var i = 0; i < data.Length; i++)
        {
            if (data[i] != signature[i])
            {
                return false;
            }
        }

        return true;
    }

    public EscPosBuilder Cut()
    {
        Raw(EscPosCommands.PaperFullCut);
        return this;
    }

    /// <summary>
    /// Sends ESC p for drawer pin 0 and then for pin 1, so a drawer wired to either connector
    /// opens.
    /// </summary>
    public EscPosBuilder Drawer()
    {
        Raw(EscPosCommands.CdKick2);
        Raw(EscPosCommands.CdKick5);
        return this;
    }

    public EscPosBuilder Beep()
    {
        Raw(EscPosCommands.Beeper);
        return this;
    }

    /// <summary>
    /// Emits GS ( k commands in four steps: store the data in the symbol buffer, set the module
    /// size to 8, set error correction to 0x33, and print. The store length counts the data plus
    /// its three header bytes cn, fn and m. For example, 20 data bytes give pL=23 and pH=0, while
    /// 300 bytes give 303, which is sent as low byte 47 and high byte 1.
    /// </summary>
    public EscPosBuilder Qrcode(string data)
    {
        byte[] codes = Encoding.UTF8.GetBytes(data ?? "");
        int pL = codes.Length + 3;
        int pH = pL >> 8;
        Raw(new byte[] { 0x1D, (byte)'(', (byte)'k', (byte)(pL & 0xFF), (byte)(pH & 0xFF), 0x31, 0x50, 0x30 });
        // The data bytes go straight to the buffer and bypass Raw and its size tracking.
        _buffer.Write(codes, 0, codes.Length);
        Raw(new byte[] { 0x1D, (byte)'(', (byte)'k', 0x03, 0x00, 0x31, 0x43, 0x08 });
        Raw(new byte[] { 0x1D, (byte)'(', (byte)'k', 0x03, 0x00, 0x31, 0x45, 0x33 });
        Raw(new byte[] { 0x1D, (byte)'(', (byte)'k', 0x03, 0x00, 0x31, 0x51, 0x30 });
        return this;
    }

    /// <summary>
    /// MemoryStream.ToArray returns a copy, so the builder stays usable and later calls do not
    /// change an array that has already been returned.
    /// </summary>
    public byte[] Encode() => _buffer.ToArray();

    private void WriteText(string text)
    {
        byte[] raw = _encoding.GetBytes(text);
        _buffer.Write(raw, 0, raw.Length);
    }
}
