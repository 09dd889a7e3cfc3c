/*
 * Small helpers: a query-string parser returning a name-value collection, and a version lookup
 * used for daemon status replies.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using Foundation;

namespace BelvoVik.Tac.ClientServices.Mac.Core
{
	internal static class Utils
	{
		static readonly char[] QueryStringSplit = new char[] { '&' };

		public static NameValueCollection ParseQueryString(string queryString)
		{
			NameValueCollection dictionary = new NameValueCollection();

			if (string.IsNullOrEmpty(queryString))
			{
				return dictionary;
			}

			int startIndex = 0;

			if (queryString.StartsWith("?", StringComparison.Ordinal))
			{
				startIndex++;
			}

			// A leading ? is dropped, pieces are split on & and empty ones skipped; each piece
			// splits at its first =, so "a=1&b&c=x=y" gives a=1, b empty and c=x=y. Keys and
			// values are URL-decoded, turning + into a space.
			string[] pieces = queryString.Substring(startIndex).Split(QueryStringSplit);

			for (int k = 0; k < pieces.Length; k++)
			{
				if (!string.IsNullOrEmpty(pieces[k]))
				{
					int keyIndex = pieces[k].IndexOf("=", StringComparison.Ordinal);

					if (keyIndex < 0)
					{
						dictionary.Add(WebUtility.UrlDecode(pieces[k]), string.Empty);
					}
					else
					{
						dictionary.Add(WebUtility.UrlDecode(pieces[k].Substring(0, keyIndex)), WebUtility.UrlDecode(pieces[k].Substring(keyIndex + 1)));
					}
				}
			}

			return dictionary;
		}

		/// <summary>
		/// The bundle's short version string, else the assembly version.
		/// </summary>
		public static string GetVersion()
		{
			string version = null;

			try
			{
				version = NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"]?.ToString();
			}
			catch
			{
				Tracer.WriteLineWithCallerInfo("Unable to get version from bundle.", TraceLevel.Verbose);
			}

			// Any exception from the bundle lookup, or a missing or empty value, falls back to the
			// executing assembly's version.
			return string.IsNullOrEmpty(version) ? Assembly.GetExecutingAssembly().GetName().Version.ToString() : version;
		}
	}
}
