/*
 * Runs two Python helper servers as child processes on local ports, reads each port from the
 * server's first output line, and points the plug-in's three address settings at them. The "Site
 * import" collection shares one instance of this setup across its test classes and runs them
 * without parallelism, as the settings are process-wide environment variables. Dispose clears the
 * settings and ends both processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace Welrolor.Tests.Site
{
    [CollectionDefinition("Site import", DisableParallelization = true)]
    public class SiteImportCollection : ICollectionFixture<SiteServers> { }

    /// <summary>
    /// Starts the stand-in OSM and terrain tile servers (stubs/SiteServers) on free ports of
    /// 127.0.0.1, points the plug-in at them through its address settings, and stops them at the
    /// end.
    /// </summary>
    public sealed class SiteServers : IDisposable
    {
        private readonly Process _osm;
        private readonly Process _tiles;

        public SiteServers()
        {
            // CallerFilePath fixes this source file's path at compile time, so the scripts are
            // found three folders up from it, not from the build output.
            string dir = Path.GetFullPath(Path.Combine(Here(), "..", "..", "..", "stubs", "SiteServers"));
            _osm = Start(Path.Combine(dir, "osm_server.py"), out int osmPort);
            _tiles = Start(Path.Combine(dir, "terrain_tiles.py"), out int tilePort);
            Environment.SetEnvironmentVariable("WELROLOR_OVERPASS_URL", "http://127.0.0.1:" + osmPort + "/api/interpreter");
            Environment.SetEnvironmentVariable("WELROLOR_OSM_API_URL", "http://127.0.0.1:" + osmPort);
            Environment.SetEnvironmentVariable("WELROLOR_TERRAIN_TILES_URL", "http://127.0.0.1:" + tilePort);
        }

        private static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path);

        private static Process Start(string script, out int port)
        {
            // Port 0 is passed so the server takes a free one. Output is redirected only to read
            // the port line, and ReadLine waits until that line is printed.
            var process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = false
            });
            // The server prints its port first.
            port = int.Parse(process.StandardOutput.ReadLine().Trim());
            return process;
        }

        public void Dispose()
        {
            // Clearing the process-wide settings keeps them from outliving the collection.
            Environment.SetEnvironmentVariable("WELROLOR_OVERPASS_URL", null);
            Environment.SetEnvironmentVariable("WELROLOR_OSM_API_URL", null);
            Environment.SetEnvironmentVariable("WELROLOR_TERRAIN_TILES_URL", null);
            foreach (var process in new[] { _osm, _tiles })
            {
                // Processes that have already exited are not killed again. The wait is capped at 5
                // seconds before the handle is released.
                if (!process.HasExited) process.Kill();
                process.WaitForExit(5000);
                process.Dispose();
            }
        }
    }
}
