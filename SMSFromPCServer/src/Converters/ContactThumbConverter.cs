using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace SMSFromPC_Server.Converters
{
    /// <summary>
    /// Passes a contact's image through, and gives the default contact image for none.
    /// </summary>
    public class ContactThumbConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
                return value;
            return new BitmapImage(new Uri("Resources/contact_default.png", UriKind.Relative));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
