using System;
using System.IO;
using System.Drawing.Imaging;
using BribeRen;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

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
            if (number == null) return number;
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
