using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace UI;

/// <summary>
/// Parent class for other bindable base classes.
/// </summary>
public abstract class BindableBase : INotifyPropertyChanged
{
    /// <summary>
    /// Suppress the PropertyChanged event from triggering.
    /// </summary>
    public bool _suppressPropertyChanged;

    /// <summary>
    /// Event raised when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Sets the specified property field and raises the <see cref="PropertyChanged"/> event.
    /// </summary>
    /// <typeparam name="T">Value type of the property to be changed.</typeparam>
    /// <param name="field">Value of the property to be changed.</param>
    /// <param name="value">Value of the property to be changed.</param>
    /// <param name="propertyName">Name of the property expected to be changed.</param>
    protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        // Equals is used so that setting the same value again raises no event. Note that this path
        // ignores _suppressPropertyChanged.
        if (!Equals(field, value))
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Invokes the <see cref="PropertyChanged"/> event with the specified property name.
    /// </summary>
    /// <param name="propertyName">Name of the property to raise the <see cref="PropertyChanged"/> event with.</param>
    public void InvokePropertyChange(string propertyName)
    {
        // While the flag is set, only notifications sent through this method are dropped;
        // SetProperty still raises its events.
        if (_suppressPropertyChanged)
            return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
