/*
 * Event data for one logged comms message, carrying its text, port and category.
 */
using System;

namespace USB.FilterWheel.Controller
{
    public class CommsLogEventArgs : EventArgs
    {
        public string Text { get; set; }
        public string Port { get; set; }
        public CommsLogEventCategory Category { get; set; }
    }
}
