using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USB.FilterWheel.Controller.Tests
{
    /// <summary>
    /// Runs stubs/wheel.py (or another python3 script) and reads the port it serves from its first line.
    /// </summary>
    internal sealed class WheelStandIn : IDisposable
    {
        private readonly Process _process;

        private WheelStandIn(string arguments)
        {
            _process = Process.Start(new ProcessStartInfo("python3", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the script prints its first line. If the process exits first, ReadLine
            // returns null and Port is null.
            Port = _process.StandardOutput.ReadLine();
        }

        public string Port { get; private set; }

        /// <summary>
        /// The stand-in wheel, with wheel.py's options.
        /// </summary>
        public static WheelStandIn Start(string options = "")
        {
            return new WheelStandIn(Path.Combine(RepoFolder, "stubs", "wheel.py") + " " + options);
        }

        /// <summary>
        /// A pseudo-terminal that nobody answers.
        /// </summary>
        public static WheelStandIn Silent()
        {
            return new WheelStandIn("-c \"import os, pty, time; m, s = pty.openpty(); print(os.ttyname(s), flush=True); time.sleep(300)\"");
        }

        public static string RepoFolder
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Walks up parent folders from the test binaries until one contains
                // stubs/wheel.py.
                while (!File.Exists(Path.Combine(dir.FullName, "stubs", "wheel.py")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            // Kill does not wait for the process to end, so this wait makes sure it has fully
            // exited before Dispose returns.
            _process.WaitForExit();
        }
    }
}
