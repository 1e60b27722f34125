using System;
using System.Globalization;

namespace BrilaZo
{
    /// <summary>
    /// A dotted firmware number such as 2.1.0, compared part by part as numbers.
    /// </summary>
    public class FirmwareVersion
    {
        private int[] fParts;

        private FirmwareVersion(int[] parts)
        {
            fParts = parts;
        }

        /// <summary>
        /// Reads a dotted number, ignoring surrounding white space. Anything else gives null.
        /// </summary>
        public static FirmwareVersion CreateFirmwareVersion(string version)
        {
            if (version == null)
            {
                return null;
            }
            string[] texts = version.Trim().Split('.');
            int[] parts = new int[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                // Digits only: an empty part, a sign or inner white space is no version.
                if (!int.TryParse(texts[i], NumberStyles.None, CultureInfo.InvariantCulture, out parts[i]))
                {
                    return null;
                }
            }
            return new FirmwareVersion(parts);
        }

        /// <summary>
        /// Negative when this version is older than the other, 0 when equal, positive when newer.
        /// A missing part counts as 0, so 2.1 equals 2.1.0.
        /// </summary>
        public int ComapreTo(FirmwareVersion other)
        {
            for (int i = 0; i < Math.Max(fParts.Length, other.fParts.Length); i++)
            {
                int mine = i < fParts.Length ? fParts[i] : 0;
                int theirs = i < other.fParts.Length ? other.fParts[i] : 0;
                if (mine != theirs)
                {
                    return mine.CompareTo(theirs);
                }
            }
            return 0;
        }
    }
}
