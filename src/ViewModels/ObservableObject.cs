using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Fenster.ViewModels;

/// <summary>
/// Provides reusable property change notifications for WPF data binding.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the <see cref="PropertyChanged"/> event for the specified property.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // CallerMemberName fills in the calling property's name when none is passed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
