using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using BelvoVik.Tac.ClientServices.Core.Validation;
using BelvoVik.Tac.ClientServices.Mac.Core;
using BelvoVik.Tac.ClientServices.Mac.Core.SystemDaemon;
using BelvoVik.Tac.ClientServices.Mac.Core.UserAgent;
using BelvoVik.Tac.ClientServices.Mac.Shared.Services;
using CoreFoundation;
using PortalStandIn;
using Xunit;

namespace BelvoVik.Tac.Client.Tests
{
	/// <summary>
	/// The user agent and the system daemon through their message ports.
	/// </summary>
	[Collection("Message ports")]
	public class ServiceTests : RunningServices
	{
		private static Dictionary<string, string> StatusInfo(string portName)
		{
			CFMessagePortSendRequestStatus status;
			var reply = TestEnvironment.Request(portName, 2, "{}", out status);
			Assert.Equal(CFMessagePortSendRequestStatus.Success, status);
			using (var stream = new MemoryStream(reply))
			{
				return (Dictionary<string, string>)new DataContractJsonSerializer(typeof(Dictionary<string, string>)).ReadObject(stream);
			}
		}

		[Fact]
		public void AgentStatusInfoShowsTheDaemonOnlyWhenItAnswers()
		{
			StartAgent();

			var info = StatusInfo(ServiceConfiguration.UserAgentSystemServiceName);
			Assert.Equal("Running", info["Status:"]);
			Assert.Equal("1.0.0", info["Version:"]);
			Assert.Equal("Not running", info["Daemon:"]);

			StartDaemon();
			Assert.Equal("1.0.0", StatusInfo(ServiceConfiguration.UserAgentSystemServiceName)["Daemon:"]);
		}

		[Fact]
		public void AgentStoresAPortalFromACommandUrlOnlyWhenItsIdentityAndDiscoveryDataVerify()
		{
			StartAgent();
			var good = "https://localhost:" + TestEnvironment.FreePort();
			var bad = "https://localhost:" + TestEnvironment.FreePort();
			var plain = TestEnvironment.FreePort();
			var tampered = TestEnvironment.Portal.DiscoveryXml(Guid.NewGuid().ToString()).Replace(Portal.Owner, "Someone else");
			using (TestEnvironment.Portal.ServeDiscoveryOverTls(new Uri(good).Port, TestEnvironment.Portal.DiscoveryXml(Guid.NewGuid().ToString())))
			using (TestEnvironment.Portal.ServeDiscoveryOverTls(new Uri(bad).Port, tampered))
			using (Portal.ServeDiscovery(plain, TestEnvironment.Portal.DiscoveryXml(Guid.NewGuid().ToString())))
			{
				foreach (var site in new[] { good, bad, "http://127.0.0.1:" + plain })
				{
					CFMessagePortSendRequestStatus status;
					var reply = TestEnvironment.Request(ServiceConfiguration.UserAgentSystemServiceName, 3,
						"{\"Url\":\"belvovik-tcs://approve?site=" + site + "\",\"Uid\":0}", out status);
					Assert.Equal("OK", Encoding.UTF8.GetString(reply));
				}
			}

			Assert.Equal(SiteApproveState.ApprovedAlways, SiteDataManager.GetSiteEntryByAddress(good).ApproveState);
			Assert.Null(SiteDataManager.GetSiteEntryByAddress(bad));
			Assert.Null(SiteDataManager.GetSiteEntryByAddress("http://127.0.0.1:" + plain));
		}

		[Fact]
		public void DaemonAnswersStatusInfoAndListsProcessesOnlyForItsServiceKey()
		{
			StartDaemon();

			Assert.Equal("1.0.0", StatusInfo(ServiceConfiguration.DaemonSystemServiceName)["Version"]);

			CFMessagePortSendRequestStatus status;
			var key = File.ReadAllText(CommonProperties.ServiceKeyPath);
			var list = TestEnvironment.Request(ServiceConfiguration.DaemonSystemServiceName, 3, "{\"ServiceKey\":\"" + key + "\"}", out status);
			using (var stream = new MemoryStream(list))
			{
				var processes = (List<ProcessInfo>)new DataContractJsonSerializer(typeof(List<ProcessInfo>)).ReadObject(stream);
				Assert.Contains(processes, p => p.Pid == (uint)Process.GetCurrentProcess().Id);
			}

			Assert.Null(TestEnvironment.Request(ServiceConfiguration.DaemonSystemServiceName, 3, "{\"ServiceKey\":\"wrong\"}", out status));
			Assert.Equal(CFMessagePortSendRequestStatus.Success, status);
		}

		[Fact]
		public void DaemonStopsForTheInstallerOnlyWithItsServiceKey()
		{
			Directory.CreateDirectory(CommonProperties.UserAgentTargetFolder);
			using (var daemon = TestEnvironment.StartProgram("2"))
			{
				try
				{
					CFMessagePortSendRequestStatus status = CFMessagePortSendRequestStatus.IsInvalid;
					TestEnvironment.WaitUntil(() => TestEnvironment.Request(ServiceConfiguration.DaemonSystemServiceName, 2, "{}", out status) != null, 20);
					File.WriteAllText(CommonProperties.InstallerRunFlagFile, "1");

					TestEnvironment.Request(ServiceConfiguration.DaemonSystemServiceName, 1, "{\"Stop\":true}", out status);
					Assert.False(daemon.WaitForExit(2000));

					var key = File.ReadAllText(CommonProperties.ServiceKeyPath);
					TestEnvironment.Request(ServiceConfiguration.DaemonSystemServiceName, 1, "{\"Stop\":true,\"ServiceKey\":\"" + key + "\"}", out status);
					Assert.True(daemon.WaitForExit(10000));
				}
				finally
				{
					File.Delete(CommonProperties.InstallerRunFlagFile);
					if (!daemon.HasExited)
					{
						daemon.Kill();
					}
				}
			}
		}
	}
}
