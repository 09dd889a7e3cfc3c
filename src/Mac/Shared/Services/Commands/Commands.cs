/*
 * Shared command contracts: IServiceCommand exposes a name, and the enums list user-agent and
 * daemon command kinds, each defaulting to None.
 */
namespace BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands
{
    public interface IServiceCommand
    {
        string Name { get; }
    }

    public enum UserAgentCommandTypes
    {
        None,
        StopAgent,
        StatusInfo,
        ProcessCommandUrl
    }

    public enum DaemonCommandTypes
    {
        None,
        Stop,
        StatusInfo,
        ListProcess,
        Uninstall,
    }
}
