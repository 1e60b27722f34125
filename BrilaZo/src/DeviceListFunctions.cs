using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BrilaZo
{
    /// <summary>
    /// The functions of a DeviceListInterface. While listening it holds a UDP socket on port 5353,
    /// shared with other mDNS programs, in the group 224.0.0.251, and keeps the PTR, SRV, TXT and
    /// A records of every response heard there. Records are never expired: the caller makes a new
    /// interface to forget units that left.
    /// </summary>
    internal static unsafe class DeviceListFunctions
    {
        private const int kPort = 5353;
        private static readonly IPAddress kGroup = IPAddress.Parse("224.0.0.251");
        private static readonly string[] kServices = { "_netiohost._tcp.local", "_netiodevice._tcp.local", "_netioswitch._tcp.local" };

        /// <summary>
        /// The records heard so far, by owner name. Lock the object before use.
        /// </summary>
        private class Records
        {
            // Service instance -> its service name, from PTR records.
            public Dictionary<string, string> fServices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Service instance -> SRV target host and port.
            public Dictionary<string, KeyValuePair<string, int>> fTargets = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.OrdinalIgnoreCase);
            // Service instance -> the uid value of its TXT record.
            public Dictionary<string, string> fUIDs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Host -> IPv4 address, from A records.
            public Dictionary<string, string> fAddresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public static DeviceListInterface* create()
        {
            DeviceListInterface* d = (DeviceListInterface*)Marshal.AllocHGlobal(sizeof(DeviceListInterface));
            d->fSocket = default(GCHandle);
            d->fRecords = GCHandle.Alloc(new Records());
            return d;
        }

        public static void delete(DeviceListInterface* d)
        {
            d->fRecords.Free();
            Marshal.FreeHGlobal((IntPtr)d);
        }

        /// <summary>
        /// Opens the socket, starts a background thread that reads it, and asks once for the
        /// instances of the three FENSANIA services.
        /// </summary>
        public static void startListening(DeviceListInterface* d)
        {
            UdpClient socket = new UdpClient(AddressFamily.InterNetwork);
            socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, kPort));
            socket.JoinMulticastGroup(kGroup);
            d->fSocket = GCHandle.Alloc(socket);

            // The thread holds only the managed objects, never the unmanaged interface.
            Records records = (Records)d->fRecords.Target;
            Thread listener = new Thread(() => Listen(socket, records));
            listener.IsBackground = true;
            listener.Start();

            byte[] query = MakeQuery();
            socket.Send(query, query.Length, new IPEndPoint(kGroup, kPort));
        }

        /// <summary>
        /// Closing the socket ends the listening thread.
        /// </summary>
        public static void stopListening(DeviceListInterface* d)
        {
            if (d->fSocket.IsAllocated)
            {
                ((UdpClient)d->fSocket.Target).Close();
                d->fSocket.Free();
            }
        }

        /// <summary>
        /// One entry for each instance whose SRV, TXT and A records are all known, under the key
        /// fUID + fServiceType + fName.
        /// </summary>
        public static ConcurrentDictionary<string, FENSANIADeviceInfo> getDeviceList(DeviceListInterface* d)
        {
            Records records = (Records)d->fRecords.Target;
            ConcurrentDictionary<string, FENSANIADeviceInfo> devices = new ConcurrentDictionary<string, FENSANIADeviceInfo>();
            lock (records)
            {
                foreach (var instance in records.fServices)
                {
                    KeyValuePair<string, int> target;
                    FENSANIADeviceInfo m = new FENSANIADeviceInfo();
                    if (records.fTargets.TryGetValue(instance.Key, out target)
                        && records.fUIDs.TryGetValue(instance.Key, out m.fUID)
                        && records.fAddresses.TryGetValue(target.Key, out m.fIP))
                    {
                        // "Stage Box._netiodevice._tcp.local" gives "Stage Box" and "netiodevice".
                        m.fName = instance.Key.Substring(0, instance.Key.Length - instance.Value.Length - 1);
                        m.fServiceType = instance.Value.Substring(1, instance.Value.IndexOf('.') - 1);
                        m.fURL = "http://" + target.Key + ":" + target.Value + "/";
                        devices[m.fUID + m.fServiceType + m.fName] = m;
                    }
                }
            }
            return devices;
        }

        private static byte[] MakeQuery()
        {
            // Header: id 0, flags 0, one question for each service.
            List<byte> query = new List<byte> { 0, 0, 0, 0, 0, (byte)kServices.Length, 0, 0, 0, 0, 0, 0 };
            foreach (string service in kServices)
            {
                foreach (string label in service.Split('.'))
                {
                    query.Add((byte)label.Length);
                    query.AddRange(Encoding.ASCII.GetBytes(label));
                }
                // End of name, type PTR (12), class IN (1).
                query.AddRange(new byte[] { 0, 0, 12, 0, 1 });
            }
            return query.ToArray();
        }

        private static void Listen(UdpClient socket, Records records)
        {
            IPEndPoint from = null;
            while (true)
            {
                byte[] packet;
                try
                {
                    packet = socket.Receive(ref from);
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                try
                {
                    ReadResponse(packet, records);
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentOutOfRangeException)
                {
                    // A truncated packet is dropped.
                }
            }
        }

        private static void ReadResponse(byte[] p, Records records)
        {
            // Queries, with the QR bit clear, are not read.
            if ((p[2] & 0x80) == 0)
            {
                return;
            }
            int questions = p[4] << 8 | p[5];
            int count = (p[6] << 8 | p[7]) + (p[8] << 8 | p[9]) + (p[10] << 8 | p[11]);
            int pos = 12;
            for (int i = 0; i < questions; i++)
            {
                ReadName(p, ref pos);
                pos += 4;
            }
            for (int i = 0; i < count; i++)
            {
                string name = ReadName(p, ref pos);
                int type = p[pos] << 8 | p[pos + 1];
                int data = pos + 10;
                pos = data + (p[pos + 8] << 8 | p[pos + 9]);
                lock (records)
                {
                    switch (type)
                    {
                        case 12: // PTR: service -> instance
                            string service = Array.Find(kServices, s => s.Equals(name, StringComparison.OrdinalIgnoreCase));
                            string instance = ReadName(p, ref data);
                            if (service != null && instance.EndsWith("." + service, StringComparison.OrdinalIgnoreCase))
                            {
                                records.fServices[instance] = service;
                            }
                            break;
                        case 33: // SRV: priority, weight, port, target
                            int port = p[data + 4] << 8 | p[data + 5];
                            data += 6;
                            records.fTargets[name] = new KeyValuePair<string, int>(ReadName(p, ref data), port);
                            break;
                        case 16: // TXT: length-prefixed key=value strings
                            for (int at = data; at < pos; at += p[at] + 1)
                            {
                                string text = Encoding.UTF8.GetString(p, at + 1, p[at]);
                                if (text.StartsWith("uid=", StringComparison.OrdinalIgnoreCase))
                                {
                                    records.fUIDs[name] = text.Substring(4);
                                }
                            }
                            break;
                        case 1: // A
                            records.fAddresses[name] = p[data] + "." + p[data + 1] + "." + p[data + 2] + "." + p[data + 3];
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a name at pos, following compression pointers, and moves pos past it. The labels
        /// are joined with dots, without a final dot.
        /// </summary>
        private static string ReadName(byte[] p, ref int pos)
        {
            StringBuilder name = new StringBuilder();
            int at = pos;
            int jumps = 0;
            // A packet whose pointers loop is cut short rather than read forever.
            while (p[at] != 0 && jumps < 64)
            {
                if ((p[at] & 0xC0) == 0xC0)
                {
                    if (jumps++ == 0)
                    {
                        pos = at + 2;
                    }
                    at = (p[at] & 0x3F) << 8 | p[at + 1];
                }
                else
                {
                    if (name.Length > 0)
                    {
                        name.Append('.');
                    }
                    name.Append(Encoding.UTF8.GetString(p, at + 1, p[at]));
                    at += p[at] + 1;
                }
            }
            if (jumps == 0)
            {
                pos = at + 1;
            }
            return name.ToString();
        }
    }
}
