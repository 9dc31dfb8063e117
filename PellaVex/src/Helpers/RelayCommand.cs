using System.Windows.Input;
using PellaVex.Services;

namespace PellaVex.Helpers;

/// <summary>
/// ICommand over an action or an async function. A failing async command is reported, not
/// rethrown, so it never reaches the dispatcher's crash handler.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action? _execute;
    private readonly Func<Task>? _executeAsync;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public RelayCommand(Func<Task> executeAsync, Func<bool>? canExecute = null)
    {
        _executeAsync = executeAsync;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        if (_execute != null)
            _execute();
        else
            _ = RunAsync(_executeAsync!);
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    internal static async Task RunAsync(Func<Task> executeAsync)
    {
        try
        {
            await executeAsync();
        }
        catch (Exception ex)
        {
            ErrorReporter.Post("[Command] " + ex);
        }
    }
}

/// <summary>
/// ICommand with a typed parameter; a parameter of another type arrives as default.
/// </summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Convert(parameter)) ?? true;

    public void Execute(object? parameter) => _execute(Convert(parameter));

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    private static T? Convert(object? parameter) => parameter is T t ? t : default;
}
