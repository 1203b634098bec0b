using System;
using System.Text;

namespace libsecondlife
{
    public static class Helpers
    {
        /// <summary>
        /// Undoes zero-coding: after the first 6 bytes, each 0x00 is followed by the length of
        /// its run of zeros. Stops when dest is full; returns the decoded length.
        /// </summary>
        public static int ZeroDecode(byte[] src, int srclen, byte[] dest)
        {
            int j = 0;
            for (int i = 0; i < srclen && j < dest.Length; i++)
            {
                if (src[i] == 0x00 && i >= 6)
                    for (int run = src[++i]; run > 0 && j < dest.Length; run--) dest[j++] = 0;
                else
                    dest[j++] = src[i];
            }
            return j;
        }

        /// <summary>
        /// Appends "Name: " and the field as UTF-8 text, without its trailing zero byte.
        /// </summary>
        public static void FieldToString(StringBuilder output, byte[] bytes, string fieldName)
        {
            output.Append(fieldName + ": ");
            if (bytes != null) output.Append(Encoding.UTF8.GetString(bytes).TrimEnd('\0'));
        }
    }
}
