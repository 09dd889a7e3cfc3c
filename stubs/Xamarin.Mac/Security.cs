// Stand-in for macOS's Security framework authorization services. There is no administrator
// prompt here: ExecuteWithPrivileges starts the tool as the current user.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Security
{
	[Flags]
	public enum AuthorizationFlags
	{
		Defaults = 0,
	}

	public class Authorization : IDisposable
	{
		public static Authorization Create(AuthorizationFlags flags)
		{
			return new Authorization();
		}

		/// <summary>
		/// Starts the tool and returns 0 without waiting for it. When the tool is the Mono runtime
		/// of this process, the entry assembly goes first, so the program relaunches itself.
		/// </summary>
		public int ExecuteWithPrivileges(string pathToTool, AuthorizationFlags flags, string[] args)
		{
			if (Type.GetType("Mono.Runtime") != null && pathToTool == Process.GetCurrentProcess().MainModule.FileName)
			{
				args = new[] { Assembly.GetEntryAssembly().Location }.Concat(args).ToArray();
			}

			var startInfo = new ProcessStartInfo(pathToTool, Foundation.NSTask.JoinArguments(args))
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
			};
			Process.Start(startInfo).StandardInput.Close();
			return 0;
		}

		public void Dispose()
		{
		}
	}
}
