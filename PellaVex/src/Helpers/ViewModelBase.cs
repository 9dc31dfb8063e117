/*
 * View-model base where SetProperty assigns a value and raises PropertyChanged with the calling
 * property's name only when the new value differs by Equals, and returns whether it changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PellaVex.Helpers;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        RaisePropertyChanged(propertyName);
        return true;
    }
}
