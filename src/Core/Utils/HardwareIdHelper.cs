/*
 * Builds a machine identifier on macOS by hashing text made of CPU properties read through
 * sysctlbyname and the platform serial number read from the IOKit registry. GetHardwareId joins
 * them into one labelled string, hashes it with SHA-256 and returns uppercase hex. If building
 * that string throws, it hashes SystemIdGenerator's id instead. Each property read yields an empty
 * string on failure, so a missing property changes the hash rather than stopping it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using CoreFoundation;
using Foundation;
using BelvoVik.Tac.ClientServices.Mac;
using BelvoVik.Tac.ClientServices.Mac.Core;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    internal static class HardwareIdHelper
    {
        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceGetMatchingService")]
        private static extern uint IOServiceGetMatchingService(uint masterPort, IntPtr matching);

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceMatching")]
        private static extern IntPtr IOServiceMatching(string s);

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IORegistryEntryCreateCFProperty")]
        private static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectRelease")]
        private static extern int IOObjectRelease(uint o);

        [DllImport("libc", EntryPoint = "sysctlbyname")]
        private static extern int sysctlbyname([MarshalAs(UnmanagedType.LPStr)] string property, IntPtr output, IntPtr oldLen, IntPtr newp, uint newlen);

        [DllImport("libc", EntryPoint = "sysctl")]
        private static extern int sysctl([MarshalAs(UnmanagedType.LPArray)] int[] name, uint namelen, out uint oldp, ref int oldlenp, IntPtr newp, uint newlen);

        #region Public APIs

        public static string GetHardwareId()
        {
            try
            {
                // The "CPU >> ", "BASE >> " and trailing parts are fixed labels, so equal property
                // values give an equal input string and hash.
                return GetHash("CPU >> " + CpuId() + "\nBASE >> " + BaseId() + "\nTAC-CS");
            }
            catch (Exception e)
            {
                Tracer.WriteLineWithCallerInfo("Unable to build default HWID. Error: " + e, TraceLevel.Info);
                // GetSystemProperty catches its own errors, so this fallback is reached through
                // other failures, such as an exception in the serial-number lookup.
                return GetHash(SystemIdGenerator.GetSystemId());
            }
        }
        #endregion

        #region Utility Methods

        /// <summary>
        /// Gets the hash from input string.
        /// </summary>
        /// <param name="s">Input string.</param>
        /// <returns>Hexademical hash string.</returns>
        private static string GetHash(string s)
        {
            // The bytes hashed are UTF-8; the 32-byte digest becomes 64 characters at two hex
            // digits per byte.
            using (var sha256Hasher = new OwnSha256CryptoServiceProvider())
            {
                var bytes = Encoding.UTF8.GetBytes(s);
                bytes = sha256Hasher.ComputeHash(bytes);
                var sb = new StringBuilder(64);
                for (var i = 0; i < bytes.Length; i++)
                {
                    // "X2" gives two uppercase hex digits with a leading zero, so the byte 0x0A
                    // becomes "0A".
                    sb.Append(bytes[i].ToString("X2"));
                }

                return sb.ToString();
            }
        }

        private static string BaseId()
        {
            return GetSerialNumber();
        }

        private static string CpuId()
        {
            Tracer.WriteLineWithCallerInfo("Enter.", TraceLevel.Verbose);

            // Values are joined without separators and unreadable ones add nothing, so "6", then a
            // missing property, then "7" gives "67". The first argument is ignored by
            // GetWmiIdentifier.
            string s = GetWmiIdentifier("Win32_Processor", "hw.cpufamily")
                                          + GetWmiIdentifier("Win32_Processor", "hw.cpusubtype")
                                          + GetWmiIdentifier("Win32_Processor", "hw.cputype")
                                          + GetWmiIdentifier("Win32_Processor", "hw.cpufrequency_max")
                                          + GetWmiIdentifier("Win32_Processor", "hw.l3cachesize")
                                          + GetWmiIdentifier("Win32_Processor", "hw.l2cachesize")
                                          + GetWmiIdentifier("Win32_Processor", "machdep.cpu.signature")
                                          + GetWmiIdentifier("Win32_Processor", "machdep.cpu.feature_bits")
                                          + GetWmiIdentifier("Win32_Processor", "machdep.cpu.brand_string")
                                          ;

            Tracer.WriteLineWithCallerInfo("Exit. result: \"" + s + "\".", TraceLevel.Verbose);

            return s;
        }

        private static string GetSerialNumber()
        {
            Tracer.WriteLineWithCallerInfo("Enter.", TraceLevel.Verbose);
            string serial = String.Empty;

            //get a reference to the platform expert
            uint platformExpert = IOServiceGetMatchingService(0, IOServiceMatching("IOPlatformExpertDevice"));
            // A result of 0 means no platform expert service was found, and the serial stays
            // empty.
            if (platformExpert != 0)
            {
                //fetch the property from the platform expert's device tree 

                NSString p = (NSString)"IOPlatformSerialNumber";

                // Passing IntPtr.Zero as the allocator selects the default Core Foundation
                // allocator; a zero result means the property is absent.
                IntPtr serialRef = IORegistryEntryCreateCFProperty(platformExpert, p.Handle, IntPtr.Zero, 0);
                if (serialRef != IntPtr.Zero)
                {
                    // NSString.FromHandle copies the text of the Core Foundation string into a
                    // managed string.
                    serial = NSString.FromHandle(serialRef);
                }

                // Release the platform expert object once we are done with it.
                IOObjectRelease(platformExpert);
            }

            Tracer.WriteLineWithCallerInfo("Exit: \"" + serial + "\".", TraceLevel.Verbose);
            return serial;
        }

        /// <summary>
        /// Gets the value of the specified system property. The class name is not used on this platform.
        /// </summary>
        /// <param name="wmiClass">The class name.</param>
        /// <param name="wmiProperty">The system property name.</param>
        /// <returns>The property value or an empty string.</returns>
        private static string GetWmiIdentifier(string wmiClass, string wmiProperty)
        {
            return GetSystemProperty(wmiProperty);
        }

        /// <summary>
        /// Reads a sysctl value by name with two calls. The first call, with no output buffer,
        /// reports the size into pLen; the second fills a buffer of that size. Returns the value as
        /// text, or an empty string when either call fails, the size is below 1, or anything
        /// throws.
        /// </summary>
        private static string GetSystemProperty(string property)
        {
            Tracer.WriteLineWithCallerInfo("Enter. property: \"" + property + "\".", TraceLevel.Info);

            // pointers to those variables
            IntPtr pStr = IntPtr.Zero, pLen = IntPtr.Zero;

            int length = -1;

            int callRes = -1;

            try
            {
                // command can return
                // 1 byte, 2 bytes, 4 bytes, 8 bytes

                pLen = Marshal.AllocHGlobal(IntPtr.Size);

                callRes = sysctlbyname(property, IntPtr.Zero, pLen, IntPtr.Zero, 0);
                // The size comes back as a pointer-sized integer and is narrowed to int.
                length = (int)Marshal.ReadIntPtr(pLen);

                Tracer.WriteLineWithCallerInfo("length: " + length + ". callRes: " + callRes + ".", TraceLevel.Info);

                // A nonzero result or a size of 0 means the property does not exist or has no
                // value.
                if (length < 1 || callRes != 0)
                {
                    return String.Empty;
                }

                pStr = Marshal.AllocHGlobal(length);

                callRes = sysctlbyname(property, pStr, pLen, IntPtr.Zero, 0);
                Tracer.WriteLineWithCallerInfo("callRes: " + callRes + ".", TraceLevel.Info);

                if (callRes != 0)
                {
                    return String.Empty;
                }

                // The bytes are first read as ANSI text; short values are checked below to see
                // whether they are really binary numbers.
                string tmp = Marshal.PtrToStringAnsi(pStr, length);
                Tracer.WriteLineWithCallerInfo("tmp: \"" + tmp + "\".", TraceLevel.Info);

                // any length is possible
                // check if 8 or 4 or 2 or 1
                if (length < 9)
                {
                    // this is all garbage if there's space in first two bytes
                    if (String.IsNullOrEmpty(tmp) || tmp.Length > 0 && !char.IsLetterOrDigit(tmp[0]) || tmp.Length > 1 && !char.IsLetterOrDigit(tmp[1]))
                    {
                        if (length == 8) tmp = Marshal.ReadInt64(pStr).ToString();
                        if (length == 4) tmp = Marshal.ReadInt32(pStr).ToString();
                        if (length == 2) tmp = Marshal.ReadInt16(pStr).ToString();
                        if (length == 1) tmp = Marshal.ReadByte(pStr).ToString();
                    }
                }

                Tracer.WriteLineWithCallerInfo("Final tmp: \"" + tmp + "\".", TraceLevel.Info);

                return tmp;
            }
            catch (Exception e)
            {
                Tracer.WriteLineWithCallerInfo("Unable to process system property: \"" + property + "\". callRes: \"" + callRes + "\". length: \"" + length + "\". pStr: \"" + pStr + "\". pLen: \"" + pLen + "\". Error: " + e, TraceLevel.Info);
                return String.Empty;
            }
            finally
            {
                // Both buffers are freed on every path, including the early returns and the
                // exception path.
                if (pLen != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pLen);
                }
                if (pStr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pStr);
                }
            }
        }
        #endregion
    }
}
