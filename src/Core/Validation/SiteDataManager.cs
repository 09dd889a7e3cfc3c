/*
 * Keeps each user's list of approved and blocked sites in an XML file under the user's Preferences
 * folder. A system-wide named mutex serializes file access between processes, and lock(Cache)
 * guards the in-memory cache. AddNewSite reads the current user's entries through
 * LoadSitesInternal, updates one entry or appends a new one, and rewrites that user's node through
 * SaveSites; SaveSites then drops the cached lists. LoadSites returns one cached list built from
 * the entries of all users. On every read, each site certificate is checked against the two
 * embedded CA certificates, and an entry that fails is marked Blocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using Org.BouncyCastle.Security;
using BelvoVik.Tac.ClientServices.Core.Utils;

namespace BelvoVik.Tac.ClientServices.Core.Validation
{
    /// <summary>
    /// Site data that stores approve state.
    /// Thread safe.
    /// </summary>
    internal static class SiteDataManager
    {
        #region Members
        /// <summary>
        /// Loaded once from an embedded resource when the type initializes; LoadSitesInternal puts
        /// it last in each site's chain and verifies it against its own public key.
        /// </summary>
        public static readonly X509Certificate2 RootCaCert =
            new X509Certificate2(Helper.GetResourceData(Assembly.GetExecutingAssembly(),
                "BelvoVik.Tac.ClientServices.Mac.Core.UserAgent.CsCommands.Resources.PS-Root-CA-Cert.pem"));
        /// <summary>
        /// Middle link of the chain checked in LoadSitesInternal: a site certificate must verify
        /// against this key, and this certificate must verify against RootCaCert.
        /// </summary>
        public static readonly X509Certificate2 TacCaCert =
            new X509Certificate2(Helper.GetResourceData(Assembly.GetExecutingAssembly(),
                "BelvoVik.Tac.ClientServices.Mac.Core.UserAgent.CsCommands.Resources.PS-TAC-CA-cert.pem"));

        /// <summary>
        /// Suffix of the named mutex ("Global\" plus this value) that every file read and write
        /// takes, so separate processes of the program do not interleave access to the data file.
        /// </summary>
        private const string LockMutexId = "6DF00D55-B267-42CB-B2A3-A4236E1F3A0A";
        private static readonly CommandMonitor Log = new CommandMonitor("EngineEventSource");
        private static readonly string DataFilePath;
        /// <summary>
        /// Lists keyed by user id, ignoring case. LoadSites fills only the String.Empty key, with
        /// the entries of all users. SaveSites removes that key and the current user's key, so the
        /// next LoadSites reads the file again. All access goes through lock(Cache).
        /// </summary>
        private static readonly Dictionary<string, List<SiteEntry>> Cache =
            new Dictionary<string, List<SiteEntry>>(StringComparer.OrdinalIgnoreCase);
        #endregion

        #region Constructors
        /// <summary>
        /// Runs once, before any member of the type is used, so the folder exists before
        /// DataFilePath is touched.
        /// </summary>
        static SiteDataManager()
        {
            // Example: a profile path ending in a slash, "/Users/u/", gives
            // "/Users/u//Library/...", and the Replace collapses it to
            // "/Users/u/Library/Preferences/BelvoVik TAC/".
            string path = (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) +
                "/Library/Preferences/BelvoVik TAC/").Replace("//", "/");
            if(!Directory.Exists(path))
                Directory.CreateDirectory(path);
            DataFilePath = path + "agt-settings.xml";
        }
        #endregion

        #region Public members
        /// <summary>
        /// Add new site, if site already exists in approved list then approved state will be replaced.
        /// </summary>
        public static void AddNewSite(string siteAddress, SiteApproveState state, int allowPeriod, string siteGuid, string siteCert)
        {
            // Invalid input is only logged here, and the method goes on with the same values.
            if(String.IsNullOrEmpty(siteCert) || String.IsNullOrEmpty(siteGuid) || String.IsNullOrEmpty(siteAddress))
            {
                Log.Warning("SiteDataManager.AddNewSite(). Site data is invalid. siteAddress: \"" + siteAddress + "\". siteGuid: \"" +
                    siteGuid + "\". siteCert: \"" + siteCert + "\".");
            }

            // The id selects this user's node in the file, so without it the call stops before the
            // file is touched.
            if(String.IsNullOrEmpty(UserManager.GetCurrentUserUniqueId()))
                throw new InvalidOperationException("Unable to retrieve current user unique ID.");

            // A Mutex is owned by a thread and can be re-acquired by its owner. The nested waits
            // in LoadSitesInternal and SaveSites therefore succeed while this call holds it, and
            // other processes see the read, change and write below as one step.
            using(Mutex mutex = new Mutex(false,
                "Global\\" +
                LockMutexId))
            {
                // If the wait times out after 30 seconds, the site is not recorded and no error is
                // raised.
                if(SafeMutexWaitOne(mutex))
                {
                    try
                    {
                        // Stored addresses end with a slash because LoadSitesInternal appends one,
                        // so the lookup adds one too: "site" is matched against "site/".
                        string siteAddressWithSlash = siteAddress;
                        if(!siteAddressWithSlash.EndsWith("/"))
                            siteAddressWithSlash += "/";
                        // Only the current user's entries are read, because SaveSites below
                        // replaces that user's whole sites node with this list.
                        List<SiteEntry> sites = LoadSitesInternal(UserManager.GetCurrentUserUniqueId());
                        SiteEntry entry = null;
                        bool existFlag = false;
                        foreach(SiteEntry e in sites)
                            if(StringComparer.OrdinalIgnoreCase.Equals(e.Address, siteAddressWithSlash))
                            {
                                entry = e;
                                existFlag = true;
                                break;
                            }
                        // When no entry exists, only these four states create one. For any other
                        // state nothing is changed, but the list is still written back.
                        if(!existFlag &&
                            (state == SiteApproveState.ApprovedAlways || state == SiteApproveState.ApprovedPeriod ||
                            state == SiteApproveState.ApprovedToday || state == SiteApproveState.BlockedPermanently))
                        {
                            entry = new SiteEntry();
                            // The address is stored as passed in; the trailing slash is added when
                            // the file is read back.
                            entry.Address = siteAddress;
                            sites.Add(entry);
                        }
                        if(entry != null)
                        {
                            entry.ApproveState = state;
                            entry.ApprovePeriod = allowPeriod;
                            // Kept in UTC; SaveSites writes ApproveDate, the local-time form of
                            // this value.
                            entry.ApproveDateUtc = DateTime.UtcNow;
                            entry.Certificate = siteCert;
                            entry.Guid = siteGuid;
                        }
                        SaveSites(sites);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Save sites to data file.
        /// </summary>
        private static void SaveSites(List<SiteEntry> sites)
        {
            // If the id cannot be read, curUid stays empty and the entries are saved under a user
            // node whose id is empty.
            string curUid = String.Empty;
            try
            {
                curUid = UserManager.GetCurrentUserUniqueId();
            }
            catch(Exception e)
            {
                Log.Warning("SiteDataManager.SaveSites(). Error getting user ID. Error: " + e);
            }

            using(Mutex mutex = new Mutex(false,
                "Global\\" +
                LockMutexId))
            {
                if(SafeMutexWaitOne(mutex))
                {
                    try
                    {
                        // A missing file is created as "<root />". That content has no users node,
                        // so the branch below then replaces the loaded document.
                        if(!File.Exists(DataFilePath))
                            CreateDefaultDataFile();
                        XmlDocument doc = new XmlDocument();
                        doc.Load(DataFilePath);
                        // Any document without root/users, including the default one, is replaced
                        // in memory by an empty skeleton, and everything else it held is dropped.
                        XmlNode usersNode = doc.SelectSingleNode("//root/users");
                        if(usersNode == null)
                        {
                            doc.LoadXml("<root><users /></root>");
                            usersNode = doc.SelectSingleNode("//root/users");
                        }
                        XmlNode userNode = null;
                        // The first user node whose id matches curUid, ignoring case, receives the
                        // new content. A new user node is appended when none matches.
                        foreach(XmlNode n in usersNode.SelectNodes("user"))
                            if(StringComparer.OrdinalIgnoreCase.Equals(n.SelectSingleNode("id").InnerText, curUid))
                            {
                                userNode = n;
                                break;
                            }
                        if(userNode == null)
                        {
                            userNode = doc.CreateElement("user");
                            usersNode.AppendChild(userNode);
                        }

                        // Generate new sites node.
                        using(MemoryStream ms = new MemoryStream())
                        {
                            // UTF8Encoding(false) writes no byte-order mark, so the string decoded
                            // below starts directly with the id element and can be assigned to
                            // InnerXml.
                            using(XmlTextWriter textWriter = new XmlTextWriter(ms, new System.Text.UTF8Encoding(false)))
                            {
                                // The user node's content is rebuilt in full as an id element
                                // followed by one sites element, and it replaces the old children
                                // through InnerXml.
                                textWriter.WriteElementString("id", String.Empty, curUid);
                                textWriter.WriteStartElement("sites");
                                List<string> exists = new List<string>();
                                foreach(SiteEntry site in sites)
                                {
                                    // exists is kept sorted so BinarySearch works; a miss returns
                                    // the bitwise complement of the insertion point, which ~index
                                    // turns back into a position. Only the first entry for each
                                    // address, ignoring case, is written, so "A/" after "a/" is
                                    // skipped.
                                    int index = exists.BinarySearch(site.Address, StringComparer.OrdinalIgnoreCase);
                                    if(index < 0)
                                    {
                                        exists.Insert(~index, site.Address);

                                        textWriter.WriteStartElement("site");
                                        textWriter.WriteElementString("guid", String.Empty, site.Guid);
                                        textWriter.WriteElementString("address", String.Empty, site.Address);
                                        // Written as local time in the round-trip "O" format,
                                        // which includes the offset; LoadSitesInternal parses it
                                        // and converts it back to UTC.
                                        textWriter.WriteElementString("approveDate", String.Empty, site.ApproveDate.ToString("O"));
                                        // The state is stored as its integer value and cast back
                                        // to the enum on load.
                                        textWriter.WriteElementString("approveState", String.Empty, ((int)site.ApproveState).ToString());
                                        textWriter.WriteElementString("approvePeriod", String.Empty, site.ApprovePeriod.ToString());
                                        textWriter.WriteStartElement("cert");
                                        // The base64 certificate text is written inside a CDATA
                                        // section.
                                        textWriter.WriteCData(site.Certificate);
                                        textWriter.WriteEndElement(); // cert
                                        // Saved as is; LoadSitesInternal reads it back with
                                        // DateTime.Parse and no UTC conversion.
                                        textWriter.WriteElementString("certRecheck", String.Empty,
                                            site.CertificateRecheck.ToString("O"));
                                        textWriter.WriteEndElement(); // site
                                    }
                                }
                                textWriter.WriteEndElement(); // sites
                                textWriter.Flush();
                            }
                            userNode.InnerXml = Encoding.UTF8.GetString(ms.ToArray());
                        }
                        doc.Save(DataFilePath);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
            // Remove cache entry.
            lock(Cache)
            {
                // Dropping the cached lists makes the next LoadSites read the file again. This
                // also happens when the mutex wait timed out and nothing was saved.
                if(Cache.ContainsKey(curUid))
                    Cache.Remove(curUid);
                if(Cache.ContainsKey(String.Empty))
                    Cache.Remove(String.Empty);
            }
        }

        /// <summary>
        /// Return cached site entry. Can return null.
        /// </summary>
        public static SiteEntry GetSiteEntryByAddress(string siteAddress)
        {
            // Null or empty input returns null without loading anything.
            if(String.IsNullOrEmpty(siteAddress))
                return null;
            // A slash is added because stored addresses always end with one. The match ignores
            // case, and the entry returned is the cached object itself, so changes to it are seen
            // by other callers.
            string siteAddressWithSlash = siteAddress;
            if(!siteAddressWithSlash.EndsWith("/"))
                siteAddressWithSlash += "/";
            foreach(SiteEntry se in LoadSites())
                if(StringComparer.OrdinalIgnoreCase.Equals(se.Address, siteAddressWithSlash))
                    return se;
            return null;
        }

        /// <summary>
        /// Returns the entries of all users, merged into one list by LoadSitesInternal. The same
        /// list instance goes to every caller until SaveSites clears the cache.
        /// </summary>
        public static List<SiteEntry> LoadSites()
        {
            using(Mutex mutex = new Mutex(false,
                "Global\\" +
                LockMutexId))
            {
                // A wait that times out returns an empty list without caching it.
                if(!SafeMutexWaitOne(mutex))
                    return new List<SiteEntry>();
                try
                {
                    lock(Cache)
                    {
                        List<SiteEntry> sites;
                        string key = String.Empty;
                        if(Cache.TryGetValue(key, out sites))
                            return sites;
                        // The read happens under the file mutex and then the Cache lock, the order in
                        // which AddNewSite and SaveSites take them.
                        sites = LoadSitesInternal();
                        if(Cache.ContainsKey(key))
                            Cache.Remove(key);
                        Cache.Add(key, sites);
                        return sites;
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Reads every user's sites, or only those of the user with the given id. Entries that fail
        /// to parse are logged and skipped, and one bad site does not stop the rest.
        /// </summary>
        private static List<SiteEntry> LoadSitesInternal(string userId = null)
        {
            // Taken again even when the caller already holds it; re-acquiring a mutex the thread
            // already owns succeeds at once.
            using(Mutex mutex = new Mutex(false,
                "Global\\" +
                LockMutexId))
            {
                if(SafeMutexWaitOne(mutex))
                {
                    try
                    {
                        // A missing file is created with the default content and gives an empty
                        // list.
                        if(!File.Exists(DataFilePath))
                        {
                            CreateDefaultDataFile();
                            return new List<SiteEntry>();
                        }
                        List<SiteEntry> retVal = new List<SiteEntry>();
                        XmlDocument doc = new XmlDocument();
                        doc.Load(DataFilePath);
                        bool alreadyExists = false;
                        List<X509Certificate2> caChain = new List<X509Certificate2>();
                        // With userId null, all user nodes are read in file order; otherwise only
                        // those whose id matches, ignoring case.
                        foreach(XmlNode uNode in doc.SelectNodes("//root/users/user").Cast<XmlNode>()
                            .Where(n => userId == null || StringComparer.OrdinalIgnoreCase.Equals(n.SelectSingleNode("id").InnerText, userId)))
                            foreach(XmlNode siteNode in uNode.SelectNodes("sites/site"))
                            {
                                try
                                {
                                    alreadyExists = false;
                                    SiteEntry se = new SiteEntry();
                                    // A missing child element makes SelectSingleNode return null,
                                    // and the access then throws. A bad number or date, or
                                    // certificate text that is not valid base64 or not a
                                    // certificate, also throws (the Certificate setter decodes
                                    // it), and the catch below skips that site.
                                    se.Address = siteNode.SelectSingleNode("address").InnerText;
                                    if(se.Address != null && !se.Address.EndsWith("/", StringComparison.Ordinal))
                                        se.Address += "/";
                                    se.Guid = siteNode.SelectSingleNode("guid").InnerText;
                                    // Converted to UTC after parsing because SaveSites writes
                                    // local time.
                                    se.ApproveDateUtc =
                                        DateTime.Parse(siteNode.SelectSingleNode("approveDate").InnerText).ToUniversalTime();
                                    se.ApproveState = (SiteApproveState)Int32.Parse(siteNode.SelectSingleNode("approveState").InnerText);
                                    se.ApprovePeriod = Int32.Parse(siteNode.SelectSingleNode("approvePeriod").InnerText);
                                    se.Certificate = siteNode.SelectSingleNode("cert").InnerText;
                                    se.CertificateRecheck = DateTime.Parse(siteNode.SelectSingleNode("certRecheck").InnerText);
                                    bool certValid = true;
                                    // The chain is the site certificate, then TacCaCert, then
                                    // RootCaCert. Each must be inside its validity dates now and
                                    // must verify against the public key of the next; the root,
                                    // being last, is verified against its own key. Example: an
                                    // expired TacCaCert fails at i = 1 before its signature is
                                    // checked.
                                    if(!String.IsNullOrEmpty(se.Certificate) && se.CertificateBytes != null && se.CertificateBytes.Length > 0)
                                    {
                                        caChain.Clear();
                                        caChain.Add(se.CertificateObj);
                                        caChain.Add(TacCaCert);
                                        caChain.Add(RootCaCert);
                                        for(int i = 0; i < caChain.Count; i++)
                                        {
                                            Org.BouncyCastle.X509.X509Certificate bouncyCert =
                                                DotNetUtilities.FromX509Certificate(caChain[i]);
                                            // Check if cert is valid now (greater or equal to today).
                                            if(!bouncyCert.IsValidNow)
                                            {
                                                certValid = false;
                                                break;
                                            }
                                            // Check if currect cert is signed with upper CA.
                                            Org.BouncyCastle.X509.X509Certificate bouncyIssuerCert =
                                                DotNetUtilities.FromX509Certificate(i + 1 < caChain.Count ? caChain[i + 1] : caChain[i]);
                                            try
                                            {
                                                bouncyCert.Verify(bouncyIssuerCert.GetPublicKey());
                                            }
                                            catch { certValid = false; break; }
                                        }
                                    }
                                    else
                                        certValid = false;
                                    // Addresses are compared ignoring case, and the first entry
                                    // read for an address wins across all users. Later duplicates
                                    // are skipped, even those with a valid certificate.
                                    foreach(SiteEntry e in retVal)
                                        if(StringComparer.OrdinalIgnoreCase.Equals(e.Address, se.Address))
                                        {
                                            alreadyExists = true;
                                            break;
                                        }
                                    if(alreadyExists)
                                        continue;
                                    // An entry whose chain fails is kept but set to Blocked,
                                    // unless it is already in one of the two blocked states. Only
                                    // the loaded copy changes, but AddNewSite writes such a list
                                    // back, so the Blocked state then reaches the file.
                                    if(!certValid)
                                    {
                                        if(se.ApproveState != SiteApproveState.Blocked &&
                                            se.ApproveState != SiteApproveState.BlockedPermanently)
                                            se.ApproveState = SiteApproveState.Blocked;
                                        retVal.Add(se);
                                        continue;
                                    }
                                    retVal.Add(se);
                                }
                                catch(Exception e)
                                {
                                    Log.Error("SiteDataManager.LoadSites(). Error: " + e);
                                }
                            }
                        return retVal;
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
            // Reached only when the mutex wait times out. The caller then sees an empty list.
            return new List<SiteEntry>();
        }
        #endregion

        #region Private members

        /// <summary>
        /// Waits up to 30 seconds and returns false on timeout. AbandonedMutexException means the
        /// wait did acquire the mutex after its previous owner ended without releasing it, so true
        /// is returned and the caller must still release it.
        /// </summary>
        private static bool SafeMutexWaitOne(Mutex mtx)
        {
            try
            {
                return mtx.WaitOne(30000, false);
            }
            catch(AbandonedMutexException)
            { }
            return true;
        }

        /// <summary>
        /// Create TCS config file.
        /// </summary>
        private static void CreateDefaultDataFile()
        {
            // The file gets a bare root element. The access-control changes that follow are best
            // effort: any exception leaves the file with the permissions it was created with.
            File.WriteAllText(DataFilePath, "<root />");
            try
            {
                FileInfo fileInfo = new FileInfo(DataFilePath);
                System.Security.AccessControl.FileSecurity fileSecurity =
                    fileInfo.GetAccessControl();
                // Inheritance is turned off without copying the inherited rules, and every
                // remaining rule is removed, so the two rules added below are the only ones.
                fileSecurity.SetAccessRuleProtection(true, false);
                foreach(System.Security.AccessControl.FileSystemAccessRule rule in
                    fileSecurity.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount)))
					fileSecurity.RemoveAccessRule(rule);
                fileSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(GetLocalAdministratorsGroupName(),
                    System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.None,
                    System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                fileSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(GetLocalSystemAccountName(),
                    System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.None,
                    System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                // The owner is set to the same well-known Administrators SID that
                // GetLocalAdministratorsGroupName translates.
                fileSecurity.SetOwner(new System.Security.Principal.SecurityIdentifier(
					"S-1-5-32-544"
					).Translate(typeof(System.Security.Principal.NTAccount)));
                fileInfo.SetAccessControl(fileSecurity);
            }
            catch { }
        }

        /// <summary>
        /// Zwraca nazwę lokalnej grupy administratorów.
        /// </summary>
        /// <returns></returns>
        private static string GetLocalAdministratorsGroupName()
        {
            // Translates the well-known SID of the built-in Administrators group to an account
            // name. Translate throws if the SID cannot be mapped, and CreateDefaultDataFile
            // catches that.
            return new System.Security.Principal.SecurityIdentifier("S-1-5-32-544")
                .Translate(typeof(System.Security.Principal.NTAccount)).ToString();
        }

        /// <summary>
        /// Zwraca nazwę lokalnego użytkownika systemowego.
        /// </summary>
        /// <returns></returns>
        private static string GetLocalSystemAccountName()
        {
            // The same lookup for the well-known LocalSystem SID.
            return new System.Security.Principal.SecurityIdentifier("S-1-5-18")
                .Translate(typeof(System.Security.Principal.NTAccount)).ToString();
        }
        #endregion
    }
}
