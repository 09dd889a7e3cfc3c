/*
 * Enums for network connectivity, category and domain type. The two Flags enums use distinct bits,
 * so states combine with bitwise OR; for example, IPv4Internet | IPv6Internet is 64 + 1024 = 1088.
 */
using System;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    [Flags]
    internal enum NetworkConnectivityLevels
    {
        Connected = 1,
        Disconnected = 2,
        /// <summary>
        /// All is 3, with both the Connected and Disconnected bits set.
        /// </summary>
        All = Disconnected | Connected,
    }

    [Flags]
    internal enum ConnectivityStates
    {
        None = 0,
        IPv4NoTraffic = 1,
        IPv6NoTraffic = 2,
        IPv4Subnet = 16, // 0x00000010
        IPv4LocalNetwork = 32, // 0x00000020
        IPv4Internet = 64, // 0x00000040
        IPv6Subnet = 256, // 0x00000100
        IPv6LocalNetwork = 512, // 0x00000200
        IPv6Internet = 1024, // 0x00000400
    }

    internal enum NetworkCategory
    {
        Public = 0,
        Private = 1,
        Authenticated = 2,
    }
    internal enum DomainType
    {
        NonDomainNetwork = 0,
        DomainNetwork = 1,
        DomainAuthenticated = 2,
    }
}
