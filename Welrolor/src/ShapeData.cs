using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Welrolor
{
    /// <summary>
    /// The Welrolor model of one document: its terrains, the terrain layers with their features,
    /// the railing presets, and the display and site settings. Runtime.ShapeData holds the model
    /// of the active document; the plug-in stores it with the document through Write and Read.
    /// </summary>
    public class ShapeData
    {
        /// <summary>
        /// Elements of the object collections are stored with their type name, since the
        /// collections are declared over object. Members an object's constructor already made
        /// (a path's rib line group, the bindings) are filled in place, not made anew. An object
        /// met twice is stored once and referred to, so back references (a feature's layer, a
        /// rib line group's path) come back as the same object.
        /// </summary>
        private static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects
        };

        #region Model
        /// <summary>
        /// Only index 0 is used as the terrain by the tools.
        /// </summary>
        public ObservableCollection<object> Terrain { get; set; } = new ObservableCollection<object>();

        /// <summary>
        /// Layers are listed top-down: the base layer is the last entry and new layers are
        /// inserted at index 0.
        /// </summary>
        public ObservableCollection<object> LayersCollection { get; set; } = new ObservableCollection<object>();

        public ObservableCollection<object> RailingPresetsCollection { get; set; } = new ObservableCollection<object>();
        #endregion

        #region Display
        /// <summary>
        /// Label text height; 0 hides the slope and elevation labels.
        /// </summary>
        public UI.NumericalBinding FontSize { get; set; } = new UI.NumericalBinding
        {
            Name = ShapeStrings.FontSize,
            Unit = UI.Unit.Meter,
            NonNegative = true,
            MinValue = 0,
            MaxValue = 3,
            CurrentValue = 0.8,
        };

        public UI.NumericalBinding DecimalPlaces { get; set; } = new UI.NumericalBinding
        {
            Name = ShapeStrings.Decimal_Place,
            NonNegative = true,
            MinAllowedValue = 0,
            MaxAllowedValue = 6,
            MinValue = 0,
            MaxValue = 4,
            Increment = 1,
            CurrentValue = 1,
        };

        /// <summary>
        /// Mesh density of the terrain, from 1 to 10.
        /// </summary>
        public UI.NumericalBinding Fidelity { get; set; } = new UI.NumericalBinding
        {
            Name = ShapeStrings.Precision,
            MinAllowedValue = 1,
            MaxAllowedValue = 10,
            MinValue = 1,
            MaxValue = 10,
            Increment = 1,
            CurrentValue = 5,
        };

        /// <summary>
        /// Slope given to new shape curves.
        /// </summary>
        public UI.NumericalBinding DefaultSlope { get; set; } = new UI.NumericalBinding
        {
            Name = ShapeStrings.Default_Slope,
            Unit = UI.Unit.Degree,
            MinValue = 0,
            MaxValue = 45,
            CurrentValue = 5,
        };
        #endregion

        #region Site
        public UI.NumericalBinding Latitude { get; set; } = new UI.NumericalBinding
        {
            Unit = UI.Unit.Degree,
            MinAllowedValue = -90,
            MaxAllowedValue = 90,
            MinValue = -90,
            MaxValue = 90,
            CurrentValue = 0,
        };

        public UI.NumericalBinding Longitude { get; set; } = new UI.NumericalBinding
        {
            Unit = UI.Unit.Degree,
            MinAllowedValue = -180,
            MaxAllowedValue = 180,
            MinValue = -180,
            MaxValue = 180,
            CurrentValue = 0,
        };

        /// <summary>
        /// Name of the site; the HUD shows it on the import button.
        /// </summary>
        public UI.StringBinding Location { get; set; } = new UI.StringBinding(ShapeStrings.Set_Location);

        /// <summary>
        /// Slot 0 is the light direction of the shaders; RhinoCommonHelpers.UpdateSunDirection
        /// follows the document's sun. It is not stored, so it starts straight down.
        /// </summary>
        [JsonIgnore]
        public OpenGL.Vec4[] SunDirection = { new OpenGL.Vec4(0.0f, 0.0f, -1.0f, 1.0f) };
        #endregion

        #region Bake layers
        /// <summary>
        /// Layers of the document, so they are not stored here; Railing finds or creates them
        /// again from their default paths.
        /// </summary>
        [JsonIgnore] public Layer SweepLayer { get; set; }
        [JsonIgnore] public Layer ArrayLayer { get; set; }
        #endregion

        /// <summary>
        /// A new model holds the base layer, active, and nothing else.
        /// </summary>
        public ShapeData()
        {
            // Busy keeps the new layer's activation from reaching the model still in
            // Runtime.ShapeData while this one is built.
            var busy = Runtime.Busy;
            Runtime.Busy = true;
            LayersCollection.Add(new TerrainLayer()
            {
                Name = new UI.StringBinding() { Text = "Layer 0" },
                Active = new UI.BooleanBinding { Active = true }
            });
            Runtime.Busy = busy;
        }

        #region Queries
        /// <summary>
        /// The features of every layer, as a new list, so callers may change the layers while
        /// going through it.
        /// </summary>
        public List<FeatureBase> GetAllFeatureBases()
        {
            return LayersCollection.OfType<TerrainLayer>()
                .SelectMany(x => x.FeatureCollection.OfType<FeatureBase>())
                .ToList();
        }

        /// <summary>
        /// Returns the active layer, or the base layer when none is active. The index is the
        /// layer's position in the calculation, counted from the base layer up (the base layer is
        /// 0), as Terrain.GetTopographyMesh and CommitTerrain take it.
        /// </summary>
        public TerrainLayer GetActiveLayer(out int index)
        {
            var layers = LayersCollection.OfType<TerrainLayer>().ToList();
            var layer = layers.FirstOrDefault(x => x.Active.Active) ?? layers.LastOrDefault();
            index = layer == null ? -1 : LayersCollection.Count - LayersCollection.IndexOf(layer) - 1;
            return layer;
        }

        /// <summary>
        /// The site's offset from UTC in hours, taken from the longitude (15 degrees an hour), as
        /// the sun's local time.
        /// </summary>
        public UI.NumericalBinding GetUtcOffset()
        {
            return new UI.NumericalBinding
            {
                Unit = UI.Unit.Hours,
                MinValue = -12,
                MaxValue = 14,
                CurrentValue = Math.Round(Longitude.CurrentValue / 15.0),
            };
        }
        #endregion

        #region Selection
        /// <summary>
        /// Clears the selection of the model's objects, by kind: terrains, features and labels.
        /// The selected object's caller leaves its own kind out.
        /// </summary>
        public static void DeselectBindingCollection(bool terrains, bool features, bool labels)
        {
            var data = Runtime.ShapeData;
            if (data == null)
                return;

            if (terrains)
            {
                foreach (var terrain in data.Terrain.OfType<ObjectBase>())
                    terrain.Selected.Active = false;
            }

            if (features)
            {
                foreach (var feature in data.GetAllFeatureBases())
                    feature.Selected.Active = false;
            }

            // Labels are drawn by their features and kept in no collection of the model, so
            // there is no label selection to clear here.
        }
        #endregion

        #region Events
        /// <summary>
        /// Hooks the model's own settings. Each handler is removed before it is added, so calling
        /// this again (the constructor's caller and OnLoad both do) never subscribes twice.
        /// </summary>
        public void InitiateEvents()
        {
            FontSize.PropertyChanged -= DisplaySetting_PropertyChanged;
            FontSize.PropertyChanged += DisplaySetting_PropertyChanged;
            DecimalPlaces.PropertyChanged -= DisplaySetting_PropertyChanged;
            DecimalPlaces.PropertyChanged += DisplaySetting_PropertyChanged;
        }

        /// <summary>
        /// Labels are drawn from these values, so a change only needs a redraw.
        /// </summary>
        private void DisplaySetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
        #endregion

        #region Archive
        /// <summary>
        /// Writes the model as one JSON string. Read takes exactly this string back.
        /// </summary>
        public void Write(BinaryArchiveWriter archive)
        {
            archive.WriteString(JsonConvert.SerializeObject(this, Formatting.None, _serializerSettings));
        }

        /// <summary>
        /// Reads the string Write wrote, in place of the model's own collections (the stored
        /// layers replace the new model's base layer), then lets each object find its document
        /// objects again (Deserialize) and hook its events, as the default constructors used by
        /// the reader do not.
        /// </summary>
        public void Read(BinaryArchiveReader archive)
        {
            string json = archive.ReadString();
            if (string.IsNullOrEmpty(json))
                return;

            Terrain.Clear();
            LayersCollection.Clear();
            RailingPresetsCollection.Clear();
            JsonConvert.PopulateObject(json, this, _serializerSettings);

            var objects = Terrain.OfType<ObjectBase>()
                .Concat(LayersCollection.OfType<ObjectBase>())
                .Concat(GetAllFeatureBases())
                .Concat(RailingPresetsCollection.OfType<ObjectBase>())
                .ToList();

            foreach (var objectBase in objects)
            {
                objectBase.Deserialize();
                objectBase.InitiateEventsAndBoundaries();
            }
        }
        #endregion
    }
}
