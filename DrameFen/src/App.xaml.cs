/*
 * Allows one running instance: on construction, the application counts processes with its own name
 * and shuts down if another exists.
 */
using System.Windows;
using System.Diagnostics;

namespace DrameFen
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App() : base()
        {
            string processName = Process.GetCurrentProcess().ProcessName;

            Process[] pp = Process.GetProcessesByName(processName);
            // The list includes this process, so a second entry means another copy is running.
            if (pp.Length > 1)
            {
                System.Console.Write("Application " + processName + " already running. Only one instance of this application is allowed");
                Current.Shutdown();
            }
        }
    }
}
