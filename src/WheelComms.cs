/*
 * Declares the contract for exchanging text with the wheel over a named port, plus enums for
 * tuning suggestions, rotation direction and log categories.
 */
using System;

namespace USB.FilterWheel.Controller
{
    internal interface IWheelComms : IDisposable
    {
        void Init(string portName);
        void PostMessage(string message);
        /// <summary>
        /// Unlike PostMessage, this returns the reply text, waiting up to the timeout.
        /// </summary>
        string SendMessage(string message, int timeout);

        event EventHandler<ReceivedTextEventArgs> OnReceivedText;
    }

    internal enum SuggestedAction
    {
        IncreaseSpeed,
        DecreaseThreshold,
        IncreaseThreshold,
        DecreaseSpeed,
        None,
    }

    public enum WheelDirection
    {
        Forward,
        Reverse,
        Shortest,
    }

    public enum CommsLogEventCategory
    {
        Sent,
        Received,
        Timing,
        Misc,
    }
}
