using System.Runtime.InteropServices;

namespace BrilaZo
{
    /// <summary>
    /// One multicast DNS browser, kept in unmanaged memory: made by DeviceListFunctions.create,
    /// freed by DeviceListFunctions.delete. Its managed parts, the socket and the records heard,
    /// are reached through GCHandles.
    /// </summary>
    internal struct DeviceListInterface
    {
        public GCHandle fSocket;
        public GCHandle fRecords;
    }
}
