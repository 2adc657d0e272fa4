using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;

namespace USB.FilterWheel.Controller
{
    /// <summary>
    /// Positions are 1-based internally in _currentPos, where 0 means unknown and -1 means moving,
    /// and 0-based in the public API.
    /// </summary>
    public sealed class WheelController : IDisposable
    {
        private IWheelComms _comms;
        private volatile short _currentPos;
        private volatile string _error;
        private readonly FirmwareVersion _firmwareVersion;
        private readonly WheelDirection _direction;
        private readonly int _slots;
        private readonly string _port;
        private readonly RegistrySettings _registrySettings;
        private Stopwatch _sw;
        private readonly ILog _log;

        public WheelController(WheelSettings settings) : this(settings.DefaultPort, settings.Direction, settings.WheelId)
        {
        }

        /// <summary>
        /// Opens a filter wheel controller board on the given port
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="direction"></param>
        /// <param name="wheelId"></param>
        public WheelController(string portName, WheelDirection direction, string wheelId)
        {
            _log = LogManager.GetLogger(GetType());
            _registrySettings = new RegistrySettings(wheelId);
            _direction = direction;
            _port = portName;

            SetupComms();

            try
            {
                // Identity queries use a short 500 ms timeout so a silent port fails fast.
                Hardware = SendCommand("I0",500).Trim();
                Firmware = SendCommand("I1", 500).Trim();
                _firmwareVersion = new FirmwareVersion(Firmware);

                // Supported from 1.6.0
                if (FirmwareVersionAtLeast("1.6.0"))
                {
                    SerialNum = SendCommand("I3", 500).Trim();
                }

                // An empty reply to either identity query means no wheel answered on this port.
                if (String.IsNullOrEmpty(Hardware) || String.IsNullOrEmpty(Firmware))
                {
                    throw new Exception("No Filter Wheel Detected on " + portName + ".");
                }

                // Firmware before 1.6.5 cannot report its slot count and is assumed to have 5
                // slots.
                _slots = FirmwareVersionAtLeast("1.6.5") ? GetNumericResult("I8", 5000) : 5;

                try
                {
                    // A failed position query is tolerated here and leaves the wheel treated as
                    // uninitialized.
                    _currentPos = RetrieveCurrentPos();
                }
                catch (Exception)
                {
                }

                if (_currentPos <= 0 || _currentPos > Slots)
                {
                    Trace.WriteLine("Wheel didn't initialize properly");
                    _currentPos = 0;
                }
            }
            catch (Exception)
            {
                // Closes the port before rethrowing, so a failed constructor never leaves it open.
                ClearComms();
                throw;
            }
        }

        private void SetupComms()
        {
            _comms = new SerialWheelComms();
            _comms.Init(_port);
            _comms.OnReceivedText += Comms_OnReceivedText;
        }

        public void CheckForNewFirmware(IWin32Window parent)
        {
            var newfirmwareVersion = FirmwareUpdater.FindNewerFirmwareVersion(Hardware);
            if (newfirmwareVersion != null && newfirmwareVersion > _firmwareVersion
                && _registrySettings.ShouldRemind(Hardware, newfirmwareVersion.ToString()))
            {
                var result =
                    MessageBox.Show(parent,
                                    String.Format(
                                        "A newer firmware is (version {0}) is available for your filter wheel. Would you like to install it.",
                                        newfirmwareVersion), "New Firmware Available", MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Asterisk);


                if (result == DialogResult.Yes)
                {
                    // The port must be released before the updater form opens the same port.
                    ClearComms();

                    // we can't update firmware with this form open since the ports are both open
                    var f = new FirmwareUpdateFrm(_port, FirmwareUpdater.FindFirmwareFile(Hardware, newfirmwareVersion),
                                                  _registrySettings.WheelId);
                    f.ShowDialog(parent);

                    // reconnect
                    SetupComms();
                    _registrySettings.ResetReminder();
                }
                else
                {
                    _registrySettings.UpdateIntermittentReminder(Hardware, newfirmwareVersion.ToString());
                }
            }
        }

        public int Slots
        {
            get { return _slots; }
        }

        public FirmwareVersion FirmwareVersion
        {
            get { return _firmwareVersion; }
        }

        /// <summary>
        /// Runs on the comms receive thread and splits buffered text into lines on CR or LF.
        /// </summary>
        void Comms_OnReceivedText(object sender, ReceivedTextEventArgs e)
        {
            // We need to handle the fact that returned content may come through in multiple events
            _received.Append(e.Text);
            while (true)
            {
                var s = _received.ToString();

                int endLine = s.IndexOfAny(new[] { '\r', '\n' });
                if (endLine == -1)
                    return;

                s = s.Substring(0, endLine);

                // Removes the line and one terminator, so a CRLF pair leaves an empty line that is
                // parsed and ignored.
                _received.Remove(0, endLine+1);

                // Only a "P" followed by a digit is a position report, and it completes a pending
                // GotoPosition.
                if (s.Length >= 2 && s[0] == 'P' && Char.IsDigit(s[1]))
                {
                    // This is the response to a position query
                    _currentPos = ParseResult(s);
                    SendMovementPerformanceEvent();
                }

                if (s.Trim().StartsWith("ERROR"))
                {
                    _error = s.Trim();
                    Trace.WriteLine("Error received from wheel : " + _error);
                }
            }
        }

        private void SendMovementPerformanceEvent()
        {
            // Log parameters of move for performance analysis
            if (_sw != null)
            {
                _log.InfoFormat("Movement took {0:0.000}s \r\n", _sw.Elapsed.TotalSeconds);
            }
        }

        /// <summary>
        /// Fetches the current position of the wheel from hardware, errors if they can't be detected
        /// </summary>
        /// <returns></returns>
        private short RetrieveCurrentPos()
        {
            string sPos = SendCommand("I2", 1000);
            return ParseResult(sPos);
        }

        /// <summary>
        /// Replies must look like "P3"; anything else throws, and a non-numeric tail throws from
        /// Int16.Parse.
        /// </summary>
        private short ParseResult(string sPos)
        {
            if (!sPos.StartsWith("P"))
                throw new Exception("Invalid response from filter wheel");
            return Int16.Parse(sPos.Substring(1));
        }

        /// <summary>
        /// Sends an arbitrary command and returns the result
        /// </summary>
        /// <param name="p"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private string SendCommand(string p, int timeout= 5000)
        {
            Task<string> task;

            string result = "";
            // There are race conditions with serial comms so we need to hold the UI up and pump messages
            task = Task.Factory.StartNew(() => result = _comms.SendMessage(p, timeout));
            
            while (!task.IsCompleted && !task.IsFaulted)
            {
                Application.DoEvents();
                Thread.Sleep(1);
            }

            // A faulted send rethrows its exception, e.g. when the port has gone.
            if (task.IsFaulted)
                throw task.Exception.InnerException;

            return result;
        }

        public void Dispose()
        {
            if (_comms != null)
                ClearComms();
        }

        private void ClearComms()
        {
            _comms.Dispose();
            _comms = null;
        }

        public short GetPosition()
        {
            // Unknown (0) or moving (-1) position and the first slot all report 0.
            if (_currentPos <= 0)
                return 0;
            return (short) (_currentPos - 1);
        } 

        public bool IsInitialized
        {
            get { return _currentPos > 0; }
        }

        /// <summary>
        /// Synchronously moves the wheel to a given position
        /// </summary>
        /// <param name="value"></param>
        /// <param name="direction"></param>
        /// <returns>The time taken to get to the right position</returns>
        public TimeSpan GotoPosition(int value, WheelDirection? direction = null)
        {
            // value is 0-based and must be less than Slots.
            if (value < 0 || value >= _slots)
                throw new ArgumentOutOfRangeException("value");

            // A wheel whose position is unknown, or still moving after a failed move, is never
            // moved and reports zero elapsed time.
            if (_currentPos <= 0)
                return TimeSpan.Zero;

            _error = null;
            // Converts to the firmware's 1-based slot number.
            value++;
            // Marks the wheel as moving before the command goes out, so only a fresh position
            // report can satisfy the wait below.
            short from = _currentPos;
            _currentPos = -1;
            switch (direction ?? _direction)
            {
                case WheelDirection.Forward:
                    {
                        // Forward steps wrap modulo Slots, e.g. from 4 to 2 with 5 slots gives
                        // (2-4+5)%5 = 3.
                        int advances = ((value - from)+Slots)%Slots;
                        _comms.PostMessage("F" + advances);    
                    }
                    break;

                case WheelDirection.Reverse:
                    {
                        int backs = ((from - value) + Slots) % Slots;
                        _comms.PostMessage("B" + backs);    
                    }
                       
                    break;

                case WheelDirection.Shortest:
                    _comms.PostMessage("G" + value);
                    break;

                default:
                    _currentPos = from;
                    throw new ArgumentOutOfRangeException();
            }

            _sw = new Stopwatch();
            _sw.Start();

            // Time out the wait at 25s
            var worstCaseDeparture = DateTime.Now + new TimeSpan(0, 0, 25);
            
            while (DateTime.Now < worstCaseDeparture)
            {
                // The receiver thread updates the position asynchronously as it knows when the 
                // motor movements stop
                if (_currentPos == value)
                {
                    _sw.Stop();

                    // Now we know the stopwatch has ended, get the approach detail so we can check the move
                    // counter is correct.
                    GetApproachDetail();
                    return _sw.Elapsed;
                }

                if (_error != null)
                {
                    throw new InvalidOperationException("The filter wheel could not move because : " + _error);
                }
                Thread.Sleep(10);
            }

            throw new TimeoutException("The filter wheel did not move to the correct position within 25 seconds");
        }

        public string Hardware { get; private set; }
        public string Firmware { get; private set; }
        public string SerialNum { get; private set; }
        private readonly StringBuilder _received = new StringBuilder();

        /// <summary>
        /// Get the calibration steps used by the controller
        /// </summary>
        /// <returns></returns>
        public int GetCalibration()
        {
            if (FirmwareVersionAtLeast("1.7.0"))
            {
                return GetNumericResult("I6", 1000, 8);
            }
            else
            {
                int res = GetNumericResult("T1", 1000, 0);
                // Firmware before 1.6.0 reports calibration negated when at the first slot.
                if (!FirmwareVersionAtLeast("1.6.0") && GetPosition() == 0)
                {
                    // The Firmware bug is that the calibration is only applied when moving away from zero. So we
                    // make the result negative here when at zero to emulate. This is fixed in 1.6.
                    return -res;
                }
                else
                {
                    return res;    
                }
            }
        }

        /// <summary>
        /// Sets the calibration offset used by the wheel controller.
        /// </summary>
        /// <param name="p"></param>
        public void SetCalibration(int p)
        {
            GetPosition(); // snapshot the position before we start
            bool supported = FirmwareVersionAtLeast("2.0.0");
            // Calibration changes one step per command, e.g. from 3 to -2 sends five decrement
            // commands.
            int steps = p - GetCalibration();
            if (steps > 0)
            {
                for (int i = 0; i < steps; i++)
                {
                    SendCommand(supported ? "(1" :"C1");
                }
            }
            else
            {
                for (int i = 0; i < -steps; i++)
                {
                    SendCommand(supported ? ")1" : "C2");
                }
            }
        }

        public int GetJitter()
        {
            if (FirmwareVersionAtLeast("1.6.4"))
            {
                return GetNumericResult("I5");
            }
            else
            {
                // Older firmware has no jitter query, so it steps up then down and reads the value
                // from the reply.
                SendCommand("]]");
                string s = SendCommand("[[");
                return Int32.Parse(StripUpToNumber(s));
            }
        }

        public void SetJitter(int newval)
        {
            if (newval < 1 || newval > 9)
                throw new ArgumentOutOfRangeException("newval");

            int current;
            // Steps one unit per command until the wheel reports the target value, in the range 1
            // to 9.
            while ((current = GetJitter()) != newval)
            {
                SendCommand(current > newval ? "[[" : "]]");
            }
        }

        private string StripUpToNumber(string s)
        {
            // Drops everything before the first digit or minus sign, e.g. "Jitter 4" gives "4".
            return String.Join("", s.SkipWhile(c => !Char.IsDigit(c) && c != '-'));
        }

        public string GetSensorReadings()
        {
            return SendCommand("T0");
        }

        public int GetSpeed()
        {
            if (FirmwareVersionAtLeast("1.6.4"))
            {
                // The firmware reports speed in tens, e.g. 80 gives 8.
                return GetNumericResult("I4")/10;
            }
            else
            {
                // default on older firmware
                return 10;
            }
        }

        private int GetNumericResult(string command, int timeout = 5000, int discardChars = 0)
        {
            string reply = SendCommand(command, timeout);
            // discardChars skips a fixed reply prefix, so a reply shorter than it throws.
            reply = reply.Substring(discardChars);
            string numberHolder = StripUpToNumber(reply);
            numberHolder = StripAfterLastNumber(numberHolder);
            if (String.IsNullOrEmpty(numberHolder))
                throw new InvalidDataException(String.Format("No numeric result received to command '{0}', got result '{1}'",
                    command, reply));
            return Int32.Parse(numberHolder);
        }

        /// <summary>
        /// Trims trailing non-digits, e.g. "12 us" gives "12".
        /// </summary>
        private string StripAfterLastNumber(string s)
        {
            StringBuilder sbuild = new StringBuilder(s);
            while (sbuild.Length > 0)
            {
                char c = sbuild[sbuild.Length-1];
                if (Char.IsDigit(c))
                    break;
                sbuild.Remove(sbuild.Length-1, 1);
            }
            return sbuild.ToString();
        }

        private bool FirmwareVersionAtLeast(string s)
        {
            return (this.FirmwareVersion >= new FirmwareVersion(s));
        }

        public void SetSpeed(int newval)
        {
            if (newval < 1 || newval > 10)
                throw new ArgumentOutOfRangeException("newval");

            // In firmware < 1.8 , value of 'A' was invalid. Substitute 0 instead
            if (!FirmwareVersionAtLeast("1.8.0") && newval == 10)
                newval = 0;

            // Speed is sent as one hex digit, so 10 becomes "A".
            string resp = SendCommand("S" + newval.ToString("X1"));
            Trace.WriteLine("Got speed result : " + resp);
        }

        /// <summary>
        /// Runs reset cycle.
        /// </summary>
        /// <param name="waitForCompletion">If true, blocks until the wheel has returned to its initial position or timeout</param>
        public void ResetWheel(bool waitForCompletion = true)
        {
            // An empty command with a 1 ms timeout clears any pending reply text first.
            SendCommand(String.Empty, 1);   // flush buffers
            SendCommand("R0", waitForCompletion ? 10000 : 0);

            if (waitForCompletion)
            {
                WaitForPositionAvailable();
            }
        }

        /// <summary>
        /// Polls once a second for up to 60 seconds until the wheel reports the first slot.
        /// </summary>
        private void WaitForPositionAvailable()
        {
            // In case the wheel is busy, the wheel will respond to the query
            // telling us where it is - the wheel controller's logic will enqueue the
            // query until all commands are finished

            for (int i = 0; i < 60; i++)
            {
                string s = SendCommand("I2", 1000);
                if (s == "P1")
                    break;
                Thread.Sleep(1000);
                Application.DoEvents();

            }
            RetrieveCurrentPos();
        }

        public string IncreasePulseWidth()
        {
            return SendPulseWidthCommand("M1");
        }

        private string SendPulseWidthCommand(string s)
        {
            if (!FirmwareVersionAtLeast("3.1.5"))
                return "Not supported by this Firmware Version";
            // Skips the first 11 reply characters before reading the number.
            GetNumericResult(s, 5000, 11);
            return GetPulseWidth();
        }

        public string DecreasePulseWidth()
        {
            return SendPulseWidthCommand("N1");
        }

        public string IncreaseThreshold()
        {
            return SendThresholdCommand("}1");
        }

        private string SendThresholdCommand(string s)
        {
            if (!FirmwareVersionAtLeast("3.1.5"))
                return "Not supported by this Firmware Version";
            GetNumericResult(s, 5000, 9);
            return GetThreshold();
        }

        public string DecreaseThreshold()
        {
            return SendThresholdCommand("{1");
        }

        public string GetThreshold()
        {
            int x = GetNumericResult("I7", 5000, 9);
            return String.Format("Current Threshold : {0}", x);
        }

        public int GetNumericThreshold()
        {
            return GetNumericResult("I7", 5000, 9);
        }

        public string GetPulseWidth()
        {
            int x = GetNumericResult("I9", 5000, 11);
            return String.Format("Current Pulse Width : {0} us", x);
        }

        public void RecalibrateWheel()
        {
            this.SendCommand("R6", 1);  // firmware doesn't ack this command so we don't wait
        }

        public int GetApproachDetail()
        {
            // Firmware before 3.2.7 has no approach detail, so 0 is returned and every move reads
            // as exact.
            if (!FirmwareVersionAtLeast("3.2.7"))
                return 0;   // not supported, nevermind, as we may be testing old code
            return GetNumericResult("IA", 1000, 6);
        }

        /// <summary>
        /// For tests
        /// </summary>
        /// <param name="text"></param>
        public void SendInfoEvent(string text)
        {
            _log.Info(text);
        }

        public void SetThreshold(int threshold)
        {
            Debug.Assert(threshold >= WheelParameters.MinThreshold && threshold <= WheelParameters.MaxThreshold);
            // Raises then lowers the threshold one step at a time until the wheel reports the
            // target.
            while (GetNumericThreshold() < threshold)
            {
                IncreaseThreshold();
            }
            while (GetNumericThreshold() > threshold)
            {
                DecreaseThreshold();
            }
        }

        /// <summary>
        /// Restores factory defaults
        /// </summary>
        public void FactoryDefaults()
        {
            // there is a ~6s delay before the acknowledgement happens (it is a blocking event)
            SendCommand("R7", 10000);   
            WaitForPositionAvailable();
        }

        /// <summary>
        /// Gets whether planetary mode is on or off
        /// </summary>
        /// <returns></returns>
        public bool GetPlanetaryMode()
        {
            string result = SendCommand("ID");
            return result.EndsWith("ON");
        }

        /// <summary>
        /// Enables or disables planetary mode
        /// </summary>
        /// <param name="enable"></param>
        public void SetPlanetaryMode(bool enable)
        {
            string command = enable ? "P1" : "P0";
            SendCommand(command, 100);
        }

        /// <summary>
        /// Gets whether autocenter is on or off
        /// </summary>
        /// <returns></returns>
        public bool GetAutoCenter()
        {
            string result = SendCommand("IE");
            return result.EndsWith("ON");
        }

        /// <summary>
        /// Enables or disables autocenter mode
        /// </summary>
        /// <param name="enable"></param>
        public void SetAutoCenter(bool enable)
        {
            // Shares the "C1" command text with calibration stepping on firmware before 2.0.0.
            string command = enable ? "C1" : "C0";
            SendCommand(command, 100);
        }
    }
}
