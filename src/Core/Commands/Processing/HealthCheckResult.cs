/*
 * Health check payload: the host, host core, contract and current core versions, the
 * semicolon-separated available core versions, and the product name.
 */
namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    public class HealthCheckResult : MessageCommandResult
    {
        public string HostVersion { get; set; }

        public string HostCoreVersion { get; set; }

        public string ContractVersion { get; set; }

        public string CoreVersion { get; set; }

        public string AvailableCoresVersion { get; set; }

        public string ProductName { get; set; }
    }
}
