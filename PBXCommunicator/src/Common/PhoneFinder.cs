using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Common
{
    /// <summary>
    /// Finds phone numbers written in a text and brings them to one form.
    /// </summary>
    public static class PhoneFinder
    {
        public class PhoneItem
        {
            public string PhoneNumber { get; set; }
        }

        static readonly Regex PhoneRegex = new Regex(@"\+?\(?\d[\d \-().]{5,}\d");

        /// <summary>
        /// Every number in the text as written, keyed by its position.
        /// </summary>
        public static SortedList<int, PhoneItem> FindPhones(string text)
        {
            SortedList<int, PhoneItem> result = new SortedList<int, PhoneItem>();
            if (string.IsNullOrEmpty(text))
                return result;
            foreach (Match match in PhoneRegex.Matches(text))
            {
                result.Add(match.Index, new PhoneItem { PhoneNumber = match.Value });
            }
            return result;
        }

        /// <summary>
        /// The digits of the number, with a leading + kept; "" for null or empty.
        /// </summary>
        public static string NormalizePhone(string phone)
        {
            if (string.IsNullOrEmpty(phone))
                return string.Empty;
            StringBuilder result = new StringBuilder();
            string trimmed = phone.Trim();
            if (trimmed.StartsWith("+"))
                result.Append('+');
            foreach (char c in trimmed)
            {
                if (char.IsDigit(c))
                    result.Append(c);
            }
            return result.ToString();
        }
    }

    /// <summary>
    /// MIME types of the fax files the fax form offers.
    /// </summary>
    public static class MIMEAssistant
    {
        static readonly string[,] Types = {
            { "pdf", "application/pdf" },
            { "tif", "image/tiff" },
            { "tiff", "image/tiff" },
            { "ps", "application/postscript" },
        };

        public static string GetMIMEType(string fileName)
        {
            string ext = System.IO.Path.GetExtension(fileName).TrimStart('.');
            for (int i = 0; i < Types.GetLength(0); i++)
            {
                if (string.Compare(Types[i, 0], ext, true) == 0)
                    return Types[i, 1];
            }
            return "application/octet-stream";
        }

        public static string GetFileExt(string mimeType)
        {
            for (int i = 0; i < Types.GetLength(0); i++)
            {
                if (string.Compare(Types[i, 1], mimeType, true) == 0)
                    return Types[i, 0];
            }
            return "bin";
        }
    }
}
