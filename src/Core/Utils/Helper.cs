/*
 * Two static helpers. One reads an embedded manifest resource fully into a byte array. The other
 * formats an exception with its inner chain and writes it to the engine's event log, falling back
 * to a file under /tmp when that logging fails.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.Xml;
using System.Text;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    internal static class Helper
    {
        /// <summary>
        /// Gets the resource data.
        /// </summary>
        /// <param name="asm">The Assembly. Must be valid.</param>
        /// <param name="resourceName">Name of the resource.</param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">Unable to locate resource with name: + resourceName + . Using assembly: + asm.FullName + .</exception>
        public static byte[] GetResourceData(Assembly asm, string resourceName)
        {
            // A null stream means the assembly has no resource of that name, which ends in the
            // InvalidOperationException below.
            using (var stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    // use data buffer of enought big size, but avoid LOH
                    var dataBuffer = new byte[16384];

                    // resulting array
                    using (var ms = new MemoryStream())
                    {
                        int iReadCount;

                        // Copies until Read returns 0, so resources of any size are read
                        // completely.
                        while ((iReadCount = stream.Read(dataBuffer, 0, dataBuffer.Length)) > 0)
                        {
                            ms.Write(dataBuffer, 0, iReadCount);
                        }

                        return ms.ToArray();
                    }
                }

                throw new InvalidOperationException("Unable to locate resource with name: " + resourceName + ". Using assembly: " + asm.FullName + ".");
            }
        }

        public static void WriteErrorToEventLog(Exception error)
        {
            if (error == null)
            {
                return;
            }

            var log = new StringBuilder();
            log.AppendFormat("Dump of exception type '{0}'\r\n", error.GetType().FullName);
            log.AppendFormat("Exception Message: {0}\r\n", error.Message);
            log.AppendFormat("Stack trace: {0}\r\n", error.StackTrace);
            // Each inner exception is appended through its ToString, which already includes its
            // own message and stack trace.
            for (var e = error.InnerException; e != null; e = e.InnerException)
            {
                log.AppendFormat("Inner exception: {0}\r\n", e);
            }

            try
            {
                var monitor = new CommandMonitor("EngineEventSource");
                monitor.Error(log.ToString());
            }
            catch (Exception e)
            {
                // Locking on the type serializes fallback writes from threads of this process so
                // entries don't interleave, and failures of the file write are swallowed so the
                // fallback does not throw.
                lock (typeof(Helper))
                {
                    try
                    {
                        File.AppendAllText("/tmp/TAC-CS-COR-ERR.log", DateTime.UtcNow.ToString("M/d/yyyy HH:mm:ss.fffffff") + ": " + log + "\r\n\r\nLog error: " + e + "\r\n\r\n\r\n");
                    }
                    catch { }
                }
            }
        }
    }
}
