using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using log4net;

namespace USB.FilterWheel.Controller
{
    /// <summary>
    /// Talks to the wheel's firmware over a serial port at 9600 baud. A background thread reads the
    /// port (Mono raises no DataReceived), logs each reply line and passes all text on through
    /// OnReceivedText.
    /// </summary>
    internal class SerialWheelComms : IWheelComms
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(SerialWheelComms));
        private readonly object _lock = new object();
        private readonly StringBuilder _partialLine = new StringBuilder();
        private SerialPort _port;
        private Thread _reader;
        private volatile bool _disposed;
        private bool _awaitingReply;
        private string _reply;

        public event EventHandler<ReceivedTextEventArgs> OnReceivedText;

        public void Init(string portName)
        {
            _port = new SerialPort(portName, 9600, Parity.None, 8) { ReadTimeout = 100 };
            _port.Open();
            _reader = new Thread(ReadProc) { IsBackground = true, Name = "Wheel comms " + portName };
            _reader.Start();
        }

        public void PostMessage(string message)
        {
            Write(message);
        }

        /// <summary>
        /// Writes the message and returns the first reply line that completes after it, or "" when
        /// none comes within timeout ms.
        /// </summary>
        public string SendMessage(string message, int timeout)
        {
            lock (_lock)
            {
                _reply = null;
                _awaitingReply = true;
                Write(message);
                var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                while (_reply == null)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        break;
                    Monitor.Wait(_lock, left);
                }
                _awaitingReply = false;
                return _reply ?? "";
            }
        }

        private void Write(string message)
        {
            if (message.Length > 0)
                _log.InfoFormat("Sent: {0}", message);
            _port.Write(message);
        }

        private void ReadProc()
        {
            var buffer = new byte[256];
            while (!_disposed)
            {
                int count;
                try
                {
                    count = _port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception e)
                {
                    if (!_disposed)
                        _log.Error("Reading from the filter wheel failed : " + e.Message);
                    return;
                }

                var text = Encoding.ASCII.GetString(buffer, 0, count);
                // A line answers only the message that was waiting when it completed.
                lock (_lock)
                {
                    foreach (var line in SplitLines(text))
                    {
                        _log.InfoFormat("Received: {0}", line);
                        if (_awaitingReply && _reply == null)
                        {
                            _reply = line;
                            Monitor.PulseAll(_lock);
                        }
                    }
                }

                if (OnReceivedText != null)
                {
                    OnReceivedText(this, new ReceivedTextEventArgs { Text = text });
                }
            }
        }

        /// <summary>
        /// Adds the text to the line being received and returns the lines it completes; CR LF and
        /// blank lines complete nothing.
        /// </summary>
        private List<string> SplitLines(string text)
        {
            var lines = new List<string>();
            foreach (char c in text)
            {
                if (c != '\r' && c != '\n')
                {
                    _partialLine.Append(c);
                }
                else if (_partialLine.Length > 0)
                {
                    lines.Add(_partialLine.ToString());
                    _partialLine.Clear();
                }
            }
            return lines;
        }

        /// <summary>
        /// Stops the reader, then closes the port.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            if (_reader != null)
                _reader.Join();
            if (_port != null)
                _port.Close();
        }
    }
}
