using System.Globalization;

namespace PellaVex.Services;

/// <summary>
/// Setup 진입 차단 게이트. 영수증 프린터 설정(포트, Code Page, 컷, 드로어…)을 잘못 건드리면
/// 매장 결제가 즉시 멈추므로, Setup 버튼 클릭 시 날짜 기반 숫자 비밀번호를 요구해
/// 캐셔의 "실수"를 차단한다.
/// 비밀번호 = 로컬 날짜 MMdd + "77". 매일 바뀌어 직원이 암기·공유해 재사용할 일이 없다.
/// 1/1 -> "010177", 12/7 -> "120777"
/// UI/디바이스 의존 없는 순수 함수로만 구현.
/// </summary>
public static class SetupGate
{
    /// <summary>now 날짜의 비밀번호 문자열. 테스트 가능하도록 날짜를 주입받는다.</summary>
    public static string Password(DateTime now) =>
        now.ToString("MMdd", CultureInfo.InvariantCulture) + "77";

    /// <summary>입력값이 로컬 날짜 비밀번호와 일치하는지. 앞뒤 공백은 허용, 그 외는 정확히 일치.</summary>
    public static bool Matches(string? input, DateTime? now = null) =>
        string.Equals((input ?? "").Trim(), Password(now ?? DateTime.Now), StringComparison.Ordinal);
}
