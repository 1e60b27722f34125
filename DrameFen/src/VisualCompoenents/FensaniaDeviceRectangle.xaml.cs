/*
 * WPF user control that shows one discovered FENSANIADeviceInfo entry as a clickable tile and
 * opens that entry's web page in the browser. The constructor copies the entry's fields, shows an
 * icon chosen by service type and builds a fallback address in fIP. A click picks between the
 * advertised fURL and that fallback, depending on the default browser read from the registry and
 * on whether an uninstall entry named "Bonjour" exists. The static kLocalIP is shared by all
 * instances and lets the constructor point entries on this machine at localhost.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Net;	//For DNS stuff
using System.Net.Sockets; 	//for Address Family

using Microsoft.Win32;

using BrilaZo;


namespace DrameFen.VisualCompoenents
{
	/// <summary>
	/// Interaction logic for FensaniaDeviceRectangle.xaml
	/// </summary>
	public partial class FensaniaDeviceRectangle : UserControl
    {
        /// <summary>
        /// Mapped from the per-user http UserChoice ProgId; Unknown covers a missing key, a missing
        /// value or any unlisted ProgId.
        /// </summary>
        private enum BrowserApplication
        {
            InternetExplorer,
            Firefox,
            Chrome,
            Unknown
        };

        /// <summary>
        /// Stays false for the parameterless constructor, so clicks on such a tile open nothing.
        /// </summary>
        bool fIsDevice;
        string fUrl;
        string	fUID;
        string	fIP;
        string	fServiceType;
        /// <summary>
        /// Resolved once, when the class is first used, through a DNS lookup of this host's own
        /// name.
        /// </summary>
        private static string kLocalIP = GetLocalIPAddress();

		public FensaniaDeviceRectangle()
		{
			this.InitializeComponent();
            fIsDevice = false;
		}

        public FensaniaDeviceRectangle(FENSANIADeviceInfo m)
        {
            this.InitializeComponent();
            fIsDevice = true;
            fUrl		= m.fURL;
            fUID		= m.fUID;
            fIP			= "http://" + m.fIP;
            fServiceType= m.fServiceType;

            fDeviceLabel.Content = m.fName;

            if (fServiceType.Equals ("netioswitch"))
            {
                fSwitchImage.Visibility = Visibility.Visible;
            }
            else if (fServiceType.Equals ("netiodevice"))
            {
                fDeviceImage.Visibility = Visibility.Visible;
            }
            else if (fServiceType.Equals ("netiohost"))
            {
                fComputerImage.Visibility = Visibility.Visible;
                if (m.fIP.Equals(kLocalIP))
                {
                    fIP = "http://localhost:1280/" + m.fUID + "/";
                }
                else
                {
                    fIP = "http://" + m.fIP + ":1280/" + m.fUID + "/";
                }
            }

            // The fDownloaded marker shows only when the entry reports an update.
            if (m.fUpdateAvailable)
            {
                fDownloaded.Visibility = Visibility.Visible;
            }
        }


        private void RectangleClick(object sender, RoutedEventArgs e)
        {
            Console.WriteLine ("Rectangle Clicked");
            if (fIsDevice)
            {
                BrowserApplication browser = GetDefaultBrowser();

                // Only the three recognised browsers can use fUrl, and only when Bonjour is found.
                // Unknown always falls back to fIP.
                switch (browser)
                {
                    case BrowserApplication.Firefox:
                    case BrowserApplication.InternetExplorer:
                    case BrowserApplication.Chrome:
                        if (IsApplictionInstalled("Bonjour"))
                        {
                            OpenWebPage(fUrl);
                        }
                        else
                        {
                            OpenWebPage(fIP);
                        }
                        break;
                    default:
                        OpenWebPage(fIP);
                        break;
                }
            }
        }

        //
        // Opens the given address in the default browser if it is an http(s) URL
        //
        private static void OpenWebPage(string url)
        {
            Uri uri;
            // Empty, relative or non-http(s) input is dropped without any message; a valid URL is
            // handed to the shell to open.
            if (Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                System.Diagnostics.Process.Start(uri.AbsoluteUri);
            }
        }

        //
        // Returns the default browser for URL links
        //
        private BrowserApplication GetDefaultBrowser()
        {
            string browser;
            // The http association is read from the current user's hive only.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice"))
            {
                if (key == null)
                    return BrowserApplication.Unknown;

                object objBrowser = key.GetValue("Progid");
                if (objBrowser == null)
                    return BrowserApplication.Unknown;

                browser = objBrowser.ToString();
                switch (browser)
                {
                    case "IE.HTTP":
                        return BrowserApplication.InternetExplorer;
                    case "FirefoxURL":
                        return BrowserApplication.Firefox;
                    case "ChromeHTML":
                        return BrowserApplication.Chrome;
                    default:
                        return BrowserApplication.Unknown;
                }
            }
        }


        /// <summary>
        /// Returns true on the first uninstall entry whose DisplayName equals p_name, ignoring
        /// case. On 64-bit systems it checks the current user, then the machine's 64-bit view, then
        /// the Wow6432Node path. Other systems check the default views of the current user and the
        /// machine.
        /// </summary>
        public static bool IsApplictionInstalled(string p_name)
        {
            if (Environment.Is64BitOperatingSystem)
            {
                var l_subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                if (ExistsInSubKey(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64), l_subKey, "DisplayName", p_name) == true)
                {
                    return true;
                }
                l_subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                if (ExistsInSubKey(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), l_subKey, "DisplayName", p_name) == true)
                {
                    return true;
                }

                l_subKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                if (ExistsInSubKey(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), l_subKey, "DisplayName", p_name) == true)
                {
                    return true;
                }
            }
            else
            {
                var l_subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                if (ExistsInSubKey(Registry.CurrentUser, l_subKey, "DisplayName", p_name) == true)
                {
                    return true;
                }

                l_subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                if (ExistsInSubKey(Registry.LocalMachine, l_subKey, "DisplayName", p_name) == true)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool ExistsInSubKey(RegistryKey p_root, String p_subKeyName, String p_attributeName, string p_name)
        {
            // A missing subkey counts as no match rather than an error.
            using (var l_subKey = p_root.OpenSubKey(p_subKeyName))
            {
                if (l_subKey != null)
                {
                    foreach (var l_key in l_subKey.GetSubKeyNames())
                    {
                        using (var l_keyItem = l_subKey.OpenSubKey(l_key))
                        {
                            // A missing or non-string value becomes null, which never equals
                            // p_name.
                            var l_value = l_keyItem.GetValue(p_attributeName) as string;
                            if (p_name.Equals(l_value, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        //
        //  returns (the first) local IPv4 address of this computer
        //
        public static string GetLocalIPAddress()
        {
            System.Net.IPHostEntry host;
            // Only the first IPv4 address in DNS order is returned, so hosts with several adapters
            // match on that one alone.
            host = Dns.GetHostEntry(Dns.GetHostName());

            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            // Returned when the host has no IPv4 address.
            return "";
        }
	}
}
