/*
 * Encodes a string as UTF-8 and appends a single zero byte, giving a null-terminated byte buffer.
 */
using System;
using System.Text;

namespace NPapgen.Evmetix
{
    static class UtfConvert
    {
        public static byte[] StringToUtf8(string StrToConvert)
        {
            byte[] utf8bytes = Encoding.UTF8.GetBytes(StrToConvert);
            Array.Resize(ref utf8bytes, utf8bytes.Length + 1);
            utf8bytes[ utf8bytes.Length - 1] = 0;
            return utf8bytes;
        }
    }
}
