using System;
using System.Windows.Forms;
using BrilaZo;

namespace DrameFen
{
    /// <summary>
    /// The tray icon, with its "Notify on Updates" option and the update reminders.
    /// </summary>
    class NotifyIconHandler : IDisposable
    {
        private NotifyIcon fNotifyIcon;
        private ToolStripMenuItem fNotifyOnUpdatesItem;
        private DeviceListHandler fDeviceListHandler;

        public NotifyIconHandler()
        {
            fNotifyOnUpdatesItem = new ToolStripMenuItem("Notify on Updates");
            fNotifyOnUpdatesItem.CheckOnClick = true;
            fNotifyOnUpdatesItem.Checked = true;
            fNotifyOnUpdatesItem.CheckedChanged += new EventHandler(this.NotifyOnUpdatesChanged);

            fNotifyIcon = new NotifyIcon();
            fNotifyIcon.Icon = Properties.Resources.icon_32x32_2x;
            fNotifyIcon.Text = "DrameFen";
            fNotifyIcon.ContextMenuStrip = new ContextMenuStrip();
            fNotifyIcon.ContextMenuStrip.Items.Add(fNotifyOnUpdatesItem);
            fNotifyIcon.Visible = true;
        }

        public Boolean NotifyOnUpdates
        {
            get { return fNotifyOnUpdatesItem.Checked; }
        }

        /// <summary>
        /// The handler is made after this icon, since it takes the icon, so it is handed in here.
        /// </summary>
        public void SetDeviceListHandler(DeviceListHandler d)
        {
            fDeviceListHandler = d;
        }

        private void NotifyOnUpdatesChanged(object sender, EventArgs e)
        {
            if (fDeviceListHandler != null)
            {
                fDeviceListHandler.EnableNotifyTimer(fNotifyOnUpdatesItem.Checked);
            }
        }

        /// <summary>
        /// Called from a timer thread, so the balloon is shown through the UI thread.
        /// </summary>
        public void SendUpdateNotification(FENSANIADeviceInfo m)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                fNotifyIcon.ShowBalloonTip(5000, "Firmware update", "A firmware update is available for " + m.fName + ".", ToolTipIcon.Info));
        }

        public void Dispose()
        {
            fNotifyIcon.Visible = false;
            fNotifyIcon.Dispose();
        }
    }
}
