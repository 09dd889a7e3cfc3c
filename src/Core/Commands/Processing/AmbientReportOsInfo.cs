/*
 * Carries operating system details for an ambient report: display name, platform, version, user
 * name, bitness and edition, as settable properties.
 */
namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    using System;

    public class AmbientReportOsInfo
    {
        public string DisplayName { get; set; }
        public string Platform { get; set; }
        public Version Version { get; set; }
        public string UserName { get; set; }

        public bool Is64Bit { get; set; }

        public string EditionName { get; set; }
    }
}
