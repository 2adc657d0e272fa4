/*
 * Creates WheelSettings and RegistrySettings under random wheel ids, writes values through them,
 * and reads them back through fresh objects or after Revert. It also checks the seven-day firmware
 * reminder.
 */
using System;
using System.Globalization;
using Xunit;

namespace USB.FilterWheel.Controller.Tests
{
    /// <summary>
    /// Each wheel's settings and the firmware reminder, kept in the registry. Each test takes a
    /// fresh wheel id, as the registry files outlive the run.
    /// </summary>
    public class SettingsTests
    {
        private static string NewWheelId()
        {
            return "Test-" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void WheelSettingsAreSavedPerWheelAndReverted()
        {
            string wheelId = NewWheelId();
            using (var wheel = WheelStandIn.Start("--slots 6"))
            {
                var settings = new WheelSettings(wheelId);
                // No positions exist before a port is set; pointing DefaultPort at a six-slot
                // wheel yields six of them.
                Assert.Empty(settings.Positions);

                settings.DefaultPort = wheel.Port;
                Assert.Equal(6, settings.Positions.Length);
                settings.Direction = WheelDirection.Reverse;
                settings.Positions[0].FilterName = "Red";
                settings.Positions[0].FocusOffset = 12;
                settings.Positions[5].FocusOffset = -4;
                settings.Save();

                // A second object with the same id sees what Save stored. Names left unset read as
                // "Filter n", with n counted from 1, and offsets left unset read as 0.
                var reopened = new WheelSettings(wheelId);
                Assert.Equal(wheel.Port, reopened.DefaultPort);
                Assert.Equal(WheelDirection.Reverse, reopened.Direction);
                Assert.Equal(new[] { "Red", "Filter 2", "Filter 3", "Filter 4", "Filter 5", "Filter 6" }, reopened.GetNames());
                Assert.Equal(new[] { 12, 0, 0, 0, 0, -4 }, reopened.GetFocusOffsets());

                bool changed = false;
                reopened.FiltersChanged += (s, e) => changed = true;
                reopened.Positions[0].FilterName = "Blue";
                reopened.Direction = WheelDirection.Shortest;
                // Revert discards the unsaved name and direction and raises FiltersChanged.
                reopened.Revert();
                Assert.True(changed);
                Assert.Equal("Red", reopened.GetNames()[0]);
                Assert.Equal(WheelDirection.Reverse, reopened.Direction);
            }
        }

        [Fact]
        public void DeclinedFirmwareIsNotOfferedAgainForAWeek()
        {
            var registry = new RegistrySettings(NewWheelId());
            // A fresh id has no record yet, so a reminder is due.
            Assert.True(registry.ShouldRemind("Wheel 8", "3.4.0"));

            registry.UpdateIntermittentReminder("Wheel 8", "3.4.0");
            // Only the same hardware and version are suppressed; changing either one brings the
            // reminder back.
            Assert.False(registry.ShouldRemind("Wheel 8", "3.4.0"));
            Assert.True(registry.ShouldRemind("Wheel 8", "3.5.0"));
            Assert.True(registry.ShouldRemind("Wheel 5", "3.4.0"));

            registry.ResetReminder();
            Assert.True(registry.ShouldRemind("Wheel 8", "3.4.0"));

            registry.UpdateIntermittentReminder("Wheel 8", "3.4.0");
            // Backdating the stored date by eight days pushes it past the seven-day interval.
            registry.SetStringValue("ReminderDate", DateTime.UtcNow.AddDays(-8).ToString("o", CultureInfo.InvariantCulture));
            Assert.True(registry.ShouldRemind("Wheel 8", "3.4.0"));
        }
    }
}
