/*
 * Collects the machine's domain or workgroup membership and its name into one snapshot whose
 * properties are set only inside the class, with a shared cached copy rebuilt at most every
 * fifteen minutes. GetData asks NetworkInfoHelper whether the machine is domain-joined, and that
 * answer picks the path: the domain name, NetBIOS domain and computer account name, or else the
 * workgroup name and the local machine name. Each lookup sits in its own try block, so a failing
 * step is logged, leaves its property at the default and does not stop later steps.
 */
using System;
using System.Net.NetworkInformation;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    internal class NetworkInfoData
    {
        public bool IsDomainJoined { get; private set; }
        public bool IsDomainJoinedOnline { get; private set; }
        public string DomainName { get; private set; }
        public string DomainNameOnline { get; private set; }
        public string DomainNameNetBios { get; private set; }
        public string DomainNameNetBiosOnline { get; private set; }
        public string WorkgroupName { get; private set; }
        public string MachineName { get; private set; }

        #region Static

        private static readonly object SyncRoot = new object();
        private const int CacheInterval = 900000; //15 min
        private static NetworkInfoData _cache;
        private static DateTime _cacheDate;

        /// <summary>
        /// Callers share one instance; the lock makes concurrent callers wait while one refreshes,
        /// so GetData runs once per expiry rather than once per caller.
        /// </summary>
        public static NetworkInfoData GetDataCached(IMonitor log)
        {
            lock (SyncRoot)
            {
                // Refresh when nothing is cached yet or the entry is at least 900000 ms old; e.g.
                // a snapshot taken 14 minutes ago is returned as is, one taken 15 minutes ago is
                // rebuilt.
                if (_cache == null || (DateTime.UtcNow.Subtract(_cacheDate).TotalMilliseconds >= CacheInterval))
                {
                    _cache = GetData(log);
                    _cacheDate = DateTime.UtcNow;
                }

                return _cache;
            }
        }

        public static NetworkInfoData GetData(IMonitor log)
        {
            NetworkInfoData networkInfo = new NetworkInfoData();

            try
            {
                // If this throws, IsDomainJoined stays false and the workgroup branch runs below.
                networkInfo.IsDomainJoined = NetworkInfoHelper.IsDomainJoined();
            }
            catch (Exception ex)
            {
                log.Info("NetworkInfoData.GetData(). 'NetworkInfoHelper.IsDomainJoined' error. " + ex);
            }

            if (networkInfo.IsDomainJoined)
            {
                try
                {
                    networkInfo.DomainName = NetworkInfoHelper.DomainJoinedName();
                }
                catch (Exception ex)
                {
                    log.Info("NetworkInfoData.GetData(). 'IPGlobalProperties.GetIPGlobalProperties().DomainName' error. " + ex);
                }

                try
                {
                    networkInfo.DomainNameNetBios = NetworkInfoHelper.GetMachineNetBiosDomain();
                }
                catch (Exception ex)
                {
                    log.Info("NetworkInfoData.GetData(). 'NetworkInfoHelper.GetMachineNetBiosDomain' error. " + ex);
                }

                try
                {
                    // The online fields only copy the values just read, so a DomainName that
                    // failed above leaves DomainNameOnline null too.
                    networkInfo.DomainNameOnline = networkInfo.DomainName;
                    networkInfo.IsDomainJoinedOnline = true;
                }
                catch (Exception ex)
                {
                    log.Debug("NetworkInfoData.GetData(). 'NetworkInfoHelper.IsDomainJoined' error. " + ex);
                }

                if (networkInfo.IsDomainJoinedOnline)
                {
                    try
                    {
                        networkInfo.DomainNameNetBiosOnline = networkInfo.DomainNameNetBios;
                    }
                    catch (Exception ex)
                    {
                        log.Info("NetworkInfoData.GetData(). 'NetworkInfoHelper.GetNetbiosNameForDomain' error. " + ex);
                    }
                }
            }
            else
            {
                try
                {
                    networkInfo.WorkgroupName = NetworkInfoHelper.GetWorkgroupName();
                }
                catch (Exception ex)
                {
                    log.Info("NetworkInfoData.GetData(). 'NetworkInfoHelper.GetMachineNetBiosDomain' workgroup error. " + ex);
                }
            }

            try
            {
                if (networkInfo.IsDomainJoined)
                {
                    // Domain-joined machines take their name from the directory computer account,
                    // which is an empty string if no such line is found, not from
                    // Environment.MachineName.
                    networkInfo.MachineName = NetworkInfoHelper.ComputerNameForDomainJoin();
                }
                else
                {
                    networkInfo.MachineName = Environment.MachineName ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                log.Info("NetworkInfoData.GetData(). 'Environment.MachineName' error. " + ex);
            }

            // Never null; strings that were not set stay null and flags stay false.
            return networkInfo;
        }

        #endregion Static
    }
}
