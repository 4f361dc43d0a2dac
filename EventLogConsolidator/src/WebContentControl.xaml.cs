/*
 * Shows a web page in an embedded WebBrowser by downloading the HTML itself and displaying it with
 * NavigateToString. A loading panel and a not-found panel are swapped in by changing visibility.
 * LoadUrl starts an asynchronous request whose callback runs off the UI thread and hands the
 * response to HandleResponse, which moves to the dispatcher before touching controls. The _loading
 * flag lets the navigation caused by NavigateToString through. Later link clicks are canceled, and
 * http, https or mailto links are handed to the shell instead.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Input;
using System.Reflection;
using System.Windows.Navigation;
using static DataLayer.Logging;

namespace EventLogConsolidator
{
    /// <summary>
    /// Interaction logic for WebContentControl.xaml
    /// </summary>
    public partial class WebContentControl : UserControl
    {
        /// <summary>
        /// Last requested address, reused by the reload button.
        /// </summary>
        private string _url;
        /// <summary>
        /// True from NavigateToString until LoadCompleted. While it is set, Navigating lets
        /// navigation proceed.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set once the browser's Silent property has been set, so the reflection succeeds at most
        /// once per control.
        /// </summary>
        private bool _scriptDisabled;

        public WebContentControl()
        {
            this.InitializeComponent();
        }

        public void LoadUrl(string url)
        {
            _url = url;
            try
            {
                // For non-HTTP schemes such as file, WebRequest.Create returns a request that
                // fails this cast, so the error panel is shown.
                HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                if (req == null)
                {
                    DisplayError();
                    return;
                }

                AsyncCallback callback = x =>
                {
                    HttpWebResponse resp;
                    try
                    {
                        // Runs on a thread-pool thread once the request completes.
                        resp = req.EndGetResponse(x) as HttpWebResponse;
                    }
                    catch (WebException ex)
                    {
                        // HTTP error statuses throw a WebException that still carries the
                        // response, so HandleResponse sees a non-OK code and shows the error
                        // panel. A null Response takes the same path.
                        resp = ex.Response as HttpWebResponse;
                    }
                    catch (Exception)
                    {
                        resp = null;
                    }
                    HandleResponse(resp);
                };
                req.BeginGetResponse(callback, null);
            }
            catch (Exception)
            {
                // A malformed address throws synchronously from Create or BeginGetResponse and
                // ends up here, on the caller's thread.
                DisplayError();
            }
        }

        private void btnReload_Click(object sender, RoutedEventArgs e)
        {
            stkNotFound.Visibility = Visibility.Collapsed;
            stkLoading.Visibility = Visibility.Visible;
            wbBrowser.Visibility = Visibility.Collapsed;

            // Waits half a second on a pool thread so the loading panel is visible before the new
            // request starts, without blocking the UI thread.
            ThreadPool.QueueUserWorkItem(x =>
            {
                Thread.Sleep(TimeSpan.FromSeconds(.5));
                this.BeginInvoke(() => LoadUrl(_url));
            });
        }

        private void HandleResponse(HttpWebResponse response)
        {
            // The response callback arrives on a worker thread, so the method re-enters itself on
            // the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(() => HandleResponse(response)));
                return;
            }
            if (response != null && response.StatusCode == HttpStatusCode.OK)
            {
                // StreamReader decodes as UTF-8 unless a byte-order mark says otherwise, and
                // ignores any charset the server declared.
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string content = reader.ReadToEnd();

                // Workaround to exclude target="_blank" tags
                content = content.Replace(@"target=""_blank""", string.Empty);

                // "Navigated" event is raised for page content too, so we need to raise flag here
                _loading = true;
                // Only a 200 OK response is displayed. Any other status goes to DisplayError.
                wbBrowser.NavigateToString(content);
            }
            else
            {
                DisplayError();
            }
            // Closing the response, whatever its status, gives its connection back.
            if (response != null)
            {
                response.Close();
            }
        }

        private void DisplayError()
        {
            stkLoading.Visibility = Visibility.Collapsed;
            wbBrowser.Visibility = Visibility.Collapsed;
            stkNotFound.Visibility = Visibility.Visible;

            // Clearing Row puts the not-found panel at row 0, and with a span of 3 it fills the
            // whole grid.
            Grid.SetRowSpan(stkNotFound, 3);
            stkNotFound.ClearValue(Grid.RowProperty);
        }

        private void wbBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // Remove loading flag
            _loading = false;

            // Display WebBrowser content
            stkNotFound.Visibility = Visibility.Collapsed;
            stkLoading.Visibility = Visibility.Collapsed;

            wbBrowser.Visibility = Visibility.Visible;
            // Reverses DisplayError's layout: the browser takes all three rows, and the not-found
            // panel goes back to a single cell in row 2.
            Grid.SetRowSpan(wbBrowser, 3);

            stkNotFound.ClearValue(Grid.RowSpanProperty);
            Grid.SetRow(stkNotFound, 2);
        }

        private void wbBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            DisableScriptsError();

            // Don't do anything if we're loading main content.
            // When WebBrowser is used the control loades content, raises "Navigating" and "Navigated" events,
			// so we need to exclude this stage
            if (_loading)
            {
                return;
            }

            // Every navigation after the initial content load is canceled inside the control. Only
            // external links are passed on; all others are dropped.
            e.Cancel = true;
            try
            {
                if (IsExternalLink(e.Uri))
                {
                    // Opens the link with the user's default program. Any failure is swallowed.
                    Process.Start(e.Uri.AbsoluteUri);
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool IsExternalLink(Uri uri)
        {
            // Relative URIs and other schemes such as file or javascript return false, so clicking
            // those links does nothing.
            return uri != null && uri.IsAbsoluteUri &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto);
        }

        private void wbBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            DisableScriptsError();
        }

        private void DisableScriptsError()
        {
            if (!_scriptDisabled && Settings.HideScriptErrors)
            {
                try
                {
                    // In .NET 4.0 Microsoft exposed Silent property, but it didn't work correctly
                    FieldInfo fi = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (fi == null)
                    {
                        // If the field or the object is not available yet, nothing is set and
                        // _scriptDisabled stays false, so the next Navigating or Navigated event
                        // tries again.
                        return;
                    }
                    Object browser = fi.GetValue(wbBrowser);
                    if (browser == null)
                    {
                        return;
                    }
                    // A late-bound call sets the Silent property on the browser object, which
                    // suppresses its script error dialogs.
                    browser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, browser, new Object[] { true });
                    _scriptDisabled = true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                }
            }
        }

        private void wbBrowser_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Because && binds tighter than ||, the key is swallowed for F5 alone, or for R
            // pressed with Ctrl and no other modifier.
            e.Handled =
                e.Key == Key.F5 ||
                e.Key == Key.R && e.KeyboardDevice.Modifiers == ModifierKeys.Control;
        }
    }
}
