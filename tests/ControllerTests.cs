/*
 * Each test starts a wheel through WheelStandIn with option text for hardware, firmware and slot
 * count, then opens a WheelController on its port. It drives the controller only through public
 * calls and asserts on what is read back. The nested using blocks dispose the controller first and
 * then the wheel, and the last test also routes the traffic into a CommsLogForm.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace USB.FilterWheel.Controller.Tests
{
    /// <summary>
    /// Connecting, moving, resetting, motor parameters and the comms log, through WheelController on
    /// the stand-in wheel.
    /// </summary>
    public class ControllerTests
    {
        /// <summary>
        /// Every test opens the controller this way, so they all share the direction Forward and
        /// the wheel id "ControllerTests".
        /// </summary>
        private static WheelController Open(WheelStandIn wheel)
        {
            return new WheelController(wheel.Port, WheelDirection.Forward, "ControllerTests");
        }

        [Fact]
        public void ConnectsAndIdentifiesTheWheel()
        {
            using (var wheel = WheelStandIn.Start("--hardware \"Test Wheel\" --firmware 3.3.0 --slots 7"))
            using (var wc = Open(wheel))
            {
                Assert.Equal("Test Wheel", wc.Hardware);
                Assert.Equal("3.3.0", wc.FirmwareVersion.ToString());
                Assert.StartsWith("SN", wc.SerialNum);
                Assert.Equal(7, wc.Slots);
                Assert.True(wc.IsInitialized);
                Assert.Equal(0, wc.GetPosition());
            }
        }

        [Fact]
        public void OldFirmwareHasFiveSlotsAndNoSerialNumber()
        {
            using (var wheel = WheelStandIn.Start("--firmware 1.5.0 --slots 8"))
            using (var wc = Open(wheel))
            {
                // Firmware 1.5.0 reports five slots even though the wheel was started with eight,
                // and no serial number is read.
                Assert.Equal(5, wc.Slots);
                Assert.Null(wc.SerialNum);
            }
        }

        [Fact]
        public void APortWithNoWheelIsReported()
        {
            using (var silent = WheelStandIn.Silent())
            {
                // The exact message is checked, including the port name and the final full stop,
                // so changing its wording breaks this test.
                var e = Assert.Throws<Exception>(() => Open(silent));
                Assert.Equal("No Filter Wheel Detected on " + silent.Port + ".", e.Message);
            }
        }

        [Fact]
        public void MovesEachWayToTheSlotAsked()
        {
            using (var wheel = WheelStandIn.Start("--slots 8"))
            using (var wc = Open(wheel))
            {
                Assert.True(wc.GotoPosition(3, WheelDirection.Forward) > TimeSpan.Zero);
                Assert.Equal(3, wc.GetPosition());
                wc.GotoPosition(1, WheelDirection.Reverse);
                Assert.Equal(1, wc.GetPosition());
                wc.GotoPosition(6, WheelDirection.Shortest);
                Assert.Equal(6, wc.GetPosition());
                Assert.Equal(0, wc.GetApproachDetail());

                // With eight slots the valid range is 0 to 7, so both 8 and -1 throw
                // ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => wc.GotoPosition(8));
                Assert.Throws<ArgumentOutOfRangeException>(() => wc.GotoPosition(-1));
            }
        }

        [Fact]
        public void AFailedMoveLeavesThePositionUnknownUntilReset()
        {
            // Firmware before 1.6.5 is taken to have five slots, so this three-slot wheel refuses slot 5.
            using (var wheel = WheelStandIn.Start("--firmware 1.5.0 --slots 3"))
            using (var wc = Open(wheel))
            {
                // Index 4 fails on this three-slot wheel. Afterwards IsInitialized is false, the
                // position reads 0 and further moves return TimeSpan.Zero until ResetWheel is
                // called.
                Assert.Throws<InvalidOperationException>(() => wc.GotoPosition(4, WheelDirection.Shortest));
                Assert.False(wc.IsInitialized);
                Assert.Equal(0, wc.GetPosition());
                Assert.Equal(TimeSpan.Zero, wc.GotoPosition(1));

                // ResetWheel restores the initialized state, so the next move to slot 1 succeeds.
                wc.ResetWheel();
                wc.GotoPosition(1);
                Assert.Equal(1, wc.GetPosition());
            }
        }

        [Fact]
        public void ResetAndFactoryDefaultsReturnToTheFirstSlot()
        {
            using (var wheel = WheelStandIn.Start())
            using (var wc = Open(wheel))
            {
                // The speed read first is the default that FactoryDefaults must restore after
                // SetSpeed has changed it.
                int speed = wc.GetSpeed();
                wc.GotoPosition(4);
                wc.ResetWheel();
                Assert.Equal(0, wc.GetPosition());
                Assert.True(wc.IsInitialized);

                // No effect of RecalibrateWheel is asserted; the test only goes on to move and
                // restore the defaults after it.
                wc.RecalibrateWheel();
                wc.SetSpeed(speed + 1);
                wc.GotoPosition(2);
                wc.FactoryDefaults();
                Assert.Equal(0, wc.GetPosition());
                Assert.Equal(speed, wc.GetSpeed());
            }
        }

        [Fact]
        public void MotorParametersAreSetAndReadBack()
        {
            using (var wheel = WheelStandIn.Start("--firmware 3.3.0"))
            using (var wc = Open(wheel))
            {
                wc.SetSpeed(9);
                Assert.Equal(9, wc.GetSpeed());
                wc.SetSpeed(10);
                Assert.Equal(10, wc.GetSpeed());

                wc.SetThreshold(33);
                Assert.Equal(33, wc.GetNumericThreshold());
                // Each threshold step moves the value by one and returns the firmware's text, so
                // 33 becomes 34 and then returns to 33.
                Assert.Equal("Current Threshold : 34", wc.IncreaseThreshold());
                Assert.Equal("Current Threshold : 33", wc.DecreaseThreshold());

                // Pulse width is compared as text: one increase must change the string and one
                // decrease must return the original.
                string width = wc.GetPulseWidth();
                Assert.NotEqual(width, wc.IncreasePulseWidth());
                Assert.Equal(width, wc.DecreasePulseWidth());

                wc.SetJitter(6);
                Assert.Equal(6, wc.GetJitter());
                // Calibration accepts negative values, and both -2 and 3 read back unchanged.
                wc.SetCalibration(-2);
                Assert.Equal(-2, wc.GetCalibration());
                wc.SetCalibration(3);
                Assert.Equal(3, wc.GetCalibration());

                wc.SetPlanetaryMode(true);
                Assert.True(wc.GetPlanetaryMode());
                wc.SetPlanetaryMode(false);
                Assert.False(wc.GetPlanetaryMode());
                wc.SetAutoCenter(true);
                Assert.True(wc.GetAutoCenter());
                Assert.NotEqual("", wc.GetSensorReadings());
            }
        }

        [Fact]
        public void OlderFirmwareTakesItsOwnCommands()
        {
            using (var wheel = WheelStandIn.Start("--firmware 1.7.0"))
            using (var wc = Open(wheel))
            {
                // Before 1.8.0 speed 10 is sent as 0; before 2.0.0 calibration is stepped with C1/C2.
                wc.SetSpeed(10);
                Assert.Equal(10, wc.GetSpeed());
                wc.SetCalibration(2);
                Assert.Equal(2, wc.GetCalibration());
                // On 1.7.0 the threshold and pulse-width steps return a fixed message instead of a
                // reading.
                Assert.Equal("Not supported by this Firmware Version", wc.IncreaseThreshold());
                Assert.Equal("Not supported by this Firmware Version", wc.IncreasePulseWidth());
            }
        }

        [Fact]
        public void CommsLogWindowShowsTheTrafficOfAMove()
        {
            using (var wheel = WheelStandIn.Start())
            using (var wc = Open(wheel))
            using (var form = new CommsLogForm())
            {
                form.Show();
                wc.GotoPosition(2);
                // DoEvents processes pending window messages before the text box is read; the
                // asserts rely on the log having reached the box by then.
                Application.DoEvents();

                // Controls[0] is read as the log box, so adding a control ahead of it in
                // CommsLogForm breaks this test.
                string log = form.Controls[0].Text;
                Assert.Contains("Sent: F2", log);
                Assert.Contains("Received: P3", log);
                Assert.Contains("Movement took", log);

                // A note typed into the box stays, and later traffic is added after it.
                var box = (TextBox)form.Controls[0];
                box.AppendText("Checked filter order before tonight's run\r\n");
                wc.SendInfoEvent("Run started");
                Application.DoEvents();
                // The SendInfoEvent text must follow directly after the typed line, and each line
                // ends in CR LF.
                Assert.EndsWith("Checked filter order before tonight's run\r\nRun started\r\n", box.Text);
            }
        }
    }
}
