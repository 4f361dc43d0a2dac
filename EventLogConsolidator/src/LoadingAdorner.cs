/*
 * Covers an adorned element with a tinted fill and a centered loading control. The adorner owns
 * one visual child, the control passed to the constructor, which registers it and hands it back
 * from GetVisualChild. ArrangeOverride centers that control in a 100-unit-wide slot within the
 * area left after LockAreaMargin. OnRender paints the Color brush over that same margin-reduced
 * area, so the element underneath stays dimly visible.
 */
using System;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EventLogConsolidator
{
    public class LoadingAdorner : Adorner
    {
        #region Dependency Properties
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register
        ("Color",
        typeof(Brush),
        typeof(LoadingAdorner),
        new PropertyMetadata((Brush)new BrushConverter().ConvertFromString("#88FFFFFF")));

        public static readonly DependencyProperty LockAreaMarginProperty =
            DependencyProperty.Register
        ("LockAreaMargin",
        typeof(Thickness),
        typeof(LoadingAdorner),
        new PropertyMetadata(new Thickness(0)));
        #endregion

        #region Private Fields

        private UserControl _customLoadingControl;
        #endregion

        #region Ctor
        public LoadingAdorner(UIElement adornerElement, UserControl loadingControl)
            : base(adornerElement)
        {
            //save the custom loading control ...
            _customLoadingControl = loadingControl;

            // Registering the control as a visual child, together with VisualChildrenCount and
            // GetVisualChild reporting it, is what lets the control render and take input.
            AddVisualChild(_customLoadingControl);
        }
        #endregion

        #region Properties

        public Brush Color
        {
            get
            {
                return (Brush)this.GetValue(ColorProperty);
            }

            set
            {
                this.SetValue(ColorProperty, value);
            }
        }


        public Thickness LockAreaMargin
        {
            set { this.SetValue(LockAreaMarginProperty, value); }
            get { return (Thickness)this.GetValue(LockAreaMarginProperty); }
        }

        /// <summary>
        /// Always one, matching the single child that GetVisualChild accepts at index 0.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }
        #endregion

        #region Overridden Methods
        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            return _customLoadingControl;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Width 400 with left and right margins of 10 gives x = (400 - 10 - 10 - 100) / 2 =
            // 140. Height 300, vertical margins of 10 and a control height of 40 give y = (300 -
            // 10 - 10 - 40) / 2 = 125.
            Point location = new Point(
                (finalSize.Width - LockAreaMargin.Right - LockAreaMargin.Left - 100) / 2,
                (finalSize.Height - LockAreaMargin.Top - LockAreaMargin.Bottom - _customLoadingControl.ActualHeight) / 2);

            // The slot is 100 wide, the same value subtracted above, and as tall as the control's
            // current ActualHeight.
            _customLoadingControl.Arrange(new Rect(location, new Size(100, _customLoadingControl.ActualHeight)));

            return base.ArrangeOverride(finalSize);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The rectangle starts at the top-left margin, and all four margins are subtracted
            // from its size: a 400x300 element with margin 10 gives a rectangle at 10,10 of size
            // 380x280.
            drawingContext.DrawRectangle(this.Color, null, new Rect(
                new Point(LockAreaMargin.Left, LockAreaMargin.Top),
                new Size(AdornedElement.RenderSize.Width - LockAreaMargin.Left - LockAreaMargin.Right, AdornedElement.RenderSize.Height - LockAreaMargin.Top - LockAreaMargin.Bottom)));

            base.OnRender(drawingContext);
        }
        #endregion

    }
}
