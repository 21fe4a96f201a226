using System;
using System.IO;
using System.Linq;
using Rhino.PlugIns;
using Rhino.Runtime;
using Xunit;

// The plug-in, Rhino's stand-in and the console are one per process: tests that run the host in
// this process must not run at the same time, whichever collection they are in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welrolor.Tests.Plugin
{
    /// <summary>
    /// Tests that run the plug-in in the host share it, one at a time: the plug-in keeps its state
    /// in statics, as in Rhino.
    /// </summary>
    [CollectionDefinition(PluginHost.Collection, DisableParallelization = true)]
    public class PluginHostCollection { }

    /// <summary>
    /// The plug-in started the way the host example starts it: Eto on the headless platform, then
    /// Welrolor loaded by the host through ShapePlugin.OnLoad, whose beta check runs with the real
    /// clock. Loaded once per test run; scripts of command-line words then run on it.
    /// </summary>
    public static class PluginHost
    {
        public const string Collection = "Plug-in host";

        /// <summary>The end of the beta, as written in ShapePlugin.OnLoad.</summary>
        public static readonly DateTime BetaCutoff = new DateTime(2026, 12, 31, 23, 59, 59);

        static readonly object gate = new object();
        static bool started;
        static LoadReturnCode loadCode;
        static string loadMessage;
        static string loadOutput;
        static string blankDocument;

        /// <summary>What the host answered when it loaded the plug-in.</summary>
        public static LoadReturnCode LoadCode { get { Start(); return loadCode; } }

        public static string LoadMessage { get { Start(); return loadMessage; } }

        /// <summary>What the command line printed while the plug-in loaded.</summary>
        public static string LoadOutput { get { Start(); return loadOutput; } }

        /// <summary>
        /// Whether the beta has ended: the one place the tests read the clock against the
        /// cut-off.
        /// </summary>
        public static bool BetaEnded { get { return DateTime.Now > BetaCutoff; } }

        /// <summary>
        /// The one switch between the jobs and the beta's end: before the cut-off the plug-in
        /// must have loaded, and the job's test runs; after it, the plug-in must have refused to
        /// load, and that refusal is what is asserted instead.
        /// </summary>
        public static void Job(Action test)
        {
            if (!Loaded())
                return;
            try { test(); }
            // Other tests of this process find the document as the load left it.
            finally { Run(FreshDocument); }
        }

        /// <summary>
        /// The switch for tests that go on themselves: true when the plug-in loaded and the job
        /// is to run; after the cut-off the refusal is asserted and the answer is false.
        /// </summary>
        public static bool Loaded()
        {
            Start();
            if (BetaEnded)
            {
                Assert.NotEqual(LoadReturnCode.Success, loadCode);
                Assert.Contains("beta period has ended", loadMessage);
                Assert.False(ShapePlugin.LicenseCheck);
                return false;
            }
            Assert.True(loadCode == LoadReturnCode.Success, "The plug-in did not load: " + loadMessage);
            return true;
        }

        /// <summary>
        /// The same switch for a host run in another process (the host example), read from its
        /// output: true when the plug-in loaded there; after the cut-off the refusal is asserted
        /// and the answer is false.
        /// </summary>
        public static bool Loaded(string hostOutput)
        {
            if (BetaEnded)
            {
                Assert.Contains("The plug-in did not load", hostOutput);
                Assert.Contains("beta period has ended", hostOutput);
                return false;
            }
            Assert.Contains("ShapePlugin loaded", hostOutput);
            return true;
        }

        /// <summary>
        /// Script words that open the document saved right after the plug-in loaded: no objects,
        /// Welrolor closed and its model fresh.
        /// </summary>
        public static string FreshDocument { get { Start(); return "_-Open \"" + blankDocument + "\""; } }

        /// <summary>Runs command-line words on the active document; returns what was printed.</summary>
        public static string Run(string script)
        {
            Start();
            return Capture(() => HostPlugIns.RunScript(script));
        }

        /// <summary>A file of the test's own in a fresh folder of the temp directory.</summary>
        public static string TempFile(string name, string text = null)
        {
            var dir = Path.Combine(Path.GetTempPath(), "welrolor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            if (text != null)
                File.WriteAllText(path, text);
            return path;
        }

        static void Start()
        {
            lock (gate)
            {
                if (started)
                    return;
                started = true;
                // The plug-in keeps its stores (custom assets, sizable templates) in the user's
                // config folder, read at use: the tests get a fresh one of their own.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetDirectoryName(TempFile("config")));
                if (Eto.Platform.Instance == null)
                {
                    var platform = new Rhino.UI.HeadlessPlatform();
                    Eto.Platform.Initialize(platform);
                    if (Eto.Forms.Application.Instance == null)
                        new Eto.Forms.Application(platform).Attach();
                }
                loadOutput = Capture(() => loadCode = HostPlugIns.Load(typeof(ShapePlugin).Assembly, out loadMessage));
                blankDocument = TempFile("blank.3dm");
                Capture(() =>
                {
                    // Other tests in this process may have used the document before: the blank
                    // one is saved with no objects, Welrolor closed and a new model.
                    if (Runtime.EditModeOn.Active)
                        HostPlugIns.RunScript("Welrolor_Close");
                    var doc = Rhino.RhinoDoc.ActiveDoc;
                    foreach (var obj in doc.Objects.ToList())
                        doc.Objects.Delete(obj, true, true);
                    if (loadCode == LoadReturnCode.Success)
                        Runtime.ShapeData = new ShapeData();
                    HostPlugIns.RunScript("_-Save \"" + blankDocument + "\"");
                });
            }
        }

        static string Capture(Action action)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(previous); }
            return output.ToString();
        }
    }
}
