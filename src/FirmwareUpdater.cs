/*
 * Loads an Intel HEX firmware image, waits for a filter wheel's bootloader on a serial port and
 * streams the image to it one byte per prompt, raising OnProgress with status text throughout. The
 * constructor parses the hex file, and Execute then runs the work on a worker thread: open the
 * port, wait for the bootloader's start character, upload, reopen at the normal baud rate and wait
 * for the wheel to report in. Static helpers find firmware files on disk by reading the key:value
 * header lines that sit among the hex records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace USB.FilterWheel.Controller
{
    internal class FirmwareUpdater
    {
        /// <summary>
        /// Path to the Intel HEX image, parsed once in the constructor.
        /// </summary>
        private readonly string _hexFilePath;
        private readonly string _comPort;
        /// <summary>
        /// Version of the firmware being installed; after upload, versions below 2.0.0 get an extra
        /// "R5" command.
        /// </summary>
        private readonly FirmwareVersion _fwVersion;
        /// <summary>
        /// Recreated on each open attempt and again after upload; ThreadProc's finally block closes
        /// whichever instance is current.
        /// </summary>
        private SerialPort _port;
        /// <summary>
        /// Stays false unless SendFirmware returns true.
        /// </summary>
        private bool _result;
        /// <summary>
        /// The padded flash image built by HexParser; null if parsing failed.
        /// </summary>
        private byte[] _firmware;
        private readonly bool _hexOK;

        /// <summary>
        /// Raised on the worker thread, so handlers that touch UI controls must marshal to the UI
        /// thread themselves.
        /// </summary>
        public event EventHandler<ProgressEventArgs> OnProgress;

        public FirmwareUpdater(string hexFilePath, string comPort, string fwVersion)
        {
            _hexFilePath = hexFilePath;
            _comPort = comPort;
            _fwVersion = new FirmwareVersion(fwVersion);
            // The file is parsed here rather than in Execute; a failure only sets _hexOK, and
            // ThreadProc then returns without opening a port.
            _hexOK = ReadHexFile();
        }

        public bool Execute()
        {
            // The upload blocks on serial I/O, so it runs on its own thread while this method
            // pumps the message loop every 10 ms, keeping the window responsive, and returns only
            // when the thread has finished.
            var thread = new Thread(ThreadProc);
            thread.Start();
            while (thread.IsAlive)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }

            return _result;
        }

        /// <summary>
        /// Each step reports its own failure through SendProgress and returns early, leaving
        /// _result false; a port error outside the upload's own handling is reported the same way.
        /// The finally block closes the port on every path.
        /// </summary>
        public void ThreadProc()
        {
            try
            {
                if (!_hexOK)
                    return;

                if (!SetupPort())
                    return;

                if (!WaitForStartChar())
                    return;

                // Reached only after a 'g' has been seen, meaning the bootloader is listening and
                // the port is in upload mode.
                SendProgress(0, "Bootloader Detected");
                _result = SendFirmware();
            }
            catch (Exception ex)
            {
                SendProgress(0, "Update of firmware failed (try again!) : " + ex.Message);
            }
            finally
            {
                if (_port != null && _port.IsOpen)
                {
                    _port.Close();
                }
            }
        }


        private bool SendFirmware()
        {
            
            
            // Sent outside the try below, so a write failure here is caught and reported by
            // ThreadProc instead.
            _port.Write("r"); // send my key!


            try
            {
                // ReadChar throws a TimeoutException if no prompt arrives within 500 ms; the catch
                // below turns it into a failure message.
                _port.ReadTimeout = 500;

                for (int i = 0; i < _firmware.Length; i++)
                {
                    // The bootloader asks for each byte in turn, 'y' for even offsets and 'x' for
                    // odd ones; any other character aborts the upload.
                    char c = (i % 2 == 0 ? 'y' : 'x');
                    var res = (char)_port.ReadChar();
                    if (c != res)
                    {
                        throw new IOException(string.Format("Wrong prompt data received from wheel - got '{0}', expected '{1}'", res, c));
                    }
                    _port.Write(_firmware, i, 1);

                    // Progress is reported every 64 bytes, starting with byte 0; for a 1024-byte
                    // image, i = 512 gives 512 * 100 / 1024 = 50%.
                    if (i % 64 == 0)
                    {
                        SendProgress(i * 100 / _firmware.Length, "Writing firmware.");
                    }
                }

                _port.Close();
                // After upload the wheel reboots into normal firmware, which talks at 9600 baud
                // rather than the bootloader's 115200.
                _port = new SerialPort(_comPort, 9600, Parity.None, 8);
                _port.Open();

                var bld = new StringBuilder();
                // Polls up to 101 times, 200 ms apart (about 20 s), collecting all text received
                // and waiting for "P1" from the rebooted wheel; the method returns true whether or
                // not "P1" is ever seen.
                for (int i = 0; i <= 100; i++)
                {
                    SendProgress(i, "Firmware update compelete, Wheel rebooting...");
                    bld.Append(_port.ReadExisting());
                    if (bld.ToString().Contains("P1"))
                    {
                        if (_fwVersion < new FirmwareVersion("2.0.0"))
                        {
                            _port.WriteLine("R5");
                        }

                        SendProgress(100, "All done...");
                        break;
                    }
                    Thread.Sleep(200);
                }

                return true;
            }
            catch (Exception ex)
            {
                SendProgress(0, "Update of firmware failed (try again!) : " + ex.Message);
                return false;
            }
        }

        private bool ReadHexFile()
        {
            // Any parse error, including a missing file or bad checksum, is reported and turns
            // into a false result.
            var hexParser = new HexParser(_hexFilePath);
            try
            {
                _firmware = hexParser.Execute();
                SendProgress(0, "Firmware loaded.");
            }
            catch (Exception e)
            {
                SendProgress(0, "Firmware could not be loaded : " + e.Message);
                return false;
            }
            return true;
        }

        private bool WaitForStartChar()
        {
            // Up to 50 polls, 500 ms apart, about 25 s in all; ReadExisting drains the buffer, so
            // the 'g' must be the last character received within one poll.
            for (int i = 0; i < 50; i++)
            {
                var res = _port.ReadExisting();
                if (res.EndsWith("g"))
                {
                    return true;
                }
                // Appends 0 to 3 dots, cycling with each poll.
                SendProgress(0, "Waiting for Wheel bootloader." + new string('.', i % 4));
                Thread.Sleep(500);
            }
            SendProgress(0, "Bootloader not detected. Check for correct port and connect the wheel when prompted.");
            return false;
        }

        private bool SetupPort()
        {
            // Retries for about 25 s, which gives the user time to connect the wheel so its port
            // appears.
            for (int i = 0; i < 50; i++)
            {
                if (OpenPort())
                {
                    return true;
                }
                Thread.Sleep(500);
            }
            SendProgress(0, _comPort + " could not be opened.");
            return false;
        }

        private bool OpenPort()
        {
            // Opens at 115200 baud, the bootloader's rate; each attempt builds a new SerialPort.
            _port = new SerialPort(_comPort, 115200, Parity.None, 8);
            if (_port == null)
            {
                return false;
            }
            try
            {
                _port.Open();
                return true;
            }
            catch (Exception e)
            {
                SendProgress(0, "Waiting for COM port : " + e.Message);
                return false;
            }
        }

        public class ProgressEventArgs : EventArgs
        {
            /// <summary>
            /// Human-readable text for the current step.
            /// </summary>
            public string Status;
            /// <summary>
            /// 0 to 100.
            /// </summary>
            public int ProgressPercent;
        }

        private void SendProgress(int progress, string status)
        {
            // Does nothing while there are no subscribers.
            if (OnProgress != null)
            {
                OnProgress(this, new ProgressEventArgs { ProgressPercent = progress, Status = status });
            }
        }

        public static Tuple<List<string>, FirmwareVersion> ExtractTargetFromFirmware(string firmwarefile)
        {
            // Record lines start with ':' and are dropped; the other non-empty lines holding a ':'
            // are read as key:value pairs split at the first colon, with keys lowercased and
            // values kept untrimmed; e.g. "Target: A, B" gives target list ["A", "B"]. Duplicate
            // keys make ToDictionary throw, and a missing target gives a list holding one empty
            // string.
            var lines = File.ReadAllLines(firmwarefile);
            var filterlines = lines.Where(x => !string.IsNullOrEmpty(x) && !x.StartsWith(":"));
            var keyValueLines = filterlines.Where(x => x.Contains(':'));
            var keyValuePairs = keyValueLines.Select(x => x.Split(new[] { ':' }, 2));
            var dict = keyValuePairs.ToDictionary(x => x[0].ToLower(), x => x[1]);
            string target = dict.ContainsKey("target") ? dict["target"] : "";
            // A missing version yields "", which FirmwareVersion turns into 0.0.0.
            string version = dict.ContainsKey("version") ? dict["version"] : "";
            var splits = target.Split(new[] {','});
            var list = splits.Select(x => x.Trim()).ToList();
            return Tuple.Create(list, new FirmwareVersion(version));
        }

        public static FirmwareVersion FindNewerFirmwareVersion(string deviceName)
        {
            // Looks in Firmware\<deviceName> beside the running assembly.
            var searchDir = GetFirmwareFolder(deviceName);
            return FindNewerFirmwareVersionInFolder(deviceName, searchDir);
        }

        private static string GetFirmwareFolder(string deviceName)
        {
            var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var firmwareDir = Path.Combine(baseDir, "Firmware");
            return Path.Combine(firmwareDir, deviceName);
        }

        public static string FindFirmwareFile(string deviceName, FirmwareVersion version)
        {
            return FindFirmwareFileInFolder(deviceName, GetFirmwareFolder(deviceName), version);
        }

        /// <summary>
        /// Returns the highest version among the .hex files whose target list contains deviceName
        /// exactly, or null if the folder is missing or no file matches; on a tie the first version
        /// found is kept, and every file's header is read.
        /// </summary>
        public static FirmwareVersion FindNewerFirmwareVersionInFolder(string deviceName, string searchDir)
        {
            if (!Directory.Exists(searchDir))
                return null;

            var files = Directory.GetFiles(searchDir, "*.hex");
            var targetFilters = files.Select(x => ExtractTargetFromFirmware(Path.Combine(searchDir, x)));
            var versions = targetFilters.Where(x => x.Item1.Contains(deviceName)).Select(x => x.Item2).ToList();
            if (!versions.Any())
                return null;

            return versions.Aggregate((best, x) => x > best ? x : best);
        }

        /// <summary>
        /// Returns the path of the first .hex file whose target list contains deviceName and whose
        /// version equals the given one, or null when there is none.
        /// </summary>
        public static string FindFirmwareFileInFolder(string deviceName, string searchDir, FirmwareVersion version)
        {
            if (!Directory.Exists(searchDir))
                return null;

            var files = Directory.GetFiles(searchDir, "*.hex");
            var firmwareFile = files.FirstOrDefault(x =>
                {
                    var fromFirmware = ExtractTargetFromFirmware(Path.Combine(searchDir, x));
                    return fromFirmware.Item1.Contains(deviceName) && fromFirmware.Item2 == version;
                });
            if (String.IsNullOrEmpty(firmwareFile))
                return null;
            return Path.Combine(searchDir, firmwareFile);
        }
    }
}
