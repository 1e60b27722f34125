/*
 * Wraps a native device-list object through a pointer: the constructor creates it and starts
 * listening, GetDeviceList reads the current devices through it, and Dispose stops listening and
 * deletes it.
 */
using System;
using System.Collections.Concurrent;

namespace BrilaZo
{
    public class DeviceListInterfaceWrapper : IDisposable
    {
        unsafe private DeviceListInterface* fDeviceListInterface;

        public unsafe DeviceListInterfaceWrapper()
        {
            this.fDeviceListInterface = DeviceListFunctions.create();
            // Listening starts here, so callers need no separate start step before GetDeviceList.
            DeviceListFunctions.startListening(this.fDeviceListInterface);
        }

        public unsafe ConcurrentDictionary<string, FENSANIADeviceInfo> GetDeviceList()
        {
            return DeviceListFunctions.getDeviceList(this.fDeviceListInterface);
        }

        private unsafe void ReleaseDeviceList()
        {
            if (this.fDeviceListInterface != null)
            {
                // Listening is stopped before the object is deleted.
                DeviceListFunctions.stopListening(this.fDeviceListInterface);
                DeviceListFunctions.delete(this.fDeviceListInterface);
                // Cleared, so a second Dispose finds nothing left to release.
                this.fDeviceListInterface = null;
            }
        }

        /// <summary>
        /// Only the disposing path releases the native object; passing false does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ReleaseDeviceList();
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
