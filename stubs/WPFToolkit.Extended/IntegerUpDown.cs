// Stand-in for the outside WPFToolkit.Extended library, written from its callers
// (SettingsDialogWindow.xaml, MainWindow): a box in which the user types a whole number.
using System.Windows.Controls;

namespace Microsoft.Windows.Controls
{
    public class IntegerUpDown : TextBox
    {
        /// <summary>
        /// The number typed in the box, or null while the box holds no whole number.
        /// </summary>
        public int? Value
        {
            get
            {
                int value;
                if (int.TryParse(Text, out value))
                    return value;
                return null;
            }
            set { Text = value.HasValue ? value.Value.ToString() : ""; }
        }
    }
}
