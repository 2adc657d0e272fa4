/*
 * Collects timing and approach-correction figures from a wheel test run, starting from the
 * controller's speed and threshold as read when the object is built. Callers add one entry per
 * move through AddTiming, or record a failure through AddException. Dump then writes a summary
 * followed by every entry to a log action, or writes only the failure message if one was recorded.
 * GetSuggestedChange turns the average pulse correction into a speed or threshold adjustment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace USB.FilterWheel.Controller
{
    [System.Diagnostics.DebuggerDisplay("{GetAverageSpeed()}")]
    class WheelMeasurementResults
    {
        private readonly List<WheelTimingResult> _results = new List<WheelTimingResult>();

        public WheelMeasurementResults(WheelController wc)
        {
            // Speed is in tens of percent: GetSpeed divides the I4 reading by 10 on firmware 1.6.4
            // and later, and gives 10 on older firmware.
            Speed = wc.GetSpeed();
            Threshold = wc.GetNumericThreshold();
        }

        public double GetAverageSpeed()
        {
            if (!_results.Any())
                return 0.0;
            // Averages each move's positions per second instead of dividing total distance by
            // total time; a move with zero elapsed time yields an infinite rate.
            return _results.Average(x => (x.Distance/x.Elapsed.TotalSeconds));
        }

        public SuggestedAction GetSuggestedChange()
        {
            // Positive pulses are undershoots and negative ones overshoots; with no timings
            // recorded, Average throws InvalidOperationException.
            double avgPulses = _results.Average(x => x.Pulses);

            // restrict acceptable pulse count to 5 when speed is maxxed out
            if (avgPulses > 20 && Speed < WheelParameters.MaxSpeed)
            {
                return SuggestedAction.IncreaseSpeed;
            }
            else if (avgPulses > 5)
            {
                // Averages from 5 to 20, or above 20 at maximum speed, raise speed first and
                // otherwise lower the threshold; if both are at their limits, control falls
                // through to the final IncreaseSpeed.
                if (Speed < WheelParameters.MaxSpeed)
                {
                    return SuggestedAction.IncreaseSpeed;
                }
                if (Threshold > WheelParameters.MinThreshold)
                {
                    return SuggestedAction.DecreaseThreshold;
                }
            }

            // Overshoots beyond -20 slow the wheel unless it is already at minimum speed.
            if (avgPulses < -20 && Speed > WheelParameters.MinSpeed)
            {
                return SuggestedAction.DecreaseSpeed;
            }
            else if (avgPulses < -5)
            {
                // Averages from -5 to -20, or below -20 at minimum speed, raise the threshold
                // first and otherwise return DecreaseSpeed even at minimum speed.
                if (Threshold < WheelParameters.MaxThreshold)
                {
                    return SuggestedAction.IncreaseThreshold;
                }
                return SuggestedAction.DecreaseSpeed;
            }

            // Averages from -5 to 5 also end here, e.g. an average of 2 gives IncreaseSpeed.
            return SuggestedAction.IncreaseSpeed;
        }

        public int Speed { get; set; }

        public int Threshold { get; set; }
        /// <summary>
        /// Only the last exception added is kept.
        /// </summary>
        private Exception _exception;

        public void AddTiming(int target, WheelDirection direction, int distance, TimeSpan elapsed, int pulses)
        {
            _results.Add(new WheelTimingResult()
                {
                    Direction = direction, Distance = distance, Elapsed = elapsed, Pulses = pulses, Target = target
                });
        }

        public void AddException(Exception exception)
        {
            _exception = exception;
        }

        public void Dump(Action<string> logTarget)
        {
            if (_exception != null)
            {
                logTarget("Test failed to complete because : "+_exception.Message);
                return;
            }

            // A 0 is appended after Speed, so a speed of 7 prints as 70%.
            logTarget(String.Format("Settings for this test were Speed={0}0%, Threshold={1}", Speed, Threshold));
            logTarget(String.Format("Average wheel speed was {0} positions/sec", GetAverageSpeed()));

            // We try to find the max and min correction, which define some useful limits
            List<WheelTimingResult> results = _results.Where(x => x.Distance == 1).ToList();

            // Only one-position moves are used; if there are none, Max throws
            // InvalidOperationException.
            int max = results.Max(x => x.Pulses);
            var maxPos = results.First(x => x.Pulses == max);
            if (max > 0)
            {
                logTarget(String.Format("Biggest correction for undershoots was {0} micropulses, moving to position {1} in {2}",
                    max, maxPos.Target,maxPos.Direction));
            }

            int min = results.Min(x => x.Pulses);
            if (min < 0)
            {
                var minPos = results.First(x => x.Pulses == min);

                logTarget(String.Format("Biggest correction for overshoots was {0} micropulses, moving to position {1} in {2}",
                    min, minPos.Target, minPos.Direction));
            }

            int undershoots = results.Count(x => x.Pulses > 0);
            int overshoots = results.Count(x => x.Pulses < 0);
            logTarget(String.Format("{0} overshoots and {1} undershoots recorded", overshoots, undershoots));

            float avg = results.Average(x => (float) x.Pulses);
            logTarget(String.Format("Average over/undershoot was {0} (+ve is under, -ve over)",avg));

            foreach (int distance in _results.Select(x => x.Distance).Distinct().OrderBy(x => x))
            {
                logTarget(String.Format("Average time for {0} position moves was {1}s",
                    distance,
                    _results.Where(x => x.Distance == distance).Average(x => x.Elapsed.TotalSeconds)));
            }

            foreach (var t in _results)
            {
                t.Dump(logTarget);
            }
        }

        public double GetAverageOvershoot()
        {
            // Negated so that overshoot reads as positive, e.g. pulses of 3 and -7 average -2,
            // which is returned as 2.
            return -1*_results.Average(x => x.Pulses);
        }
    }
}
