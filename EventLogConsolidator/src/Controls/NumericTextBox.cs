using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// TextBox that accepts typed or pasted text only if the whole resulting text parses as an int,
    /// or as a double when DataType is "double", and does not exceed MaxValue.
    /// </summary>
    public class NumericTextBox : TextBox
    {
        #region Property

        /// <summary>
        /// Only the exact value "double" changes parsing; null or any other value means int.
        /// </summary>
        public static readonly DependencyProperty DataTypeProperty =
            DependencyProperty.Register(
                "DataType",
                typeof(string),
                typeof(NumericTextBox), new UIPropertyMetadata());

        public static readonly DependencyProperty MaxValueProperty = 
            DependencyProperty.Register(
                "MaxValue",
                typeof(int?), 
                typeof(NumericTextBox), new UIPropertyMetadata());

        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register(
                "MinValue", 
                typeof(int?), 
                typeof(NumericTextBox), new UIPropertyMetadata());

        #endregion
        
        #region Properties

        public int? MinValue
        {
            get { return (int?)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public int? MaxValue
        {
            get { return (int?)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public string DataType
        {
            get { return (string)GetValue(DataTypeProperty); }
            set { SetValue(DataTypeProperty, value); }
        }

        #endregion

        #region Ctor
        public NumericTextBox()
            : base()
        {
            //we cannot use the pasting event here, since it is a preview event
            //i.e. it goes to textbox only after validations

            //so we handle the preview event, ourselves for all pasted text
            //validation
            this.AddHandler(
                System.Windows.DataObject.PastingEvent,
                new DataObjectPastingEventHandler(this.DataPasting));
        }
        #endregion

        #region Event handlers

        private void DataPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text clipboard data gives null and the paste is cancelled.
            string clipboardText = e.DataObject.GetData(typeof(string)) as string;
            if (clipboardText == null || !IsTextValid(clipboardText))
            {
                e.CancelCommand();
                e.Handled = true;
            }
        }
        #endregion

        #region Private Helper methods

        /// <summary>
        /// Returns if the data, being hypothetically input is valid
        /// </summary>
        private bool IsTextValid(string newText)
        {
            bool retVal = true;
            // Builds the text as it would be after the selection is replaced, e.g. Text "125",
            // selection start 1 length 1, input "9" gives "195".
            string hypotheticalText = this.Text.Remove(this.SelectionStart, this.SelectionLength);
            hypotheticalText = hypotheticalText.Insert(this.SelectionStart, newText);

            // The whole result must parse, so a lone "-" is rejected and a sign cannot be typed as
            // the first character of an empty box.
            retVal = this.IsNumericText(hypotheticalText) && this.IsInRange(hypotheticalText);

            //we are not allowing leading zeros
            if (retVal && hypotheticalText.Length > 1 && hypotheticalText[0] == '0' && char.IsDigit(hypotheticalText[1]))
            {
                // "07" is rejected while "0" on its own and a fraction such as "0.5" are accepted.
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Returns true, if input does not exceed the max range
        /// </summary>
        private bool IsInRange(string data)
        {
            double i = 0;
            bool retVal = true;
            // Parsed as a double, so a fraction such as "1.5" in double mode is range-checked too.
            if (double.TryParse(data, out i))
            {
                if (this.MaxValue != null)
                {
                    // MaxValue is inclusive: with MaxValue 100, "100" passes and "101" fails.
                    if (i > this.MaxValue.Value)
                    {
                        retVal = false;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// returns true if the input string is a numeric string
        /// </summary>
        private bool IsNumericText(string str)
        {
            bool retVal = false;

            if (this.DataType == "double")
            {
                double d = 0;
                retVal = double.TryParse(str, out d);
            }
            else
            {
                int i = 0;
                retVal = int.TryParse(str, out i);
            }

            return retVal;
        }
        #endregion

        #region overrides

        /// <summary>
        /// Setting Handled drops the character before it reaches the text. Backspace and Delete
        /// raise no text input, so deletions are never checked and can leave the box empty.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {            
            //let the base do it's thing ...
            base.OnPreviewTextInput(e);

            //handle the event here
            e.Handled = !this.IsTextValid(e.Text);
        }
        #endregion
    }
}
