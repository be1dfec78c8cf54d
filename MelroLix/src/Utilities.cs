using System;
using System.IO;
using System.Drawing.Imaging;
using BribeRen;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace MelroLix
{
    public class Utilities
    {
        public static string GeneratePassword()
        {
            return Path.GetRandomFileName();
        }

        public static String GetPhoneNumberOnly(String number)
        {
            // An address with no digit, such as a sender's name, is kept whole, so that it still
            // names its conversation.
            if (number == null || !Regex.IsMatch(number, "[0-9]")) return number;
            // Keeps only digits, '+' and '.', so "(555) 12-34" becomes "5551234".
            String res = Regex.Replace(number, "[^.0-9+]", "");
            return res;
        }

        public static bool ComparePhoneNumbers(String number1, String number2, int minDigits)
        {
            if (number1 == null || number2 == null || number1 == "" || number2 == "")
                return false;

            // remove anything irrelevant (e.g. spaces, dashes, parenthesis)
            number1 = GetPhoneNumberOnly(number1);
            number2 = GetPhoneNumberOnly(number2);

            // When both are longer than minDigits, only the last minDigits digits of number2 must
            // end number1; with minDigits 4, "+15551234" matches "5551234".
            if (number1.Length > minDigits && number2.Length > minDigits)
                return (number1.EndsWith(number2.Remove(0,number2.Length-minDigits)));

            // If either is minDigits long or shorter, the cleaned strings must match exactly.
            return number1 == number2;
        }

        /// <summary>
        /// Returns the first element of the given type below element in the visual tree, depth
        /// first, or null. Templates are applied on the way, so a window not yet shown has its
        /// template parts. WPF is loaded only when this is called.
        /// </summary>
        public static dynamic GetDescendantByType(DependencyObject element, Type type)
        {
            if (element == null) return null;
            if (element.GetType() == type) return element;
            if (element is FrameworkElement) ((FrameworkElement)element).ApplyTemplate();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                object found = GetDescendantByType(VisualTreeHelper.GetChild(element, i), type);
                if (found != null) return found;
            }
            return null;
        }

        public static bool IsNumeric(String str)
        {
            // An empty string counts as numeric, and null throws.
            foreach (char c in str)
            {
                if (!Char.IsNumber(c))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
