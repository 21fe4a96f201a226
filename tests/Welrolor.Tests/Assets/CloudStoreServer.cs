using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Welrolor.Tests.Assets
{
    /// <summary>
    /// The stand-in cloud asset store (stubs/CloudStore/cloudstore.py) on a free port of
    /// 127.0.0.1, keeping its bucket in a fresh temporary folder seeded with its three assets;
    /// stopped and its folder removed on Dispose. Url is the base address for WELROLOR_CLOUD_URL.
    /// </summary>
    internal sealed class CloudStoreServer : IDisposable
    {
        private readonly Process _process;
        private bool _stopped;

        public string Root { get; }
        public string Url { get; }

        public CloudStoreServer()
        {
            Root = TempFolder("welrolor-cloud-");
            string script = Path.Combine(RepoRoot(), "stubs", "CloudStore", "cloudstore.py");
            _process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port 0 --root \"" + Root + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The server prints its port, then its base address.
            _process.StandardOutput.ReadLine();
            Url = _process.StandardOutput.ReadLine().Trim();
        }

        /// <summary>The bucket's file of an object, e.g. "library/assets/ID/asset.json".</summary>
        public string File(string objectName) => Path.Combine(Root, objectName.Replace('/', Path.DirectorySeparatorChar));

        public void Dispose()
        {
            if (_stopped) return;
            _stopped = true;
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit(5000);
            _process.Dispose();
            try { Directory.Delete(Root, true); } catch { }
        }

        public static string TempFolder(string prefix)
        {
            string path = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string RepoRoot([CallerFilePath] string here = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", ".."));
        }
    }
}
