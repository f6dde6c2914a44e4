using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DataDownloader.Utilities;

/// <summary>
/// Base for the view models and the catalogue entries the views bind to: raises
/// <see cref="PropertyChanged"/> when a property takes a new value. It has no public properties of
/// its own, so a catalogue entry serialises as its own members only.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores <paramref name="value"/> and raises <see cref="PropertyChanged"/>, but only when it
    /// differs from what <paramref name="field"/> holds.
    /// </summary>
    /// <returns>True when the value changed.</returns>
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

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
