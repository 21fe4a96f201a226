/*
 * Holds the plugin's adjustable settings as UI bindings with defaults and limits, covering feature
 * baking, brush, sketch and slope tools. The constructor creates the colors and icon set, then
 * builds the bindings, then converts the tolerances into document units. Two bindings carry change
 * handlers. Toggling slope simplification resets each feature's text box and redraws the active
 * document's views. Toggling the Alt widget copies its state into the shared event settings.
 */
using System.ComponentModel;

namespace Welrolor
{
    public class Presets
    {
        public Colors Colors { get; set; }
        public LocalIcons LocalIcons { get; set; }

        #region Features
        public UI.NumericalBinding DetectionRadius { get; set; }
        public BakeType BakeType { get; set; }
        public UI.BooleanBinding BakeWithMesh { get; set; }
        /// <summary>
        /// These inline defaults exist before the constructor body runs. DetectionRadius and
        /// BakeWithMesh have no initializer and are assigned in InitiateBindings.
        /// </summary>
        public UI.BooleanBinding BakeWithOriginalTopography { get; set; } = new UI.BooleanBinding() { Active = false };
        public UI.BooleanBinding BakeWithCurves { get; set; } = new UI.BooleanBinding() { Active = true };
        public UI.BooleanBinding SizablePreviewOn = new UI.BooleanBinding() { Active = true };
        public UI.NumericalBinding DefaultLabelSize = new UI.NumericalBinding() { CurrentValue = 0.8, Unit = UI.Unit.Meter };
        public UI.BooleanBinding BakeIncludeCurve { get; set; } = new UI.BooleanBinding() { Active = true };
        public UI.BooleanBinding BakeIncludeSizable { get; set; } = new UI.BooleanBinding() { Active = true };

        /// <summary>
        /// Both fields hold values in document units. SetTolerance, called from the constructor,
        /// overwrites these starting numbers.
        /// </summary>
        internal double _polylineMinEdge = .05;
        internal double _arcTolerance = 5334;

        internal double _patchBaseCellSize = 2;

        public double ExtrusionDistance = 1000;
        #endregion Features

        #region Slope
        public UI.UnitBinding SlopeUnit { get; set; } = new UI.UnitBinding() { Unit = UI.Unit.Degree };
        #endregion

        #region Label

        public string ContourLabelFont = "Inter";
        #endregion

        #region Brush
        public UI.NumericalBinding BrushSize;
        public UI.NumericalBinding BrushFalloff;
        public UI.NumericalBinding BrushStrength;
        #endregion

        #region Slope
        public UI.NumericalBinding Damping;
        public UI.NumericalBinding Intensity;
        public UI.NumericalBinding RotationJitter;
        public UI.NumericalBinding ScalingJitter;
        public UI.BooleanBinding Is3d;
        public UI.BooleanBinding IsSlopeLocked;
        public UI.BooleanBinding IsSimplifySlope;
        public UI.BooleanBinding IsAltWidgetEnabled;
        #endregion

        public Presets()
        {
            Colors = new Colors();
            LocalIcons = new LocalIcons(UI.Settings.Instance.Icons);
            // Bindings are built before SetTolerance runs, and SetTolerance reads
            // Runtime.DocumentUnit.
            InitiateBindings();
            SetTolerance();
        }

        #region Initialization
        /// <summary>
        /// This method is public, so it can run again. Each call replaces the bindings it creates
        /// with fresh instances at their defaults and attaches the handlers to the new objects.
        /// Anything that kept a reference to an earlier binding still holds the old object.
        /// </summary>
        public void InitiateBindings()
        {
            // Features
            DetectionRadius = new UI.NumericalBinding { NonNegative = true, CurrentValue = 10 };
            BakeWithMesh = new UI.BooleanBinding { Active = false };

            // Brush
            BrushSize = new UI.NumericalBinding
            {
                MaxValue = 50,
                MinValue = .1,
                Name = ShapeStrings.Brush_Size,
                Unit = UI.Unit.Meter,
                NonNegative = true,
                CurrentValue = 1.333,
            };
            // Falloff is a fraction. Both the Min/Max pair and the MinAllowed/MaxAllowed pair are
            // 0 to 1, and the default is 0.6.
            BrushFalloff = new UI.NumericalBinding
            {
                MinValue = 0,
                MaxValue = 1,
                Name = ShapeStrings.Brush_Falloff,
                MinAllowedValue = 0,
                MaxAllowedValue = 1,
                CurrentValue = 0.6,
            };
            // Strength can be negative, ranging from -10 to 10. No unit and no allowed-value
            // limits are set.
            BrushStrength = new UI.NumericalBinding
            {
                MaxValue = 10,
                MinValue = -10,
                Name = ShapeStrings.Brush_Strength,
                CurrentValue = 1.333,
            };

            // Sketch
            Is3d = new UI.BooleanBinding { Active = true };
            IsSlopeLocked = new UI.BooleanBinding { Active = false };

            IsSimplifySlope = new UI.BooleanBinding { Active = true };
            // The handler is attached after Active is initialized, so setting the default does not
            // trigger the reset.
            IsSimplifySlope.PropertyChanged += IsSimplifySlope_PropertyChanged;

            IsAltWidgetEnabled = new UI.BooleanBinding { Active = true };
            IsAltWidgetEnabled.PropertyChanged += IsWidgetEnabled_PropertyChanged;

            Damping = new UI.NumericalBinding
            {
                MinAllowedValue = 0,
                MaxValue = 100,
                MinValue = 0,
                Name = ShapeStrings.Damping,

                Unit = UI.Unit.Degree,
                CurrentValue = 50,
            };
            // Intensity steps in whole units from 1 to 10 and starts at 3.
            Intensity = new UI.NumericalBinding
            {
                MinAllowedValue = 1,
                MaxValue = 10,
                MinValue = 1,
                Increment = 1,
                Name = ShapeStrings.Damping,

                Unit = UI.Unit.Degree,
                CurrentValue = 3,
            };
            RotationJitter = new UI.NumericalBinding
            {
                MinAllowedValue = 0,
                MaxValue = 100,
                MinValue = 0,
                Name = ShapeStrings.Damping,

                Unit = UI.Unit.Degree,
                CurrentValue = 50,
            };
            ScalingJitter = new UI.NumericalBinding
            {
                MinAllowedValue = 0,
                MaxValue = 100,
                MinValue = 0,
                Name = ShapeStrings.Damping,

                Unit = UI.Unit.Degree,
                CurrentValue = 50,
            };
        }
        private void IsWidgetEnabled_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The handler copies the current state instead of flipping it, so the shared setting
            // always matches this binding.
            UI.Settings.Instance.Events.HandleAlt = IsAltWidgetEnabled.Active;
        }

        #endregion Initialization

        /// <summary>
        /// Both arguments are in meters and are converted into the document's unit, with the
        /// results written into the two internal fields. For example, in a document measured in
        /// millimeters, the 0.05 m default edge becomes 50.
        /// </summary>
        public void SetTolerance(
            double minEdgeValueInMeter = .05,
            double arcTolerance = 5334
            )
        {
            // Busy is raised for both conversions and lowered after them.
            Runtime.Busy = true;
            UI.Units.ConvertUnit(minEdgeValueInMeter, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out _polylineMinEdge);
            UI.Units.ConvertUnit(arcTolerance, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out _arcTolerance);
            Runtime.Busy = false;
        }

        private void IsSimplifySlope_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each feature's text box is reset inside the loop. The views are redrawn once, after
            // the loop, so the change appears in a single pass.
            foreach (var item in Runtime.ShapeData.GetAllFeatureBases())
            {
                item.ResetTextBox();
            }
            Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
        }

    }
}
