/*
 * Reports the product name and version numbers of the running host and core, and takes no input
 * parameters. Run first checks that this assembly has a product attribute and a version; without
 * them it stores a failed result with error code -1 and stops. Otherwise it gathers the host,
 * core, contract and available core versions, fills a fresh result and marks the command
 * Completed.
 */
using BelvoVik.Tac.ClientServices.Shared;
using System;
using System.Reflection;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    /// <summary>
    /// Performs a health check on the current core. Retrieves basic information around the client hosting service core.
    /// Does not request encryption, so the service must not require encryption and the client must not perform encryption/decryption.
    /// </summary>
    [CommandName("HealthCheck", RequireResponseEncryption = false, RequireParametersEncryption = false)]
    public class HealthCheckCommand : ICommand<ICommandParameters, HealthCheckResult>
    {
        public CommandState State { get; set; }

        public ICommandParameters Parameters { get; protected set; }

        public HealthCheckResult Result { get; protected set; }

        public HealthCheckResult CreateResult()
        {
            return new HealthCheckResult();
        }

        public IMonitor Monitor { get; protected set; }

        public void ReadParameters(string jsonString)
        {
            // Any JSON passed in is discarded, so Parameters is always null after this call.
            Parameters = null;
        }

        public void Run(CommandContext context)
        {
            this.State = CommandState.Running;

            object[] attributes = typeof(HealthCheckCommand).Assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            string productVersion = typeof(HealthCheckCommand).Assembly.GetName().Version.ToString();
            if (attributes == null || attributes.Length == 0 || string.IsNullOrEmpty(productVersion))
            {
                this.State = CommandState.Failed;
                this.Result = CreateResult();
                this.Result.ErrorCode = -1;
                this.Result.Message = "Command execution failed.";
                return;
            }

            // Current host version
            string currentHostVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();

            // Client core version on which this command resides
            string clientCoreVersion = GetType().Assembly.GetName().Version.ToString();

            // Build the available cores version string
            string availableCoresVersionString = string.Empty;
            foreach (string coreVersion in ClientServicesCore.GetAvailableCores())
            {
                // Appends a ';' after every version, so cores 1.0 and 1.1 give "1.0;1.1;".
                availableCoresVersionString = availableCoresVersionString + coreVersion + ";";
            }
            // Uses a substring check on the joined text, not a comparison per entry. When the
            // check fails, this core's version is appended, so the list is never empty.
            if (!availableCoresVersionString.Contains(clientCoreVersion))
            {
                availableCoresVersionString = availableCoresVersionString + clientCoreVersion + ";";
            }
            // Removes the trailing separator: "1.0;1.1;" becomes "1.0;1.1". With no listed cores,
            // only this core's version remains.
            availableCoresVersionString = availableCoresVersionString.TrimEnd(';');

            // Contract version
            string contractVersion = typeof(IClientServicesCore).Assembly.GetName().Version.ToString();

            this.Result = CreateResult();
            this.Result.ProductName = ((AssemblyProductAttribute)attributes[0]).Product;
            this.Result.HostVersion = currentHostVersion;
            // HostCoreVersion gets the same entry assembly version as HostVersion.
            this.Result.HostCoreVersion = currentHostVersion;
            this.Result.CoreVersion = clientCoreVersion;
            this.Result.ContractVersion = contractVersion;
            this.Result.AvailableCoresVersion = availableCoresVersionString;
            this.Result.Status = "Running";
            this.Result.Message = "Command executed successfully.";
            this.State = CommandState.Completed;
        }
    }
}
