/*
 * Searches speed and threshold pairs for the fastest wheel moves. WheelTuner starts from the
 * controller's current pair, follows each measurement's suggested change until it reaches an
 * already measured pair, then hill-climbs around the fastest one. WheelParameters keys a results
 * cache, so each pair is measured once, and Execute writes the best pair back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace USB.FilterWheel.Controller
{
    /// <summary>
    /// Equality and hashing use both fields, so a pair works as the results dictionary key.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Speed}, {Threshold}")]
    struct WheelParameters : IEquatable<WheelParameters>
    {
        public int Speed { get; set; }
        public int Threshold { get; set; }

        public bool Equals(WheelParameters other)
        {
            return Speed == other.Speed && Threshold == other.Threshold;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // For example Speed 7, Threshold 30 gives 2779 ^ 30 = 2757; unchecked keeps the
                // multiply from throwing on overflow under checked arithmetic.
                return (Speed*397) ^ Threshold;
            }
        }

        public static bool operator ==(WheelParameters left, WheelParameters right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(WheelParameters left, WheelParameters right)
        {
            return !left.Equals(right);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        /// <summary>
        /// Returns a copy moved one step: speed by 1, logged in tens of percent so 7 prints as 70%,
        /// or threshold by 2. At a bound, or for None, the copy equals the original, which callers
        /// use to tell that no move was made.
        /// </summary>
        public WheelParameters Adjust(Action<string> logText, SuggestedAction suggestedChange)
        {
            WheelParameters changes = this;
            switch (suggestedChange)
            {
                case SuggestedAction.IncreaseSpeed:
                    if (Speed < MaxSpeed)
                    {
                        changes.Speed += 1;
                        logText("Increasing speed to " + changes.Speed + "0%");
                    }
                    break;
                case SuggestedAction.DecreaseThreshold:
                    if (Threshold > MinThreshold)
                    {
                        changes.Threshold -= 2;
                        logText("Decreasing threshold to " + changes.Threshold);
                    }
                    break;
                case SuggestedAction.IncreaseThreshold:
                    if (Threshold < MaxThreshold)
                    {
                        changes.Threshold += 2;
                        logText("Increasing threshold to " + changes.Threshold);
                    }
                    break;
                case SuggestedAction.DecreaseSpeed:
                    if (Speed > MinSpeed)
                    {
                        changes.Speed -= 1;
                        logText("Decreasing speed to " + changes.Speed + "0%");
                    }
                    break;
                case SuggestedAction.None:
                    break;
            }

            return changes;
        }

        public static int MinThreshold
        {
            get { return 24; }
        }

        public static int MaxThreshold
        {
            get { return 36; }
        }

        public static int MinSpeed
        {
            get { return 5; }
        }

        public static int MaxSpeed
        {
            get { return 10; }
        }
    }
}
namespace USB.FilterWheel.Controller
{
    public class WheelTuner
    {
        readonly WheelController _wc;

        readonly Dictionary<WheelParameters, WheelMeasurementResults> _results =
            new Dictionary<WheelParameters, WheelMeasurementResults>();

        public WheelTuner(WheelController wc)
        {
            _wc = wc;
        }

        /// <summary>
        /// Ends with the controller set to the fastest measured pair; during the scans it holds
        /// whichever pair was measured last.
        /// </summary>
        public void Execute(Action<string> logText)
        {
            WheelParameters parameters = new WheelParameters
                                             {
                                                 Speed = _wc.GetSpeed(),
                                                 Threshold = _wc.GetNumericThreshold()
                                             };

            // The guided scan always measures at least once, so the results table is non-empty
            // before GetBestSetting calls Max on it.
            GuidedScan(logText, parameters);

            DetailedScan(logText);

            KeyValuePair<WheelParameters, WheelMeasurementResults> best = GetBestSetting();
            parameters = best.Key;
            logText(string.Format("Best results found with Speed={0}0%, Threshold={1}", parameters.Speed,
                                  parameters.Threshold));
            _wc.SetSpeed(best.Key.Speed);
            _wc.SetThreshold(best.Key.Threshold);
        }

        /// <summary>
        /// A None suggestion or a step blocked by a bound returns the just-measured pair and ends
        /// the loop. Otherwise, for example, (7,30) suggesting IncreaseSpeed gives (8,30), and if
        /// that suggests DecreaseSpeed the scan stops at the cached (7,30).
        /// </summary>
        void GuidedScan(Action<string> logText, WheelParameters settings)
        {
            do
            {
                WheelMeasurementResults result = Measure(logText, settings);

                SuggestedAction action = result.GetSuggestedChange();
                settings = settings.Adjust(logText, action);
            } while (!_results.ContainsKey(settings));
        }

        /// <summary>
        /// Tries the current best pair's four neighbours in the listed order, passing over those
        /// already measured, those equal to the pair because of a bound, and those ruled out by
        /// CanSkip. A faster neighbour stops the pass, so the next pass starts from it as the new
        /// best.
        /// </summary>
        void DetailedScan(Action<string> logText)
        {
            bool allPeaked;
            do
            {
                var best = GetBestSetting();

                WheelParameters parameters = best.Key;
                // allPeaked is cleared only when a measured neighbour is not faster; another pass
                // runs only if it was cleared, and each such pass measured a new pair, so the
                // finite grid bounds the loop.
                allPeaked = true;

                var suggestions = new[]
                                      {
                                          SuggestedAction.DecreaseSpeed,
                                          SuggestedAction.DecreaseThreshold,
                                          SuggestedAction.IncreaseSpeed,
                                          SuggestedAction.IncreaseThreshold
                                      };

                foreach (SuggestedAction suggestedAction in suggestions)
                {
                    WheelParameters newSettings = parameters.Adjust(logText, suggestedAction);
                    if (!_results.ContainsKey(newSettings) && newSettings != parameters && !CanSkip(best.Value, suggestedAction))
                    {
                        WheelMeasurementResults result = Measure(logText, newSettings);
                        if (result.GetAverageSpeed() > best.Value.GetAverageSpeed())
                        {
                            break;
                        }
                        allPeaked = false;
                    }
                }


            } while (!allPeaked);
        }

        /// <summary>
        /// Uses the sign of the best pair's average overshoot: positive rules out raising the
        /// threshold, negative rules out lowering threshold or speed, and zero rules out nothing.
        /// </summary>
        bool CanSkip(WheelMeasurementResults value, SuggestedAction change)
        {
            var overshoot = value.GetAverageOvershoot();

            if (overshoot > 0 && change == SuggestedAction.IncreaseThreshold)
            {
                return true;
            }

            if(overshoot<0 && change ==SuggestedAction.DecreaseThreshold)
            {
                return true;
            }

            if (overshoot < 0 && change == SuggestedAction.DecreaseSpeed)
            {
                return true;
            }

            return false;
        }

        WheelMeasurementResults Measure(Action<string> logText, WheelParameters settings)
        {
            WheelMeasurementResults result = GetMeasurementsFor(settings);
            result.Dump(logText);
            return result;
        }

        /// <summary>
        /// Returns the first entry, in dictionary enumeration order, whose average speed equals the
        /// maximum; Max throws on an empty table.
        /// </summary>
        KeyValuePair<WheelParameters, WheelMeasurementResults> GetBestSetting()
        {
            double maxSpeed = _results.Max(x => x.Value.GetAverageSpeed());

            return _results.First(x => x.Value.GetAverageSpeed() == maxSpeed);
        }

        /// <summary>
        /// Only uncached pairs are written to the controller and run through a WheelMeasurer, so
        /// each pair costs one set of real moves; a cache hit leaves the controller unchanged.
        /// </summary>
        WheelMeasurementResults GetMeasurementsFor(WheelParameters parameters)
        {
            if (_results.ContainsKey(parameters))
            {
                return _results[parameters];
            }
            _wc.SetSpeed(parameters.Speed);
            _wc.SetThreshold(parameters.Threshold);
            WheelMeasurer wm = new WheelMeasurer(_wc, onlyShortMoves: true);
            WheelMeasurementResults result = wm.Execute();

            _results[parameters] = result;
            return result;
        }
    }
}
