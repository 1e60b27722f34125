namespace BrilaZo
{
    /// <summary>
    /// One unit as discovered over multicast DNS, with the model, firmware and update flag that
    /// the program fills in later.
    /// </summary>
    public class FENSANIADeviceInfo
    {
        public string fName;
        public string fServiceType;
        public string fUID;
        public string fIP;
        public string fURL;
        public string fModel = "";
        public FirmwareVersion fFirmware;
        public bool fUpdateAvailable;

        public FENSANIADeviceInfo()
        {
        }

        public FENSANIADeviceInfo(FENSANIADeviceInfo m)
        {
            fName = m.fName;
            fServiceType = m.fServiceType;
            fUID = m.fUID;
            fIP = m.fIP;
            fURL = m.fURL;
            fModel = m.fModel;
            fFirmware = m.fFirmware;
            fUpdateAvailable = m.fUpdateAvailable;
        }

        /// <summary>
        /// Equal when the five discovered values are equal. Model, firmware and the update flag
        /// are left out, so a poll sees a unit as changed only when its discovery changed.
        /// </summary>
        public override bool Equals(object obj)
        {
            FENSANIADeviceInfo m = obj as FENSANIADeviceInfo;
            return m != null && fName == m.fName && fServiceType == m.fServiceType && fUID == m.fUID
                && fIP == m.fIP && fURL == m.fURL;
        }

        public override int GetHashCode()
        {
            return (fName + "\n" + fServiceType + "\n" + fUID + "\n" + fIP + "\n" + fURL).GetHashCode();
        }
    }
}
