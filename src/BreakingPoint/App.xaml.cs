using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Diagnostics;
using System.IO;

namespace BreakingPoint
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // Both handlers are registered here, before StartupUri opens the first window.
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            // handle embeded assemblies
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                //This handler is called only when the common language runtime tries to bind to the assembly and fails.

                //Retrieve the list of embedded resources.
                Assembly currentAssembly = Assembly.GetExecutingAssembly();

                //Get the Name of the AssemblyFile
                var name = args.Name.Substring(0, args.Name.IndexOf(',')) + ".dll";

                //This retrieves a list of embeded dll's in your exe
                IEnumerable<string> resources = currentAssembly.GetManifestResourceNames().Where(s => s.EndsWith(name));

                // handle the situation of .dll file does not exist
                if (resources.Count() > 0)
                {
                    //if the embedded assembly exist then pull in the bytes
                    var resourceName = resources.First();
                    // Looks for the first embedded resource whose name ends in the short name plus
                    // ".dll", e.g. "Newtonsoft.Json, Version=..." looks for "Newtonsoft.Json.dll".
                    using (Stream stream = currentAssembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream == null) return null;
                        var block = new byte[stream.Length];
                        stream.Read(block, 0, block.Length);
                        //load the bytes back into an object
                        return Assembly.Load(block);
                    }
                } else {
                    // Null lets the runtime carry on with its normal load failure.
                    return null;
                }
            };
        }

        /// <summary>
        /// For unhandled UI-thread exceptions it opens the SteamNotRunning window or an exception
        /// report. It marks the exception handled so the process keeps running, then closes every
        /// other window, keeping those titled "Breaking Point: Exception" and the SteamNotRunning one.
        /// </summary>
        void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (e.Exception is BPSteamLink.Exceptions.SteamNotRunning) {
                var newWnd = new SteamNotRunning();
                newWnd.Show();
            } else {
                var newWnd = new ExceptionReport(e.Exception.TargetSite.ToString(), e.Exception.Message, e.Exception.StackTrace);
                newWnd.Show();
            }
            e.Handled = true;
            // Copied first because closing windows changes Application.Current.Windows while it is
            // being enumerated.
            List<Window> Closeable = new List<Window>();
            foreach (Window wnd in Application.Current.Windows) { Closeable.Add(wnd); }
            foreach (Window wnd in Closeable)
            {
                if (wnd.Title != "Breaking Point: Exception" && !(wnd is SteamNotRunning)) { wnd.Close(); }
            }
        }
    }
}
