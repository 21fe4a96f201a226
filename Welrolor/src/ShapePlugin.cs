using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel.Geometry;
using OsmSharp.API;
using Rhino;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.PlugIns;
using Rhino.UI;
using UI;
namespace Welrolor
{
    public class ShapePlugin : PlugIn
    {
        public static ShapePlugin Instance { get; private set; }

        protected override string LocalPlugInName => "Welrolor";
        public static bool LicenseCheck = false;

        public ShapePlugin()
        {
            try
            {
                // ShapeData and Presets are created before Instance is set, so anything reaching
                // Instance finds them ready.
                Runtime.ShapeData = new ShapeData();
                Runtime.ShapeData.InitiateEvents();

                Runtime.Presets = new Presets();

                Instance = this;
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("[Welrolor Constructor] " + e.ToString());
                // Rethrowing after logging lets the host see the failure rather than run a
                // half-built plug-in.
                throw;
            }


        }

        /// <summary>
        /// Always true, so WriteDocument runs on every save and the shape data is stored with each
        /// document.
        /// </summary>
        protected override bool ShouldCallWriteDocument(FileWriteOptions options)
        {
            return true;
        }

        DateTime GetCurrentDateTimeOnline()
        {
            try
            {
                using (var client = new WebClient())
                {
                    // Download a webpage (you can use any valid HTTP URL)
                    string dummyContent = client.DownloadString("https://www.google.com");

                    // Get the "Date" header from the response headers
                    string dateHeader = client.ResponseHeaders["Date"];

                    if (!string.IsNullOrEmpty(dateHeader))
                    {
                        // The HTTP Date header is an RFC 1123 string in GMT, so Parse gives a time
                        // that ToUniversalTime turns into UTC.
                        DateTime onlineTime = DateTime.Parse(dateHeader);
                        return onlineTime.ToUniversalTime(); // Convert to UTC
                    }
                }
            }
            catch
            {
                // If there is any issue, fail gracefully.
            }
            // DateTime.MinValue is the failure signal; OnLoad treats it as "no online time" and
            // falls back to the local clock.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Called after the plug-in is loaded and the constructor has run. 
        /// This is a good place to perform any actions needed such as setting up 
        /// commands, options, pens... basically whatever is needed when the plug-in loads.</summary>
        /// <remarks>Loading a plug-in via a plug-in manager will occur in the following order:
        /// 1. constructor
        /// 2. OnLoad</remarks>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Beta expiration date: December 31, 2026 (23:59:59 local time)
            DateTime expirationDate = new DateTime(2026, 12, 31, 23, 59, 59);

            // Regardless of online status, check the date:
            DateTime now = GetCurrentDateTimeOnline();

            // With no network answer the check falls back to the machine clock, so the result then
            // depends on the local time setting.
            if (now == DateTime.MinValue)
            {
                now = DateTime.Now;
            }

            // The online time is UTC while expirationDate has an unspecified kind, so the
            // comparison takes the cutoff as UTC whenever the online time is used.
            if (now <= expirationDate)
            {
                LicenseCheck = true;
            }
            else
            {
                LicenseCheck = false;
                errorMessage = "Welrolor beta period has ended. Please email licensing@plugin-vendor.example for licensing options.";
                // Returning here skips all UI and event setup, so the plug-in loads nothing after
                // the cutoff.
                return LoadReturnCode.ErrorShowDialog;
            }

            try
            {
                Interface.InitiateControlsAndEvents();

                UI.StyleSetter.SetWindowStyles();

                // Clean up when the document closes
                RhinoDoc.BeginOpenDocument -= CleanUp;
                // Removing before adding keeps a single subscription if OnLoad runs more than
                // once.
                RhinoDoc.BeginOpenDocument += CleanUp;
                // Templates committed this session go up to the server when a document closes.
                SizableTemplateUpload.Install();
                InitiateShapeData();

                // The same remove-then-add pattern stops the edit-mode handler from firing twice
                // per change.
                Runtime.EditModeOn.PropertyChanged -= EditMode_PropertyChanged;
                Runtime.EditModeOn.PropertyChanged += EditMode_PropertyChanged;

                return base.OnLoad(ref errorMessage);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("[Welrolor OnLoad] " + e.ToString());
                errorMessage = "Welrolor failed to load: " + e.Message;
                return LoadReturnCode.ErrorShowDialog;
            }

        }

        /// <summary>
        /// Resolves a missing assembly only from the plug-in's own folder by short name, ignoring
        /// version and culture, and returns null so other resolvers can try.
        /// </summary>
        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            var pluginDir = Path.GetDirectoryName(typeof(Welrolor.ShapePlugin).Assembly.Location);
            var shortName = new AssemblyName(args.Name).Name;
            var candidate = Path.Combine(pluginDir, shortName + ".dll");

            if (!File.Exists(candidate)) return null;
            return Assembly.LoadFrom(candidate);
        }

        void InitiateShapeData()
        {
            Runtime.ShapeData.InitiateEvents();
        }

        private static void EditMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is cast to BooleanBinding without a check, so this handler must only be
            // attached to a BooleanBinding.
            if ((sender as BooleanBinding).Active)
            {
                // On entry the HUD is built before the mode is enabled; on exit the mode is
                // disabled before the HUD closes, the reverse order.
                Interface.CreateHUDControls();
                Runtime.WelrolorEditMode.Enable();
                Runtime.WelrolorEditMode.MouseMode = MouseMode.Grab;
            }
            else
            {
                Runtime.WelrolorEditMode.Disable();
                Interface.CloseHUDControls();
                Runtime.WelrolorEditMode.MouseMode = MouseMode.Disabled;
            }
        }

        protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
        {
            base.ReadDocument(doc, archive, options);

            // When opening an existing file, or creating a new one, read the shape data from the archive
            // (a file read into a headless document, not the active one, leaves the shape data as it is)
            if ((options.OpenMode || options.NewMode) && doc == RhinoDoc.ActiveDoc)
            {
                // Busy stays true while the old data is swapped for the archive's contents.
                Runtime.Busy = true;

                // Old features are unhooked before ShapeData is replaced, so their events stop
                // firing into data that is being discarded.
                foreach (FeatureBase fb in Runtime.ShapeData.GetAllFeatureBases())
                {
                    fb.UnhookEvents();
                }

                var document = ShapeUIHelpers.GetDocumentUnit();

                // Tolerances are reset on each open or new file, before the archive is read.
                Runtime.Presets.SetTolerance(0.05, 5334.0);

                Runtime.ShapeData = new ShapeData();
                // Read must consume exactly what Write wrote, in the same order, or the archive
                // data that follows is misread.
                Runtime.ShapeData.Read(archive);

                InitiateShapeData();
                Runtime.Busy = false;
            }
        }

        private void CleanUp(object sender, DocumentOpenEventArgs e)
        {
            // A merge keeps the current shape data; only a full open starts fresh and leaves edit
            // mode.
            if (!e.Merge)
            {
                foreach (FeatureBase fb in Runtime.ShapeData.GetAllFeatureBases())
                {
                    fb.UnhookEvents();
                }

                // New shape layer for new model
                Runtime.ShapeData = new ShapeData();
                InitiateShapeData();
                Runtime.EditModeOn.Active = false;
            }
        }

        protected override void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            base.WriteDocument(doc, archive, options);

            Runtime.ShapeData.Write(archive);
        }

        protected override void OnShutdown()
        {
            base.OnShutdown();

            // Unhooking every feature at shutdown detaches their event handlers before the host
            // closes.
            foreach (FeatureBase fb in Runtime.ShapeData.GetAllFeatureBases())
            {
                fb.UnhookEvents();
            }
        }

        //Creates a quick & dirty resource usage timer
        public static class ResourceMonitor
        {
            private static Eto.Forms.UITimer _t;

            [DllImport("user32.dll")]
            private static extern uint GetGuiResources(IntPtr hProcess, uint uiFlags);
            public static void Start()
            {
                // Start runs only once; later calls return while the first timer keeps running.
                if (_t != null) return;
                // The process handle is captured once and reused by every timer tick.
                var h = System.Diagnostics.Process.GetCurrentProcess().Handle;
                // UITimer.Interval is in seconds, so one line is logged every 2 seconds.
                _t = new Eto.Forms.UITimer { Interval = 2 };
                // GetGuiResources flag 0 counts GDI objects and 1 counts USER objects; managed
                // memory is divided by 1048576 to give whole MB.
                _t.Elapsed += (s, e) => Rhino.RhinoApp.WriteLine(
                    $"[Res] GDI={GetGuiResources(h, 0)} USER={GetGuiResources(h, 1)} " +
                    $"managed={System.GC.GetTotalMemory(false) / 1048576}MB");
                _t.Start();
            }
        }
    }
}
