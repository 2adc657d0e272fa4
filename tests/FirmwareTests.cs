/*
 * Each test works in its own temp folder, created in the constructor and deleted in Dispose. The
 * tests write hex files whose first two lines give the target and version, followed by Intel HEX
 * records built by Record. These files are fed to HexParser directly, to the folder searches of
 * FirmwareUpdater, and to an upload to a wheel from WheelStandIn. The last test instead places a
 * file beside the controller assembly and records a declined reminder in the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace USB.FilterWheel.Controller.Tests
{
    /// <summary>
    /// Firmware updates: finding a newer firmware file, and uploading it through the
    /// bootloader of the stand-in wheel.
    /// </summary>
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID name is made for each instance; xUnit creates one instance per test, so
        /// tests do not share files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid().ToString("N"));

        public FirmwareTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// One Intel HEX data record, with its checksum.
        /// </summary>
        private static string Record(int address, params byte[] data)
        {
            // The header bytes are the length, the address high byte, the address low byte and
            // record type 0. For example, Record(0x0050, 0xAA, 0xBB) gives 02 00 50 00 AA BB
            // followed by the checksum.
            var bytes = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, 0 };
            bytes.AddRange(data);
            // The checksum is the two's complement of the byte sum, cut to one byte. For example,
            // 02+00+50+00+AA+BB = 0x1B7, so the checksum is 0x49.
            bytes.Add((byte)-bytes.Sum(b => (int)b));
            return ":" + String.Concat(bytes.Select(b => b.ToString("X2")));
        }

        private static string WriteHexFile(string folder, string name, string target, string version, params string[] records)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllLines(path, new[] { "Target: " + target, "Version: " + version }.Concat(records));
            return path;
        }

        [Fact]
        public void HexParserPlacesRecordsInAPaddedImage()
        {
            var file = WriteHexFile(_folder, "a.hex", "W", "1.0.0",
                                    Record(0x0000, 1, 2, 3, 4), Record(0x0050, 0xAA, 0xBB), ":00000001FF", Record(0x0100, 9));

            byte[] image = new HexParser(file).Execute();

            // The data ends at 0x52: padded to 128, then 64 more; the record after the end record is left out.
            Assert.Equal(192, image.Length);
            // The unwritten gaps checked at offsets 4 and 0x52 hold FF 3F, while the 64 bytes
            // added from 128 onward are all FF.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF, 0x3F }, image.Take(6));
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xFF, 0x3F }, image.Skip(0x50).Take(4));
            Assert.All(image.Skip(128), b => Assert.Equal(0xFF, b));

            // This keeps the first 13 characters of a two-byte record (the colon, header and data)
            // and puts 00 where its checksum FB was, so the parser must reject it.
            var bad = WriteHexFile(_folder, "bad.hex", "W", "1.0.0", Record(0, 1, 2).Substring(0, 13) + "00");
            Assert.Equal("Bad checksum", Assert.Throws<InvalidDataException>(() => new HexParser(bad).Execute()).Message);
        }

        [Fact]
        public void FindsTheNewestFirmwareForEachDevice()
        {
            // Versions compare as numbers, so 3.10.0 beats 3.2.0 and 3.1.0 for WheelA. A Target
            // line that lists two names counts for both devices.
            WriteHexFile(_folder, "a1.hex", "WheelA", "3.1.0", Record(0, 1));
            WriteHexFile(_folder, "a2.hex", "WheelA", "3.10.0", Record(0, 1));
            WriteHexFile(_folder, "ab.hex", "WheelA, WheelB", "3.2.0", Record(0, 1));
            WriteHexFile(_folder, "b.hex", "WheelB", "3.9.9", Record(0, 1));

            Assert.Equal(new FirmwareVersion("3.10.0"), FirmwareUpdater.FindNewerFirmwareVersionInFolder("WheelA", _folder));
            Assert.Equal(new FirmwareVersion("3.9.9"), FirmwareUpdater.FindNewerFirmwareVersionInFolder("WheelB", _folder));
            Assert.Null(FirmwareUpdater.FindNewerFirmwareVersionInFolder("WheelC", _folder));
            Assert.Null(FirmwareUpdater.FindNewerFirmwareVersionInFolder("WheelA", Path.Combine(_folder, "none")));

            // A WheelA file with version 3.1.0 exists, yet asking for WheelB at 3.1.0 gives null,
            // so the target must match as well as the version.
            Assert.Equal(Path.Combine(_folder, "ab.hex"),
                         FirmwareUpdater.FindFirmwareFileInFolder("WheelB", _folder, new FirmwareVersion("3.2.0")));
            Assert.Null(FirmwareUpdater.FindFirmwareFileInFolder("WheelB", _folder, new FirmwareVersion("3.1.0")));
        }

        [Fact]
        public void FirmwareVersionsParseAndOrder()
        {
            // The version is taken from within the text. A two-part version or an empty string
            // falls back to 0.0.0.
            Assert.Equal("3.3.0", new FirmwareVersion("Firmware 3.3.0").ToString());
            Assert.Equal("0.0.0", new FirmwareVersion("Firmware v1.1").ToString());
            Assert.Equal("0.0.0", new FirmwareVersion("").ToString());

            // Each part compares as a number, so 1.10.0 is above 1.9.5, and a higher first part
            // outranks any second or third part.
            Assert.True(new FirmwareVersion("1.10.0") > new FirmwareVersion("1.9.5"));
            Assert.True(new FirmwareVersion("1.99.99") < new FirmwareVersion("2.0.0"));
            Assert.True(new FirmwareVersion("3.2.7") >= new FirmwareVersion("3.2.7"));
            Assert.False(new FirmwareVersion("3.2.6") >= new FirmwareVersion("3.2.7"));
            Assert.True(new FirmwareVersion("3.2.7") != new FirmwareVersion("3.2.8"));
            // The == operator accepts null on either side: two nulls are equal, but a version and
            // null are not.
            Assert.True((FirmwareVersion)null == null);
            Assert.False(new FirmwareVersion("1.0.0") == null);
        }

        [Fact]
        public void UploadsTheImageThroughTheBootloader()
        {
            var image = Path.Combine(_folder, "received.bin");
            var file = WriteHexFile(_folder, "up.hex", "Wheel", "3.4.0",
                                    Record(0x0000, 0x12, 0x34, 0x56), Record(0x0040, 0x78, 0x9A), ":00000001FF");
            var progress = new List<string>();

            using (var wheel = WheelStandIn.Start("--image " + image))
            {
                var updater = new FirmwareUpdater(file, wheel.Port, "3.4.0");
                // The list is locked because the handler can run on a thread other than the
                // test's.
                updater.OnProgress += (s, e) => { lock (progress) progress.Add(e.Status); };

                Assert.True(updater.Execute());
            }
            // The bytes the wheel received must equal the parsed image exactly, padding included.
            Assert.Equal(new HexParser(file).Execute(), File.ReadAllBytes(image));
            Assert.Equal("All done...", progress.Last());
        }

        [Fact]
        public void AWheelUnpluggedDuringTheUpdateIsReported()
        {
            var file = WriteHexFile(_folder, "up.hex", "Wheel", "3.4.0", Record(0x0000, 0x12), ":00000001FF");
            var progress = new List<string>();

            using (var wheel = WheelStandIn.Start())
            {
                var updater = new FirmwareUpdater(file, wheel.Port, "3.4.0");
                updater.OnProgress += (s, e) =>
                    {
                        progress.Add(e.Status);
                        if (e.Status == "Bootloader Detected")
                            wheel.Dispose();
                    };

                Assert.False(updater.Execute());
            }
            Assert.StartsWith("Update of firmware failed (try again!) : ", progress.Last());
        }

        [Fact]
        public void DeclinedFirmwareIsNotOfferedAndTheWheelStaysConnected()
        {
            string hardware = "Wheel-" + Guid.NewGuid().ToString("N");
            string wheelId = "Test-" + Guid.NewGuid().ToString("N");
            var firmwareFolder = Path.Combine(Path.GetDirectoryName(typeof(WheelController).Assembly.Location), "Firmware", hardware);
            Directory.CreateDirectory(firmwareFolder);
            try
            {
                WriteHexFile(firmwareFolder, "new.hex", hardware, "9.0.0", Record(0, 1));
                // The reminder is recorded before connecting, so the 9.0.0 update counts as
                // declined and the controller goes on to move normally.
                new RegistrySettings(wheelId).UpdateIntermittentReminder(hardware, "9.0.0");

                using (var wheel = WheelStandIn.Start("--hardware " + hardware))
                using (var wc = new WheelController(wheel.Port, WheelDirection.Forward, wheelId))
                {
                    Assert.Equal(new FirmwareVersion("9.0.0"), FirmwareUpdater.FindNewerFirmwareVersion(wc.Hardware));
                    wc.CheckForNewFirmware(null);
                    wc.GotoPosition(1);
                    Assert.Equal(1, wc.GetPosition());
                }
            }
            finally
            {
                // This folder sits beside the assembly, outside the temp folder that Dispose
                // removes, so it must be deleted here.
                Directory.Delete(firmwareFolder, true);
            }
        }
    }
}
