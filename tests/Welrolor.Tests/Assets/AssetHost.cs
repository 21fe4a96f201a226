using System;
using System.Diagnostics;
using System.IO;
using Welrolor.Tests.Plugin;
using Xunit;

namespace Welrolor.Tests.Assets
{
    /// <summary>
    /// Runs a script through the host example (example/bin/Debug/net48/Example.exe) in a process
    /// of its own, with the plug-in pointed at a stand-in cloud store and a fresh home folder, so
    /// the asset library's local stores (custom assets, favourites, server cache) start empty.
    /// After the beta cut-off the plug-in refuses to load: then Run asserts that refusal and
    /// returns null, and the tests stop there.
    /// </summary>
    internal static class AssetHost
    {
        /// <summary>The host's standard output for the script.</summary>
        public static string Run(string script, CloudStoreServer cloud, string home)
        {
            string exe = Path.Combine(CloudStoreServer.RepoRoot(), "example", "bin", "Debug", "net48", "Example.exe");
            Assert.True(File.Exists(exe), "the host example is not built: " + exe);
            string scriptFile = Path.Combine(home, "script.txt");
            File.WriteAllText(scriptFile, script);

            var start = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + scriptFile + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["WELROLOR_CLOUD_URL"] = cloud.Url;
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            string output;
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(300000), "the host did not finish");
                output += error.Result;
            }

            return PluginHost.Loaded(output) ? output : null;
        }
    }
}
