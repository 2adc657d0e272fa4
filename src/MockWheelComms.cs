/*
 * Stands in for the wheel's serial link by answering commands with fixed replies. SendMessage
 * returns a reply at once, while PostMessage queues the reply text that a background thread then
 * delivers one character at a time through OnReceivedText, roughly 1 ms apart, until Dispose is
 * called.
 */
using System;
using System.Text;
using System.Threading;

namespace USB.FilterWheel.Controller
{
    class ReceivedTextEventArgs : EventArgs
    {
        public string Text;
    }

    class MockWheelComms : IWheelComms, IDisposable
    {
        /// <summary>
        /// Volatile so the background loop sees the flag that Dispose sets from another thread.
        /// </summary>
        private volatile bool _disposed;

        /// <summary>
        /// Pending reply text; read and written only under _lock.
        /// </summary>
        private readonly StringBuilder _bld = new StringBuilder();
        private readonly object _lock = new object();

        public MockWheelComms()
        {
        }

        /// <summary>
        /// The port name is not used; this only starts the delivery thread, as a background thread
        /// so it does not keep the process alive.
        /// </summary>
        public void Init(string portName)
        {
            var thread = new Thread(ThreadProc){IsBackground = true};
            thread.Start();
        }

        private void ThreadProc()
        {
            while (!_disposed)
            {
                lock (_lock)
                {
                    if (_bld.Length > 0)
                    {
                        var ch = _bld[0];
                        _bld.Remove(0, 1);
                        if (OnReceivedText != null)
                        {
                            // Raised while _lock is held, so PostMessage calls from other threads
                            // wait until the handlers return.
                            OnReceivedText(this, new ReceivedTextEventArgs{Text = new string(ch, 1)});
                        }
                    }
                }
                Thread.Sleep(1);
            }
        }

        public void PostMessage(string message)
        {
            lock (_lock)
            {
                _bld.Append(SendMessage(message, 0));
            }
        }

        /// <summary>
        /// Returns the canned reply without delay; timeout is not used, and unknown commands get
        /// "".
        /// </summary>
        public string SendMessage(string message, int timeout)
        {
            switch (message)
            {
                case "I0":
                    return "Hardware v 1.0";
                case "I1":
                    return "Firmware v1.1";
                case "R0":
                    return "P1";
                case "I2":
                    return "P1";
                case "G1":
                    return "P1";
                case "G2":
                    return "P2";
                case "G3":
                    return "P3";
                case "G4":
                    return "P4";
                case "G5":
                    return "P5";
                default:
                    return "";
            }
        }

        public event EventHandler<ReceivedTextEventArgs> OnReceivedText;

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
