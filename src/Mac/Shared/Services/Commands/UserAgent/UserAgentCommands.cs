/*
 * Command objects for the user agent, each with a fixed Name; ProcessCommandUrlCommand also
 * carries a Url and a Uid, and StopUserAgentCommand a Stop flag.
 */
namespace BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands.UserAgent
{
	public class StopUserAgentCommand : IServiceCommand
	{
		public bool Stop { get; set; }

		public string Name
		{
			get { return "StopUserAgentCommand"; }
		}
	}

	public class StatusInfoCommand : IServiceCommand
	{
		public string Name {
			get {
				return "StatusInfo";
			}
		}
	}
	
	public class ProcessCommandUrlCommand : IServiceCommand
	{
		public string Name {
			get {
				return "ProcessCommandUrl";
			}
		}
		
		public string Url { get; set; }
		
		public int Uid { get; set; }
	}
}
