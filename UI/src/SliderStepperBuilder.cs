/*
 * Configures a SliderStepper through chained setters: the constructor creates the slider at once,
 * each setter changes it and returns the builder, and Build returns that same instance. Settings
 * should be applied before the slider loads, since some are read only in OnLoadComplete.
 */
namespace UI
{
    public class SliderStepperBuilder
    {
        private SliderStepper _slider;

        public SliderStepperBuilder(NumericalBinding dataBinding)
        {
            _slider = new SliderStepper(dataBinding);
        }

        public SliderStepperBuilder SetDisplayUnit(UnitBinding displayUnit, bool hideUnitSuffix = false)
        {
            _slider.DisplayUnit = displayUnit;
            _slider.HideUnitSuffix = hideUnitSuffix;
            return this;
        }

        /// <summary>
        /// Compact variant for popup rows: outline only, no progress bar or menu, row height,
        /// increment sliding, commit on focus loss, and no focus return.
        /// </summary>
        public SliderStepperBuilder Simplify()
        {
            _slider.NoProgressBar = true;
            _slider.DisableRightClickMenu = true;
            _slider.NoBackground = true;
            _slider.SliderHeight = _slider.Height = Settings.Instance.General.GridRowHeight;
            _slider.MaintainFocus = true;

            _slider.SlideByIncrements = true;
            _slider.CommitWhenLostFocus = true;

            return this;
        }

        public SliderStepperBuilder SetDecimalPlaces(int decimalPlaces)
        {
            _slider.DecimalPlaces = decimalPlaces;
            return this;
        }

        public SliderStepperBuilder SetHeight(int height)
        {
            _slider.SliderHeight = _slider.Height = height;
            return this;
        }

        public SliderStepperBuilder SetPrecision(int precision)
        {
            _slider.Precision = precision;
            return this;
        }

        public SliderStepper Build()
        {
            return _slider;
        }
    }
}
