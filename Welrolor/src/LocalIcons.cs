/*
 * Builds a set of square icons from SVG resources and keeps them in public properties. Every icon
 * except Sweep and Array gets a HUD color, and those two get a panel color. The constructor hands
 * UpdateHUDColor to the UI.Icons object it receives, then renders the HUD set in white and the
 * panel set in black. Each UpdateHUDColor call renders the HUD set again in the new color and
 * swaps the new Icon objects into the properties, leaving Sweep and Array as they were. References
 * taken earlier still point at the old objects, so the nested IconServer hands out delegates that
 * read the current property through Runtime.Presets.LocalIcons each time they are invoked.
 */
using System;
using Eto.Drawing;

namespace Welrolor
{
    /// <summary>
    /// Holds one Icon per property, and each property has a public setter, so outside code can
    /// replace an icon. The next InitializeHUDIcons run overwrites any HUD-set property it assigns,
    /// discarding such a replacement.
    /// </summary>
    public class LocalIcons
    {
        /// <summary>
        /// Each of these properties that an Initialize method assigns gets a new Icon object on
        /// every call. Code that kept the earlier reference keeps the earlier rendering and its
        /// color.
        /// </summary>
        public Icon AddTerrain { get; set; }
        public Icon Terrain { get; set; }
        public Icon Path { get; set; }
        public Icon AddPath { get; set; }
        public Icon Widget { get; set; }
        public Icon Close { get; set; }
        public Icon ConvertExistingCurve { get; set; }
        public Icon Boundary { get; set; }
        public Icon BrushScatter { get; set; }
        public Icon ClearAll { get; set; }
        public Icon CurvePoints { get; set; }
        public Icon Dot { get; set; }
        public Icon Email { get; set; }
        public Icon Feature { get; set; }
        public Icon Grip { get; set; }
        public Icon Hole { get; set; }
        public Icon CleanTerrain { get; set; }
        public Icon HUDAddPoint { get; set; }
        public Icon HUDAddBasin { get; set; }
        public Icon HUDAddHill { get; set; }
        public Icon HUDAddPad { get; set; }
        public Icon HUDAddPath { get; set; }
        public Icon HUDAddRamp { get; set; }
        public Icon HUDAddStairs { get; set; }
        public Icon HUDAddTerrain { get; set; }
        public Icon HUDAddTerrainFromPoints { get; set; }
        public Icon HUDAddTerrainFromTiff { get; set; }
        public Icon HUDBridge { get; set; }
        public Icon HUDBuilding { get; set; }
        public Icon HUDCustom { get; set; }
        public Icon HUDElevation { get; set; }
        public Icon HUDExtend { get; set; }
        public Icon HUDFix { get; set; }
        public Icon HUDOffset { get; set; }
        public Icon HUDPatch { get; set; }
        public Icon HUDSizable { get; set; }
        public Icon HUDScatter { get; set; }
        public Icon HUDSculpt { get; set; }
        public Icon HUDSculptFlatten { get; set; }
        public Icon HUDSculptSmooth { get; set; }
        public Icon HUDSetSlope { get; set; }
        public Icon HUDLockSlope { get; set; }
        public Icon HUDSimplifySlope { get; set; }
        public Icon HUDShape { get; set; }
        public Icon HUDSketch { get; set; }
        public Icon HUDSlope { get; set; }
        public Icon Location { get; set; }
        public Icon Menu { get; set; }
        public Icon Mesh { get; set; }
        public Icon North { get; set; }
        public Icon Options { get; set; }
        public Icon Points { get; set; }
        public Icon Remesh { get; set; }
        public Icon Replace { get; set; }
        public Icon Sculpt { get; set; }
        public Icon SelectAll { get; set; }
        public Icon Smooth { get; set; }
        public Icon Spreadsheet { get; set; }
        public Icon Tools { get; set; }
        public Icon Unit { get; set; }
        /// <summary>
        /// Sweep and Array make up the panel set: only InitializePanelIcons assigns them, so a HUD
        /// color change never touches them.
        /// </summary>
        public Icon Sweep { get; set; }
        public Icon Array { get; set; }
        public Icon JoinTypeMiter { get; set; }
        public Icon JoinTypeRound { get; set; }
        public Icon EndTypeButt { get; set; }
        public Icon EndTypeRound { get; set; }

        /// <summary>
        /// Width and height passed to every CreateSVGIcon call, so each icon is rendered as a 36 by
        /// 36 square. Changing it resizes both sets, including the icons rebuilt on each HUD color
        /// change.
        /// </summary>
        private const int DEFAULT_SIZE = 36;

        /// <summary>
        /// Starting HUD tint, with all four channels at 255, which is opaque white in any channel
        /// order. Only the constructor reads it, and UpdateHUDColor does not store its argument
        /// here, so after a color change this field still holds the starting value.
        /// </summary>
        private Color _hUDIconColor = Color.FromArgb(255, 255, 255, 255);
        /// <summary>
        /// Panel tint in Eto's red, green, blue, alpha argument order: zero in each color channel
        /// with full alpha, so opaque black. It is read once, in the constructor.
        /// </summary>
        private Color _panelIconColor = Color.FromArgb(0, 0, 0, 255);


        /// <summary>
        /// Registers first and then runs both render passes, so once the constructor returns, every
        /// property the two Initialize methods assign holds a rendered icon. The icons argument is
        /// dereferenced on the first line, so a null argument throws NullReferenceException before
        /// any icon is built.
        /// </summary>
        public LocalIcons(UI.Icons icons)
        {
            // Passes UpdateHUDColor as a method group, so the delegate is bound to this instance.
            // Any call made through it recolors this object's properties and not those of another
            // LocalIcons.
            icons.RegisterExternalIcon(UpdateHUDColor);
            InitializeHUDIcons(_hUDIconColor);
            InitializePanelIcons(_panelIconColor);

        }

        /// <summary>
        /// Rebuilds the HUD set in newColor through InitializeHUDIcons, and the Color converts
        /// implicitly to a non-null Color?. For example, passing opaque red replaces Path, Terrain,
        /// Menu, Close and the HUD entries with red renderings while Sweep and Array stay black.
        /// The color is not kept, so nothing in this class records the current HUD color.
        /// </summary>
        public void UpdateHUDColor(Color newColor)
        {
            InitializeHUDIcons(newColor);
        }

        /// <summary>
        /// Assigns a newly created icon to each property of the HUD set, one CreateSVGIcon call
        /// apiece at DEFAULT_SIZE square, all in the given color. No caller in this class passes
        /// null. The assignments run in order, so if one call throws, the properties already
        /// assigned hold the new color while the later ones keep their previous icons.
        /// </summary>
        private void InitializeHUDIcons(Color? color)
        {
            // Save needed icons as resx files on the app rollout. Then access those files as embedded objects and turn the svg file into then an icon. 
            Path = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Path, DEFAULT_SIZE, DEFAULT_SIZE, color);
            // Entries without the HUD prefix, such as Terrain, Boundary, Location and Widget, are
            // rendered here too, so they also follow UpdateHUDColor.
            Terrain = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Terrain, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Boundary = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Boundary, DEFAULT_SIZE, DEFAULT_SIZE, color);
            BrushScatter = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Brush_Scatter, DEFAULT_SIZE, DEFAULT_SIZE, color);
            ClearAll = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_ClearAll, DEFAULT_SIZE, DEFAULT_SIZE, color);
            CurvePoints = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_CurvePoints, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Dot = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Dot, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Email = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Email, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Feature = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Feature, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Hole = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Hole, DEFAULT_SIZE, DEFAULT_SIZE, color);
            CleanTerrain = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_CleanTerrain, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDAddBasin = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_AddBasin, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDAddPoint = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Add_Point, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDAddHill = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_AddHill, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDAddPad = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_AddPad, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDAddPath = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_AddPath, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDAddRamp = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_AddRamp, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDAddStairs = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_AddStairs, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDAddTerrain = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_AddTerrain, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDAddTerrainFromPoints = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_AddTerrainFromPoints, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDAddTerrainFromTiff = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_AddTerrainFromTiff, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDBridge = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Bridge, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDBuilding = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Building, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDCustom = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Custom, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDElevation = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Elevation, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDExtend = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Extend, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDFix = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Fix, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDOffset = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Offset, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDPatch = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Patch, DEFAULT_SIZE, DEFAULT_SIZE, color);
            // HUDSizable is built from the Icons_HUD_Railing resource, so the image it shows is
            // whatever that resource holds.
            HUDSizable = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Railing, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDScatter = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Scatter, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDSculpt = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Sculpt, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDSculptFlatten = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Sculpt_Flatten, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDSculptSmooth = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Sculpt_Smooth, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDSetSlope = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_SetSlope, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDShape = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Shape, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDSketch = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Sketch, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDSlope = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_HUD_Slope, DEFAULT_SIZE, DEFAULT_SIZE, color);
            // HUDLockSlope and HUDSimplifySlope read resources whose names lack the HUD_ part, but
            // they belong to this set and follow HUD color changes.
            HUDLockSlope = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_LockSlope, DEFAULT_SIZE, DEFAULT_SIZE, color);
            HUDSimplifySlope = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_SimplifySlope, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Location = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Location, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Menu = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Menu, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Mesh = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Mesh, DEFAULT_SIZE, DEFAULT_SIZE, color);
            North = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_North, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Options = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Options, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Points = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Points, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Remesh = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Remesh, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Replace = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Replace, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Sculpt = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Sculpt, DEFAULT_SIZE, DEFAULT_SIZE, color);
            SelectAll = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_SelectAll, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Smooth = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Smooth, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Spreadsheet = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Spreadsheet, DEFAULT_SIZE, DEFAULT_SIZE, color);
            // The end-type and join-type icons are also rendered in the HUD color, unlike Sweep
            // and Array. JoinTypeRound reads the Icons_JoinTypeRounded resource.
            EndTypeButt = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_EndTypeButt, DEFAULT_SIZE, DEFAULT_SIZE, color);
            EndTypeRound = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_EndTypeRound, DEFAULT_SIZE, DEFAULT_SIZE, color);
            JoinTypeRound = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_JoinTypeRounded, DEFAULT_SIZE, DEFAULT_SIZE, color);
            JoinTypeMiter = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_JoinTypeMiter, DEFAULT_SIZE, DEFAULT_SIZE, color);
            AddPath = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_AddPath, DEFAULT_SIZE, DEFAULT_SIZE, color);
            AddTerrain = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_AddTerrain, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Close = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Close, DEFAULT_SIZE, DEFAULT_SIZE, color);
            ConvertExistingCurve = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_ConvertExistingCurve, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Widget = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Widget, DEFAULT_SIZE, DEFAULT_SIZE, color);
        }

        /// <summary>
        /// Renders the panel set, which is only Sweep and Array, at the same size. The constructor
        /// is its only caller in this class, so these two keep the panel color for the life of the
        /// object unless outside code assigns the properties.
        /// </summary>
        private void InitializePanelIcons(Color? color)
        {
            Sweep = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Sweep, DEFAULT_SIZE, DEFAULT_SIZE, color);
            Array = UI.SVG.CreateSVGIcon(Properties.Resources.Icons_Array, DEFAULT_SIZE, DEFAULT_SIZE, color);
        }

        /// <summary>
        /// Static accessors that return delegates instead of icons. Each read of a property here
        /// creates a new lambda, and that lambda captures no icon. It looks up
        /// Runtime.Presets.LocalIcons and the named property only when it is invoked. A caller that
        /// stores the delegate and invokes it after UpdateHUDColor therefore gets the recolored
        /// icon, while a stored Icon would stay old. If Runtime.Presets.LocalIcons is null when the
        /// lambda runs, it throws NullReferenceException. Reading the property itself resolves
        /// nothing.
        /// </summary>
        public static class IconServer
        {
            /// <summary>
            /// Sweep and Array come from the panel set, so these two delegates keep returning the
            /// panel-colored icons across HUD color changes.
            /// </summary>
            public static Func<Icon> GetSweepIcon =>
                () => Runtime.Presets.LocalIcons.Sweep;
            public static Func<Icon> GetArrayIcon =>
                () => Runtime.Presets.LocalIcons.Array;
            /// <summary>
            /// From here on the delegates return HUD-set icons. Two invocations on either side of a
            /// color change return different Icon objects.
            /// </summary>
            public static Func<Icon> GetHUDAddPointIcon =>
                () => Runtime.Presets.LocalIcons.HUDAddPoint;
            public static Func<Icon> GetHUDAddBasinIcon =>
                () => Runtime.Presets.LocalIcons.HUDAddBasin;
            public static Func<Icon> GetHUDAddHillIcon =>
                () => Runtime.Presets.LocalIcons.HUDAddHill;
            public static Func<Icon> GetHUDAddPadIcon =>
                () => Runtime.Presets.LocalIcons.HUDAddPad;
            public static Func<Icon> GetHUDAddPathIcon =>
                () => Runtime.Presets.LocalIcons.HUDAddPath;
            public static Func<Icon> GetHUDAddRampIcon =>
                () => Runtime.Presets.LocalIcons.HUDAddRamp;
            public static Func<Icon> GetHUDAddStairsIcon =>
                () => Runtime.Presets.LocalIcons.HUDAddStairs;
            public static Func<Icon> GetHUDAddTerrainIcon =>
                () => Runtime.Presets.LocalIcons.HUDAddTerrain;
            public static Func<Icon> GetHUDAddTerrainFromPointsIcon =>
                () => Runtime.Presets.LocalIcons.HUDAddTerrainFromPoints;
            public static Func<Icon> GetHUDAddTerrainFromTiffIcon =>
                () => Runtime.Presets.LocalIcons.HUDAddTerrainFromTiff;
            public static Func<Icon> GetHUDBridgeIcon =>
                () => Runtime.Presets.LocalIcons.HUDBridge;
            public static Func<Icon> GetHUDBuildingIcon =>
                () => Runtime.Presets.LocalIcons.HUDBuilding;
            public static Func<Icon> GetHUDCustomIcon =>
                () => Runtime.Presets.LocalIcons.HUDCustom;
            public static Func<Icon> GetHUDElevationIcon =>
                () => Runtime.Presets.LocalIcons.HUDElevation;
            public static Func<Icon> GetHUDExtendIcon =>
                () => Runtime.Presets.LocalIcons.HUDExtend;
            public static Func<Icon> GetHUDFixIcon =>
                () => Runtime.Presets.LocalIcons.HUDFix;
            public static Func<Icon> GetHUDOffsetIcon =>
                () => Runtime.Presets.LocalIcons.HUDOffset;
            public static Func<Icon> GetHUDPatchIcon =>
                () => Runtime.Presets.LocalIcons.HUDPatch;
            /// <summary>
            /// Returns the HUDSizable property, which holds the rendering of the Railing resource.
            /// </summary>
            public static Func<Icon> GetHUDSizableIcon =>
                () => Runtime.Presets.LocalIcons.HUDSizable;
            public static Func<Icon> GetHUDScatterIcon =>
                () => Runtime.Presets.LocalIcons.HUDScatter;
            public static Func<Icon> GetHUDSculptIcon =>
                () => Runtime.Presets.LocalIcons.HUDSculpt;
            public static Func<Icon> GetHUDSculptFlattenIcon =>
                () => Runtime.Presets.LocalIcons.HUDSculptFlatten;
            public static Func<Icon> GetHUDSculptSmoothIcon =>
                () => Runtime.Presets.LocalIcons.HUDSculptSmooth;
            public static Func<Icon> GetHUDSetSlopeIcon =>
                () => Runtime.Presets.LocalIcons.HUDSetSlope;
            public static Func<Icon> GetHUDShapeIcon =>
                () => Runtime.Presets.LocalIcons.HUDShape;
            public static Func<Icon> GetHUDSketchIcon =>
                () => Runtime.Presets.LocalIcons.HUDSketch;
            public static Func<Icon> GetHUDSlopeIcon =>
                () => Runtime.Presets.LocalIcons.HUDSlope;
            public static Func<Icon> GetHUDLockSlopeIcon =>
                () => Runtime.Presets.LocalIcons.HUDLockSlope;
            public static Func<Icon> GetHUDSimplifySlopeIcon =>
                () => Runtime.Presets.LocalIcons.HUDSimplifySlope;
            /// <summary>
            /// The accessors from here on leave the Icon suffix off their names but work the same
            /// way, each reading the current property when invoked.
            /// </summary>
            public static Func<Icon> GetJoinTypeMiter =>
                () => Runtime.Presets.LocalIcons.JoinTypeMiter;
            public static Func<Icon> GetJoinTypeRound =>
                () => Runtime.Presets.LocalIcons.JoinTypeRound;
            public static Func<Icon> GetEndTypeRound =>
                () => Runtime.Presets.LocalIcons.EndTypeRound;
            public static Func<Icon> GetEndTypeButt =>
                () => Runtime.Presets.LocalIcons.EndTypeButt;
            public static Func<Icon> GetAddPath =>
                () => Runtime.Presets.LocalIcons.AddPath;
            public static Func<Icon> GetAddTerrain =>
                () => Runtime.Presets.LocalIcons.AddTerrain;
            public static Func<Icon> GetTerrain =>
                () => Runtime.Presets.LocalIcons.Terrain;
            public static Func<Icon> GetClose =>
                () => Runtime.Presets.LocalIcons.Close;
            public static Func<Icon> GetCleanTerrain =>
                () => Runtime.Presets.LocalIcons.CleanTerrain;
            public static Func<Icon> GetConvertExistingCurve =>
                () => Runtime.Presets.LocalIcons.ConvertExistingCurve;
            /// <summary>
            /// To add an icon, declare a property and assign it in one of the two Initialize
            /// methods; that choice decides whether it follows HUD color changes. Add an accessor
            /// here if callers need the lookup made at invocation time.
            /// </summary>
            public static Func<Icon> GetWidget =>
                () => Runtime.Presets.LocalIcons.Widget;

        }
    }
}
