using System;

namespace UI
{
    /// <summary>
    /// Holds a single Unit value and raises a change notification whenever it is assigned.
    /// </summary>
    [Serializable]
    public class UnitBinding : BindableBase
    {
        /// <summary>
        /// If this binding has units and this property is true, it will display those units in the ui.
        /// </summary>
        private Unit _unit;
        public Unit Unit
        {
            get => _unit;
            set => SetProperty(ref _unit, value);
        }

        #region Constructors
        public UnitBinding() { }
        #endregion
    }
}
