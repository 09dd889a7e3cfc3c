/*
 * Asks the user, through a separate GUI process, whether a portal address should be trusted, and
 * turns the answer into a SiteApproveState. ApprovePortal marks the current user as busy, starts a
 * GuiDataListener, launches the GUI with the listener's key, and blocks for up to 300 seconds. The
 * GUI's JSON reply is parsed in the listener's callback and passed to a thread-pool job. That job
 * picks the state, stores it through SiteDataManager and signals the waiting thread. The shared
 * BusyState dictionary, keyed per user and guarded by a lock on itself, lets IsBusy and
 * GetRemoteServerAddress report that an approval is in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using BelvoVik.Tac.ClientServices.Core.Validation;
using BelvoVik.Tac.ClientServices.Mac;
using BelvoVik.Tac.ClientServices.Mac.Core;

namespace BelvoVik.Tac.ClientServices.Core.Gui
{
    internal static class GuiManager
    {
        static readonly CommandMonitor Log = new CommandMonitor("EngineEventSource");

        /// <summary>
        /// Keys are user ids compared ignoring case; an entry exists only while ApprovePortal runs
        /// for that user, and every access happens under a lock on the dictionary itself.
        /// </summary>
        static readonly Dictionary<string, bool> BusyState = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds one GUI answer: the flags parsed from the JSON, the state later written by
        /// ProcessPortalData, and the event that wakes the thread waiting in ApprovePortal.
        /// </summary>
        private class PortalApproveData
        {
            public SiteApproveState ApproveState;
            public bool BlockNow;
            public bool BlockPermanently;
            public string PortalAddress;
            public ManualResetEvent SignalEvent;
            public string SiteCert;
            public string SiteGuid;
            public bool TrustAlways;
            public bool TrustPeriod;
            public int TrustPeriodValue;
            public bool TrustToday;
        }

        /// <summary>
        /// Blocks until the user answers or 300 seconds pass. The finally block then waits for the
        /// reply to finish, the GUI to exit and the temp folder to go, each bounded by roughly 120
        /// seconds, so one call can take several minutes.
        /// </summary>
        public static SiteApproveState ApprovePortal(string portalAddress, int requestPid)
        {
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLineWithCallerInfo("Enter. portalAddress: \"" + portalAddress + "\".", TraceLevel.Verbose);
            }

            string tmpFolderPath = null;
            int guiPid = 0;

            // Computed once up front so the same key is used to add and to remove the busy entry.
            string busyStateId = GetBusyStateId();
            using (var dataListener = new GuiDataListener())
            {
                try
                {
                    // Setting or adding true marks this user busy before the GUI starts, so IsBusy
                    // reports true for the whole approval.
                    lock (BusyState)
                    {
                        if (BusyState.ContainsKey(busyStateId))
                        {
                            BusyState[busyStateId] = true;
                        }
                        else
                        {
                            BusyState.Add(busyStateId, true);
                        }
                    }

                    // The listener starts before the GUI launches, so the port exists by the time
                    // the GUI sends its answer.
                    dataListener.Start();

                    PortalApproveData portalData = null;

                    // create flag shich specify that we got needed user data
                    ManualResetEvent dataSignal = new ManualResetEvent(false);

                    // specify gui data handler
                    dataListener.DataReceived += (data) =>
                    {
                        // parse client data
                        Dictionary<string, object> json = JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(data));

                        // process client data
                        portalData = new PortalApproveData();
                        // The event travels with the data so ProcessPortalData can release the
                        // waiting thread from a pool thread.
                        portalData.SignalEvent = dataSignal;
                        portalData.PortalAddress = portalAddress;

                        // Each flag is set only when its key is present and true. A key holding a
                        // non-boolean makes the cast throw; the listener then logs the error and
                        // sends no reply, nothing is queued, and the wait below runs until its
                        // timeout.
                        if (json.ContainsKey("dontTrustPerm") && (bool)json["dontTrustPerm"])
                        {
                            portalData.BlockPermanently = true;
                        }

                        if (json.ContainsKey("dontTrust") && (bool)json["dontTrust"])
                        {
                            portalData.BlockNow = true;
                        }

                        if (json.ContainsKey("trustToday") && (bool)json["trustToday"])
                        {
                            portalData.TrustToday = true;
                        }

                        if (json.ContainsKey("trustAlways") && (bool)json["trustAlways"])
                        {
                            portalData.TrustAlways = true;
                        }

                        if (json.ContainsKey("trustPeriod") && (bool)json["trustPeriod"])
                        {
                            portalData.TrustPeriod = true;
                        }

                        // The else branch unboxes straight to int, which throws for any other
                        // boxed type, such as a double from a JSON value like 1.5.
                        if (json.ContainsKey("trustPeriodValue"))
                        {
                            // JSON integer values are deserialized as int64
                            if (json["trustPeriodValue"] is long)
                            {
                                portalData.TrustPeriodValue = (int)((long)json["trustPeriodValue"]);
                            }
                            else
                            {
                                portalData.TrustPeriodValue = (int)(json["trustPeriodValue"]);
                            }
                        }

                        // siteId and siteCert must be JSON strings or null; any other type makes
                        // the cast throw.
                        if (json.ContainsKey("siteId"))
                        {
                            portalData.SiteGuid = (string)json["siteId"];
                        }

                        if (json.ContainsKey("siteCert"))
                        {
                            portalData.SiteCert = (string)json["siteCert"];
                        }

                        // schedule user data processing
                        ThreadPool.QueueUserWorkItem(ProcessPortalData, portalData);

                        // response
                        return new byte[0];
                    };

                    // The GUI receives the requesting process id and the listener key it needs to
                    // reach this port. It also receives the portal address with whitespace, quotes
                    // and backslashes stripped, so the address stays one argument.
                    guiPid = StartGuiProcess("-form:PortalApproveForm -requestPid:" + requestPid + " -site:" + SanitizeArgument(portalAddress) + " -key:" + dataListener.SecurityKey, out tmpFolderPath);

                    // wait for user data with timeout
                    if (!dataSignal.WaitOne(TimeSpan.FromSeconds(300), false))
                    {
                        // A timeout means the user did not answer within 300 seconds or the reply
                        // could not be parsed; either way the portal is treated as blocked.
                        return SiteApproveState.Blocked;
                    }
                    if (portalData == null)
                    {
                        return SiteApproveState.Blocked;
                    }

                    // NotApproved is not passed to the caller; it is folded into Blocked.
                    if (portalData.ApproveState == SiteApproveState.NotApproved)
                    {
                        return SiteApproveState.Blocked;
                    }

                    return portalData.ApproveState;
                }
                finally
                {
                    // wait until the listener has finished sending data
                    DateTime waitStart = DateTime.UtcNow;
                    // The listener may still be returning the reply on the run-loop thread, and
                    // disposing it mid-reply would tear down the port. This loop therefore polls
                    // every 10 ms for up to 120 seconds.
                    while (dataListener.IsSendingData && DateTime.UtcNow.Subtract(waitStart).TotalSeconds < 120)
                    {
                        Thread.Sleep(10);
                    }

                    // wait for gui app to close
                    if (guiPid != 0)
                    {
                        // Waits in 20-second steps for up to 120 seconds until the GUI exits; a
                        // process that is already gone ends the loop.
                        waitStart = DateTime.UtcNow;
                        do
                        {
                            try
                            {
                                // GetProcessById throws when the GUI has already exited, which the
                                // catch treats as finished.
                                using (Process ownerProcess = Process.GetProcessById(guiPid))
                                {
                                    if (ownerProcess.WaitForExit(20000))
                                    {
                                        // normal situation
                                        break;
                                    }
                                }
                            }
                            catch
                            {
                                // extremely weird situation

                                break;
                            }
                        } while (DateTime.UtcNow.Subtract(waitStart).TotalSeconds < 120);
                    }

                    // cleanup temp directory - try many time (eg. the client may stay in our folder)
                    if (!string.IsNullOrEmpty(tmpFolderPath))
                    {
                        // Retries every 10 ms for up to 120 seconds; a folder that no longer
                        // exists ends the loop at once.
                        waitStart = DateTime.UtcNow;

                        while (DateTime.UtcNow.Subtract(waitStart).TotalSeconds < 120)
                        {
                            try
                            {
                                if (Directory.Exists(tmpFolderPath))
                                {
                                    Directory.Delete(tmpFolderPath, true);
                                }

                                break;
                            }
                            catch { }

                            Thread.Sleep(10);
                        }
                    }

                    // Removing the entry last keeps IsBusy true until all waiting and cleanup
                    // above have finished.
                    lock (BusyState)
                    {
                        if (BusyState.ContainsKey(busyStateId))
                        {
                            BusyState.Remove(busyStateId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only while an ApprovePortal call for the current user is between marking itself
        /// busy and its final cleanup.
        /// </summary>
        public static bool IsBusy
        {
            get
            {
                string busyStateId = GetBusyStateId();
                lock (BusyState)
                {
                    bool isBusy;
                    if (BusyState.TryGetValue(busyStateId, out isBusy) && isBusy)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Any failure to get the user id is logged and mapped to the empty string, so all such
        /// callers share one busy entry.
        /// </summary>
        private static string GetBusyStateId()
        {
            try
            {
                return Installer.GetCurrentUserId().ToString();
            }
            catch (Exception e)
            {
                Log.Warning("GuiManager.GetBusyStateId(). Error: " + e);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns null while an approval is running for the current user and an empty string
        /// otherwise; requestPid is not used.
        /// </summary>
        public static string GetRemoteServerAddress(uint requestPid)
        {
            if (IsBusy)
            {
                return null;
            }

            return String.Empty;
        }

        private static void ProcessPortalData(object state)
        {
            PortalApproveData portalData = (PortalApproveData)state;

            try
            {
                // Flags are applied in order so the last true one wins. The precedence is
                // TrustPeriod, then TrustToday, then TrustAlways, then BlockNow, then
                // BlockPermanently, and no flag at all leaves Blocked. For example, dontTrust and
                // trustToday both true give ApprovedToday.
                SiteApproveState approveState = SiteApproveState.Blocked;
                if (portalData.BlockPermanently) approveState = SiteApproveState.BlockedPermanently;
                if (portalData.BlockNow) approveState = SiteApproveState.Blocked;
                if (portalData.TrustAlways) approveState = SiteApproveState.ApprovedAlways;
                if (portalData.TrustToday) approveState = SiteApproveState.ApprovedToday;
                if (portalData.TrustPeriod) approveState = SiteApproveState.ApprovedPeriod;

                portalData.ApproveState = approveState;
                // The state is assigned before the store call, so if AddNewSite throws the caller
                // still gets the chosen state and the error is only logged.
                SiteDataManager.AddNewSite(portalData.PortalAddress, approveState, portalData.TrustPeriodValue, portalData.SiteGuid, portalData.SiteCert);
            }
            catch (Exception e)
            {
                Log.Debug("GuiManager.ProcessPortalData(). Portal: \"" + portalData.PortalAddress + "\". Error: " + e);
            }
            finally
            {
                // Signalling in finally releases ApprovePortal even when this method fails.
                portalData.SignalEvent.Set();
            }
        }

        private static string GetOwnerAccountName()
        {
            return new SecurityIdentifier("S-1-3-0").Translate(typeof(NTAccount)).ToString();
        }

        private static string GetEveryoneAccountName()
        {
            return new SecurityIdentifier("S-1-1-0").Translate(typeof(NTAccount)).ToString();
        }

        // removes characters which could split or quote a command line argument
        private static string SanitizeArgument(string value)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Each whitespace, quote and backslash character is dropped, so the text host:443
                // "x" becomes host:443x.
                if (!char.IsWhiteSpace(c) && c != '"' && c != '\'' && c != '\\')
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Starts the installed GUI app and returns its process id. The Process object is disposed
        /// right away, so only the id is kept for the later wait. workingFolderPath is set to the
        /// empty string here.
        /// </summary>
        private static int StartGuiProcess(string arguments, out string workingFolderPath)
        {
            workingFolderPath = "";

            int guiPid = 0;

            // executable of the installed gui application
            string exeFilePath = "/Applications/BelvoVik TAC Client.app/Contents/MacOS/BelvoVik TAC Client";
            // The approval window's mode number is passed as the first argument to the GUI,
            // ahead of the named options.
            using (Process p = Process.Start(exeFilePath, (int)MainClass.ExecutionType.PortalApprove + " " + arguments))
            {
                guiPid = p.Id;
            }

            return guiPid;
        }
    }
}
