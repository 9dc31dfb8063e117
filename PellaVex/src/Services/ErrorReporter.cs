using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.Services;

/// <summary>
/// JS <c>sendErrorToServer</c> / <c>POST /Errors</c> 의 WPF 구현체.
/// AppLog 를 일관된 단일 진입점으로 유지하면서, 터미널 B/C 가 PosW 에게 GetError 로 전송받아 기록할 수 있게 한다(JS init() 의 post_message "OrderError").
/// </summary>
public static class ErrorReporter
{
    /// <summary>
    /// Sent as p_sender so the server can tell which terminal reported the error.
    /// </summary>
    public const string Sender = "PosW";
    private const int MaxLength = 2000;

    private static RestApiService? _api;
    private static SessionService? _session;

    public static void Init(RestApiService api, SessionService session)
    {
        _api = api;
        _session = session;
    }

    /// <summary>오류 본문을 AppLog + Rest <c>POST /Errors</c> 로 보낸다. 로그인/지점 미설정이면 원격 전송은 생략하고 로컬 로그만 남긴다.</summary>
    public static void Post(string message)
    {
        // Logged locally first, so the message survives even when the remote post is skipped or
        // fails.
        AppLog.Warn(message);

        Branch? branch = _session?.CurrentBranch;
        if (_api == null || branch == null || branch.Sn <= 0)
        {
            return;
        }

        // Only the remote copy is truncated; a 2500-char message is sent as its first 2000 chars
        // while AppLog keeps all of it.
        string text = message.Length > MaxLength ? message[..MaxLength] : message;
        // Fire-and-forget: the caller never waits on the network, and SendAsync swallows its own
        // failures.
        _ = SendAsync(_api, branch.Sn, text, branch.AccessToken);
    }

    private static async Task SendAsync(RestApiService api, int branchSn, string text, string token)
    {
        try
        {
            var form = new[]
            {
                new KeyValuePair<string, string>("p_branch_sn", branchSn.ToString()),
                new KeyValuePair<string, string>("p_error", text),
                new KeyValuePair<string, string>("p_sender", Sender),
            };

            await api.PostFormAsync("/Errors", form, token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Must not call Post here, or a failing /Errors endpoint would report itself in a
            // loop.
            AppLog.Error("[ErrorReporter] " + ex.Message);
        }
    }
}
