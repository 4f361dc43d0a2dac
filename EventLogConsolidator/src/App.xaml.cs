/*
 * Starts the WPF application as a single instance per Windows session, and opens the local help
 * page or web pages through a browser. OnStartup installs the translation provider and exception
 * handlers, then uses a named mutex to decide whether it is the first instance. A later instance
 * connects to the first one over an IPC remoting channel, asks its ArgPasser singleton to bring
 * the main window forward, and then shuts itself down. LaunchHelp looks up the default browser in
 * the registry and caches its path in _activeBrowser. It starts that browser directly when an
 * anchor must be kept, and otherwise hands the file URI to the shell through PerformLaunch, which
 * only logs failures.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using static DataLayer.Logging;
using EventLogConsolidator.LocalizationManager;
using Microsoft.Win32;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Diagnostics;
using System.IO;

namespace EventLogConsolidator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Used in the message shown when an unhandled exception is about to terminate the process.
        /// </summary>
        public const string ApplicationName = @"ValteMexEventLogConsolidator";
        /// <summary>
        /// Used as both the title and the text of the one-instance-per-session message.
        /// </summary>
        public const string LongApplicationName = @"ValteMex Event Log Consolidator";
        private static readonly object _lock = new object();
        /// <summary>
        /// Cached executable path of the default browser. It stays empty until a registry lookup
        /// succeeds, so LaunchHelp repeats the lookup on every call until then.
        /// </summary>
        private static string _activeBrowser = string.Empty;

        public static void LaunchHelp()
        {
            // An empty anchor sends LaunchHelp down the shell path, so the help page opens at its
            // top.
            LaunchHelp(string.Empty);
        }

        public static void LaunchHelp(string landingAnchor)
        {
            string path = string.Empty;
            try
            {
                if (_activeBrowser == string.Empty)
                {
                    RegistryKey key = null;
                    try
                    {
                        // Find the Windows default application for the "http" shell
                        key = Registry.ClassesRoot.OpenSubKey(@"\http\shell\open\command\");
                        if (key != null)
                        {
                            // GetValue(null) reads the key's default value, which holds the open
                            // command line: usually a quoted executable path followed by
                            // arguments.
                            object val = key.GetValue(null);
                            if (val != null)
                            {
                                string browserPath = val.ToString().ToLowerInvariant().Trim();
                                Log.DebugFormat("Browser string = '{0}'", browserPath);
                                // Example: a lowercased command such as "c:\apps\browser.exe" -url
                                // "%1" becomes c:\apps\browser.exe -url %1 once the quotes are
                                // stripped.
                                browserPath = browserPath.Replace(@"""", "");
                                Log.DebugFormat("Browser string = '{0}'", browserPath);
                                if (!browserPath.EndsWith(".exe"))
                                {
                                    // Cuts the command just after its last ".exe", so
                                    // c:\apps\browser.exe -url %1 becomes c:\apps\browser.exe. A
                                    // value that already ends in .exe is kept as it is.
                                    browserPath = browserPath.Substring(0, browserPath.LastIndexOf(".exe") + 4);
                                }
                                Log.DebugFormat("Browser string = '{0}'", browserPath);
                                _activeBrowser = browserPath;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup is logged and leaves _activeBrowser empty, so LaunchHelp
                        // later opens the page through the shell and drops any anchor.
                        Log.Error(ex.Message, ex);
                    }
                    finally
                    {
                        if (key != null)
                        {
                            key.Close();
                        }
                    }
                }

                string location = Path.GetDirectoryName(typeof(App).Assembly.Location);
                path = Path.Combine(location, @"EventLogConsolidator.htm");
                path = @"file:///" + path.Replace("\\", "/");

                if (landingAnchor == null)
                {
                    landingAnchor = string.Empty;
                }
                landingAnchor = landingAnchor.Trim();
                // Normalizes the anchor so that "intro" and "#intro" both end up as "#intro". A
                // null or blank anchor becomes empty.
                if (landingAnchor.Length > 0 && !landingAnchor.StartsWith("#"))
                {
                    landingAnchor = "#" + landingAnchor;
                }

                // The anchor is passed on only when a browser path ending in .exe was found.
                // Otherwise the plain file URI goes to the shell and the anchor is not used.
                if (landingAnchor.Length > 0 && _activeBrowser.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    // When trying to launch the Help with an anchor, the OS does not always handle the local file/hyperlink properly,
                    // so we will invoke the browser exe directly and pass the anchor to it
                    var process = new Process();
                    // The quotes keep paths with spaces together as one file name and one
                    // argument.
                    process.StartInfo.FileName = "\"" + _activeBrowser + "\"";
                    process.StartInfo.Arguments = "\"" + path + landingAnchor + "\"";
                    Log.DebugFormat("Filename='{0}', arguments='{1}'", process.StartInfo.FileName, process.StartInfo.Arguments);
                    process.Start();
                }
                else
                {
                    PerformLaunch(path);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Once the URI has been built, the fallback opens the page through the shell
                // without the anchor. If the failure happened before path was set, nothing is
                // opened.
                if (path != null && path.Trim().Length > 0)
                {
                    PerformLaunch(path);
                }
            }
        }

        /// <summary>
        /// Hands a path or URI to the shell, which opens it with its associated program. Any
        /// failure is logged and swallowed, so callers never see an error.
        /// </summary>
        public static void PerformLaunch(string request)
        {
            try
            {
                Process.Start(request);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        public static void LaunchValteMexWebsite()
        {
            // Passes an address with no scheme to PerformLaunch, so any failure to open it is only
            // logged.
            PerformLaunch(@"www.valtemex.com");
        }

        /// <summary>
        /// Kept for the life of the App so that the named mutex exists while this instance runs. It
        /// is created unowned, so its existence alone, not ownership, signals a running instance.
        /// </summary>
        private System.Threading.Mutex _mutex;
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current Windows session, so instances running
        /// in other sessions do not see it.
        /// </summary>
        private static string MutexName { get { return @"Local\ValteMex_EventLogConsolidator_Mutex"; } }
        /// <summary>
        /// Including the session ID gives each session its own IPC channel, which matches the
        /// session-scoped mutex. Both instances in one session compute the same name.
        /// </summary>
        private static string ChannelName { get { return string.Format(@"ValteMex_EventLogConsolidator_{0}_Channel", Process.GetCurrentProcess().SessionId); } }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Loads translated strings from the assembly's EventLogConsolidator.Resources resource
            // set.
            TranslationManager.Instance.TranslationProvider = new ResxTranslationProvider("EventLogConsolidator.Resources", System.Reflection.Assembly.GetExecutingAssembly());
            // Change the virtual languages to the region version of the language that was picked in the ECC
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CurrentCulture;

            // Enables visual styles for any Windows Forms controls hosted by the WPF app.
            System.Windows.Forms.Application.EnableVisualStyles();
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            System.Windows.Application.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
            bool firstInstance = true;
            try
            {
                // firstInstance comes back true only when this call created the named mutex. A
                // mutex that another instance in the session already created yields false.
                _mutex = new Mutex(false, MutexName, out firstInstance);
            }
            catch // if it fails then assume it's not the first instance
            {
                firstInstance = false;
            }
            if (!firstInstance)
            {
                try
                {
                    // Gets a proxy to the ArgPasser singleton published by the first instance, so
                    // ActivateWindow runs inside that process. A failed connection or a null proxy
                    // lands in the catch and shows the message instead.
                    ArgPasser p = Activator.GetObject(typeof(ArgPasser), string.Format(@"ipc://{0}/ArgPasser", ChannelName)) as ArgPasser;
                    p.ActivateWindow();
                }
                catch (Exception)
                {
                    MessageBox.Show(string.Format(@"Only one instance of {0} per session is allowed.", LongApplicationName), App.LongApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                finally
                {
                    // Shutdown runs whether or not activation worked, and the return skips
                    // base.OnStartup, so this instance opens no window.
                    Shutdown();
                }
                return;
            }
            // Only the first instance initializes logging and publishes the channel.
            DataLayer.Logging.InitLogger();
            IpcChannel channel = new IpcChannel(ChannelName);
            ChannelServices.RegisterChannel(channel, false);
            // Singleton mode sends every call from later instances to one ArgPasser object in this
            // process.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ArgPasser), @"ArgPasser", WellKnownObjectMode.Singleton);
            channel.StartListening(null);

            base.OnStartup(e);
        }


        /// <summary>
        /// Handles exceptions raised on the UI dispatcher thread. It does not set Handled on the
        /// event args.
        /// </summary>
        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (e != null)
            {
                ShowUnhandledException(e.Exception);
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so ex may be null when it is passed on.
            Exception ex = e.ExceptionObject as Exception;

            ShowUnhandledException(ex);

            // IsTerminating is true when the process is about to end, so this extra message tells
            // the user the app will close.
            if (e.IsTerminating)
            {
                MessageBox.Show(string.Format(@"ValteMex {0} has encountered an error and must close. We are sorry for the inconvenience.", App.ApplicationName), App.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// show an ExceptionWindow with some troubleshooting instructions
        /// </summary>
        /// <param name="ex">the exception to display</param>
        private static void ShowUnhandledException(Exception ex)
        {
            ExceptionWindow.ShowExceptionDialog(ex);
        }

        /// <summary>
        /// Derives from MarshalByRefObject so that later instances call it by reference over the
        /// IPC channel instead of receiving a copy.
        /// </summary>
        private class ArgPasser : MarshalByRefObject
        {
            static Action fp;
            public void ActivateWindow()
            {
                // Runs on a remoting thread, so the window work is posted to the UI dispatcher. If
                // the Application or its Dispatcher is missing, the call does nothing.
                if (System.Windows.Application.Current == null) return;
                var dispatcher = System.Windows.Application.Current.Dispatcher;
                if (dispatcher == null) return;
                var show = new Action(() =>
                {
                    Window w = System.Windows.Application.Current.MainWindow;
                    if (System.Windows.Application.Current.MainWindow == null)
                        return;
                    try
                    {
                        w.Visibility = Visibility.Visible;
                        // Normal restores a minimized or maximized window. Errors while setting
                        // Visibility or WindowState are ignored, so Activate is still tried.
                        w.WindowState = WindowState.Normal; /* restore if hidden */
                    }
                    catch { /* ignore */}
                    w.Activate();
                });
                // BeginInvoke returns at once, so the remote caller does not wait for the window
                // to appear.
                dispatcher.BeginInvoke(show);
            }
        }

    }
}
