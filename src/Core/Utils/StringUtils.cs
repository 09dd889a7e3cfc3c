/*
 * String extensions: a Replace overload that finds matches with a caller-chosen StringComparison,
 * and a Clear method.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    internal static class StringUtils
    {
        /// <summary>
        /// Clear the specified s.
        /// </summary>
        /// <param name="s">string to be cleared.</param>
        public static void Clear(this string s)
        {
            if (s == null)
            {
                return;
            }

            //clear string - set to empty string by context
            s = string.Empty;

            // add some special char into the string
            s += new string('\0', Rnd.Next(3, 20));
        }

        #region Private Fields

        /// <summary>
        /// Used only by Clear, where Next(3, 20) yields a count from 3 to 19.
        /// </summary>
        private static readonly Random Rnd = new Random();

        #endregion

        #region Public APIs

        /// <summary>
        /// Scans left to right and replaces non-overlapping matches; for example, "aXbxc" with "x"
        /// replaced by "-" under OrdinalIgnoreCase gives "a-b-c".
        /// </summary>
        public static string Replace(this string str, string oldValue, string newValue, StringComparison comparison)
        {
            // An empty oldValue would match at every position, so the input is returned unchanged
            // instead.
            if (String.IsNullOrEmpty(str) || String.IsNullOrEmpty(oldValue))
            {
                return str;
            }

            StringBuilder sb = new StringBuilder(str.Length);
            int previousIndex = 0;
            int index = str.IndexOf(oldValue, comparison);
            while (index != -1)
            {
                sb.Append(str.Substring(previousIndex, index - previousIndex));
                // A null newValue appends nothing, which removes the matches.
                sb.Append(newValue);
                index += oldValue.Length;

                previousIndex = index;
                index = str.IndexOf(oldValue, index, comparison);
            }
            sb.Append(str.Substring(previousIndex));

            return sb.ToString();
        }
        #endregion
    }
}
