/*
 * Bundles antivirus, firewall, operating system, machine identity and domain membership details
 * into one message-bearing command result. It holds data only and does no gathering itself.
 */
namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    public class AmbientReportResult : MessageCommandResult
    {
        public AmbientReportAntivirusInfo Antivirus { get; set; }
        public AmbientReportFirewallInfo Firewall { get; set; }

        public AmbientReportWindowsFirewallInfo WindowsFirewall { get; set; }

        public AmbientReportOsInfo OS { get; set; }

        public string Guid { get; set; }
        public string ClientId { get; set; }

        public string DomainName { get; set; }

        /// <summary>
        /// Each domain field has an Online counterpart as a separate property, and nothing in this
        /// class keeps the two in agreement.
        /// </summary>
        public string DomainNameOnline { get; set; }

        public string DomainNameNetbios { get; set; }

        public string DomainNameNetbiosOnline { get; set; }

        public string WorkgroupName { get; set; }

        public bool IsDomainJoined { get; set; }

        public bool IsDomainJoinedOnline { get; set; }

        public string HwId { get; set; }
        public string WindowsId { get; set; }
        public string MachineName { get; set; }
    }
}
