using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Rhino;
using Welrolor.Tests.Plugin;
using Xunit;

namespace Welrolor.Tests.Stairs
{
    [CollectionDefinition("Stair host", DisableParallelization = true)]
    public class StairHostCollection { }

    /// <summary>
    /// Runs host scripts in the test process on the shared plug-in host (PluginHost: the plug-in
    /// loaded once, through its own OnLoad); every script starts on a freshly opened empty
    /// document (opening is what sets the plug-in's document unit and starts its shape data
    /// afresh). After the beta cut-off the plug-in refuses to load; then Run asserts that refusal
    /// (PluginHost decides) and returns null, and the tests stop there.
    /// </summary>
    internal static class StairHost
    {
        /// <summary>
        /// Welrolor_AddStair carries its options from one run to the next, so every test sets
        /// them: the command's own first values.
        /// </summary>
        public const string Options = "Riser=0.15 Run=0.35 Width=1.8 SmartLanding=On";

        public static string Data(string name, [CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "data", name);
        }

        /// <summary>
        /// The script's command-line output, or null when the plug-in (past its beta) refused to
        /// load.
        /// </summary>
        public static string Run(string script)
        {
            return Run(PluginHost.FreshDocument + " ", script);
        }

        /// <summary>Runs more of a script on the document as it is (a null start).</summary>
        public static string Run(string start, string script)
        {
            if (!PluginHost.Loaded())
                return null;
            return PluginHost.Run((start ?? "") + script);
        }

        /// <summary>The stairs of the document, built.</summary>
        public static List<Stair> Stairs()
        {
            List<Stair> stairs = Runtime.ShapeData.GetAllFeatureBases().OfType<Stair>().ToList();
            foreach (Stair stair in stairs)
                stair.EnsureBuilt();
            return stairs;
        }

        /// <summary>The one stair of the document.</summary>
        public static Stair Single()
        {
            return Assert.Single(Stairs());
        }

        /// <summary>
        /// Opens the stair's property panel as selecting it in edit mode does (the switch the
        /// HUD's tabs make, from Prepare to Edit, is made directly).
        /// </summary>
        public static void OpenPanel(Stair stair)
        {
            Run(null, "Welrolor_OpenWelrolorPanel");
            Interface.SwitchDisplayPanel(DisplayMode.Prepare);
            Interface.SwitchDisplayPanel(DisplayMode.Edit);
            Interface.CreateOrUpdatePropertyPanel(stair).Wait();
            Assert.Same(stair, Interface.PropertiesPanel?.Tag);
        }

        /// <summary>
        /// Clicks the property panel's button showing a text, without the idle moment a script
        /// word brings (a command the button starts then takes the words that follow) and not
        /// the HUD's tab of the same text ("Bake"); a button holds its label directly or in a
        /// layout of its own. The label is read from the button and its click action run, as a
        /// click runs it.
        /// </summary>
        public static void Press(string text)
        {
            global::UI.CustomButton button = FindButton(Interface.PropertiesPanel, text, new HashSet<object>());
            Assert.True(button != null, "no panel button " + text);
            button.Clicked(button);
            // Panel rebuilds are queued on the UI loop.
            Eto.Forms.Application.Instance.RunIteration();
        }

        private static global::UI.CustomButton FindButton(Eto.Forms.Control control, string text, HashSet<object> seen)
        {
            if (control == null || !seen.Add(control))
                return null;
            if (control is global::UI.CustomButton button &&
                typeof(global::UI.CustomButton).GetField("_control", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(button) is Eto.Forms.Control shown &&
                Labels(shown).Any(l => l.Text == text))
                return button;
            foreach (Eto.Forms.Control child in Children(control))
            {
                global::UI.CustomButton found = FindButton(child, text, seen);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static IEnumerable<global::UI.Label> Labels(Eto.Forms.Control control)
        {
            if (control is global::UI.Label label)
                yield return label;
            foreach (Eto.Forms.Control child in Children(control))
                foreach (global::UI.Label inner in Labels(child))
                    yield return inner;
        }

        internal static IEnumerable<Eto.Forms.Control> Children(Eto.Forms.Control control)
        {
            if (control is Eto.Forms.Panel panel && panel.Content != null)
                yield return panel.Content;
            if (control is Eto.Forms.DynamicLayout dynamic && dynamic.Content == null)
                dynamic.Create();
            if (control is Eto.Forms.Container container)
                foreach (Eto.Forms.Control child in container.Controls)
                    yield return child;
        }
    }

    /// <summary>The stair's build, read through its internal members.</summary>
    internal sealed class Schedule
    {
        private readonly object _schedule;

        public Schedule(Stair stair)
        {
            _schedule = Member(stair, "CurrentSchedule");
            Assert.NotNull(_schedule);
        }

        public object Raw => _schedule;
        public bool IsValid => (bool)Member(_schedule, "IsValid");
        public string Message => (string)Member(_schedule, "Message");
        public int RiserCount => (int)Member(_schedule, "RiserCount");
        public double MinRiser => (double)Member(_schedule, "MinRiser");
        public double MaxRiser => (double)Member(_schedule, "MaxRiser");
        public double MinGoing => (double)Member(_schedule, "MinGoing");
        public double MaxGoing => (double)Member(_schedule, "MaxGoing");
        public int LandingCount => (int)Member(_schedule, "LandingCount");
        public int FlightCount => (int)Member(_schedule, "FlightCount");
        public int MaxRisersInAFlight => (int)Member(_schedule, "MaxRisersInAFlight");
        public double MinLandingLength => (double)Member(_schedule, "MinLandingLength");
        public double StartZ => (double)Member(_schedule, "StartZ");
        public double EndZ => (double)Member(_schedule, "EndZ");
        public double RequiredLength => (double)Member(_schedule, "RequiredLength");
        public bool FollowsCurve => (bool)Member(_schedule, "FollowsCurve");

        /// <summary>Each element: start, end, level, and whether it is a landing.</summary>
        public List<(double Start, double End, double Z, bool IsLanding)> Elements
        {
            get
            {
                var list = new List<(double, double, double, bool)>();
                foreach (object e in (System.Collections.IList)Member(_schedule, "Elements"))
                    list.Add(((double)Member(e, "Start"), (double)Member(e, "End"), (double)Member(e, "Z"), (bool)Member(e, "IsLanding")));
                return list;
            }
        }

        /// <summary>The checks of a building code (StairCodes.Evaluate): label and result.</summary>
        public Dictionary<string, StairCheckResult> Check(string codeKey)
        {
            MethodInfo evaluate = typeof(StairCodes).GetMethod("Evaluate", BindingFlags.NonPublic | BindingFlags.Static);
            var items = (IEnumerable<StairCheckItem>)evaluate.Invoke(null, new[] { StairCodes.Get(codeKey), _schedule });
            return items.ToDictionary(i => i.Label, i => i.Result);
        }

        internal static object Member(object o, string name)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo field = o.GetType().GetField(name, flags);
            if (field != null)
                return field.GetValue(o);
            PropertyInfo property = o.GetType().GetProperty(name, flags);
            Assert.True(property != null, o.GetType().Name + " has no " + name);
            return property.GetValue(o);
        }
    }
}
