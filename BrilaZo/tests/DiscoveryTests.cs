/*
 * Advertises two units with an mDNS responder on this machine and checks that a browser lists both
 * with the values from their PTR, SRV, TXT and A records. It then checks that a second browser
 * finds them again. WaitForUnits polls because the answers arrive some time after the query.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Threading;
using BrilaZo;
using Makaretu.Dns;
using Xunit;

namespace BrilaZo.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// Polls every 100 ms until count units are listed or 5 s pass. It returns the last list
        /// either way, so a shortfall shows up in the caller's count assertion.
        /// </summary>
        private static ConcurrentDictionary<string, FENSANIADeviceInfo> WaitForUnits(DeviceListInterfaceWrapper wrapper, int count)
        {
            Stopwatch watch = Stopwatch.StartNew();
            ConcurrentDictionary<string, FENSANIADeviceInfo> devices = wrapper.GetDeviceList();
            while (devices.Count < count && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(100);
                devices = wrapper.GetDeviceList();
            }
            return devices;
        }

        [Fact]
        public void ListsAdvertisedUnitsAndFindsThemAgainAfterRestart()
        {
            using (MulticastService mdns = new MulticastService())
            using (ServiceDiscovery sd = new ServiceDiscovery(mdns))
            {
                // Advertising waits until the responder has found a network interface, so the
                // advertised units have an interface to be answered on.
                ManualResetEvent ready = new ManualResetEvent(false);
                mdns.NetworkInterfaceDiscovered += (s, e) => ready.Set();
                mdns.Start();
                Assert.True(ready.WaitOne(5000));

                ServiceProfile device = new ServiceProfile("Stage Box", "_netiodevice._tcp", 80, new[] { IPAddress.Loopback });
                device.AddProperty("uid", "0001f2fffe0012ab");
                ServiceProfile netSwitch = new ServiceProfile("Rack Switch", "_netioswitch._tcp", 8080, new[] { IPAddress.Loopback });
                netSwitch.AddProperty("uid", "0001f2fffe0034cd");
                sd.Advertise(device);
                sd.Advertise(netSwitch);

                DeviceListInterfaceWrapper wrapper = new DeviceListInterfaceWrapper();
                ConcurrentDictionary<string, FENSANIADeviceInfo> devices = WaitForUnits(wrapper, 2);
                wrapper.Dispose();

                Assert.Equal(2, devices.Count);
                // A key joins uid, service type and instance name: 0001f2fffe0012ab + netiodevice
                // + Stage Box.
                FENSANIADeviceInfo m = devices["0001f2fffe0012abnetiodeviceStage Box"];
                Assert.Equal("Stage Box", m.fName);
                Assert.Equal("netiodevice", m.fServiceType);
                Assert.Equal("0001f2fffe0012ab", m.fUID);
                // Both profiles list only the loopback address, so the A record of the SRV target
                // gives 127.0.0.1.
                Assert.Equal("127.0.0.1", m.fIP);
                Assert.Equal("http://Stage Box.netiodevice.local:80/", m.fURL);
                m = devices["0001f2fffe0034cdnetioswitchRack Switch"];
                Assert.Equal("netioswitch", m.fServiceType);
                Assert.Equal("http://Rack Switch.netioswitch.local:8080/", m.fURL);

                // What DeviceListHandler.RestartDLI does every 30 s. A responder answers the
                // same question at most once a second, so the test waits longer than that.
                Thread.Sleep(1500);
                // The new browser must hear both units afresh rather than reuse what the first one
                // heard.
                wrapper = new DeviceListInterfaceWrapper();
                devices = WaitForUnits(wrapper, 2);
                wrapper.Dispose();
                // A second Dispose, which IDisposable permits, must not release the list again.
                wrapper.Dispose();
                Assert.Equal(2, devices.Count);
            }
        }
    }
}
