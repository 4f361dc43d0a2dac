namespace EventLogConsolidator
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Attached property that mirrors PasswordBox.Password, which is not a dependency property and
    /// so cannot be bound directly.
    /// </summary>
    public class BoundPasswordBox 
    {
        /// <summary>
        /// Describes our additional dependency property
        /// </summary>
        public static readonly DependencyProperty BoundPasswordProperty =
            DependencyProperty.RegisterAttached(
             "BoundPassword",
                 typeof(string),
                typeof(BoundPasswordBox),
                new FrameworkPropertyMetadata(string.Empty, OnBoundPasswordChanged));

        // indicates if we are updating the password and view model syncronizing
        // prevents infinite loops when syncronizing
        private static bool _updating = false;

        /// <summary>
        /// returns the BoundPassword from the passed in DependencyObject
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public static string GetBoundPassword(DependencyObject d)
        {
            return (string)d.GetValue(BoundPasswordProperty);
        }

        public static void SetBoundPassword(DependencyObject d, string value)
        {
            d.SetValue(BoundPasswordProperty, value);
        }


        /// <summary>
        /// The handler is removed and re-added on every change, so each box ends up with exactly
        /// one PasswordChanged subscription; the first set is what attaches it.
        /// </summary>
        private static void OnBoundPasswordChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // get access to our passwordbox
            PasswordBox passwordBox = d as PasswordBox;

            // only handle this event when the property is attached to our
            // PasswordBox, this should always be the case but just to be
            // safe
            if (passwordBox != null)
            {
                // remove the handler to handle update from the view model, otherwise
                // we will fire an PasswordChanged event when setting the Password
                // in the background which we dont want for this scenario
                passwordBox.PasswordChanged -= new RoutedEventHandler(PasswordChanged);
            }

            // update password in box if we set "null" from the view model to empty
            //http://stackoverflow.com/questions/1565412/null-reference-exception-when-updating-passwordbox-using-mvvm
            if (e.NewValue != null)
            {
                // Skipped when the change came from the box itself, so typing does not write
                // Password back into the box and move the caret.
                if (!_updating)
                {
                    // The handler is detached at this point, so this assignment does not loop back
                    // into BoundPassword.
                    passwordBox.Password = e.NewValue.ToString();
                }
            }
            else
            {
                passwordBox.Password = string.Empty;
            }

            // when the BoundPassword attached property gets set to something like
            // from the view model we want to reflect it in the PasswordBox so attach
            // the event handler again
            passwordBox.PasswordChanged += new RoutedEventHandler(PasswordChanged);
        }


        // event to update the BoundPassword property
        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            // _updating is static and shared by every bound box; it is true only for the duration
            // of this synchronous set.
            PasswordBox passwordBox = sender as PasswordBox;

            // set a flag to indicate that we are updating the password
            _updating = true;

            // set the value so it will update the view model
            SetBoundPassword(passwordBox, passwordBox.Password);

            // reset the flag
            _updating = false;
        }
    }
}
