using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core.Commands
{
    /// <summary>
    /// Represents the context of a command invocation.
    /// </summary>
    public class CommandContext
    {
        #region Public API
        public IHttpRequest Request { get; set; }

        public string CommandName { get; set; }

        public string ParametersJson { get; set; }

        public string RequestId { get; set; }

        // full site including the port
        public string SiteHost { get; set; }
        #endregion
    }
}
