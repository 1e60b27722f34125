/*
 * Builds the tray icon first and the device list handler from it, then hands the handler back to
 * the icon, which ignores option changes until then.
 */
using System;
using System.Windows;

namespace DrameFen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private NotifyIconHandler fNotifyIconHandler;
        private DeviceListHandler fDeviceListHandler;

        public MainWindow()
        {
            this.InitializeComponent();
            fNotifyIconHandler = new NotifyIconHandler();
            // NotifyOnUpdates is read once here, while the option is still checked; later changes
            // reach the handler through EnableNotifyTimer.
            fDeviceListHandler = new DeviceListHandler(fStackPanel, fShowSwitchesItem, fNotifyIconHandler, fNotifyIconHandler.NotifyOnUpdates);
            fNotifyIconHandler.SetDeviceListHandler(fDeviceListHandler);
            // The list starts empty, which shows the blank tile.
            fDeviceListHandler.RefreshStackPanel();
        }

        private void ShowSwitchesClick(object sender, RoutedEventArgs e)
        {
            fDeviceListHandler.RefreshStackPanel();
        }

        protected override void OnClosed(EventArgs e)
        {
            fNotifyIconHandler.Dispose();
            base.OnClosed(e);
        }
    }
}
