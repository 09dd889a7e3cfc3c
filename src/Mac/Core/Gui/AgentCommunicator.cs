using System;
using System.Diagnostics;
using CoreFoundation;
using Foundation;
using BelvoVik.Tac.ClientServices.Mac.Shared.Services;
using BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands;

namespace BelvoVik.Tac.ClientServices.Mac.Core.Gui
{
	/// <summary>
	/// Sends commands to the user agent's message port.
	/// </summary>
	internal static class AgentCommunicator
	{
		/// <summary>
		/// Sends the command with the message id named by its Name and returns the reply bytes, or
		/// null with errorMessage saying why.
		/// </summary>
		public static byte[] ExecuteCommand(IServiceCommand command, int timeoutSeconds, out string errorMessage)
		{
			errorMessage = null;

			var msgId = (int)(UserAgentCommandTypes)Enum.Parse(typeof(UserAgentCommandTypes), command.Name);
			var remotePort = CFMessagePort.CreateRemotePort(CFAllocator.Default, ServiceConfiguration.UserAgentSystemServiceName);
			if (remotePort == null)
			{
				errorMessage = "User agent is not running (port \"" + ServiceConfiguration.UserAgentSystemServiceName + "\" is not open).";
				return null;
			}

			using (remotePort)
			using (var data = NSData.FromString(command.SerializeCommand()))
			{
				NSData reply;
				var status = remotePort.SendRequest(msgId, data, timeoutSeconds, timeoutSeconds, new NSString(string.Empty), out reply);
				Tracer.WriteLineWithCallerInfo("Command: " + command.Name + ". Status: " + status + ".", TraceLevel.Verbose);

				if (status != CFMessagePortSendRequestStatus.Success)
				{
					errorMessage = "User agent request failed: " + status + ".";
					return null;
				}

				return reply == null ? null : reply.ToArray();
			}
		}
	}
}
