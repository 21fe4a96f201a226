using System;
using Eto.Drawing;

namespace UI;

/// <summary>
/// Represents a color state that supports change notifications for data binding.
/// </summary>
[Serializable]
public class ColorBinding : BindableBase
{
    private Color _color;

    /// <summary>
    /// Gets or sets the active color. Raises PropertyChanged when set to a new value.
    /// </summary>
    public Color Color
    {
        get => _color;
        // Setting an equal color raises no PropertyChanged.
        set => SetProperty(ref _color, value);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ColorBinding"/> class with default settings.
    /// </summary>
    public ColorBinding()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ColorBinding"/> class with the specified initial color.
    /// </summary>
    public ColorBinding(Color color)
    {
        // No handlers exist yet during construction, so this assignment notifies no one.
        Color = color;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ColorBinding"/> class by copying the state from an existing binding.
    /// </summary>
    public ColorBinding(ColorBinding colorBinding)
    {
        // Only the color value is copied. Subscribers of the source binding are not carried over.
        Color = colorBinding.Color;
    }
}
