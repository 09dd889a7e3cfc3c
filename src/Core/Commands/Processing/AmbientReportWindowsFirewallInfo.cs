/*
 * Holds an enabled flag for each firewall profile; each flag is nullable, so null stays distinct
 * from false.
 */
namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    public class AmbientReportWindowsFirewallInfo
    {
        public bool? StandardEnabled { get; set; }
        public bool? DomainEnabled { get; set; }
        public bool? PrivateEnabled { get; set; }
        public bool? PublicEnabled { get; set; }
    }
}
