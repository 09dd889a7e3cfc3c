using System.Security;

namespace BelvoVik.Tac.ClientServices.Core.Commands
{
    /// <summary>
    /// Command states.
    /// </summary>
    public enum CommandState
    {
        /// <summary>
        /// Command state cannot be identified.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Command is not started.
        /// </summary>
        NotStarted,
        /// <summary>
        /// Command is running.
        /// </summary>
        Running,
        /// <summary>
        /// Command has been completed successfully.
        /// </summary>
        Completed,
        /// <summary>
        /// Command completed, but some errors occured during operation.
        /// </summary>
        CompletedWithErrors,
        /// <summary>
        /// Command has failed.
        /// </summary>
        Failed,
        /// <summary>
        /// Command completed, but some of its child commands failed.
        /// </summary>
        Error,
    }

    /// <summary>
    /// Registry access levels.
    /// </summary>
    internal enum RegistryDatum
    {
        /// <summary>
        /// Initial value - registry data is not initialized.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Data will be extracted from HKEY_LOCAL_MACHINE, if possible.
        /// </summary>
        HKLM,
        /// <summary>
        /// Data will be extracted from HKEY_CURRENT_USER, if possible.
        /// </summary>
        HKCU,
        /// <summary>
        /// Data will be extracted from HKEY_USERS, if possible.
        /// </summary>
        HKU,
        /// <summary>
        /// Data will be extracted from HKEY_CLASSES_ROOT, if possible.
        /// </summary>
        HKCR,
        /// <summary>
        /// Data will be extracted from HKEY_CURRENT_CONFIG, if possible.
        /// </summary>
        HKCC,
        /// <summary>
        /// Data will be extracted from HKEY_PERFORMANCE_DATA, if possible.
        /// </summary>
        HKPD,
        /// <summary>
        /// User will impersonate and extract data from registry key we have identified with previous items.
        /// </summary>
        InvokerKey,
    }

    /// <summary>
    /// Base command parameters.
    /// </summary>
    public interface ICommandParameters
    {
        /// <summary>
        /// Returns whether the parameters can be used to run the command. The overload below also
        /// takes a site address, so checks that depend on the requesting site go there.
        /// </summary>
        bool AreValid();
        bool AreValid(string siteAddress);
    }

    /// <summary>
    /// Base command result.
    /// </summary>
    public interface ICommandResult
    {
        /// <summary>
        /// Error code. 0 means no error.
        /// </summary>
        int ErrorCode { get; set; }
        /// <summary>
        /// Some additional result message.
        /// </summary>
        string Message { get; set; }

        /// <summary>
        /// Convert command result to JSON string.
        /// </summary>
        string ToJsonString();
    }



    /// <summary>
    /// Command main interface.
    /// </summary>
    internal interface ICommand<out TParameters, out TResult>
        where TParameters : ICommandParameters
        where TResult : ICommandResult
    {
        /// <summary>
        /// Get current command state.
        /// </summary>
        CommandState State { get; }
        /// <summary>
        /// Command paramteres.
        /// </summary>
        TParameters Parameters { get; }
        /// <summary>
        /// Command result.
        /// </summary>
        TResult Result { get; }

        /// <summary>
        /// Returns a new instance of the command's result type. TResult is declared "out", so it
        /// may appear only in output positions. That is why Parameters and Result have no setters,
        /// and why no member can take a TResult argument.
        /// </summary>
        TResult CreateResult();

        /// <summary>
        /// Command monitor.
        /// </summary>
        IMonitor Monitor { get; }
        /// <summary>
        /// Read parameters to initialize command.
        /// </summary>
        void ReadParameters(string jsonString);
        /// <summary>
        /// Run the command.
        /// </summary>
        /// <param name="context">Command context.</param>
        void Run(CommandContext context);
    }

    /// <summary>
    /// This is a different type from the public IHttpResponse in the Shared namespace, which has an
    /// int StatusCode and no WriteTo. Code that imports both namespaces must qualify the name.
    /// </summary>
    internal interface IHttpResponse
    {
        string Body { get; set; }

        /// <summary>
        /// This is the enum form of the status, and StatusDescription carries the reason text
        /// separately.
        /// </summary>
        System.Net.HttpStatusCode StatusCode { get; set; }

        string StatusDescription { get; set; }

        void WriteTo(HttpResponse httpResponse, bool encryptResponseBody, string origin);
    }

    /// <summary>
    /// Logging sink with one format string per level, plus GeneralFormat.
    /// </summary>
    internal interface ILogOutput
    {
        string GeneralFormat { get; set; }
        string DebugFormat { get; set; }
        string ErrorFormat { get; set; }
        string InfoFormat { get; set; }
        string WarningFormat { get; set; }

        void Debug(string message);
        void Error(string message);
        void Info(string message);
        void Warning(string message);

        /// <summary>
        /// A call with only a message binds to the one-argument overload above, not to this one
        /// with an empty args array. Placeholders in message are filled only through these
        /// overloads.
        /// </summary>
        void Debug(string message, params object[] args);
        void Error(string message, params object[] args);
        void Info(string message, params object[] args);
        void Warning(string message, params object[] args);
    }

    /// <summary>
    /// Command log provider.
    /// </summary>
    public interface IMonitor
    {
        /// <summary>
        /// Trace source.
        /// </summary>
        System.Diagnostics.TraceSource Log { get; }

        /// <summary>
        /// Request Id.
        /// Can be NULL.
        /// </summary>
        string RequestId { get; set; }

        /// <summary>
        /// Debug log method.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="args">Additional params.</param>
        void Debug(string message, params object[] args);
        /// <summary>
        /// Error log method.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="args">Additional params.</param>
        void Error(string message, params object[] args);
        /// <summary>
        /// Info log method.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="args">Additional params.</param>
        void Info(string message, params object[] args);
        /// <summary>
        /// Warning log method.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="args">Additional params.</param>
        void Warning(string message, params object[] args);
    }
}
