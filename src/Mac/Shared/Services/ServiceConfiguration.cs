/*
 * Fixed service names for the macOS user agent and daemon; the GUI value is a dot-terminated
 * prefix rather than a full name.
 */
namespace BelvoVik.Tac.ClientServices.Mac.Shared.Services
{
    internal static class ServiceConfiguration
    {
        public const string UserAgentSystemServiceName = "com.belvovik.mactaccs.useragent.systemserver";
        public const string DaemonSystemServiceName = "com.belvovik.mactaccs.daemon.systemserver";
        public const string UserAgentGuiServicePrefix = "com.belvovik.mactaccs.useragent.gui.";
    }
}
