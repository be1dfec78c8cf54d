/*
 * Keeps a text property in step with the bar, for XAML to bind to. Setting the format, the value
 * or the maximum each rebuilds the text through UpdateProgressText.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SMSFromPC_Server
{
    /// <summary>
    /// A progress bar that shows ProgressTextFormat on itself, with {0} replaced by its value and
    /// {1} by its maximum.
    /// </summary>
    public partial class TextProgressBar : ProgressBar
    {
        /// <summary>
        /// The CLR wrapper below has only a getter, and the text is written through SetValue.
        /// </summary>
        public static readonly DependencyProperty ProgressTextProperty =
            DependencyProperty.Register("ProgressText", typeof(string), typeof(TextProgressBar));

        private string progressTextFormat = "";

        public TextProgressBar()
        {
            InitializeComponent();
        }

        public string ProgressTextFormat
        {
            get { return progressTextFormat; }
            set
            {
                // The text is rebuilt at once, because the value and the maximum may not change
                // again.
                progressTextFormat = value;
                UpdateProgressText();
            }
        }

        public string ProgressText
        {
            get { return (string)GetValue(ProgressTextProperty); }
        }

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            UpdateProgressText();
        }

        protected override void OnMaximumChanged(double oldMaximum, double newMaximum)
        {
            base.OnMaximumChanged(oldMaximum, newMaximum);
            UpdateProgressText();
        }

        private void UpdateProgressText()
        {
            // With "{0} of {1}", value 3 and maximum 10, this gives "3 of 10". The default empty
            // format gives empty text, and a format that names an index above 1 throws
            // FormatException.
            SetValue(ProgressTextProperty, String.Format(progressTextFormat, Value, Maximum));
        }
    }
}
