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

        public WheelStandIn(string options = "") : this(Path.Combine(RepoFolder, "stubs", "wheel.py") + " " + options, true)
        {
        }

        private WheelStandIn(string arguments, bool redirect)
        {
            _process = Process.Start(new ProcessStartInfo("python3", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirect
            });
            Port = _process.StandardOutput.ReadLine();
        }

        public string Port { get; private set; }

        /// <summary>
        /// A pseudo-terminal that nobody answers.
        /// </summary>
        public static WheelStandIn Silent()
        {
            return new WheelStandIn("-c \"import os, pty, time; m, s = pty.openpty(); print(os.ttyname(s), flush=True); time.sleep(300)\"", true);
        }

        public static string RepoFolder
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "stubs", "wheel.py")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
