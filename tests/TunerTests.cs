/*
 * Runs WheelTuner on a five-slot wheel and checks that the speed and threshold in its last log
 * line are the values left on the wheel. It also feeds single timings into WheelMeasurementResults
 * to see which SuggestedAction comes back. Finally it steps WheelParameters through Adjust,
 * including at its limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace USB.FilterWheel.Controller.Tests
{
    /// <summary>
    /// Auto-tuning speed and threshold, and the rules the search follows.
    /// </summary>
    public class TunerTests
    {
        [Fact]
        public void AutoTuneLeavesTheBestSpeedAndThresholdOnTheWheel()
        {
            var log = new List<string>();
            using (var wheel = WheelStandIn.Start("--firmware 3.3.0 --slots 5"))
            using (var wc = new WheelController(wheel.Port, WheelDirection.Forward, "TunerTests"))
            {
                // log.Add is passed as the callback, so every progress line is kept and the last
                // one holds the result.
                new WheelTuner(wc).Execute(log.Add);

                // The log shows speed as tens of percent, for example "Speed=80%" for speed 8, so
                // the trailing 0 lies outside the captured group.
                var best = Regex.Match(log.Last(), @"^Best results found with Speed=(\d+)0%, Threshold=(\d+)$");
                Assert.True(best.Success, log.Last());
                Assert.Equal(int.Parse(best.Groups[1].Value), wc.GetSpeed());
                Assert.Equal(int.Parse(best.Groups[2].Value), wc.GetNumericThreshold());
            }
        }

        [Fact]
        public void SuggestionsFollowTheAverageCorrection()
        {
            using (var wheel = WheelStandIn.Start("--firmware 3.3.0"))
            using (var wc = new WheelController(wheel.Port, WheelDirection.Forward, "TunerTests"))
            {
                Func<int, int, int, SuggestedAction> suggest = (pulses, speed, threshold) =>
                {
                    // Each result holds one forward timing of 0.2 s with the given pulse count.
                    // Positive counts are grouped below as undershoot and negative counts as
                    // overshoot.
                    var results = new WheelMeasurementResults(wc) { Speed = speed, Threshold = threshold };
                    results.AddTiming(1, WheelDirection.Forward, 1, TimeSpan.FromSeconds(0.2), pulses);
                    return results.GetSuggestedChange();
                };

                // Undershoot: more speed, then a lower threshold once speed is at its limit.
                Assert.Equal(SuggestedAction.IncreaseSpeed, suggest(21, 9, 30));
                Assert.Equal(SuggestedAction.IncreaseSpeed, suggest(6, 9, 30));
                // At speed 10 with threshold 30 the answer turns to lowering the threshold, but
                // with threshold 24 it goes back to asking for more speed.
                Assert.Equal(SuggestedAction.DecreaseThreshold, suggest(21, 10, 30));
                Assert.Equal(SuggestedAction.IncreaseSpeed, suggest(21, 10, 24));

                // Overshoot: less speed when large, else a higher threshold until it is at its limit.
                Assert.Equal(SuggestedAction.DecreaseSpeed, suggest(-21, 7, 30));
                // A large overshoot of 21 lowers the speed at 7 but raises the threshold at 5. A
                // small overshoot of 6 lowers the speed when the threshold is 36.
                Assert.Equal(SuggestedAction.IncreaseThreshold, suggest(-21, 5, 30));
                Assert.Equal(SuggestedAction.DecreaseSpeed, suggest(-6, 7, 36));

                // Small errors either way still ask for more speed.
                Assert.Equal(SuggestedAction.IncreaseSpeed, suggest(5, 10, 30));
                Assert.Equal(SuggestedAction.IncreaseSpeed, suggest(-5, 7, 30));
            }
        }

        [Fact]
        public void AdjustStepsOnceAndStopsAtEachLimit()
        {
            var log = new List<string>();
            var middle = new WheelParameters { Speed = 7, Threshold = 30 };
            // Adjust returns a new value and leaves middle unchanged, since each call starts again
            // from speed 7 and threshold 30.
            Assert.Equal(new WheelParameters { Speed = 8, Threshold = 30 }, middle.Adjust(log.Add, SuggestedAction.IncreaseSpeed));
            Assert.Equal(new WheelParameters { Speed = 6, Threshold = 30 }, middle.Adjust(log.Add, SuggestedAction.DecreaseSpeed));
            // The threshold moves in steps of 2 and the speed in steps of 1, and each change is
            // logged with speed shown as tens of percent.
            Assert.Equal(new WheelParameters { Speed = 7, Threshold = 32 }, middle.Adjust(log.Add, SuggestedAction.IncreaseThreshold));
            Assert.Equal(new WheelParameters { Speed = 7, Threshold = 28 }, middle.Adjust(log.Add, SuggestedAction.DecreaseThreshold));
            Assert.Equal(middle, middle.Adjust(log.Add, SuggestedAction.None));
            Assert.Equal(new[] { "Increasing speed to 80%", "Decreasing speed to 60%", "Increasing threshold to 32", "Decreasing threshold to 28" }, log);

            var highest = new WheelParameters { Speed = WheelParameters.MaxSpeed, Threshold = WheelParameters.MaxThreshold };
            // At the maximums or the minimums the request is ignored and nothing more is logged,
            // as the count of 4 shows.
            Assert.Equal(highest, highest.Adjust(log.Add, SuggestedAction.IncreaseSpeed));
            Assert.Equal(highest, highest.Adjust(log.Add, SuggestedAction.IncreaseThreshold));
            var lowest = new WheelParameters { Speed = WheelParameters.MinSpeed, Threshold = WheelParameters.MinThreshold };
            Assert.Equal(lowest, lowest.Adjust(log.Add, SuggestedAction.DecreaseSpeed));
            Assert.Equal(lowest, lowest.Adjust(log.Add, SuggestedAction.DecreaseThreshold));
            Assert.Equal(4, log.Count);
        }
    }
}
