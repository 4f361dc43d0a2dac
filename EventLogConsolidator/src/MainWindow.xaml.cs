/*
 * Main window of an event log consolidation tool: it wires the UI to a single consolidation
 * process controller, loads and saves servers, alerts, filters, log types and sources, and
 * reflects polling results in the chart, lists and status controls. On load it reads settings,
 * fills the time period list, hooks window messages, creates the controller with DataReceived as
 * its response callback and ListControlsRequest as the list controls' request callback, then
 * restores user data. Server add and edit flows share the lastTested field: a credentials test on
 * a background thread records the tested server, and a later save reuses it only while the form
 * still matches. Tabs described by a downloaded manifest are added at run time and load their web
 * content on first selection. Closing the window through the custom close button only hides it;
 * saving user data happens in OnClosing only when the close reason is a user close or a system
 * shutdown.
 */
using DataLayer.Data;
using static DataLayer.Logging;
using EventLogConsolidator.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Reflection;
using System.Threading;
using DataLayer;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;

namespace EventLogConsolidator
{
    public partial class MainWindow : Window
    {
        #region Members
            /// <summary>
            /// True only between a left mouse press on the title text that captured the mouse and
            /// the next mouse release; while true, mouse moves drag the window.
            /// </summary>
            private bool movingWindow = false;
            /// <summary>
            /// Pointer position inside the window at the moment the drag started, subtracted from
            /// later screen positions so the window keeps the same grip point.
            /// </summary>
            private Point movingOffset;
            /// <summary>
            /// Set by the Exit menu item and by WndProc from system close and end-session messages;
            /// OnClosing saves data only for UserClosing or WindowsShutDown.
            /// </summary>
            private System.Windows.Forms.CloseReason closeReason = System.Windows.Forms.CloseReason.None;
            /// <summary>
            /// Raised by the settings controls' change handlers and cleared by save, cancel and
            /// load; while set, leaving the settings tab discards the edits.
            /// </summary>
            private bool editingSettings = false;
            /// <summary>
            /// True only while LoadSettings fills the settings controls, so the tab selection
            /// handler does not cancel edits during that fill.
            /// </summary>
            private bool loadingSettings = false;
            private string swlogoLink = "http://www.vendor.example";
            /// <summary>
            /// Worker thread for the credentials test; one instance at a time, and a second request
            /// while it runs aborts it instead of starting another.
            /// </summary>
            private Thread connectionTestThread = null;
            /// <summary>
            /// Server and credentials that last passed a test; null means the form must be tested
            /// again before a save can add the server.
            /// </summary>
            private ServerInformation lastTested = null;
            private ConsolidationProcessController processController = null;
            private CompareWindow compareWindow = null;
            /// <summary>
            /// Becomes true once the pollers report the last month as loaded, which switches the
            /// loading status from historical progress to plain completion.
            /// </summary>
            private bool historicalDataLoaded = false;
            /// <summary>
            /// False only until the first results arrive after start; from then on the status text
            /// reads as an update instead of an initial load.
            /// </summary>
            private bool firstTimeLoaded = false;
            /// <summary>
            /// Earliest polled date seen so far; starting at MaxValue means the first reported date
            /// always replaces it, and it only moves earlier afterwards.
            /// </summary>
            private DateTime minPolledDate = DateTime.MaxValue;
            /// <summary>
            /// Latest polled time, overwritten with each results report and passed to any open
            /// compare window as its upper bound.
            /// </summary>
            private DateTime maxPolledDate = DateTime.MinValue;
            /// <summary>
            /// Read from the registry in LoadUserData; when true the predefined alerts are loaded
            /// and, on a saving close, the first-run mark is written.
            /// </summary>
            private bool isAppRunFirstTime = true;
        #endregion

        #region Constructor
         
        public MainWindow()
        {
            // A failure while building the XAML tree is shown in the exception dialog instead of
            // ending the program, and the window position is still restored afterwards.
            try
            {
                this.InitializeComponent();                
            }
            catch(Exception ex)
            {
                ExceptionWindow.ShowExceptionDialog(ex);
            }
            RestoreLocation(); 
        }
        
        #endregion

        #region Events     
             
        #region Menu
            /// <summary>
            /// Switches to the first tab, puts the tray icon back to its normal image and brings
            /// the window forward.
            /// </summary>
            private void OnOpenMIClick(object sender, RoutedEventArgs e)
            {
                tcTabs.SelectedIndex = 0;
                AlertNotificationHelper.RestoreDefaultIcon();
                ActivateWindow();
            }

            private void OnAutostartMIClick(object sender, RoutedEventArgs e)
            {
                // Flips the stored autostart value, mirrors it into the menu check mark and
                // persists it at once, so the menu item needs no separate save.
                Settings.Autostart = !Settings.Autostart;
                mnAutostart.IsChecked = Settings.Autostart;
                Settings.SaveSettings();
            }

            private void OnAboutMIClick(object sender, RoutedEventArgs e)
            {
                AboutWindow about = null;

                // Looks for an About window that is already open so a second click brings that one
                // forward instead of stacking another modal copy.
                if (Application.Current.Windows != null)
                {
                    foreach (Window window in Application.Current.Windows)
                    {
                        about = window as AboutWindow;
                        if (about != null)
                        {
                            break;
                        }
                    }
                }
                if (about == null)
                {
                    about = new AboutWindow();
                    about.Owner = this;

                    // Any exception from the modal dialog is swallowed, so a failing About window
                    // never reaches the main window.
                    try
                    {
                        about.ShowDialog();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    about.Activate();
                    about.BringIntoView();
                }
            }

            private void OnThwackMIClick(object sender, RoutedEventArgs e)
            {
                App.PerformLaunch("http://community.vendor.example/forums/54/free-tools/284/event-log-consolidator/");
            }

            private void OnExitMIClick(object sender, RoutedEventArgs e)
            {
                // Marking the close as a user close makes OnClosing save servers, alerts and
                // filters before the window goes away.
                this.closeReason = System.Windows.Forms.CloseReason.UserClosing;
                this.Close();
            }
        #endregion

        #region Notification Area
        /// <summary>
        /// Double-clicking the tray icon clears a pending alert state first, then shows the window
        /// whether or not an alert was pending.
        /// </summary>
        private void ctrlAlertNotification_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            if (AlertNotificationHelper.AlertBalloonShown)
            {
                TrayClickedWhileAlertExists();
            }
            this.RestoreMainWindow();
        }

        /// <summary>
        /// Visibility, state and taskbar presence are all reset because the window may have been
        /// hidden by the custom close button or minimized.
        /// </summary>
        private void RestoreMainWindow()
        {
            this.Visibility = System.Windows.Visibility.Visible;
            this.WindowState = WindowState.Normal;
            this.ShowInTaskbar = true;
            this.Activate();
        }

        private void ctrlAlertNotification_TrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {
            // A balloon click during an alert opens the alert view; any other balloon is the
            // standard still-running message, whose text tells users that clicking it stops future
            // balloons, so the setting is turned off and saved here.
            if (AlertNotificationHelper.AlertBalloonShown)
            {
                TrayClickedWhileAlertExists();
                this.RestoreMainWindow();             
            }
            else
            {
                cboShowTrayNotifications.IsChecked = false;
                Settings.ShowTrayNotifications = false;
                Settings.SaveSettings();
            }
        }

        /// <summary>
        /// Shared by both tray handlers: returns the tray icon to normal and selects the first tab,
        /// where alerts are shown.
        /// </summary>
        private void TrayClickedWhileAlertExists()
        {
            AlertNotificationHelper.RestoreDefaultIcon();
            tcTabs.SelectedIndex = 0;
        }

        #endregion
        
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The native window handle exists only once the source is initialized, so the maximize
            // box is removed here and not in the constructor.
            base.OnSourceInitialized(e);
            DisableMaximizeButton();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Caps the window height to the screen height reported by GetAvailableScreenHeight on
            // every measure pass, so the window does not grow taller than that.
            MaxHeight = this.GetAvailableScreenHeight();
            return base.MeasureOverride(availableSize);
        }

        protected override void OnInitialized(EventArgs e)
        {
            // When no manifest is held yet, it is fetched on a pool thread so startup is not
            // blocked; the UI part is marshalled back through Dispatcher.Invoke because tab
            // creation touches controls owned by the UI thread.
            base.OnInitialized(e);
            // do the manifest only if there is not one yet
            if (WebBug.HasManifest == false)
            {
                ThreadPool.QueueUserWorkItem(
                    delegate(object state) {
                        WebBug.Initialize();                        
                        // update UI on main window
                        Dispatcher.Invoke(new Action(delegate()
                        {
                            if (WebBug.HasManifest)
                            {
                                WebBug.LoadManifestData();
                                CreateTabsFromManifest();
                            }
                        }));
                    }
                    , null);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The window position is stored on every close so RestoreLocation can put the window
            // back on the next start when that option is on.
            Settings.WindowX = (int)this.Left;
            Settings.WindowY = (int)this.Top;

            // A failure to save settings is only logged, so closing always completes.
            try
            {
                Settings.SaveSettings();
            }
            catch (Exception)
            {
                Log.Error("Cannot save settings");
            }

            Log.Debug("Close App -----------------------------------");
            base.OnClosed(e);
        }
        
        #endregion

        #region Interface methods

        /// <summary>
        /// Makes a hidden window visible again only when it is also out of the taskbar, then
        /// activates, shows and restores it from a minimized state.
        /// </summary>
        public void ActivateWindow()
        {
            if (this.ShowInTaskbar == false)
            {
                this.Visibility = Visibility.Visible;
            }
            this.Activate();
            this.Show();
            this.WindowState = System.Windows.WindowState.Normal;
            this.BringIntoView();
        }

        #endregion

        #region Supporting Methods
        private void RestoreLocation()
        {
            // Without the restore option the window opens at a fixed 200 by 200 offset from the
            // screen's top-left corner.
            if (Settings.RestoreWindowLoc)
            {
                this.Left = Settings.WindowX;
                this.Top = Settings.WindowY;
            }
            else
            {
                this.Left = 200;
                this.Top = 200;
            }
        }

        /// <summary>
        /// The custom close button hides the window instead of closing it, so the program keeps
        /// running in the tray and polling continues; the balloon appears only while tray
        /// notifications are enabled.
        /// </summary>
        private void MainWindowControls_CloseClicked(object sender, RoutedEventArgs e)
            {
            Hide();
            if (Settings.ShowTrayNotifications)
            {
                AlertNotificationHelper.ShowStandardBalloon(string.Format("{0} is still running!", "ValteMex Event Log Consolidator"),
                string.Format("{0} will run in system tray so polling will continue.\r\n\r\nClick anywhere inside of this notification to prevent it displaying in the future.",
                "ValteMex Event Log Consolidator"), BalloonIcon.Info);
            }
        }

        /// <summary>
        /// Help is opened through the application's shared help launcher, the same one the Help
        /// command uses.
        /// </summary>
        private void MainWindowControls_HelpClicked(object sender, RoutedEventArgs e)
        {
            App.LaunchHelp();
        }

        private void MainWindowControls_MinimizeClicked(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Starts a window drag from the title text: the mouse is captured so moves keep arriving
        /// even when the pointer leaves the text, and the grip offset is recorded.
        /// </summary>
        private void windowHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // we only care about left clicks
            if (e.ChangedButton != MouseButton.Left)
                return;

            // the capture can fail, but since it failing would mean the result would still be the same (i.e. we can't move the window) we just leave the bool at false
            if (this.tbWindowTitle.CaptureMouse())
            {
                this.movingWindow = true;
                this.movingOffset = e.GetPosition(this);
            }
        }

        private void windowHeader_MouseMove(object sender, MouseEventArgs e)
        {
            // The new top-left corner is the pointer's screen position minus the grip offset; for
            // example a grip at (50, 10) and a pointer at (300, 200) put the window at (250, 190),
            // before snapping with a distance of 20 applied by SnapToScreenEdge.
            if (movingWindow)
            {
                Point window = this.GetMousePosition();
                window.X -= this.movingOffset.X;
                window.Y -= this.movingOffset.Y;
                Point snapTo = this.SnapToScreenEdge(20, window);
                // The position is written only when the snapped point differs from the current
                // one, avoiding needless layout work on small moves.
                if (snapTo.X != this.Left || snapTo.Y != this.Top)
                {
                    this.Left = snapTo.X;
                    this.Top = snapTo.Y;
                }
            }
        }

        /// <summary>
        /// Ends the drag on any button release and releases the capture taken in MouseDown.
        /// </summary>
        private void windowHeader_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.movingWindow = false;
            // containers can sometimes lose their mouse capture, so we might not be able to release it
            this.tbWindowTitle.ReleaseMouseCapture();
        }
        
        /// <summary>
        /// Creates TabItem header for dynamic webpage based TabItems
        /// </summary>
        private UIElement GetTabItemHeader(string text, bool showNewImage, BitmapImage newImage, WebBug.TextRelation textRelation)
        {
            // The header is a StackPanel whose Tag holds the plain tab text, so the selection
            // handler can read the tab name back without searching the children.
            StackPanel header = new StackPanel();
            Image img = new Image();
            TextBlock txt = new TextBlock();

            header.Tag = text;
            txt.Text = text;
            header.Margin = new Thickness(-2);
            header.Orientation = Orientation.Vertical;
            txt.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            txt.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            img.Stretch = Stretch.None;
            img.SnapsToDevicePixels = true;
            img.Source = newImage;
            // Hidden keeps the image's layout space even when no image is shown, so a header keeps
            // the same size whether or not the marker is visible.
            img.Visibility = showNewImage ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            // use the custom orientation based on the manifest value

            if (newImage != null)
            {
                // The manifest's TextRelation picks the order and orientation of text and image;
                // unknown values fall back to the same image-right layout as ImageRightOfText.
                switch (textRelation)
                {
                    case WebBug.TextRelation.ImageRightOfText:
                        header.Orientation = Orientation.Horizontal;
                        txt.Margin = new Thickness(20, 0, 0, 0);
                        // The negative left margin and bottom alignment pull the image back over
                        // the end of the text, with the 20-pixel text margin reserving room on the
                        // left.
                        img.Margin = new Thickness(-2, 0, 0, 5);
                        img.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        img.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                        header.Children.Add(txt);
                        header.Children.Add(img);
                        break;
                    case WebBug.TextRelation.ImageLeftOfText:
                        header.Children.Add(txt);
                        header.Children.Add(img);
                        break;
                    case WebBug.TextRelation.ImageAboveText:
                        header.Orientation = Orientation.Vertical;
                        header.Children.Add(img);
                        header.Children.Add(txt);
                        break;
                    case WebBug.TextRelation.ImageBelowText:
                        header.Orientation = Orientation.Vertical;
                        header.Children.Add(txt);
                        header.Children.Add(img);
                        break;
                    default:
                        header.Orientation = Orientation.Horizontal;
                        txt.Margin = new Thickness(20, 0, 0, 0);
                        img.Margin = new Thickness(-2, 0, 0, 5);
                        img.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        img.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                        header.Children.Add(txt);
                        header.Children.Add(img);
                        break;
                }
            }
            else
            {
                // With no image the same horizontal layout is used but with a larger negative
                // margin, so the empty placeholder overlaps the text further.
                header.Orientation = Orientation.Horizontal;
                txt.Margin = new Thickness(20, 0, 0, 0);
                img.Margin = new Thickness(-23, 0, 0, 8);
                img.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                img.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                header.Children.Add(txt);
                header.Children.Add(img);
            }
            return header;
        }
        
        #endregion
        
        #region Application Interface methods
        private void Window_Loaded(object sender, RoutedEventArgs args)
        {
            // Settings are loaded first so later steps such as the software rendering switch read
            // the stored values.
            editingSettings = false;
            this.Title = "ValteMex Event Log Consolidator";
            InitTrayIcon();
            LoadSettings();
            // Cleared again because filling the settings controls in LoadSettings can raise the
            // change handlers that set the flag.
            editingSettings = false;
            // Only the last hour period starts active; the other periods are activated one by one
            // by EnableTimeFilterValue as the pollers report each historical range loaded.
            TimePeriod lastHour = HistoricalPeriods.LastHour;
            lastHour.IsActive = true;
            cbTimeFilters.Items.Add(lastHour);
            cbTimeFilters.Items.Add(HistoricalPeriods.Today);
            cbTimeFilters.Items.Add(HistoricalPeriods.Last24Hours);
            cbTimeFilters.Items.Add(HistoricalPeriods.Yesterday);
            cbTimeFilters.Items.Add(HistoricalPeriods.ThisWeek);
            cbTimeFilters.Items.Add(HistoricalPeriods.LastWeek);
            cbTimeFilters.Items.Add(HistoricalPeriods.ThisMonth);
            cbTimeFilters.Items.Add(HistoricalPeriods.LastMonth);
            cbTimeFilters.DisplayMemberPath = "DisplayName";                           
            // Selecting the first period here does not reach the controller, because the selection
            // handler does nothing while processController is still null.
            cbTimeFilters.SelectedIndex = 0;

            ((HwndSource)PresentationSource.FromDependencyObject(this)).AddHook(this.WndProc);
            // With the software graphics override on, this window's composition target renders
            // without hardware acceleration.
            if (Settings.SoftwareGraphicsOverride == true)
            {
                HwndSource presentationSource = PresentationSource.FromVisual(this) as HwndSource;
                HwndTarget hwndTarget = presentationSource.CompositionTarget;
                hwndTarget.RenderMode = RenderMode.SoftwareOnly;
            }
            // The controller is created with DataReceived as its response callback and then given
            // the list, chart and filter controls along with ListControlsRequest, which those
            // controls use to ask for server and filter changes.
            processController = ConsolidationProcessController.InitializeInstance(new ResponseAction(DataReceived));
            processController.InitializeControls(lstServersList,
                                                 ListControlsRequest,
                                                 lstDetailedLogList,
                                                 ctrlChartContainer, 
                                                 lstServerSimpleList,
                                                 lstAlertsList,
                                                 lstFilterList,
                                                 cbFilters);
            processController.SetTimePeriod((TimePeriod)cbTimeFilters.SelectedItem);
            // User data is loaded last because it adds alerts, filters and servers to the
            // controller created just above.
            LoadUserData();
            Log.Debug("Application started--------------------------");
        }

        private void LoadUserData()
        {
            List<AlertDescriptor> alertList = new List<AlertDescriptor>();           
            isAppRunFirstTime = RegistryHelper.IsFirstRun();
            // On a first run only the predefined alerts file next to the executable is read;
            // servers, filters, log types and sources come only from the saved user data file on
            // later runs.
            if (isAppRunFirstTime)
            {
                string pathPredefinedAlerts = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "predefinedalerts.xml");
                List<AlertDescriptor> predefinedAlertsList = DataSaveHelper.LoadPredefinedAlerts(pathPredefinedAlerts);
                if (predefinedAlertsList != null)
                {
                    alertList.AddRange(predefinedAlertsList);
                }

                if (alertList.Count > 0)
                {
                    foreach (AlertDescriptor alert in alertList)
                    {
                        processController.AddAlert(alert);
                    }
                }
            }
            else
            {
                string configFolder = Path.Combine(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valtemex"), "ELC");
                string path = Path.Combine(configFolder, Settings.DataFileLocation);
                List<ServerInformation> serverInformationList;
                List<AlertDescriptor> alertsSavedList;
                List<CustomFilter> filtersSavedList;
                List<string> logTypesList, sourceList;
                // The five out lists can each come back null, so every use below is guarded.
                DataSaveHelper.LoadUsersData(path, out serverInformationList, out alertsSavedList, out filtersSavedList, out logTypesList, out sourceList);
                if (alertsSavedList != null)
                {
                    alertList.AddRange(alertsSavedList);
                }
                if (alertList.Count > 0)
                {
                    foreach (AlertDescriptor alert in alertList)
                    {
                        processController.AddAlert(alert);
                    }
                }
                // Each saved filter is added both to the filter list control and to the
                // controller, keeping the two in step.
                if (filtersSavedList != null && filtersSavedList.Count > 0)
                {
                    foreach (CustomFilter filter in filtersSavedList)
                    {
                        lstFilterList.Items.Add(filter);
                        processController.AddFilter(filter);
                    }
                }
                if (serverInformationList != null && serverInformationList.Count > 0)
                {
                    // Each saved server is tested on the UI thread before it is added; a failing
                    // test or an exception keeps it as a not active server and records its host
                    // for the warning below.
                    bool isActive = false;
                    List<string> notActiveServerList = new List<string>();
                    foreach (ServerInformation info in serverInformationList)
                    {
                        try
                        {
                            if (processController.TestConnection(info.Host,
                                                                    info.Credentials.Domain,
                                                                    info.Credentials.Name,
                                                                    info.Credentials.Password))
                            {
                                AddServerInternal(info);
                                isActive = true;
                            }
                            else
                            {
                                processController.AddNotActiveServer(info);
                                notActiveServerList.Add(info.Host);
                            }
                        }
                        catch (Exception ex)
                        {
                            processController.AddNotActiveServer(info);
                            notActiveServerList.Add(info.Host);
                        }
                    }
                    // If at least one server connected, the results screen is shown; otherwise
                    // only the failure warning is shown and the add-server screen stays in front.
                    if (isActive)
                    {
                        btnBackToResults.Visibility = System.Windows.Visibility.Visible;
                        ShowChartAndListScreen();
                    }
                    else
                    {
                        if (notActiveServerList != null && notActiveServerList.Count > 0)
                        {
                            ctrlTestProcess.Visibility = Visibility.Visible;
                            ctrlTestProcess.Status = TaskProcessStatus.Warning;
                            // The noun follows the count: hosts a and b give "Failed to log in to
                            // a,b servers.", a single host gives "server".
                            string serverPlural = "servers";
                            if (notActiveServerList.Count == 1)
                            {
                                serverPlural = "server";
                            }

                            ctrlTestProcess.TaskDescription = string.Format("Failed to log in to {0} {1}.", string.Join(",", notActiveServerList.ToArray()), serverPlural);
                        }
                    }
                }

                if (logTypesList != null && logTypesList.Count > 0)
                {
                    foreach (string logType in logTypesList)
                    {
                        processController.AddLogType(logType);
                    }
                }

                if (sourceList != null && sourceList.Count > 0)
                {
                    foreach (string source in sourceList)
                    {
                        processController.AddSource(source);
                    }
                }
            }
         }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Every other window of the application is closed first, whatever the close reason.
            CloseInternal();

            // Only a user close or a system shutdown saves data, writes the first-run mark, closes
            // the database, sends share counts and disposes the controller; other close reasons
            // skip all of this.
            if ( (closeReason == System.Windows.Forms.CloseReason.UserClosing)
                    || (closeReason == System.Windows.Forms.CloseReason.WindowsShutDown) )
            {
                SaveServersAlertsFilters();
                if (isAppRunFirstTime)
                {
                    RegistryHelper.SetFirstRun();
                }
                DatabaseHelper.CloseDB();
                WebBug.SendShareCounts();
                if(processController != null)                    
                {                                            
                    processController.Dispose();
                }
            }
            base.OnClosing(e);
        }

        private void SaveServersAlertsFilters()
        {
            if (processController != null)
            {
                // The data folder under the user's local application data is created when missing,
                // so the first save after install has a place to write.
                string configFolder = Path.Combine(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valtemex"), "ELC");
                if (!Directory.Exists(configFolder))
                {
                    Directory.CreateDirectory(configFolder);
                }
                // The file name comes from settings, and the contents are the controller's current
                // servers, alerts, custom filters, log types and sources, the same five lists
                // LoadUserData reads back.
                DataSaveHelper.SaveUserData(Path.Combine(configFolder, Settings.DataFileLocation), 
                                            processController.GetServersList(), 
                                            processController.GetAlertsList(),
                                            processController.GetCustomFilterList(),
                                            processController.GetDifferentLogTypes(),
                                            processController.GetDifferentSources());
            }
        }

        private void Window_Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App.LaunchHelp();
        }
        
        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.PerformLaunch(@"http://www.vendor.example/?CMP=PRD-X-SWI-PAFT-X-SWHP");
        }

        private void tcTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tabControl = sender as TabControl;
            // SelectionChanged bubbles up from selectors inside the tabs, so the handler acts only
            // when the tab control itself raised the event.
            if (tabControl != null && tabControl.Name == "tcTabs" && sender == e.OriginalSource)
            {
                string tabItemName = string.Empty;
                TabItem selectedTabItem = GetTabItemFromList(e.AddedItems);
                TabItemDescriptor tabItemDescriptor = null;
                if (selectedTabItem != null)
                {
                    tabItemDescriptor = selectedTabItem.Tag as TabItemDescriptor;
                }
                // For manifest tabs the name is read from the header Tag set by GetTabItemHeader,
                // or from the last TextBlock in the header when the Tag is missing.
                if (tabItemDescriptor != null && tabItemDescriptor.IsDynamic)
                {
                    StackPanel sp = selectedTabItem.Header as StackPanel;
                    if (sp != null)
                    {
                        if (sp.Tag != null && sp.Tag is string)
                        {
                            tabItemName = sp.Tag.ToString();
                        }
                        else
                        {
                            TextBlock txt;
                            foreach (UIElement uie in sp.Children)
                            {
                                txt = uie as TextBlock;
                                if (txt != null)
                                {
                                    tabItemName = txt.Text;
                                }
                            }
                        }
                        // convert control to have no image
                        if (tabItemName.Trim().Length > 0)
                        {
                            selectedTabItem.Header = GetTabItemHeader(tabItemName, false, null, WebBug.TextRelation.Overlay);
                        }
                    }
                    else
                    {
                        tabItemName = selectedTabItem.Header.ToString();
                    }
                    var tabId = tabItemName.Trim().ToLowerInvariant();
                    if (tabId.Length > 0)
                    {
                        Settings.MarkTabAsViewed(tabId);
                    }
                }
                // The settings gear shows its active image only while the settings tab is
                // selected.
                if (this.tcTabs.SelectedItem != null)
                {
                    if (((TabItem)this.tcTabs.SelectedItem).Name == "tiSettings")
                    {
                        string gearActiveStr = "pack://application:,,,/EventLogConsolidator;component/Images/gear2.png";
                        imgSettingsGear.Source = new BitmapImage(new Uri(gearActiveStr));
                    }
                    else
                    {
                        string gearInactiveStr = "pack://application:,,,/EventLogConsolidator;component/Images/gear_inactive.png";
                        imgSettingsGear.Source = new BitmapImage(new Uri(gearInactiveStr));
                    }

                    // Any tab change while settings edits are pending reloads the saved settings,
                    // discarding the unsaved edits.
                    if (this.IsInitialized && editingSettings && !loadingSettings)
                    {
                        // while editing settings they changed tabs, so cancel the process
                        CancelSettingsChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first TabItem in the added items, or null for a null list or a list without
        /// tab items.
        /// </summary>
        private TabItem GetTabItemFromList(IList list)
        {
            if (list == null)
            {
                return null;
            }
            foreach (object obj in list)
            {
                TabItem tbItem = obj as TabItem;
                if (tbItem != null)
                {
                    return tbItem;
                }
            }
            return null;
        }
 
        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // A null event or URI is ignored, so a hyperlink without a target does nothing.
            if (e != null && e.Uri != null)
            {
                App.PerformLaunch(e.Uri.ToString());
            }
        }

        /// <summary>
        /// Reads the window style and writes it back with the maximize-box bit cleared, leaving
        /// every other style bit as it was.
        /// </summary>
        private void DisableMaximizeButton()
        {
            const int GWL_STYLE = -16;
            const int WS_MAXIMIZEBOX = 0x10000;

            WindowInteropHelper wndHelper = new WindowInteropHelper(this);

            IntPtr hWnd = wndHelper.Handle;

            int nStyle = NativeMethods.GetWindowLongPtr(hWnd, GWL_STYLE);

            NativeMethods.SetWindowLongPtr(hWnd, GWL_STYLE, nStyle & ~WS_MAXIMIZEBOX);
        }

        /// <summary>
        /// The three share actions pass fixed keys to WebBug, matching the keys
        /// CreateTabsFromManifest checks before showing the share panel.
        /// </summary>
        private void textUpdateFacebook_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WebBug.PerformShareAction("facebook");
        }

        private void textTweet_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WebBug.PerformShareAction("twitter");
        }

        private void textEmail_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WebBug.PerformShareAction("email");
        }

        private void imgSwLogo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A failure to open the browser is logged instead of being raised.
            try
            {
                Process.Start("http://www.vendor.example");
            }
            catch (Exception ex)
            {
                Log.Error("Failed to start http://www.vendor.example: ", ex);
            }
        }

        /// <summary>
        /// Opens swlogoLink, which CreateTabsFromManifest can replace with the manifest's rate URL;
        /// failures are only logged.
        /// </summary>
        private void RateAndReviewClick()
        {
            try
            {
                Process.Start(swlogoLink);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to start" + swlogoLink + ": " + ex);
            }
        }

        private void textReview_MouseUp(object sender, MouseButtonEventArgs e)
        {
            RateAndReviewClick();
        }

        /// <summary>
        /// When a manifest tab is selected, a mouse release moves keyboard focus back to the tab
        /// control.
        /// </summary>
        private void tcTabs_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (tcTabs.SelectedItem != null)
            {
                TabItemDescriptor td = ((TabItem)tcTabs.SelectedItem).Tag as TabItemDescriptor;
                if (td != null && td.IsDynamic)
                {
                    tcTabs.Focus();                   
                }
            }
        }
        
        /// <summary>
        /// Only records the close reason and never marks messages handled, so default processing
        /// continues for every message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_QUERYENDSESSION = 0x0011;
            const int WM_ENDSESSION = 0x0016;
            const int WM_SYSCOMMAND = 0x0112;
            const int SC_CLOSE = 0xF060;

            switch (msg)
            {
                case WM_QUERYENDSESSION:
                case WM_ENDSESSION:
                    closeReason = System.Windows.Forms.CloseReason.WindowsShutDown;
                    break;
                case WM_SYSCOMMAND:
                    // The low four bits of a system command are masked off before comparing with
                    // SC_CLOSE, since the system uses them internally.
                    if (((int)wParam & 0xFFF0) == SC_CLOSE)
                    {
                        closeReason = System.Windows.Forms.CloseReason.UserClosing;
                    }
                    break;
            }
            return IntPtr.Zero;
        }
               
        private void CloseInternal()
        {
            // Closes every window except this one, so dialogs such as compare or export do not
            // outlive the main window.
            foreach (Window w in System.Windows.Application.Current.Windows)
            {
                if (this != w)
                {
                    w.Close();
                }
            }
        }

        /// <summary>
        /// Hands the tray notification control to the helper, which the balloon and icon calls use
        /// later.
        /// </summary>
        private void InitTrayIcon()
        {
            AlertNotificationHelper.SetIcon(this.ctrlAlertNotification);
        }

         /// <summary>
         /// Must run on the UI thread, which OnInitialized ensures by dispatching to it.
         /// </summary>
         private void CreateTabsFromManifest()
        {
            // make sure this method is called from the UI thread since it edits the UI
            if (WebBug.HasManifest)
            {
                // A rate action with a title points the review link at the manifest URL and shows
                // the share panel; a rate action without a title hides the panel.
                if (WebBug.ActionItems.ContainsKey("ratethis"))
                {
                    WebBug.WebAction ratethisurl = WebBug.ActionItems["ratethis"];
                    if (!string.IsNullOrEmpty(ratethisurl.Title))
                    {
                        this.swlogoLink = ratethisurl.Url;
                        this.shareContent.RateLink = this.swlogoLink;
                        this.shareContent.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.shareContent.Visibility = Visibility.Collapsed;
                    }
                }
                Dictionary<string, WebBug.ShareAction> shareItems = WebBug.ShareItems;
                if (shareItems.Count > 0)
                {
                    // The share panel is also shown when any of the three supported share keys is
                    // present, even if the rate action hid it.
                    if (shareItems.ContainsKey("facebook") ||
                        shareItems.ContainsKey("twitter") ||
                        shareItems.ContainsKey("email"))
                    {
                        this.shareContent.Visibility = Visibility.Visible;
                    }
                }
                // The share panel is pushed down 44 pixels per manifest tab below a base of 126;
                // three tabs give a top margin of 126 + 132 = 258.
                this.shareContent.Margin = new Thickness(10, 126 + (WebBug.TabItems.Count * 44), 0, 0);
                if (WebBug.ActionItems.ContainsKey("ad_main"))
                {
                    WebBug.WebAction adUrl = WebBug.ActionItems["ad_main"];
                    if (!string.IsNullOrEmpty(adUrl.Url))
                    {
                        // The ad is hidden while navigating and shown when loading completes, so a
                        // half-loaded page is not displayed.
                        this.adControl.webContent.wbBrowser.Navigated += delegate(object o, NavigationEventArgs a) {
                            this.adControl.Visibility = Visibility.Hidden;};
                        this.adControl.webContent.wbBrowser.LoadCompleted += delegate(object o, NavigationEventArgs a) {
                            this.adControl.Visibility = Visibility.Visible;
                        };
                        this.adControl.webContent.LoadUrl(adUrl.Url);
                    }
                }
                // One descriptor for TabItem.IsSelected is shared by every manifest tab to watch
                // selection changes.
                DependencyPropertyDescriptor dpDesc = DependencyPropertyDescriptor.FromProperty(TabItem.IsSelectedProperty, typeof(TabItem));
                WebBug.WebImage newImage = WebBug.GetImage("tabheadernew");

                // create tab items
                foreach (KeyValuePair<string, WebBug.TabInfo> kvp in WebBug.TabItems)
                {
                    TabItem ti = new TabItem();
                    ti.Style = (Style)this.FindResource("CustomTabItem");
                    // determine if the tab has changed or if the "new image" is not even set at all
                    if (kvp.Value.LastUpdated > Settings.DateTabLastViewed(kvp.Key) && newImage != null && newImage.Image != null)
                    {
                        // need to show the image
                        ti.Header = GetTabItemHeader(kvp.Key, true, newImage.Image, newImage.TextRelation);
                    }
                    else
                    {
                        // don't need to have an image
                        ti.Header = GetTabItemHeader(kvp.Key, false, null, WebBug.TextRelation.Overlay);
                    }

                    Uri link = new Uri(kvp.Value.Url, UriKind.Absolute);
                    WebContentControl webContent = new WebContentControl();
                    // The handler is declared before it is assigned so the delegate can remove
                    // itself; the first IsSelected change loads the page once and no later change
                    // reloads it.
                    EventHandler handler = null;
                    handler = delegate(object o, EventArgs e)
                    {
                        dpDesc.RemoveValueChanged(ti, handler); // only fire once
                        webContent.LoadUrl(link.ToString());
                    };
                    ti.Content = webContent;
                    // A Ctrl+click on the tab opens its URL in the external browser; a plain click
                    // only selects the tab.
                    ti.PreviewMouseLeftButtonDown += delegate(object o, MouseButtonEventArgs e)
                    {
                        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                        {
                            return;
                        }
                        Process.Start(link.ToString());
                    };
                    ti.Tag = new TabItemDescriptor { IsDynamic = true };
                    // Each tab is inserted at index 2, pushing earlier manifest tabs right, so
                    // tabs A, B, C appear as C, B, A starting at the third position.
                    tcTabs.Items.Insert(2, ti);
                    // on selection changed, load the content for the tab
                    dpDesc.AddValueChanged(ti, handler);
                }
            }
            else
            {
                // Without a manifest the logo and review link use the built-in default link.
                imgSwLogo.ToolTip = "www.vendor.example";
                swlogoLink = "http://www.vendor.example";
                this.shareContent.RateLink = this.swlogoLink;
            }
        }

        /// <summary>
        /// Walks up the visual tree until it reaches an element of exactly the given type,
        /// returning false when the root is passed without a match.
        /// </summary>
        private bool IsVisualChildOfType(DependencyObject visual, Type type)
        {
            while (visual != null && visual.GetType() != type)
            {
                visual = VisualTreeHelper.GetParent(visual);
            }
            return visual != null;
        }
        #endregion

        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
        }

        private void btnCancelSettings_Click(object sender, RoutedEventArgs e)
        {
            // The edits are dropped before switching to the first tab, so the tab change finds no
            // pending edits to cancel again.
            CancelSettingsChanges();
            tcTabs.SelectedIndex = 0;
        }

        private void LoadSettings()
        {
            loadingSettings = true;
            // TraceLevel values are added in declaration order, so a combo index equals the
            // level's numeric value; Warning sits at index 2 with value 2, which lets SaveSettings
            // store SelectedIndex directly.
            Array arrValues = Enum.GetValues(typeof(System.Diagnostics.TraceLevel));
            
            cbLoggingLevel.Items.Clear();
            foreach (TraceLevel level in arrValues)
            {
                cbLoggingLevel.Items.Add(level);
            }
            Settings.CheckLoadSettings();

            cbLoggingLevel.SelectedItem = (TraceLevel)Settings.LoggingLevel;
            Logging.UpdateLevel(Settings.LoggingLevel);
            cboShowException.IsChecked = Settings.ShowDebugWindowOnError;
            cboShowTrayNotifications.IsChecked = Settings.ShowTrayNotifications;
            cboOverrideGraphicAcceleration.IsChecked = Settings.SoftwareGraphicsOverride;
            cboDoNotShowMyEvents.IsChecked = Settings.DoNotShowMyEvents;
            lstServersList.MaxCollectionCount = Settings.MaxServersCount;
            mnAutostart.IsChecked = Settings.Autostart;
            // Cleared only after every control is filled, so the tab selection handler leaves the
            // settings tab alone during the fill.
            loadingSettings = false;
            Log.Debug("Settings loaded");
        }

        private void SaveSettings()
        {
            // Nullable check states are copied only when set, leaving the stored value unchanged
            // for an indeterminate box.
            Settings.LoggingLevel = cbLoggingLevel.SelectedIndex;
            
            if (cboShowException.IsChecked != null)
            {
                Settings.ShowDebugWindowOnError = cboShowException.IsChecked.Value;
            }

            if (cboShowTrayNotifications.IsChecked != null)
            {
                Settings.ShowTrayNotifications = cboShowTrayNotifications.IsChecked.Value;
            }

            if (cboShowTrayNotifications.IsChecked != null)
            {
                Settings.SoftwareGraphicsOverride = cboOverrideGraphicAcceleration.IsChecked.Value;
            }

            if (cboDoNotShowMyEvents.IsChecked != null)
            {
                // Polling is reset only when the own-events option actually changed, because that
                // option alters which events are collected.
                if (Settings.DoNotShowMyEvents != cboDoNotShowMyEvents.IsChecked.Value)
                {
                    Settings.DoNotShowMyEvents = cboDoNotShowMyEvents.IsChecked.Value;
                    if (processController != null)
                    {
                        processController.ResetPolling();
                    }
                }
            }
            Settings.SaveSettings();
            Log.Debug("Settings saved");
            // The flag is cleared before the tab switch so the selection handler does not call
            // CancelSettingsChanges and reload what was just saved.
            editingSettings = false;
            tcTabs.SelectedIndex = 0;
        }

        private void CancelSettingsChanges()
        {
            // Reloading the stored settings overwrites the edited controls; the flag is cleared
            // afterwards because the reload can raise the change handlers.
            LoadSettings();
            editingSettings = false;
        }

        private void txtSettings_TextChanged(object sender, TextChangedEventArgs e)
        {
            editingSettings = true;
        }

        private void cbSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            editingSettings = true;
        }

        private void cboSettings_Checked(object sender, RoutedEventArgs e)
        {
            editingSettings = true;
        }

        /// <summary>
        /// A plain test passes None, so a passing test only reports success and adds nothing.
        /// </summary>
        private void btnTestServer_Click(object sender, RoutedEventArgs e)
        {
            TestServerAndCredentials(SaveServerAction.None);            
        }

        private void TestServerAndCredentials(SaveServerAction action)
        {
            try
            {
                // When the form still matches the last passing test, success is reported at once
                // and no new thread is started.
                if ((lastTested != null) && IsServerSame())
                {
                    ctrlTestProcess.Visibility = Visibility.Visible;
                    ctrlTestProcess.Status = TaskProcessStatus.Ok;
                    ctrlTestProcess.TaskDescription = "Credentials test passed";
                    if (action != SaveServerAction.None)
                    {
                        AddServerAndUpdateUI(action);
                    }
                    return;
                }
                // A new worker is built only when none is running; the inputs are read here on the
                // UI thread because the worker must not touch controls.
                if (this.connectionTestThread == null || !this.connectionTestThread.IsAlive)
                {
                    lastTested = null;
                    string[] domain_name = GetNameDomain(tbUsername.Text.Trim());
                    string password = tbPassword.Password.Trim();
                    string host = tbIPHost.Text.Trim();

                    connectionTestThread = new Thread(new ThreadStart(delegate()
                    {
                        bool passed = false;

                        try
                        {
                            passed = processController.TestConnection(host,
                                                    domain_name[0],
                                                    domain_name[1],
                                                    password);
                            // Results go back through BeginInvoke because the status control and
                            // lastTested belong to the UI thread; a passing test with a save
                            // action adds the server from there.
                            this.Dispatcher.BeginInvoke(new Action(delegate()
                            {
                                if (passed)
                                {
                                    ctrlTestProcess.Status = TaskProcessStatus.Ok;
                                    ctrlTestProcess.TaskDescription = "Credentials test passed";
                                    lastTested =
                                    new ServerInformation 
                                    { 
                                        Host = host,
                                        Credentials = new UserCredentials
                                            {
                                                Domain = domain_name[0],
                                                Name = domain_name[1],
                                                Password = password 
                                            }                                     
                                    };
                                    if (action != SaveServerAction.None)
                                    {
                                        AddServerAndUpdateUI(action);  
                                    }
                                }
                                else
                                {
                                    ctrlTestProcess.Status = TaskProcessStatus.Warning;
                                    ctrlTestProcess.TaskDescription = "Credentials test failed";
                                    lastTested = null;
                                }
                            }));
                        }
                        catch
                        {
                            // An abort or any failure in the test ends here and reports a
                            // cancelled test.
                            this.Dispatcher.BeginInvoke(new Action(delegate()
                            {
                                ctrlTestProcess.Status = TaskProcessStatus.Warning;
                                ctrlTestProcess.TaskDescription = "Credentials test process cancelled";
                            }));
                        }
                        finally
                        {
                            // The finally block always re-enables the test button and resets its
                            // label; the save buttons are enabled when a server is being edited or
                            // the list can take more items.
                            this.Dispatcher.BeginInvoke(new Action(delegate()
                            {
                                btnTestServer.IsEnabled = true;
                                btnTestServer.Content = "Test";
                                btnSaveServer.IsEnabled = (processController != null) && (processController.ServerToEdit
                                                                                    != null) || lstServersList.CanAddItems;
                                btnSaveAddServer.IsEnabled = (processController != null) && (processController.ServerToEdit
                                                                                       != null) || lstServersList.CanAddItems;
                            }));
                        }
                    }));
                    this.connectionTestThread.IsBackground = true;
                }
                // A running worker means the button is acting as Cancel: the thread is aborted and
                // the button stays disabled until the worker's finally block re-enables it.
                if (this.connectionTestThread.IsAlive)
                {
                    // we need to abort the existing thread
                    this.connectionTestThread.Abort();
                    btnTestServer.IsEnabled = false;
                    // show we're cancelling
                    ctrlTestProcess.Status = TaskProcessStatus.Running;
                    ctrlTestProcess.TaskDescription = "Cancelling";
                }
                // there is not an existing thread, make sure all the data is valid and then start the process
                else if (ValidateCredentials() && ValidatePassword())
                {
                    btnSaveServer.IsEnabled = false;
                    btnSaveAddServer.IsEnabled = false;
                    btnTestServer.Content = "Cancel";
                    ctrlTestProcess.Status = TaskProcessStatus.Running;
                    ctrlTestProcess.TaskDescription = "Credentials test in progress";
                    ctrlTestProcess.Visibility = Visibility.Visible;
                    connectionTestThread.Start();
                }
            }
            catch (Exception exc)
            {
                Log.Error("Test credentials failed", exc);
            }
        }

        private bool ValidateCredentials()
        {
            // Pushing the text into the bound source runs the binding's validation, so HasError
            // reflects the current text.
            tbUsername.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbIPHost.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            return !tbUsername.GetBindingExpression(TextBox.TextProperty).HasError
                 && !tbIPHost.GetBindingExpression(TextBox.TextProperty).HasError;
        }

        private bool ValidatePassword()
        {
            // The password and its confirmation must match exactly, with no trimming; a mismatch
            // shows a warning and stops the save or test.
            bool passwordConfirm = tbPassword.Password.Equals(tbPasswordConfirm.Password);
            if (!passwordConfirm)
            {
                ctrlTestProcess.Visibility = Visibility.Visible;
                ctrlTestProcess.Status = TaskProcessStatus.Warning;
                ctrlTestProcess.TaskDescription = "Passwords are not the same";
            }
            return passwordConfirm;
        }

        private void btnSaveServer_Click(object sender, RoutedEventArgs e)
        {
            SaveServer(SaveServerAction.SaveOnly);
        }

        private void btnSaveAddServer_Click(object sender, RoutedEventArgs e)
        {
            SaveServer(SaveServerAction.SaveAdnNew);
        }

        private void RefreshAddServerScreen(SaveServerAction action)
        {
            tbIPHost.Text = string.Empty;
            ctrlTestProcess.Visibility = Visibility.Hidden;
            ctrlTestProcess.Status = TaskProcessStatus.None;
            ctrlTestProcess.TaskDescription = string.Empty;
            int nextIndex = processController.GetNextAvailableIndex();
            // A plain save, or no free server slot (-1), clears the credentials; save-and-new
            // keeps them so the next server can reuse them.
            if ((action == SaveServerAction.SaveOnly) || nextIndex == -1)
            {
                tbUsername.Text = string.Empty;
                tbPassword.Password = string.Empty;
                tbPasswordConfirm.Password = string.Empty;            
            }
            // The save buttons stay enabled only while a positive slot index is free.
            btnSaveAddServer.IsEnabled = nextIndex > 0;
            btnSaveServer.IsEnabled = nextIndex > 0;
            if ((processController != null) && (processController.ServerToEdit != null))
            {
                tbServer.Text = "Server";
                tbServersCount.Text = processController.ServerToEdit.ServerIndex.ToString();
            }
            else
            {
                tbServersCount.Text = nextIndex == -1 ? "" : processController.GetNextAvailableIndex().ToString();
                tbServer.Text = (nextIndex > 0) ? "Server" : "You can not add new server";
            }       
            // Cleared so the next save of this form always runs a fresh test.
            lastTested = null;

        }

        private void ShowChartAndListScreen()
        {
            // Resetting the form first leaves a clean add-server screen for the next time it is
            // shown.
            RefreshAddServerScreen(SaveServerAction.SaveOnly);
            AddServerContainer.Visibility = Visibility.Hidden;
            StatisticsContainer.Visibility = Visibility.Visible;
        }

        private void SaveServer(SaveServerAction action)
        {
            if (ValidateCredentials() && ValidatePassword())
            {
                // An untested or changed form goes through the asynchronous test, which adds the
                // server on success; a form that still matches the last test is added at once.
                if ((lastTested == null) || !IsServerSame())
                {
                    TestServerAndCredentials(action);
                }
                else
                {
                    AddServerAndUpdateUI(action);
                }
                // The back button appears once the controller holds any servers.
                if ((processController != null) && (processController.GetServersWrappersList().Count > 0))
                {
                    btnBackToResults.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        private void AddServerAndUpdateUI(SaveServerAction action)
        {
            if (lastTested != null)
            {
                // When editing a server whose name matches the tested host, ignoring case, the
                // duplicate check is skipped so the edited server can be saved again.
                if ((processController != null) && processController.ServerToEdit != null &&
                    processController.ServerToEdit.ServerName.Equals(lastTested.Host, StringComparison.InvariantCultureIgnoreCase))
                {
                    AddServerInternal(lastTested);
                    if (action == SaveServerAction.SaveOnly)
                    {
                        ShowChartAndListScreen();
                    }
                    else if (action == SaveServerAction.SaveAdnNew)
                    {
                        RefreshAddServerScreen(SaveServerAction.SaveAdnNew);
                    }
                }
                else if (!processController.ServerExists(lastTested))
                {
                    AddServerInternal(lastTested);
                    if (action == SaveServerAction.SaveOnly)
                    {
                        ShowChartAndListScreen();
                    }
                    else if (action == SaveServerAction.SaveAdnNew)
                    {
                        RefreshAddServerScreen(SaveServerAction.SaveAdnNew);
                    }
                }
                else
                {
                    // Any other host that the controller already holds is refused with a warning
                    // and nothing is added.
                    ctrlTestProcess.Status = TaskProcessStatus.Warning;
                    ctrlTestProcess.TaskDescription = "Server already exists in the list.";
                }
            }
        }

        private void AddServerInternal(ServerInformation server)
        {
            historicalDataLoaded = false;
            firstTimeLoaded = true;
            // Every period except the first is deactivated because the historical load restarts
            // for the new server and reactivates them as each range arrives.
            for (int i = 1; i < cbTimeFilters.Items.Count; i++)
            {
                TimePeriod tp = cbTimeFilters.Items[i] as TimePeriod;
                tp.IsActive = false;
            }
            // Resetting both combos to their first entries raises their selection handlers when
            // the index changes, which sets the period or filter on the controller.
            cbTimeFilters.SelectedIndex = 0;
            cbFilters.SelectedIndex = 0;
            processController.AddServer(server);
        }

        private bool IsServerSame()
        {
            // The form matches only when host and full user name match, ignoring case, the
            // password equals its confirmation, and the stored password equals the confirmation.
            return (lastTested.Host.Equals(tbIPHost.Text.Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                    lastTested.Credentials.FullName.Equals(tbUsername.Text.Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                    tbPassword.Password.Equals(tbPasswordConfirm.Password) &&
                    lastTested.Credentials.Password.Equals(tbPasswordConfirm.Password));
        }
        
        /// <summary>
        /// Callback given to the controller's list controls; the data argument's type depends on
        /// the request: a server wrapper, a list of events or a custom filter.
        /// </summary>
        public void ListControlsRequest(ControlRequest request, object data)
        {
            switch (request)
            {
                case ControlRequest.AddServer:
                    // Clearing ServerToEdit makes the form add a new server instead of editing
                    // one.
                    processController.ServerToEdit = null;
                    RefreshAddServerScreen(SaveServerAction.SaveOnly);
                    AddServerContainer.Visibility = Visibility.Visible;
                    StatisticsContainer.Visibility = Visibility.Hidden;
                    tcTabs.SelectedIndex = 0;
                    break;
                case ControlRequest.DeleteServer:
                    bool hasServer;
                    // When the last server is removed, the screen falls back to the add-server
                    // form.
                    processController.RemoveServer((ServerInfromationWrapper)data, out hasServer);
                    if (!hasServer)
                    {
                        UpdateScreenAfterAllServersDelete();
                    }
                    break;
                case ControlRequest.EditServer:
                    ServerInfromationWrapper wrapper = data as ServerInfromationWrapper;
                    if (wrapper != null)
                    {
                        PrepareScreenForEditServer(wrapper);
                    }
                    break;
                case ControlRequest.AlertOn:
                    processController.AlertOn(data as List<IEventLog>);
                    break;
                case ControlRequest.AlertOff:
                    processController.AlertOff(data as List<IEventLog>);
                    break;
                case ControlRequest.SilenceOn:
                    processController.SilenceOn(data as List<IEventLog>);
                    break;
                case ControlRequest.SilenceOff:
                    processController.SilenceOff(data as List<IEventLog>);
                    break;
                case ControlRequest.AddFilter:
                    processController.AddFilter(data as CustomFilter);
                    break;
                case ControlRequest.EditFilter:
                    processController.EditFilter(data as CustomFilter);
                    break;
                case ControlRequest.DeleteFilter:
                    processController.RemoveFilter(data as CustomFilter);
                    break;
            }
        }

        private void UpdateScreenAfterAllServersDelete()
        {
            RefreshAddServerScreen(SaveServerAction.SaveOnly);
            AddServerContainer.Visibility = Visibility.Visible;
            StatisticsContainer.Visibility = Visibility.Hidden;
            btnBackToResults.Visibility = Visibility.Hidden;
        }

        private void PrepareScreenForEditServer(ServerInfromationWrapper wrapper)
        {
            tbServersCount.Text = wrapper.ServerIndex.ToString();
            btnSaveServer.IsEnabled = true;
            btnSaveAddServer.IsEnabled = true;
            tbIPHost.Text = wrapper.Server.Host;
            tbUsername.Text = wrapper.Server.Credentials.FullName;
            tbPassword.Password =  tbPasswordConfirm.Password = wrapper.Server.Credentials.Password;
            AddServerContainer.Visibility = Visibility.Visible;
            StatisticsContainer.Visibility = Visibility.Hidden;
            tcTabs.SelectedIndex = 0;
            ctrlTestProcess.Status = TaskProcessStatus.None;
            ctrlTestProcess.Visibility = Visibility.Hidden;
            processController.ServerToEdit = wrapper;
            if (wrapper != null)
            {
                tbServer.Text = "Server";
                tbServersCount.Text = processController.ServerToEdit.ServerIndex.ToString();
            }
        }
        
        private string[] GetNameDomain(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                string[] toks = name.Split(new char[] { '\\' });
                if (toks.Length == 1)
                {
                    return new string[] { "", toks[0] };
                }
                return toks;
            }
            return new string[] { "", "" };
        }

        /// <summary>
        /// Response callback from the controller; the meaning of parameters depends on the response
        /// kind handled in each case.
        /// </summary>
        public void DataReceived(ControllerResponse action, params object[] parameters)
        {
            switch (action)
            {
                // While loading, every control that could start a new query is disabled and the
                // loading indicator is shown.
                case ControllerResponse.Loading:
                    lstDetailedLogList.SetDataState(DataState.Loading);
                    ctrlChartContainer.SetDataState(DataState.Loading);
                    lstServerSimpleList.IsEnabled = false;
                    cbTimeFilters.IsEnabled = false;
                    cbFilters.IsEnabled = false;
                    btnExport.IsEnabled = false;
                    btnCompare.IsEnabled = false;
                    lstDetailedLogList.IsEnabled = false;
                    ctrlChartContainer.IsEnabled = false;
                    ctrlDataLoadingControl.Visibility = System.Windows.Visibility.Visible;
                    ctrlDataLoadingControl.Status = TaskProcessStatus.Running;
                    ctrlDataLoadingControl.TaskDescription = "Loading...";
                    break;
                // For ResultsReady, parameters[0] is the event total, parameters[1] the update
                // time and parameters[2] the earliest polled date; the minimum only ever moves
                // earlier.
                case ControllerResponse.ResultsReady:
                    if (minPolledDate > (DateTime)parameters[2])
                    {
                        minPolledDate = (DateTime)parameters[2];
                        if (compareWindow != null)
                        {
                            compareWindow.MinAvailableDate = minPolledDate;
                        }
                    }
                    int total =  (int)parameters[0];                  
                    // A zero or negative total puts the chart into its no-events state, while the
                    // count header still shows the value.
                    if (total <= 0)
                    {
                        ctrlChartContainer.SetNoEvents();                        
                    }
                    exEventGraphCountHeader.Text = string.Format("Total Number of Events({0})", total);
                    exEventGraphDateHeader.Text = string.Format("Updated: {0}", ((DateTime)parameters[1]).ToString("G"));
 
                    maxPolledDate = (DateTime)parameters[1];
                    if (compareWindow != null)
                    {
                        compareWindow.MaxPolledDate = maxPolledDate;
                    }
                    lstDetailedLogList.SetDataState(DataState.Ok);
                    ctrlChartContainer.SetDataState(DataState.Ok);
                    lstServerSimpleList.IsEnabled = true;
                    cbTimeFilters.IsEnabled = true;
                    cbFilters.IsEnabled = true;
                    btnExport.IsEnabled = true;
                    btnCompare.IsEnabled = true;
                    lstDetailedLogList.IsEnabled = true;
                    ctrlChartContainer.IsEnabled = true;
                    // The first report after start reads "Events loaded" and later ones "Events
                    // updated"; with history enabled and not yet complete, "Loading historical
                    // data..." is appended and the status stays running.
                    string firstTimePart = firstTimeLoaded ? "Events updated" : "Events loaded";
                    if (Settings.IsHistoryEnabled)
                    {
                        if (historicalDataLoaded)
                        {
                            ctrlDataLoadingControl.Status = TaskProcessStatus.Ok;
                            ctrlDataLoadingControl.TaskDescription = firstTimePart;
                        }
                        else
                        {
                            ctrlDataLoadingControl.Status = TaskProcessStatus.Running;
                            ctrlDataLoadingControl.TaskDescription = string.Format("{0}. Loading historical data...",firstTimePart);
                        }
                    }
                    else
                    {
                        ctrlDataLoadingControl.Status = TaskProcessStatus.Ok;
                        ctrlDataLoadingControl.TaskDescription = firstTimePart;
                    }
                    firstTimeLoaded = true;
                    lstFilterList.SetSourcesAndTypes(processController.GetDifferentLogTypes(), processController.GetDifferentSources());
                    break;

                // For EnableTimeFilter, parameters[0] is the poller status whose period becomes
                // selectable and parameters[1] an earlier polled date that can lower the compare
                // window's minimum.
                case ControllerResponse.EnableTimeFilter:
                    EnableTimeFilterValue((DataLayer.Polling.PollerHistoricalStatus)parameters[0]);
                    if (minPolledDate > (DateTime)parameters[1])
                    {
                        minPolledDate = (DateTime)parameters[1];
                        if (compareWindow != null)
                        {
                            compareWindow.MinAvailableDate = minPolledDate;
                        }
                    }
                    break;

                // Shows the chart's no-events state and a zero total without changing the enabled
                // state of any control.
                case ControllerResponse.NoEventsToDisplay:
                    ctrlChartContainer.SetNoEvents();
                    exEventGraphCountHeader.Text = "Total Number of Events(0)";
                    break;

            }
        }

        /// <summary>
        /// Activates the first period with a matching status. LastMonthLoaded, the last status the
        /// pollers raise, marks the historical load as complete.
        /// </summary>
        private void EnableTimeFilterValue(DataLayer.Polling.PollerHistoricalStatus pollerHistoricalStatus)
        {
            // Only the first period whose status matches is changed; the loop stops there.
            foreach (object obj in cbTimeFilters.Items)
            {
                TimePeriod tp = obj as TimePeriod;
                if (tp != null && tp.PollerHistoricalStatus == pollerHistoricalStatus)
                {
                    tp.IsActive = true;
                    if (pollerHistoricalStatus == DataLayer.Polling.PollerHistoricalStatus.LastMonthLoaded)
                    {
                        historicalDataLoaded = true;
                        ctrlDataLoadingControl.Status = TaskProcessStatus.Ok;
                        ctrlDataLoadingControl.TaskDescription = "Historical data loaded";
                    }
                    else
                    {
                        ctrlDataLoadingControl.Status = TaskProcessStatus.Running;
                        // The progress text names the period just loaded, for example "Today
                        // events loaded. Loading historical data...".
                        ctrlDataLoadingControl.TaskDescription = string.Format("{0} events loaded. Loading historical data...", tp.DisplayName);
                    }
                    break;
                }
            }
        }
        
        private void cbTimeFilters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored until the controller exists, which keeps the selection made in Window_Loaded
            // from reaching it; otherwise the index is stored, the period set and polling
            // restarted.
            if (processController != null)
            {
                Settings.HistoricalIntervalIndex = cbTimeFilters.SelectedIndex;
                processController.SetTimePeriod((TimePeriod)this.cbTimeFilters.SelectedItem);
                processController.ResetPolling();
            }
        }

        /// <summary>
        /// Maps each action from the detailed list to the matching controller call on the selected
        /// events.
        /// </summary>
        private void lstDetailedLogList_DataClicked(object sender, DataClickedTypes type, List<IEventLog> list)
        {
            switch (type)
            {
                case DataClickedTypes.AlertOn:
                    processController.AlertOn(list);
                break;
                case DataClickedTypes.SilenceOn:
                    processController.SilenceOn(list);
                    break;
                case DataClickedTypes.AlertOff: 
                    processController.AlertOff(list);
                    break;
                case DataClickedTypes.SilenceOff:
                    processController.SilenceOff(list);
                    break;
                case DataClickedTypes.Dissmiss:
                    processController.Dismiss(list);
                    break;
            }
        }
        
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
           // The dialog gets a copy of the current detailed list items and the chart, but is shown
           // only when a controller exists.
           ExportDialog dlg = new ExportDialog(this, lstDetailedLogList.Items.ToList<LogEntryWrapper>(), ctrlChartContainer);
           if (processController != null)
           {
               dlg.ShowDialog();
           }
        }

        private void cbFilters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index of -1 means the selection was cleared, so no filter is applied.
            if (this.cbFilters.SelectedIndex > -1)
            {
                processController.ApplyFilter((CustomFilter)this.cbFilters.SelectedItem);
            }
        }

        /// <summary>
        /// Returns from the add or edit form to the results without saving the form.
        /// </summary>
        private void btnBackToResults_Click(object sender, RoutedEventArgs e)
        {
            AddServerContainer.Visibility = Visibility.Hidden;
            StatisticsContainer.Visibility = Visibility.Visible;
        }

        private void btnCompare_Click(object sender, RoutedEventArgs e)
        {
            // A new compare window is kept in the field so later results can update its date
            // bounds while it is open.
            compareWindow = new CompareWindow();
            compareWindow.MinAvailableDate = this.minPolledDate;
            compareWindow.MaxPolledDate = this.maxPolledDate;
            compareWindow.ShowDialog(this, UpdateComparingEvents, processController.GetServersWrappersList(), processController.GetFilters());
        }

        /// <summary>
        /// Callback from the compare window: events for the chosen range are fetched from the
        /// controller and handed back together with the caller's guid.
        /// </summary>
        public void UpdateComparingEvents(DateTime startDate, DateTime endDate, Guid guid)
        {
            compareWindow.UpdateEvents(processController.GetComparingEvents(startDate, endDate), guid);
        }
    }
}
