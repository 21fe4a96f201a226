/*
 * Prepares the Eto WPF WebView2 handler to host browser content inside Rhino. Unless the handler
 * already holds an environment, it checks for the native loader beside the plugin assembly, loads
 * it, and confirms that a WebView2 runtime is installed. It then registers a factory that builds
 * the environment with a per-user data folder. Each failed step writes a message to the Rhino
 * command line and returns, leaving the handler unchanged.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Eto.Wpf.Forms.Controls;
using Microsoft.Web.WebView2.Core;
using Rhino;

namespace Welrolor
{
    public static class WebView2Setup
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        public static void Initialize()
        {
            // An existing environment means setup is already done, so nothing is repeated.
            if (WebView2Handler.CoreWebView2Environment != null)
                return;

            string folder = Path.GetDirectoryName(typeof(WebView2Setup).Assembly.Location);
            string loader = Path.Combine(folder, "WebView2Loader.dll");
            if (!File.Exists(loader))
            {
                RhinoApp.WriteLine("Welrolor: WebView2Loader.dll missing from plugin folder.");
                return;
            }

            // Load the native loader explicitly from the plugin folder (it is not a managed assembly).
            IntPtr loaded = LoadLibrary(loader);
            if (loaded == IntPtr.Zero)
            {
                RhinoApp.WriteLine("Welrolor: could not load WebView2Loader.dll (error {0}).", Marshal.GetLastWin32Error());
                return;
            }

            // Needs Microsoft Edge WebView2 Runtime (an OS dependency, not part of Welrolor).
            string runtimeVersion = null;
            // The null arguments query the installed runtime. Exceptions are swallowed so that a
            // missing runtime falls through to the empty-version check below.
            try { runtimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
            catch { }
            if (string.IsNullOrEmpty(runtimeVersion))
            {
                RhinoApp.WriteLine("Welrolor: Microsoft Edge WebView2 Runtime not found. Install it from https://developer.microsoft.com/microsoft-edge/webview2/ and restart Rhino, or the map window will not display.");
                return;
            }
            RhinoApp.WriteLine("Welrolor: WebView2 runtime {0}", runtimeVersion);

            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welrolor", "WebView2");
            // This does nothing if the folder already exists.
            Directory.CreateDirectory(userDataFolder);

            // Only a factory is stored here. The environment is created later, when the handler
            // invokes it, so any CreateAsync failure surfaces then.
            WebView2Handler.GetCoreWebView2Environment = () =>
                CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
        }

    }
}
