using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;

namespace EventLogConsolidator
{
    /// <summary>
    /// Interaction logic for ExceptionWindow.xaml
    /// </summary>
    public partial class ExceptionWindow : Window
    {
        #region Private Fields
        /// <summary>
        /// True only between a left press that captured the mouse and the next mouse up, so
        /// MouseMove moves the window only while a drag is active.
        /// </summary>
        private bool _movingWindow;
        /// <summary>
        /// Pointer position inside the window at the moment of the press, kept so the window keeps
        /// the same grab point while it follows the mouse.
        /// </summary>
        private Point _movingOffset;
        #endregion

        #region Ctor


        public ExceptionWindow(Exception ex)
        {
            InitializeComponent();

            string errorData = string.Empty;
            if (ex != null)
            {
                errorData = BuildExceptionString(ex);
            }

            // Keeps the Trim below from being called on null.
            if (errorData == null)
            {
                errorData = string.Empty;
            }

            errorData = errorData.Trim();
            // Whitespace-only details fall back to the fixed text, so the box is never left blank.
            if (errorData.Length <= 0)
            {
                errorData = "Unknown error.";
            }

            //display error data on the form ...
            txtDetail.Text = errorData;
        }
        #endregion

        #region Ctrl event handlers
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion

        #region Private helper methods ...

        /// <summary>
        /// Builds a string from exception containing necessary info.
        /// </summary>
        private string BuildExceptionString(Exception ex)
        {
            if (ex == null)
            {
                return string.Empty;
            }

            //display top exception
            var errorData = string.Format("{0}{1}{1}{2}", 
                ex.Message, 
                Environment.NewLine,
                ex.StackTrace);

            //display union of inner exceptions...
            var innerex = ex.InnerException;
            // Each inner exception is appended after three line breaks, with two between its
            // message and trace, so the chain reads from outermost to innermost.
            while (innerex != null)
            {
                errorData += string.Format("{0}{0}{0}{1}{0}{0}{2}",
                    Environment.NewLine,
                    innerex.Message,
                    innerex.StackTrace);

                innerex = innerex.InnerException;
            }

            return errorData;
        }
        #endregion

        private void tbHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //allow only left button to start dragging...
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            //if you cant capture the mouse, nothing is going
            //to work
            if (!tbHeader.CaptureMouse())
            {
                // Without capture, MouseMove and MouseUp stop arriving once the pointer leaves the
                // header, so the drag is not started at all.
                return;
            }

            //start moving the window ...

            //on first mouse down indicate that we have begun window dragging
            _movingWindow = true;
            _movingOffset = e.GetPosition(this);
        }

        private void tbHeader_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_movingWindow)
            {
                return;
            }

            //adjust left and top so we know where the
            //mouse is and how to move the window accordingly...
            Point oMousePosition = this.GetMousePosition();
            // Subtracting the grab offset gives the window's new top-left, e.g. pointer at 500,300
            // with offset 30,10 gives 470,290 before snapping.
            oMousePosition.X -= _movingOffset.X;
            oMousePosition.Y -= _movingOffset.Y;

            //snap to screen edge ...
            Point snappedPosition = this.SnapToScreenEdge(20, oMousePosition);

            //actual moving is done here ...
            if (snappedPosition.X != this.Left ||
                snappedPosition.Y != this.Top)
            {
                // Left and Top are assigned only when the snapped position differs from the
                // current one.
                this.Left = snappedPosition.X;
                this.Top = snappedPosition.Y;
            }
        }


        private void tbHeader_MouseUp(object sender, MouseButtonEventArgs e)
        {
            //done window moving ...
            _movingWindow = false;

            //release mouse ...!
            tbHeader.ReleaseMouseCapture();

            //snap the maxheight...even if the window didnt snap during dragging
            //it should snap now with it's new height ...
            brdMain.MaxHeight = this.GetAvailableScreenHeight();
        }


        private void Window_Loaded(object sender, RoutedEventArgs args)
        {
            // Done in Loaded because the window's HwndSource only exists once the window has a
            // handle.
            if (Settings.SoftwareGraphicsOverride)
            {
                //Avoid direct3D to render to window
                HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
                HwndTarget target = source.CompositionTarget;
                target.RenderMode = RenderMode.SoftwareOnly;
            }
        }

        #region Public static methods...
        public static void ShowExceptionDialog(Exception ex)
        {
            // With the setting off the exception is dropped and no window is created.
            if (!Settings.ShowDebugWindowOnError)
            {
                return;
            }

            var dlg = new ExceptionWindow(ex);
            // Blocks the caller until the window is closed.
            dlg.ShowDialog();
        }
        #endregion
    }
}
