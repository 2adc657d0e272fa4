/*
 * Takes a port name and any 0-based slot numbers from the command line, and opens the wheel
 * through settings named "Example" that point at that port. It prints the hardware, firmware and
 * slot count, then moves to each slot in turn and prints the position read back with the time the
 * move took.
 */
using System;
using USB.FilterWheel.Controller;

namespace Example
{
    /// <summary>
    /// Opens the wheel on the given port and moves it to each slot given (0-based).
    /// Usage: Example.exe PORT [SLOT ...]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Example.exe PORT [SLOT ...]");
                // Exit code 2 means the port argument is missing; 0 is returned once every move is
                // done.
                return 2;
            }

            var settings = new WheelSettings("Example");
            settings.DefaultPort = args[0];
            using (var wheel = new WheelController(settings))
            {
                Console.WriteLine("Hardware: {0}", wheel.Hardware);
                Console.WriteLine("Firmware: {0}", wheel.Firmware);
                Console.WriteLine("Slots: {0}", wheel.Slots);
                for (int i = 1; i < args.Length; i++)
                {
                    // Text that is not an integer makes Int32.Parse throw and ends the run.
                    int slot = Int32.Parse(args[i]);
                    TimeSpan taken = wheel.GotoPosition(slot);
                    Console.WriteLine("Moved to slot {0} in {1:0.000}s", wheel.GetPosition(), taken.TotalSeconds);
                }
            }
            return 0;
        }
    }
}
