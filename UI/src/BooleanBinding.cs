using System;

namespace UI;

/// <summary>
/// Provides a bindable boolean state with optional freeze control.
/// </summary>
[Serializable]
public class BooleanBinding : BindableBase
{
    private bool _active;

    /// <summary>
    /// Gets or sets the current component state.
    /// </summary>
    public bool Active
    {
        get => _active;
        set
        {
            // While frozen, any assignment is silently ignored and raises no notification.
            if (Frozen)
                return;
            SetProperty(ref _active, value);
        }
    }

    /// <summary>
    /// Indicates whether property updates are disabled.
    /// </summary>
    internal bool Frozen = false;

    /// <summary>
    /// Initializes a new instance of the <see cref="BooleanBinding"/> class.
    /// </summary>
    public BooleanBinding()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BooleanBinding"/> class from existing binding.
    /// </summary>
    public BooleanBinding(BooleanBinding booleanBinding)
    {
        // Only the state is copied. The new binding starts unfrozen and has no subscribers.
        Active = booleanBinding.Active;
    }

    /// <summary>
    /// Prevents further changes to the binding.
    /// </summary>
    public void Freeze()
    {
        Frozen = true;
    }

    /// <summary>
    /// Allows further changes to the binding.
    /// </summary>
    public void Unfreeze()
    {
        Frozen = false;
    }
}
