/*
 * Reads directory and SMB membership details on macOS. The workgroup name comes from the
 * SystemConfiguration dynamic store through P/Invoke; the other four methods each launch
 * /usr/sbin/dsconfigad -show, wait for it to finish, and scan its standard output line by line for
 * a label, taking the text after the last '=' on that line. The methods keep no state between
 * calls, so each starts its own process, and a caller using several of them runs dsconfigad once
 * per call.
 */
using System;
using System.IO;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    internal static class NetworkInfoHelper
    {
        /// <summary>
        /// Imported from the SystemConfiguration framework by absolute path; the IntPtr arguments
        /// take CoreFoundation handles, and IntPtr.Zero selects the default allocator and no
        /// callback.
        /// </summary>
        [DllImport("/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration")]
        extern static IntPtr SCDynamicStoreCreate(IntPtr allocator, IntPtr name, IntPtr callout, IntPtr context);

        [DllImport("/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration")]
        extern static IntPtr SCDynamicStoreCopyValue(IntPtr store, IntPtr key);

        /// <summary>
        /// Reads the global SMB entry from the SystemConfiguration dynamic store. Returns
        /// "WORKGROUP" when that entry is missing or has no Workgroup value.
        /// </summary>
        public static string GetWorkgroupName()
        {
            using (var key = new CFString("GetWorkgroup"))
            {
                // The CFString passed as name only labels the store session; with no callback or
                // context the store is used just for the single read below.
                var dynamicStoreRef = SCDynamicStoreCreate(IntPtr.Zero, key.Handle, IntPtr.Zero, IntPtr.Zero);
                using (var smbKey = new CFString("State:/Network/Global/SMB"))
                {
                    // Copies the global SMB settings dictionary; a missing entry leaves smbData
                    // null, and the ?. then leaves obj null so the fallback name is returned.
                    var smbData = Runtime.GetNSObject<NSDictionary>(SCDynamicStoreCopyValue(dynamicStoreRef, smbKey.Handle));
                    NSObject obj = smbData?.ValueForKey(new NSString("Workgroup"));

                    if (obj != null)
                    {
                        return obj.ToString();
                    }
                    else
                    {
                        return "WORKGROUP";
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first dot-separated label of the Active Directory domain, e.g. a line
        /// 'Active Directory Domain = corp.local' gives 'corp'; an empty string when no qualifying
        /// line is found.
        /// </summary>
        public static string GetMachineNetBiosDomain()
        {
            string tmpValue = null;
            string tmpDomainName = null;

            using (NSPipe outPipe = new NSPipe())
            using (NSPipe errorPipe = new NSPipe())
            using (NSTask task = new NSTask())
            {
                task.LaunchPath = "/usr/sbin/dsconfigad";
                task.Arguments = new string[] { "-show" };
                // Standard error goes to its own pipe so error text is not mixed into the output
                // parsed below.
                task.StandardOutput = outPipe;
                task.StandardError = errorPipe;
                task.Launch();
                task.WaitUntilExit();

                task.Terminate();

                // Output is read only after the process has exited, then converted to a string for
                // line-by-line parsing.
                tmpValue = outPipe.ReadHandle.ReadDataToEndOfFile().ToString();

                using (StringReader sr = new StringReader(tmpValue))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (!string.IsNullOrEmpty(line) && line.IndexOf("Active Directory Domain", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            // LastIndexOf means a value containing '=' keeps only the text after
                            // its final '='; the > 0 check skips a line whose last '=' is its
                            // first character.
                            int lastindex = line.LastIndexOf("=", StringComparison.Ordinal);

                            if (lastindex > 0)
                            {
                                // Substring keeps the '=' itself, so it is trimmed off first and
                                // surrounding whitespace after; '= corp.local' becomes
                                // 'corp.local'.
                                string value = line.Substring(lastindex).Trim(new char[] { '=' }).Trim().Trim(new char[] { '\r', ' ', '\t', '\n' });
                                // Values of two characters or fewer are ignored and the scan moves
                                // on to later matching lines.
                                if (!string.IsNullOrEmpty(value) && value.Length > 2)
                                {
                                    tmpDomainName = value.Split(new char[] { '.' })[0];
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return tmpDomainName ?? string.Empty;
        }

        /// <summary>
        /// Reports true at the first Active Directory Domain line whose value after '=' is longer
        /// than two characters, parsed the same way as in GetMachineNetBiosDomain; false otherwise,
        /// including when dsconfigad prints nothing.
        /// </summary>
        public static bool IsDomainJoined()
        {
            string tmpValue = null;

            using (NSPipe outPipe = new NSPipe())
            using (NSPipe errorPipe = new NSPipe())
            using (NSTask task = new NSTask())
            {
                task.LaunchPath = "/usr/sbin/dsconfigad";
                task.Arguments = new string[] { "-show" };
                task.StandardOutput = outPipe;
                task.StandardError = errorPipe;
                task.Launch();
                task.WaitUntilExit();

                task.Terminate();

                tmpValue = outPipe.ReadHandle.ReadDataToEndOfFile().ToString();

                using (StringReader sr = new StringReader(tmpValue))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (!string.IsNullOrEmpty(line) && line.IndexOf("Active Directory Domain", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            int lastindex = line.LastIndexOf("=", StringComparison.Ordinal);

                            if (lastindex > 0)
                            {
                                string value = line.Substring(lastindex).Trim(new char[] { '=' }).Trim().Trim(new char[] { '\r', ' ', '\t', '\n' });
                                if (!string.IsNullOrEmpty(value) && value.Length > 2)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the full domain value from the first Active Directory Domain line that has an
        /// '=', with no length check, so it can return an empty string even when that line exists.
        /// </summary>
        public static string DomainJoinedName()
        {
            string tmpValue = null;

            using (NSPipe outPipe = new NSPipe())
            using (NSPipe errorPipe = new NSPipe())
            using (NSTask task = new NSTask())
            {
                task.LaunchPath = "/usr/sbin/dsconfigad";
                task.Arguments = new string[] { "-show" };
                task.StandardOutput = outPipe;
                task.StandardError = errorPipe;
                task.Launch();
                task.WaitUntilExit();

                task.Terminate();

                tmpValue = outPipe.ReadHandle.ReadDataToEndOfFile().ToString();

                using (StringReader sr = new StringReader(tmpValue))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (!string.IsNullOrEmpty(line) && line.IndexOf("Active Directory Domain", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            int lastindex = line.LastIndexOf("=", StringComparison.Ordinal);

                            if (lastindex > 0)
                            {
                                string value = line.Substring(lastindex).Trim(new char[] { '=' }).Trim().Trim(new char[] { '\r', ' ', '\t', '\n' });
                                return value;
                            }
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads the Computer Account line instead and also trims '$' from both ends, e.g.
        /// 'Computer Account = host01$' gives 'host01'; an empty string when the line is absent.
        /// </summary>
        public static string ComputerNameForDomainJoin()
        {
            string tmpValue = null;

            using (NSPipe outPipe = new NSPipe())
            using (NSPipe errorPipe = new NSPipe())
            using (NSTask task = new NSTask())
            {
                task.LaunchPath = "/usr/sbin/dsconfigad";
                task.Arguments = new string[] { "-show" };
                task.StandardOutput = outPipe;
                task.StandardError = errorPipe;
                task.Launch();
                task.WaitUntilExit();

                task.Terminate();

                tmpValue = outPipe.ReadHandle.ReadDataToEndOfFile().ToString();

                using (StringReader sr = new StringReader(tmpValue))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (!string.IsNullOrEmpty(line) && line.IndexOf("Computer Account", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            int lastindex = line.LastIndexOf("=", StringComparison.Ordinal);

                            if (lastindex > 0)
                            {
                                // Trim removes the listed characters only at the ends, so a '$'
                                // inside the name is kept.
                                string value = line.Substring(lastindex).Trim(new char[] { '=' }).Trim().Trim(new char[] { '\r', ' ', '\t', '\n', '$' });
                                return value;
                            }
                        }
                    }
                }
            }

            return string.Empty;
        }
    }
}
