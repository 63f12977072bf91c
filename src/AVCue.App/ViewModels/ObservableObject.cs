/*
 * Base for view models that raise PropertyChanged; SetProperty assigns a backing field and
 * notifies only when the value differs under the type's default equality comparer.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AVCue.App.ViewModels;

/// <summary>Small MVVM property-change base.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false and raises nothing when equal, e.g. setting 5 over 5.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
