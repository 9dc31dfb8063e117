/*
 * Runs a delegate on the WPF application dispatcher and waits for it, calling it directly when
 * already on that thread or when there is no current Application.
 */
namespace PellaVex.Helpers;

/// <summary>Background → UI dispatcher</summary>
public static class UiThread
{
    public static void Invoke(Action action)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess()) action();
        else d.Invoke(action);
    }

    public static T Invoke<T>(Func<T> action)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess()) return action();
        return d.Invoke(action);
    }
}
