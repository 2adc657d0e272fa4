/*
 * Turns an Intel HEX file into a flat byte image for the bootloader. HexParser gathers the ':'
 * record lines, sizes a buffer from the leading data records and pre-fills it, then each HexRecord
 * copies its bytes into place at its address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace USB.FilterWheel.Controller
{
    class HexParser
    {
        private readonly string _filename;

        public HexParser(string filename)
        {
            _filename = filename;
        }

        public byte[] Execute()
        {
            var lines = File.ReadAllLines(_filename);
            var records = new List<HexRecord>();
            foreach (var line in lines)
            {
                if (line.StartsWith(":"))
                {
                    records.Add(new HexRecord(line));
                }
            }

            
            // Only the data records before the first record of another type count, so addresses
            // are plain 16-bit offsets; if the first record is not data, Max throws on the empty
            // sequence.
            var fwlength = records.TakeWhile(x => x.RecordType == 0).Max(x => (x.Address + x.ByteCount));
            // E.g. highest end 200: 200 % 64 = 8, so 56 is added to reach 256, then the next line
            // adds a further 64 for 320 bytes.
            fwlength += fwlength%64 == 0 ? 0 : 64 - fwlength%64; // pad to 64 byte boundary
            fwlength += 64;

            var data = new byte[fwlength];

            for (int i = 0; i < fwlength; i++)
            {
                // Unwritten gaps hold the alternating filler 0xFF, 0x3F.
                data[i] = (byte)(i % 2 == 0 ? 0xFF : 0x3F);
            }

            // The extra final 64-byte block is all 0xFF.
            for (int i = fwlength - 64; i < fwlength; i++)
            {
                data[i] = 0xFF;
            }

            foreach (var hexRecord in records.TakeWhile(x => x.RecordType == 0))
            {
                hexRecord.UpdateData(data);
            }

            return data;
        }

    }

    class HexRecord
    {
        /// <summary>
        /// Parses ":LLAAAATT", then for data records LL data bytes and a checksum byte; a short
        /// line makes Substring throw and a non-hex digit makes Parse throw.
        /// </summary>
        public HexRecord(string line)
        {
            if (!line.StartsWith(":"))
            {
                throw new InvalidDataException("Bad hex record");
            }
            ByteCount = ParseHex(line.Substring(1, 2));
            Address = ParseHex(line.Substring(3, 4));
            RecordType = ParseHex(line.Substring(7, 2));
            if (RecordType == 0)
            {
                Data = new byte[ByteCount];
                int pos = 9;
                for (int i = 0; i < ByteCount; i++)
                {
                    Data[i] = (byte)ParseHex(line.Substring(pos, 2));
                    pos += 2;
                }
                CheckSum = (byte)ParseHex(line.Substring(pos, 2));
                CheckChecksum();
            }
        }

        /// <summary>
        /// Every byte of the record, checksum included, must sum to 0 modulo 256; e.g. count 01,
        /// address 0000, type 00, data 55 gives a sum of 0x56, so the checksum must be 0xAA.
        /// </summary>
        private void CheckChecksum()
        {
            var sum = Data.Aggregate(0, (current, b) => current + b);
            sum += ByteCount + RecordType + (Address&0xFF) + (Address>>8);
            sum += CheckSum;
            if ((sum & 0xFF) != 0)
            {
                throw new InvalidDataException("Bad checksum");
            }
        }

        public int ByteCount { get; set; }
        public int Address { get; set; }

        public int RecordType { get; set; }
        public byte[] Data { get; set; }
        public byte CheckSum { get; set; }

        private int ParseHex(string hex)
        {
            return int.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// Copies the record's bytes to data[Address..]; Execute sizes the buffer so that each data
        /// record fits.
        /// </summary>
        public void UpdateData(byte[] data)
        {
            for (int i = 0; i < ByteCount; i++)
            {
                data[Address + i] = Data[i];
            }
        }
    }
}
