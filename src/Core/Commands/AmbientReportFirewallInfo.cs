/*
 * Holds a firewall's display name and whether it is enabled.
 */
namespace BelvoVik.Tac.ClientServices.Core.Commands {
    public class AmbientReportFirewallInfo {
        public string DisplayName { get; set; }

        public bool Enabled { get; set; }
    }
}
