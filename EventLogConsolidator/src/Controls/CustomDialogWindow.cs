/*
 * Base window for borderless, fixed-size dialogs that center on their owner and stay out of the
 * taskbar. The constructor sets this chrome, OnApplyTemplate hooks the template's border so a left
 * press on it drags the window, and each activation can switch the window to software-only
 * rendering when the settings ask for it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// a basic dialog control
    /// </summary>
    public class CustomDialogWindow : Window
    {

        #region Ctor

        public CustomDialogWindow()
        {
            this.ResizeMode = ResizeMode.NoResize;
            this.WindowStyle = WindowStyle.None;
            // WPF allows a transparent window only when WindowStyle is None, so that setting must
            // come before this line.
            this.AllowsTransparency = true;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.ShowInTaskbar = false;
        }
        #endregion

        protected override void OnActivated(System.EventArgs e)
        {
            base.OnActivated(e);

            // The setting is read on every activation rather than once at construction.
            if (Settings.SoftwareGraphicsOverride)
            {
                //Avoid direct3D to render to window
                HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
                HwndTarget target = source.CompositionTarget;
                target.RenderMode = RenderMode.SoftwareOnly;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Border currentBorder = this.Template.FindName(
                "MainBorder", this) as Border;

            // A template without a part named MainBorder leaves the dialog with no drag area.
            if (currentBorder != null)
            {
                currentBorder.MouseLeftButtonDown +=
                    new System.Windows.Input.MouseButtonEventHandler(
                        mainBorder_MouseLeftButtonDown);
            }
        }

        public void mainBorder_MouseLeftButtonDown(
            object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
    }
}
