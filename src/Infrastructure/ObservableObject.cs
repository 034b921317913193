using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LordaVan.Win.Infrastructure;

/// <summary>
/// Base of the view models: raises PropertyChanged so WPF bindings follow each change.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged, so callers save only real
    /// changes.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
