using System;

namespace USB.FilterWheel.Controller
{
    /// <summary>
    /// Records one measured move: where it went, how far, how long it took and the end correction.
    /// </summary>
    class WheelTimingResult
    {
        public void Dump(Action<string> logTarget)
        {
            logTarget(String.Format("{0} move {1} places to position {2} took {3:0.000}s. {4} pulses. ", Direction, Distance, Target, Elapsed.TotalSeconds, Pulses));    
        }

        /// <summary>
        /// Duration of the move
        /// </summary>
        public TimeSpan Elapsed { get; set; }

        /// <summary>
        /// +ve is added to target (undershoot), -ve is subtracted (overshoot)
        /// </summary>
        public int Pulses { get; set; }

        /// <summary>
        /// Number of positions moved
        /// </summary>
        public int Distance { get; set; }

        /// <summary>
        /// New target position
        /// </summary>
        public int Target { get; set; }

        /// <summary>
        /// Which way it is moving
        /// </summary>
        public WheelDirection Direction { get; set; }
    }
}
