/*
 * Holds an antivirus product's display name and its enabled and updated flags.
 */
namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing {
    public class AmbientReportAntivirusInfo {
        public string DisplayName { get; set; }

        public bool Enabled { get; set; }

        public bool Updated { get; set; }
    }
}
