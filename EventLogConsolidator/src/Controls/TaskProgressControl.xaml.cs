/*
 * Shows a task description line whose colors follow a status. The TaskDescription property copies
 * each new value into tbTaskDescription through its change callback. The Status callback picks a
 * background and foreground brush per status, and SetBackground applies them only when
 * SupportBackground is true. ArrangeOverride gives the text the full arranged width when Status is
 * None. Otherwise it subtracts the loading image width, the text's left margin, and the system
 * scroll bar width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EventLogConsolidator.Controls
{
    public partial class TaskProgressControl : UserControl
    {

        /// <summary>
        /// A plain property, not a dependency property. It must be true before Status changes for
        /// colors to apply, and setting it later does not recolor the control.
        /// </summary>
        public bool SupportBackground { get; set; }

        #region String dependency property declaration

        public string TaskDescription
        {
            get { return (string)this.GetValue(TaskDescriptionProperty); }
            // The shown text follows the property, so bindings and SetValue update it as well.
            set
            {
                this.SetValue(TaskDescriptionProperty, value);
            }
        }

        /// <summary>
        /// The callback copies every new value into the text block, including values that come from
        /// bindings.
        /// </summary>
        public static readonly DependencyProperty TaskDescriptionProperty =
            DependencyProperty.Register("TaskDescription", typeof(String), typeof(TaskProgressControl),
                new PropertyMetadata((d, e) => ((TaskProgressControl)d).tbTaskDescription.Text = (string)e.NewValue));

        #endregion

        #region Width changed

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            var result = base.ArrangeOverride(arrangeBounds);
            try
            {
                // With a width of 300, an image of 16, a margin of 4 and a ScrollWidth of 17, a
                // non-None status leaves the text 263 wide.
                if(arrangeBounds.Width > 0)
                {
                    this.tbTaskDescription.Width = (this.Status == TaskProcessStatus.None) ?
                        arrangeBounds.Width :
                        arrangeBounds.Width - this.LoadingImage.Width - this.tbTaskDescription.Margin.Left - SystemParameters.ScrollWidth;
                }

                // Resets the scroll position on every arrange pass and forces a redraw.
                this.scrollViewer.ScrollToTop();
                this.InvalidateVisual();
                this.tbTaskDescription.InvalidateVisual();
            }
            catch
            {
            }
            return result;
        }

        #endregion

        #region TaskProcessStatus dependency property declaration and change event
        public static readonly DependencyProperty StatusProperty =
            DependencyProperty.Register("Status", typeof(TaskProcessStatus), typeof(TaskProgressControl), 
            new PropertyMetadata(new PropertyChangedCallback(TaskProgressControl.StatusChanged)));

        public static void StatusChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            TaskProcessStatus status = (TaskProcessStatus)args.NewValue;
            TaskProgressControl control = sender as TaskProgressControl;
            if(control != null)
            {
                switch (status)
                {
                    case TaskProcessStatus.Ok:
                        {
                            // Ok uses an opaque pale green background with green text.
                            control.SetBackground(new SolidColorBrush(Color.FromArgb(255, 218, 236, 202)), Brushes.Green);
                            break;
                        }
                    case TaskProcessStatus.Warning:
                        {
                            // Warning uses red at alpha 85 out of 255, so the background is partly
                            // transparent, with red text.
                            control.SetBackground(new SolidColorBrush(Color.FromArgb(85, 216, 30, 45)), Brushes.Red);
                            break;
                        }

                    default:
                        {
                            // None and every other status clear the background and use black text.
                            control.SetBackground(Brushes.Transparent, Brushes.Black);
                            break;
                        }
                }
            }
        }

        public TaskProcessStatus Status
        {
            set
            {
                this.SetValue(StatusProperty, value);
            }
            get
            {
                return (TaskProcessStatus)GetValue(StatusProperty);
            }
        }
        #endregion

        public TaskProgressControl()
        {
            this.InitializeComponent();
        }

         /// <summary>
        /// Set the line text properties
        /// </summary>
        /// <param name="style"></param>
        public void SetTextStyle(Style style)
        {
            // A null style is ignored, so the current style stays in place.
            if (style != null)
            {
                this.tbTaskDescription.Style = style;
            }
        }

        /// <summary>
        /// Set the background for task progress control
        /// </summary>
        /// <param name="brush"></param>
        /// <param name="foreground"></param>
        public void SetBackground(Brush brush, Brush foreground)
        {
            if (SupportBackground)
            {
                this.Background = brush;
                this.tbTaskDescription.Foreground = foreground;
            }
        }
    }
}
