using System;
using System.IO;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    /// <summary>
    /// Ascii85 decoding: characters '!' to 'u' carry base-85 digits, 'z' stands for four zero
    /// bytes, and the optional "&lt;~" and "~&gt;" delimiters and white space are ignored.
    /// </summary>
    internal static class Ascii85
    {
        private const string Prefix = "<~";
        private const string Suffix = "~>";

        /// <summary>
        /// Decodes the text; a short last group of n characters gives n - 1 bytes.
        /// </summary>
        /// <exception cref="FormatException">The text is not valid Ascii85.</exception>
        public static byte[] Decode(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            text = text.Trim();
            if (text.StartsWith(Prefix, StringComparison.Ordinal))
            {
                text = text.Substring(Prefix.Length);
            }

            if (text.EndsWith(Suffix, StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - Suffix.Length);
            }

            using (var result = new MemoryStream(text.Length * 4 / 5 + 4))
            {
                ulong tuple = 0;
                int count = 0;

                foreach (char c in text)
                {
                    if (char.IsWhiteSpace(c))
                    {
                        continue;
                    }

                    if (c == 'z' && count == 0)
                    {
                        result.Write(new byte[4], 0, 4);
                        continue;
                    }

                    if (c < '!' || c > 'u')
                    {
                        throw new FormatException("Invalid Ascii85 character: '" + c + "'.");
                    }

                    tuple = tuple * 85 + (uint)(c - '!');
                    if (++count == 5)
                    {
                        WriteTuple(result, tuple, 4);
                        tuple = 0;
                        count = 0;
                    }
                }

                if (count == 1)
                {
                    throw new FormatException("The last Ascii85 group has a single character.");
                }

                if (count > 1)
                {
                    // Pads the short group with the highest digit, then keeps count - 1 bytes.
                    for (int i = count; i < 5; i++)
                    {
                        tuple = tuple * 85 + 84;
                    }

                    WriteTuple(result, tuple, count - 1);
                }

                return result.ToArray();
            }
        }

        private static void WriteTuple(Stream stream, ulong tuple, int byteCount)
        {
            if (tuple > uint.MaxValue)
            {
                throw new FormatException("An Ascii85 group is out of range.");
            }

            for (int i = 0; i < byteCount; i++)
            {
                stream.WriteByte((byte)(tuple >> (24 - 8 * i)));
            }
        }
    }
}
