/*
 * Checks the firmware number rules and which fields of a discovered unit count for equality.
 */
using BrilaZo;
using Xunit;

namespace BrilaZo.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Only for valid strings: a null version would make ComapreTo throw.
        /// </summary>
        private static int Compare(string mine, string theirs)
        {
            return FirmwareVersion.CreateFirmwareVersion(mine).ComapreTo(FirmwareVersion.CreateFirmwareVersion(theirs));
        }

        [Fact]
        public void FirmwareVersionsCompareAsNumbersPartByPart()
        {
            Assert.True(Compare("2.0.9", "2.1.0") < 0);
            // Parts compare as numbers, so 10 beats 9, although "1.10" sorts before "1.9" as text.
            Assert.True(Compare("1.10", "1.9") > 0);
            Assert.Equal(0, Compare(" 2.1 ", "2.1.0"));
            Assert.True(Compare("2.1", "2.1.1") < 0);
        }

        /// <summary>
        /// Each input fails somewhere: null at once, "" as one empty part, and the rest through a
        /// part with letters, nothing between dots, or a sign.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("2.1.0 build 7")]
        [InlineData("v2.1")]
        [InlineData("2..1")]
        [InlineData("-2.1")]
        public void WhatIsNotAVersionGivesNull(string text)
        {
            Assert.Null(FirmwareVersion.CreateFirmwareVersion(text));
        }

        [Fact]
        public void DeviceInfoEqualsComparesTheDiscoveredValuesOnly()
        {
            FENSANIADeviceInfo m = new FENSANIADeviceInfo();
            m.fName = "Stage Box";
            m.fServiceType = "netiodevice";
            m.fUID = "0001f2fffe0012ab";
            m.fIP = "127.0.0.1";
            m.fURL = "http://stagebox.local:80/";
            FENSANIADeviceInfo same = new FENSANIADeviceInfo(m);
            same.fModel = "Box";
            same.fUpdateAvailable = true;
            Assert.True(m.Equals(same));
            Assert.Equal(m.GetHashCode(), same.GetHashCode());

            // The IP is one of the five discovered values, so a move makes the unit unequal.
            FENSANIADeviceInfo moved = new FENSANIADeviceInfo(m);
            moved.fIP = "127.0.0.2";
            Assert.False(m.Equals(moved));
        }
    }
}
