/*
 * Keeps a WPF stack panel in step with the devices reported by a device list interface, and adds
 * each entry's model, firmware and name fetched over HTTP. A 500 ms timer polls the interface and
 * compares the result with the last set it saw. It starts lookup tasks for new or changed entries,
 * and those tasks write copies into a second dictionary, which is what the panel shows. Once an
 * entry has both model and firmware, its firmware is compared with the latest release from a web
 * API and an update flag is set. Other timers restart the interface every 30 s, rerun all lookups
 * every 10 minutes and send notices for flagged devices once a day, with a mutex keeping restart
 * and poll from using the interface at the same time.
 */
using BrilaZo;
using DrameFen.VisualCompoenents;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace DrameFen
{
    class DeviceListHandler
    {
        private System.Windows.Controls.MenuItem fShowSwitches;
        /// <summary>
        /// Last discovered entry per key, used only to detect inserts, changes and removals between
        /// polls.
        /// </summary>
        ConcurrentDictionary<string, FENSANIADeviceInfo> fDeviceList;
        /// <summary>
        /// Display copies under the same keys as fDeviceList. Lookup tasks replace entries here,
        /// and the dictionary itself is the lock object for those replacements.
        /// </summary>
        ConcurrentDictionary<string, FENSANIADeviceInfo> fDeviceListWithNames;
        private DeviceListInterfaceWrapper fDeviceListInterface;
        private System.Timers.Timer fTimer;
        private System.Timers.Timer fFirmwareTimer;
        private System.Timers.Timer fNotifyTimer;
        private System.Timers.Timer fDLITimer;
        StackPanel fStackPanel;
        /// <summary>
        /// One client shared by every lookup task.
        /// </summary>
        System.Net.Http.HttpClient fHttp;
        private NotifyIconHandler fNotify;
        /// <summary>
        /// Guards the two uses of fDeviceListInterface that can overlap: a poll's GetDeviceList and
        /// a restart. Both wait at most 1 s and skip their work on timeout.
        /// </summary>
        Mutex fMutex;

        public DeviceListHandler(StackPanel s, System.Windows.Controls.MenuItem showswitch, NotifyIconHandler n, Boolean notifyonupdatechecked)
        {
            fStackPanel = s;
            fShowSwitches = showswitch;
            fNotify = n;
            fMutex = new Mutex();
            fDeviceListInterface = new DeviceListInterfaceWrapper();
            fDeviceList = new ConcurrentDictionary<string, FENSANIADeviceInfo>();
            fDeviceListWithNames = new ConcurrentDictionary<string, FENSANIADeviceInfo>();
            fHttp = new System.Net.Http.HttpClient();

            // System.Timers elapses on thread-pool threads and keeps firing even while an earlier
            // handler still runs, so handlers can overlap.
            fTimer = new System.Timers.Timer(500);
            fTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.PollFordevices);
            fTimer.Enabled = true;

            // 600000 ms is 10 minutes; below, 86400000 ms is 24 hours and 30000 ms is 30 seconds.
            fFirmwareTimer = new System.Timers.Timer(600000);
            fFirmwareTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.CheckAllFirmware);
            fFirmwareTimer.Enabled = true;

            fNotifyTimer = new System.Timers.Timer(86400000);
            fNotifyTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.NotifyUpdates);
            // The daily notice starts only if the caller asked for it; EnableNotifyTimer switches
            // it later.
            fNotifyTimer.Enabled = notifyonupdatechecked;

            fDLITimer = new System.Timers.Timer(30000);
            fDLITimer.Elapsed += new System.Timers.ElapsedEventHandler(this.RestartDLI);
            fDLITimer.Enabled = true;
        }

        public void EnableNotifyTimer(Boolean enable)
        {
            fNotifyTimer.Enabled = enable;
        }

        void RestartDLI(object sender, object e)
        {
            // A Mutex belongs to the thread that acquired it, so the release has to stay in this
            // same call.
            if (fMutex.WaitOne(1000))
            {
                fDeviceListInterface.Dispose();
                fDeviceListInterface = new DeviceListInterfaceWrapper();
                // Sleeping with the mutex held keeps polls off the new interface for 3 s; a poll
                // in that time waits 1 s and then skips.
                Thread.Sleep(3000);
                fMutex.ReleaseMutex();
                Console.WriteLine("RESTARTING DLI");
            } else
            {
                Console.WriteLine("FAILED TO RESTART DLI");
            }
        }

        private void NotifyUpdates(object sender, object e)
        {
            Console.WriteLine("NotifyUpdates");
            // Reads the flag set by CheckCurrentFirmware, so a device that stays out of date is
            // reported again every day.
            foreach (var m in fDeviceListWithNames)
            {
                if (m.Value.fUpdateAvailable)
                {
                    fNotify.SendUpdateNotification(m.Value);
                }
            }

        }

        private void CheckAllFirmware(object sender, object e)
        {
            // The entries as discovered: their names are the keys that the Set methods look up.
            foreach (var m in fDeviceList)
            {
                // Each call starts its own task and returns at once, so the three lookups can
                // finish in any order.
                FindModel(m.Value);
                FindFirmware(m.Value);
                if (m.Value.fServiceType.Equals("netiohost"))
                {
                    FindName(m.Value);
                }
            }
        }

        void CheckCurrentFirmware(FENSANIADeviceInfo m, string key)
        {
            Task.Run(async () =>
            {
                try
                {
                    // The model is part of the path, so this check is started only by a setter
                    // that sees fModel filled.
                    string url = HttpUtility.UrlPathEncode("http://firmware.example/api/device/" + m.fModel + "/firmware");
                    string json = await fHttp.GetStringAsync(url);
                    string latest_firmware_name = ParseJson("version", json);
                    // CreateFirmwareVersion may give null, which the test below catches; the flag
                    // then stays as it was.
                    FirmwareVersion latest_firmware = FirmwareVersion.CreateFirmwareVersion(latest_firmware_name);
                    Console.WriteLine("Current " + m.fModel + " Firmware: " + latest_firmware_name);
                    // A negative result means the device's firmware is older than the latest
                    // release. The flag is cleared again once the device is up to date.
                    if (latest_firmware != null && m.fFirmware != null)
                    {
                        // A setter may have replaced m meanwhile, so the flag goes on the entry
                        // stored under key now.
                        lock (fDeviceListWithNames)
                        {
                            fDeviceListWithNames[key].fUpdateAvailable = m.fFirmware.ComapreTo(latest_firmware) < 0;
                        }
                        // Invoke runs the refresh on the UI thread and waits for it; the panel can
                        // only be changed there.
                        fStackPanel.Dispatcher.Invoke(RefreshStackPanel);
                    }
                }
                catch (Exception e)
                {
                    // Any failure, including a key that a poll removed meanwhile, is only written
                    // to the console.
                    Console.WriteLine("\nException Caught!");
                    Console.WriteLine("Message :{0} ", e.Message);
                }
            });
        }

        string ParseJson(string key, string json)
        {
            // For example, key value and json {"value": "2.1.0"}: the text after "value" is :
            // "2.1.0"}, after the next quote it is 2.1.0"}, and the word up to the closing quote
            // is 2.1.0.
            key = "\"" + key + "\"";
            string table = json.Substring(json.IndexOf(key) + key.Length);
            string table2 = table.Substring(table.IndexOf("\"") + 1);//return from ";' to end
            // Text with no closing quote makes Substring throw; each caller catches that inside
            // its task.
            string word = table2.Substring(0, table2.IndexOf("\""));
            return word;
        }

        void FindName(FENSANIADeviceInfo m)
        {
            Task.Run(async () =>
            {
                try
                {
                    // Asks the device at its own base URL for its entity name, addressed by its
                    // UID.
                    string url = HttpUtility.UrlPathEncode(m.fURL + "datastore/avb/" + m.fUID + "/entity_name");
                    HttpResponseMessage test = await fHttp.GetAsync(url);
                    string json = await fHttp.GetStringAsync(url);
                    Console.WriteLine(m.fName + " DeviceName: " + json);
                    //JSON PARSING
                    string newname = ParseJson("value", json);
                    // m is the discovered entry, so its original name still builds the key even
                    // after an earlier rename stored a new fName.
                    SetDeviceName(m, newname);
                }
                catch (Exception e)
                {
                    Console.WriteLine("\nException Caught!");
                    Console.WriteLine("Message :{0} ", e.Message);
                }
            });
        }

        void FindFirmware(FENSANIADeviceInfo m)
        {
            Task.Run(async () =>
            {
                try
                {
                    string url = HttpUtility.UrlPathEncode(m.fURL + "datastore/avb/" + m.fUID + "/firmware_version");
                    // Switches answer at a different path and with plain text, which is why the
                    // JSON parsing below is skipped for them.
                    if (m.fServiceType.Equals("netioswitch"))
                    {
                        url = HttpUtility.UrlPathEncode(m.fURL + "firmware_version");
                    }
                    string json = await fHttp.GetStringAsync(url);
                    string firmware = json;
                    if (!m.fServiceType.Equals("netioswitch"))
                    {
                        //JSON PARSING
                        firmware = ParseJson("value", json);
                        // Keeps the text before the first backslash, if any. For example,
                        // 2.1.0\nbuild 7 becomes 2.1.0.
                        if (firmware.IndexOf("\\") != -1)
                        {
                            // ParseJson does not unescape, so an escape such as \n arrives here as
                            // a backslash and a letter.
                            firmware = firmware.Substring(0, firmware.IndexOf("\\"));
                        }
                    }
                    //SWITCH PARSING
                    if (firmware.IndexOf("\n") != -1)
                    {
                        // Plain switch text can hold a real line break; 1.4.2 followed by a new
                        // line and more text becomes 1.4.2.
                        firmware = firmware.Substring(0, firmware.IndexOf("\n"));
                    }
                    Console.WriteLine(m.fName + " Firmware: " + firmware);
                    SetFirmware(m, firmware);
                }
                catch (Exception e)
                {
                    Console.WriteLine("\nException Caught!");
                    Console.WriteLine("Message :{0} ", e.Message);
                }
            });
        }
        void FindModel(FENSANIADeviceInfo m)
        {
            Task.Run(async () =>
            {
                try
                {
                    string model;
                    // Switches get a fixed model without any HTTP request.
                    if (m.fServiceType.Equals("netioswitch"))
                    {
                        model = "avbswitch";
                        SetModel(m, model);
                        return;
                    }
                    string url = HttpUtility.UrlPathEncode(m.fURL + "datastore/avb/" + m.fUID + "/model_name");
                    string json = await fHttp.GetStringAsync(url);
                    model = ParseJson("value", json);
                    Console.WriteLine(m.fName + " Model: " + model);
                    SetModel(m, model);
                }
                catch (Exception e)
                {
                    Console.WriteLine("\nException Caught!");
                    Console.WriteLine("Message :{0} ", e.Message);
                }
            });
        }

        void SetDeviceName(FENSANIADeviceInfo m, string name)
        {
            lock (fDeviceListWithNames)
            {
                // Uses the key built from the discovered name; if the entry is gone, the indexer
                // throws KeyNotFoundException, which FindName catches.
                FENSANIADeviceInfo dup = new FENSANIADeviceInfo(fDeviceListWithNames[m.fUID + m.fServiceType + m.fName]);
                dup.fName = name;
                fDeviceListWithNames[m.fUID + m.fServiceType + m.fName] = dup;
            }
            // Called after the lock is released, so the lock is not held while this thread waits
            // for the UI thread.
            fStackPanel.Dispatcher.Invoke(RefreshStackPanel);
        }
        /// <summary>
        /// The stored entry is replaced by a new instance built from it rather than edited in
        /// place. Model and firmware arrive from separate tasks, so whichever setter sees the other
        /// value already present starts the release check. Each setter holds the dictionary's lock
        /// from reading the entry to storing the new one, so no lookup's result is lost.
        /// </summary>
        void SetModel(FENSANIADeviceInfo m, string model)
        {
            string key = m.fUID + m.fServiceType + m.fName;
            lock (fDeviceListWithNames)
            {
                FENSANIADeviceInfo dup = new FENSANIADeviceInfo(fDeviceListWithNames[key]);
                dup.fModel = model;
                fDeviceListWithNames[key] = dup;
                if (dup.fFirmware != null)
                {
                    // CheckCurrentFirmware only queues a task, so the check does not run under
                    // this lock; its task waits for the lock before writing the flag.
                    CheckCurrentFirmware(dup, key);
                }
            }
        }
        void SetFirmware(FENSANIADeviceInfo m, string firmware)
        {
            string key = m.fUID + m.fServiceType + m.fName;
            lock (fDeviceListWithNames)
            {
                FENSANIADeviceInfo dup = new FENSANIADeviceInfo(fDeviceListWithNames[key]);
                dup.fFirmware = FirmwareVersion.CreateFirmwareVersion(firmware);
                fDeviceListWithNames[key] = dup;
                // An empty fModel means the model lookup has not stored its result yet, and
                // SetModel will then start the check itself.
                if (!dup.fModel.Equals(""))
                {
                    CheckCurrentFirmware(dup, key);
                }
            }
        }

        /// <summary>
        /// Removes each netiohost entry whose UID also appears on a netiodevice entry, so one unit
        /// is listed only once.
        /// </summary>
        void FilterDeviceDuplicates(ConcurrentDictionary<string,FENSANIADeviceInfo> devices)
        {            
            List<string> removelist = new List<string>();
            foreach (var m in devices)
            {
                if(m.Value.fServiceType.Equals("netiohost"))
                {
                    foreach (var m2 in devices)
                    {
                        if (m2.Value.fServiceType.Equals("netiodevice"))
                        {
                            if (m2.Value.fUID.Equals(m.Value.fUID))
                            {
                                // A host can match several device entries and be listed more than
                                // once; TryRemove on a key already removed just returns false.
                                removelist.Add(m.Key);
                            }
                        }
                    }
                }
            }
            FENSANIADeviceInfo removeMe;
            foreach (string d in removelist)
            {
                devices.TryRemove(d,out removeMe);
            }
        }

        void PollFordevices(object sender, object e)
        {
            if (fMutex.WaitOne(1000))
            {
                // Only this call needs the mutex; the rest of the poll works on the returned
                // dictionary.
                var devices = fDeviceListInterface.GetDeviceList();
                fMutex.ReleaseMutex();

                FilterDeviceDuplicates(devices);

                // Set when the visible list changes right away; lookups that finish later refresh
                // the panel themselves.
                Boolean NeedsRefresh = false;
                foreach (var m in devices)
                {
                    if (!fDeviceList.ContainsKey(m.Key))
                    {
                        //INSERT
                        // fDeviceList keeps the entries as discovered, for the Equals change test.
                        // fDeviceListWithNames keeps separate instances that the lookups fill in
                        // for display, so the lookups start once that instance is stored.
                        fDeviceList[m.Key] = m.Value;
                        FENSANIADeviceInfo newdevice = new FENSANIADeviceInfo(m.Value);
                        fDeviceListWithNames[m.Key] = newdevice;
                        FindModel(m.Value);
                        FindFirmware(m.Value);
                        if (m.Value.fServiceType.Equals("netiohost"))
                        {
                            FindName(m.Value);
                        }
                        else
                        {
                            // Host entries get their display name from FindName, whose
                            // SetDeviceName refreshes the panel, so they ask for no refresh here.
                            NeedsRefresh = true;
                        }
                    }
                    else if (!fDeviceList[m.Key].Equals(m.Value))
                    {
                        //UPDATE
                        // A changed entry gets a fresh display instance, and the model, firmware
                        // and name lookups start again.
                        fDeviceList[m.Key] = m.Value;
                        FENSANIADeviceInfo newdevice = new FENSANIADeviceInfo(m.Value);
                        fDeviceListWithNames[m.Key] = newdevice;
                        FindModel(m.Value);
                        FindFirmware(m.Value);
                        if (m.Value.fServiceType.Equals("netiohost"))
                        {
                            FindName(m.Value);
                        }
                        else
                        {
                            NeedsRefresh = true;
                        }
                    }
                }

                // ConcurrentDictionary allows removal while it is being enumerated, so deletions
                // happen inside this loop.
                foreach (var m in fDeviceList)
                {
                    if (!devices.ContainsKey(m.Key))
                    {
                        //DELETE
                        FENSANIADeviceInfo removeMe;
                        fDeviceList.TryRemove(m.Key, out removeMe);
                        fDeviceListWithNames.TryRemove(m.Key, out removeMe);
                        NeedsRefresh = true;
                    }
                }
                if (NeedsRefresh)
                {
                    Console.WriteLine("Device List Update! Refreshing...");
                    // Blocks this timer thread until the UI thread has rebuilt the panel.
                    fStackPanel.Dispatcher.Invoke(RefreshStackPanel);
                }
            }
        }

        public void RefreshStackPanel()
        {
            fStackPanel.Children.Clear();
            // An empty list shows a single placeholder rectangle built without a device.
            if (fDeviceListWithNames.Count == 0)
            {
                fStackPanel.Children.Add(new FensaniaDeviceRectangle());
                return;
            }
            // Sorting by fName means a host moves to its new place once SetDeviceName renames it.
            var items = from m in fDeviceListWithNames orderby m.Value.fName ascending select m;
            foreach (var m in items)
            {
                // Entries without a name are left out.
                if (!m.Value.fName.Equals(""))
                {
                    // Switches are shown only while the menu item is checked.
                    if (!m.Value.fServiceType.Equals("netioswitch") || fShowSwitches.IsChecked)
                    {
                        fStackPanel.Children.Add(new FensaniaDeviceRectangle(m.Value));
                    }
                }
            }
        }
    }
}
