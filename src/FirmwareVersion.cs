/*
 * Holds a three-part Major.Minor.Build version parsed from text, with value equality and ordering
 * operators so versions from firmware files and devices can be compared. Any parse failure gives
 * 0.0.0 instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace USB.FilterWheel.Controller
{
    public class FirmwareVersion : IEquatable<FirmwareVersion>
    {
        public bool Equals(FirmwareVersion other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Major == other.Major && Minor == other.Minor && Build == other.Build;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((FirmwareVersion)obj);
        }

        /// <summary>
        /// Hashes the same three fields that Equals compares, so equal versions hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var result = Major;
                result = (result * 397) ^ Minor;
                result = (result * 397) ^ Build;
                return result;
            }
        }

        public FirmwareVersion(string firmware)
        {
            try
            {
                // Leading non-digits are skipped, so "Firmware v1.1.0" parses as 1.1.0; text with
                // fewer than three parts, such as "1.2", or a part that is not a number, falls
                // into the catch and gives 0.0.0, and so does null.
                var stripped = string.Join("", firmware.SkipWhile(c => !char.IsDigit(c)));
                var splits = stripped.Split(new [] {'.'});
                Major = int.Parse(splits[0]);
                Minor = int.Parse(splits[1]);
                Build = int.Parse(splits[2]);
            }
            catch (Exception e)
            {
                Major = Minor = Build = 0;
                Trace.WriteLine("Exception parsing firmware string from '" + firmware + "' : " + e.Message);
            }
        }

        public int Major { get; private set; }
        public int Minor { get; private set; }
        public int Build { get; private set; }

        /// <summary>
        /// Two nulls are equal and a single null is not; otherwise all three parts must match.
        /// </summary>
        public static bool operator == (FirmwareVersion left, FirmwareVersion right)
        {
            if ((object) left == null && (object) right == null)
                return true;
            if ((object) left == null || (object) right == null)
                return false;
            if (Compare(left.Major, right.Major) != null)
                return false;
            if (Compare(left.Minor, right.Minor) != null)
                return false;
            if (Compare(left.Build, right.Build) != null)
                return false;
            return true;
        }

        public static bool operator != (FirmwareVersion left, FirmwareVersion right)
        {
            return !(left == right);
        }


        /// <summary>
        /// The first part that differs decides, so 1.10.0 &gt; 1.9.5 because 10 &gt; 9; equal
        /// versions give false, and a null operand throws.
        /// </summary>
        public static bool operator > (FirmwareVersion left, FirmwareVersion right)
        {
            var major = Compare(left.Major, right.Major);
            if (major != null)
                return (bool) major;
            var minor = Compare(left.Minor, right.Minor);
            if (minor != null)
                return (bool) minor;
            var build = Compare(left.Build, right.Build);
            return build != null && (bool) build;
        }

        /// <summary>
        /// Returns true if i is larger, false if smaller, and null if equal, so callers can move on
        /// to the next part.
        /// </summary>
        private static bool? Compare(int i, int j)
        {
            if (i > j)
                return true;
            if (i < j)
                return false;
            return null;
        }

        /// <summary>
        /// Defined as neither equal nor greater.
        /// </summary>
        public static bool operator < (FirmwareVersion left, FirmwareVersion right)
        {
            if (left == right)
                return false;
            return !(left > right);
        }

        public static bool operator <= (FirmwareVersion left, FirmwareVersion right)
        {
            return (left == right) || (left < right);
        }

        public static bool operator >= (FirmwareVersion left, FirmwareVersion right)
        {
            return (left == right) || (left > right);
        }

        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}", Major, Minor, Build);
        }
    }
}
