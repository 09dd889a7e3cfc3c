using System.Collections.Generic;
using System.Collections.Specialized;

namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// Host-side services given to a core in IClientServicesCore.Initialize.
    /// </summary>
    public interface ICoreHostManager : ICustomInvoke
    {
        string GetSystemId();
        string GetClientCertificatePath();

        /// <summary>
        /// The returned id is the key for HttpTunnelClose, HttpTunnelGetTunnelStatus and
        /// HttpTunnelDoesTunnelHasSession. HttpTunnelGetActive lists the ids of open tunnels.
        /// </summary>
        System.Guid HttpTunnelStart(bool clearPwdCacheOnExit, string url, string token, List<string> addressList, bool enablePacketFilter, bool initializeNetwork, Dictionary<string, object> extraParams);
        void HttpTunnelCloseAll();
        void HttpTunnelClose(System.Guid tunnelId);
        List<System.Guid> HttpTunnelGetActive();
        string HttpTunnelGetTunnelStatus(System.Guid tunnelId);
        bool HttpTunnelDoesTunnelHasSession(System.Guid tunnelId);
    }

    public interface ICustomInvoke
    {
        /// <summary>
        /// Calls by name, outside the typed members. The meaning of parameters and the result type
        /// depend on invocationName.
        /// </summary>
        object CustomInvoke(string invocationName, object[] parameters);
    }

    /// <summary>
    /// Client services core provider.
    /// </summary>
    public interface IClientServicesCore : ICustomInvoke
    {
        /// <summary>
        /// Gets a value indicating whether this instance is busy.
        /// </summary>
        /// <value><c>true</c> if this instance is busy; otherwise, <c>false</c>.</value>
        bool IsBusy { get; }
        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        System.Version Version { get; }
        /// <summary>
        /// Gets the version id.
        /// </summary>
        /// <value>The version id.</value>
        string VersionId { get; }

        /// <summary>
        /// Gets the properties.
        /// </summary>
        /// <returns>NameValueCollection.</returns>
        NameValueCollection GetProperties();
        /// <summary>
        /// Called when loaded.
        /// </summary>
        /// <param name="mgr">HTTPS bridge manager.</param>
        void Initialize(ICoreHostManager mgr);
        /// <summary>
        /// Should verify proper working state.
        /// </summary>
        /// <returns><c>true</c> if this instance is ok; otherwise, <c>false</c>.</returns>
        bool Ping();
        /// <summary>
        /// Called when started.
        /// </summary>
        void Start();
        /// <summary>
        /// Called when unloaded.
        /// </summary>
        void Stop();
        /// <summary>
        /// Notifies core that new core is available.
        /// </summary>
        /// <param name="core">Core.</param>
        void OnNewCoreAvailable(IClientServicesCore core);
        /// <summary>
        /// Notifies core that some core is removed from manager.
        /// </summary>
        /// <param name="core">Core.</param>
        void OnCoreRemoved(IClientServicesCore core);

        /// <summary>
        /// Sends command to client services.
        /// </summary>
        /// <param name="commandId">Command identifier.</param>
        /// <param name="parameters">Command parameters array.</param>
        /// <returns>Command result type is dependent of each command. Look for each command for details.</returns>
        /// <exception cref="System.NullReferenceException">parameters</exception>
        /// <exception cref="System.InvalidOperationException">Command \"" + commandId + "\" doesn't exist.</exception>
        object ProcessHostingCommand(int commandId, object[] parameters);

        /// <summary>
        /// Process http(s) request from external client.
        /// </summary>
        /// <param name="httpRequest">HTTP request.</param>
        /// <returns>HTTP response.</returns>
        /// <exception cref="System.ArgumentNullException">httpRequest</exception>
        /// <exception cref="System.InvalidOperationException">Service is busy. Try again later.</exception>
        IHttpResponse ProcessHttpRequest(IHttpRequest httpRequest);
    }
}
