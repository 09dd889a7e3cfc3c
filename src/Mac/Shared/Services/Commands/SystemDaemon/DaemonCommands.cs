/*
 * Command objects for the system daemon: each reports a fixed Name, and some carry a Stop flag or
 * a ServiceKey as settable data.
 */
namespace BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands.SystemDaemon
{
	public class StopDaemonCommand : IServiceCommand
	{
		public bool Stop { get; set; }

		public string Name
		{
			get { return "StopDaemonCommand"; }
		}

		public string ServiceKey { get; set; }
	}

	public class DaemonInfoCommand : IServiceCommand
	{
		public string Name {
			get {
				// The same string as StatusInfoCommand.Name among the user-agent commands.
				return "StatusInfo";
			}
		}
	}
	
	public class ListProcessCommand : IServiceCommand
	{
		public string Name {
			get {
				return "ListProcess";
			}
		}
		
		public string ServiceKey { get; set; }
	}
	
	public class UninstallCommand : IServiceCommand
	{
		public string Name {
			get {
				return "Uninstall";
			}
		}
	}
}
