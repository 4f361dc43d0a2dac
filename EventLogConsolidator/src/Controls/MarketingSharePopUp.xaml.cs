/*
 * Shows a share popup whose rows are sized when it opens. A row gets a height of 60 if
 * WebBug.ShareItems has its key ("facebook", "twitter", "email"), or, for the rate row, if
 * RateLink is non-empty. Clicking a row's text calls WebBug.PerformShareAction with the same key,
 * or opens RateLink. The share button toggles the popup. Rows are only ever enlarged here, so a
 * row keeps the height set in markup unless its key is present.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using static DataLayer.Logging;


namespace EventLogConsolidator.Controls
{
    
    /// <summary>
    /// Interaction logic for MarketingSharePopUp.xaml
    /// </summary>
    public partial class MarketingSharePopUp : UserControl
    {
        public MarketingSharePopUp()
        {
            InitializeComponent();
            this.bdrShareContainer.Opened += new EventHandler(bdrShareContainer_Opened);
        }

        void bdrShareContainer_Opened(object sender, EventArgs e)
        {
            // The lookup runs on every open, so the rows reflect the share items present at that
            // moment.
            var sharelist = WebBug.ShareItems;
            if(sharelist.ContainsKey("facebook"))
            {
                this.facebookRow.Height = new GridLength(60);
            }
            if(sharelist.ContainsKey("twitter"))
            {
                this.twitterRow.Height = new GridLength(60);
            }
            if (sharelist.ContainsKey("email"))
            {
                this.mailRow.Height = new GridLength(60);
            }
            if (!string.IsNullOrEmpty(RateLink))
            {
                this.rateRow.Height = new GridLength(60);
            }
        }

        /// <summary>
        /// Target opened by the rate row. Left null or empty, that row keeps its markup height.
        /// </summary>
        public string RateLink { get; set; }

        /// <summary>
        /// Marks the mouse-down as handled so it stops routing to ancestor elements.
        /// </summary>
        private void text_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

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

        private void textReview_MouseUp(object sender, MouseButtonEventArgs e)
        {
            RateAndReviewClick();
        }

        private void RateAndReviewClick()
        {
            try
            {
                // Any exception raised while starting the link, for example for a null or
                // unopenable link, is logged at debug level and swallowed.
                Process.Start(this.RateLink);
            }
            catch (Exception e)
            {
                Log.Debug("Exception in launching the web page. Ignoring the exception. "+e.Message);
            }
        }

        /// <summary>
        /// Handling the button click on the share. Showinging the popup
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnShare_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the popup between open and closed.
            this.bdrShareContainer.IsOpen = !this.bdrShareContainer.IsOpen;
        }
    }
}
