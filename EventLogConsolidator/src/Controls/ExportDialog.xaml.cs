using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using System.IO;
using System.Windows.Threading;
using System.Threading;

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// This dialog sends configured log entries to file
    /// </summary>
    public partial class ExportDialog : CustomDialogWindow
    {
        /// <summary>
        /// The old brush of the file path box.
        /// </summary>
        private Brush _oldBrush;
        /// <summary>
        /// Entries supplied by the owner; the CSV export reads them on the worker thread.
        /// </summary>
        private List<LogEntryWrapper> _objectsToExport;
        private Forms.SaveFileDialog _saveDialog;
        /// <summary>
        /// Chart to render for image export; the image branch of btnExport_Click is taken only when
        /// this is not null.
        /// </summary>
        ChartContainerControl _chartControl = null;
        ExportHelper _helper;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExportDialog"/> class.
        /// </summary>
        public ExportDialog()
        {
            InitializeComponent();
            if (_helper == null)
            {
                _helper = new ExportHelper();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExportDialog"/> class.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="objectsToExport">The objects to export.</param>
        /// <param name="control">The control.</param>
        public ExportDialog(Window owner, List<LogEntryWrapper> objectsToExport, ChartContainerControl control)
            : this()
        {
            _objectsToExport = objectsToExport;

            _chartControl = control;
            this.Owner = owner;
        }

        #region event handlers



        /// <summary>
        /// Handles the Click event of the btnCancel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            //cancel background operations if any going on ...
            _helper.Cancel(true);

            // Cancel is requested before closing so an export still running is told to stop.
            this.Close();
        }

        #region Generate Filepath

        /// <summary>
        /// Handles the Click event of the btnBrowseSaveFile control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnBrowseSaveFile_Click(object sender, RoutedEventArgs e)
        {
            // Clears the red highlight and warnings before a new file is chosen.
            this.txFilePath_GotFocus(sender, e);

            // A new dialog on each click so its filter matches the currently selected export mode.
            _saveDialog = new Forms.SaveFileDialog();
            if (rbExportToImage.IsChecked.Value)
            {
                //for image you can export in png,bmp,gif, or jpg
                _saveDialog.Filter = "Png Files (*.png)|*.png|Bmp Files (*.bmp)|*.bmp|Gif Files (*.gif)|*.gif|Jpeg Files (*.jpg)|*.jpg|All Files (*.*)|*.*";
                _saveDialog.DefaultExt = "png";
                // The overwrite question is asked at export time by ConfirmRewrite, so it is
                // turned off here to ask only once.
                _saveDialog.OverwritePrompt = false;
            }
            else
            {
                _saveDialog.Filter = "Csv Files (*.csv)|*.csv|All Files (*.*)|*.*";
                _saveDialog.DefaultExt = "csv";
                _saveDialog.OverwritePrompt = false;
            }

            // On cancel a fresh dialog's FileName stays empty, so the path box keeps its previous
            // text.
            _saveDialog.ShowDialog();
            if (!string.IsNullOrEmpty(_saveDialog.FileName))
            {
                this.txFilePath.Text = _saveDialog.FileName;
            }
        }

        /// <summary>
        /// Validates the inputs.
        /// </summary>
        /// <returns></returns>
        private bool ValidateInputs(out ExportColumnsTypes columns)
        {
            // Image export leaves this as None because the image path does not use columns.
            columns = ExportColumnsTypes.None;
            if (string.IsNullOrEmpty(this.txFilePath.Text.Trim()))
            {
                this.txFilePath.BorderBrush = Brushes.Red;
                this.tbWarningMessage.Visibility = Visibility.Visible;
                this.tbWarningMessage.Text = string.Format("* {0}", "Please enter correct file name");
                return false;
            }

            //check
            bool valid = false;
            try
            {
                // Used only for its exception: the constructor throws on malformed paths, and the
                // file need not exist.
                FileInfo fi = new FileInfo(this.txFilePath.Text.Trim());
                valid = true;
            }
            catch { }
            if (!valid)
            {
                this.txFilePath.BorderBrush = Brushes.Red;
                this.tbWarningMessage.Visibility = Visibility.Visible;
                this.tbWarningMessage.Text = string.Format("* {0}", "Please enter correct file name");
                return false;
            }

            // IsChecked == true already excludes null.
            if (this.rbExportSelected.IsChecked == true && this.rbExportSelected.IsChecked != null)
            {
                if (this.cbLevel.IsChecked == true && this.cbLevel.IsChecked != null)
                {
                    columns = columns | ExportColumnsTypes.Level;
                }
                if (this.cbServer.IsChecked == true && this.cbServer.IsChecked != null)
                {
                    columns = columns | ExportColumnsTypes.Server;
                }
                if (this.cbDateTime.IsChecked == true && this.cbDateTime.IsChecked != null)
                {
                    columns = columns | ExportColumnsTypes.DateTime;
                }
                if (this.cbLogType.IsChecked == true && this.cbLogType.IsChecked != null)
                {
                    columns = columns | ExportColumnsTypes.LogType;
                }
                if (this.cbSource.IsChecked == true && this.cbSource.IsChecked != null)
                {
                    columns = columns | ExportColumnsTypes.Source;
                }
                if (this.cbDescription.IsChecked == true && this.cbDescription.IsChecked != null)
                {
                    columns = columns | ExportColumnsTypes.Description;
                }

                // In selected-columns mode at least one column is required; the warning is shown
                // and nothing is exported.
                if (this.cbLevel.IsChecked == false && this.cbServer.IsChecked == false
                    && this.cbDateTime.IsChecked == false && this.cbLogType.IsChecked == false
                    && this.cbSource.IsChecked == false && this.cbDescription.IsChecked == false)
                {
                    this.tbWarnAsterisk.Visibility = Visibility.Visible;
                    this.tbWarningMessage.Visibility = Visibility.Visible;
                    this.ctrlTaskProcess.Visibility = Visibility.Hidden;
                    this.ctrlTaskProcess.Status = TaskProcessStatus.None;
                    this.tbWarningMessage.Text = string.Format("* {0}", "Please select at least one filter");
                    return false;
                }
            }
            else if (this.rbExportAll.IsChecked == true && this.rbExportAll.IsChecked != null)
            {
                // Export all sets every column flag.
                columns = ExportColumnsTypes.Level | ExportColumnsTypes.Server | ExportColumnsTypes.DateTime | ExportColumnsTypes.LogType | ExportColumnsTypes.Source | ExportColumnsTypes.Description;
            }

            return true;
        }

        /// <summary>
        /// Confirms the rewrite.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns></returns>
        private bool ConfirmRewrite(string filePath)
        {
            if (File.Exists(filePath))
            {
                // Answering No keeps the existing file, and the export does not start.
                if (MessageBox.Show(string.Format("{0} already exists.\nDo you want to replace it?", filePath)
                    , "Confirm Saving", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            return true;
        }

        #endregion

        #region Export Data

        /// <summary>
        /// Handles the Click event of the btnExport control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            ExportColumnsTypes columns;
            string message = string.Empty;

            // Short-circuit: the overwrite question is asked only once the inputs are valid.
            if (ValidateInputs(out columns)
                && ConfirmRewrite(this.txFilePath.Text.Trim()))
            {
                if (this.rbExportToImage.IsChecked == true
                    && this.rbExportToImage.IsChecked != null
                    && this._chartControl != null)
                {
                    // Image export runs synchronously on the UI thread.
                    if (_helper.ExportToImage(this.txFilePath.Text.Trim(), _chartControl, out message))
                    {
                        FireExportResult(message);
                        return;
                    }
                }
                else
                {
                    // The UI is locked before the worker starts. The disabled Export button blocks
                    // a second export, and FireExportResult enables it again only when a message
                    // is shown.
                    this.ctrlTaskProcess.Visibility = Visibility.Visible;
                    this.ctrlTaskProcess.Status = TaskProcessStatus.Running;
                    this.ctrlTaskProcess.TaskDescription = "Exporting in progress";
                    this.tbWarnAsterisk.Visibility = Visibility.Hidden;
                    this.tbWarningMessage.Visibility = Visibility.Hidden;
                    this.btnExport.IsEnabled = false;

                    // The path is copied to a local so the worker thread never touches the
                    // TextBox, which belongs to the UI thread.
                    string filepath = this.txFilePath.Text.Trim();
                    Thread bgThread = new Thread(() =>
                        ExportData(filepath, columns));
                    // A background thread does not keep the process alive if the application exits
                    // mid-export.
                    bgThread.IsBackground = true;
                    bgThread.Start();

                    return;
                }
            }
        }

        /// <summary>
        /// Fires the export result.
        /// </summary>
        /// <param name="message">The message.</param>
        private void FireExportResult(string message)
        {
            // An empty message means success and closes the dialog; otherwise the message is shown
            // and the dialog is made usable again.
            if (!string.IsNullOrEmpty(message))
            {
                this.tbWarningMessage.Text = message;
                this.tbWarningMessage.Visibility = Visibility.Visible;

                this.ctrlTaskProcess.Visibility = Visibility.Hidden;
                this.ctrlTaskProcess.Status = TaskProcessStatus.None;

                this.btnExport.IsEnabled = true;
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Exports the data.
        /// </summary>
        /// <param name="filepath">The filepath.</param>
        /// <param name="columns">The columns.</param>
        private void ExportData(string filepath, ExportColumnsTypes columns)
        {
            string message = string.Empty;
            // Runs on the worker thread; only the posted callback touches controls.
            if (_helper.ExportToCSV(filepath, columns, _objectsToExport, out message))
            {
                // BeginInvoke marshals the result to the UI thread without blocking the worker.
                this.Dispatcher.BeginInvoke(new Action(
                () =>
                    {
                        FireExportResult(message);
                    }));
            }
        }
        #endregion


        #endregion


        #region overrides

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // The border brush is read after the template is applied, so the brush restored by
            // txFilePath_GotFocus is the box's own border.
            base.OnApplyTemplate();

            //save the old brush ...
            _oldBrush = this.txFilePath.BorderBrush;
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Runs on every activation, including the return from the browse dialog or a message
            // box.
            this.txFilePath.Focus();
        }

        #endregion

        /// <summary>
        /// Also wired to the radio and check box Checked events. rbExportAll is checked while the
        /// XAML loads, before later named elements are assigned, hence the null checks.
        /// </summary>
        private void txFilePath_GotFocus(object sender, RoutedEventArgs e)
        {
            if (this.tbWarnAsterisk != null && this.tbWarningMessage != null && this.txFilePath != null)
            {
                this.tbWarnAsterisk.Visibility = Visibility.Hidden;
                this.tbWarningMessage.Visibility = Visibility.Hidden;
                this.txFilePath.BorderBrush = _oldBrush;
            }
        }
    }
}
