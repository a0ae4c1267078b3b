/*
 * Holds shared constants and base64 helpers. ConvertToBase64 copies the stream from its current
 * position to the end and encodes it; ConvertFromBase64 throws FormatException on text that is not
 * base64.
 */
using System;
using System.IO;

namespace Common
{
    public static class Const
    {
        public const int MaxTryRandomId = 10;
        public const string EmailCheckRegex = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
    }

    public static class Base64Converter
    {
        public static string ConvertToBase64(Stream stream)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return Convert.ToBase64String(memory.ToArray());
            }
        }

        public static byte[] ConvertFromBase64(string base64)
        {
            return Convert.FromBase64String(base64);
        }
    }
}
