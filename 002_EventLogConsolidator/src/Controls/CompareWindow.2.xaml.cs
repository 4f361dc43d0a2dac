using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using DataLayer;
using EventLogConsolidator;
using EventLogConsolidator.DataProcessing;

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// Interaction logic for CompareWindow.xaml
    /// </summary>
    public partial class CompareWindow : Window
    {      
        /// <summary>
        /// Only recorded when the dialog opens.
        /// </summary>
        private int lstServersCount = 0;        
        public Action<DateTime, DateTime, Guid> comapreAction;
        /// <summary>
        /// Starts at the current time, so until a poll date arrives the start picker cannot go back
        /// before the moment the window was built.
        /// </summary>
        private DateTime minDate = DateTime.Now;
        private DateTime maxDate = DateTime.MinValue;

        public DateTime MinAvailableDate
        {
            get
            {
                return minDate;
            }
            // Also forwards the value to the start picker, so bounds that arrive while the dialog
            // is open take effect at once.
            set
            {
                minDate = value;
                if (startDateTime != null)
                {
                    startDateTime.MinDate = minDate;
                }
            }
        }

        public DateTime MaxPolledDate
        {
            get
            {
                return maxDate;
            }
            set
            {
                maxDate = value;
            }
        }
               
        public CompareWindow()
        {
            InitializeComponent();
            this.rbByServer.IsChecked = true;
            // lowerLimit minus MinValue is two days, so the latest start is two days before now.
            // Example: now at 10:00 on the 12th gives a latest start of 10:00 on the 10th. The
            // stop picker may go up to now.
            DateTime lowerLimit = DateTime.MinValue.AddDays(2);
            DateTime upperLimit = DateTime.Now;
            startDateTime.MinDate = MinAvailableDate;
            startDateTime.MaxDate = upperLimit.Add(-lowerLimit.Subtract(DateTime.MinValue));            
            stopDateTime.MaxDate = upperLimit;         
        }

        public void ShowDialog(Window owner, Action<DateTime, DateTime, Guid> comapreAction,
                                                   List<ServerInfromationWrapper> lstTested, List<CustomFilter> customFilters)
        {
            this.Owner = owner;
            this.comapreAction = comapreAction;
            lstServersCount = lstTested.Count;
            ShowDialog();
        }

        private void btnCompare_Click(object sender, RoutedEventArgs e)
        {
            if (Validate())
            {
                if (comapreAction != null)
                {
                    if ((bool)rbByEventType.IsChecked)
                    {
                        ctrlResultGrid.HideServerInfo = false;
                    }
                    else
                    {
                        ctrlResultGrid.HideServerInfo = false;
                    }
                    // The Guid from SetPopulatingState travels with the request and comes back in
                    // UpdateEvents so the result grid can match results to this comparison.
                    Guid? g;
                    ctrlResultGrid.SetPopulatingState(EventCompareType.Comparation, out g);
                    comapreAction(ProcessHelper.UseDate(startDateTime.SelectedDateTime), ProcessHelper.UseDate(stopDateTime.SelectedDateTime), (Guid)g);
                  
                }
            }
            else
            {
                ExceptionWindow.ShowMessageDialog(this, System.Windows.Application.Current.Resources["comparisonFieldsErrorMessage"].ToString());
            }
        }

        /// <summary>
        /// May be called from a non-UI thread. In that case the update is queued to the UI
        /// dispatcher and this call returns at once.
        /// </summary>
        public void UpdateEvents(List<ServerReportWrapper> results, Guid guid)
        {
            
            if (this.CheckAccess() == false)
            {
                
                UIHelper.ActionDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate()
                {
                    UpdateComparationState(results, guid);
                }));
                return;                            
            }
           
            UpdateComparationState(results, guid);
        }

        private void UpdateComparationState( List<ServerReportWrapper> results, Guid guid)
        {
            ctrlResultGrid.SetTestedEvents(EventCompareType.Comparation, results, guid);
        }

        /// <summary>
        /// Refreshes the picker from its source and then reads HasError, so both the start and stop
        /// fields must bind without error.
        /// </summary>
        private bool ValidateBinding(FieldBinding fieldBinding)
        {
            fieldBinding.GetBindingExpression(FieldBinding.SelectedDateTimeProperty).UpdateTarget();
            return !fieldBinding.GetBindingExpression(FieldBinding.SelectedDateTimeProperty).HasError;            
        }

        private bool Validate()
        {
            return ValidateBinding(startDateTime) && ValidateBinding(stopDateTime);
        }

        private void RestoreUI()
        {
            this.txtStartDate.IsEnabled = (bool)rbRelativeTime.IsChecked;
            this.txtStopDate.IsEnabled = (bool)rbAbsoluteTime.IsChecked;
        }

        private void rbRelativeTime_Checked(object sender, RoutedEventArgs e)
        {
            RestoreUI();
        }

        private void rbAbsoluteTime_Checked(object sender, RoutedEventArgs e)
        {
            RestoreUI();
        }
    }
}
