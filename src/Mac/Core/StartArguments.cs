/*
 * Collects command-line arguments of the form key:value into a static name-value collection that
 * GetValue and GetKeys read afterwards.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using BelvoVik.Tac.ClientServices.Core;

namespace BelvoVik.Tac.ClientServices.Mac.Core
{
    internal static class StartArguments
    {
        static readonly NameValueCollection Arguments = new NameValueCollection();

        public static void Initialize(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return;
            }

			for (int i = 0; i < args.Length; i++)
            {
                Tracer.WriteLineWithCallerInfo("Args" + i + ": \"" + args[i] + "\".", TraceLevel.Verbose);

                // Splits at the first colon only, so values may contain colons; arguments without
                // one are ignored. For --port:"80" the key is port, with leading dashes stripped,
                // and the value is 80, with quotes trimmed.
                int splitterInd = args[i].IndexOf(":", StringComparison.Ordinal);
                if (splitterInd >= 0)
                {
					string key = args[i].Substring(0, splitterInd).TrimStart('-');
					string val = args[i].Substring(splitterInd + 1).Trim('"', '\'');

					Arguments.Add(key, val);
                }
            }
        }

        public static string GetValue(string key)
        {
            return Arguments[key];
        }

        public static string[] GetKeys()
        {
            return Arguments.AllKeys;
        }
    }
}
