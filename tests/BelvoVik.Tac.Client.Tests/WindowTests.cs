using System;
using System.Linq;
using System.Text;
using System.Threading;
using AppKit;
using BelvoVik.Tac.ClientServices.Core.Validation;
using BelvoVik.Tac.ClientServices.Mac;
using BelvoVik.Tac.ClientServices.Mac.Core.Gui;
using CoreFoundation;
using Foundation;
using PortalStandIn;
using Xunit;

namespace BelvoVik.Tac.Client.Tests
{
	/// <summary>
	/// The status window, the URL handler and the portal approval window.
	/// </summary>
	[Collection("Message ports")]
	public class WindowTests : RunningServices
	{
		private static T[] Views<T>(NSWindow window)
		{
			return window.ContentView.Subviews.OfType<T>().ToArray();
		}

		[Fact]
		public void StatusWindowShowsTheAgentsRowsThenCountsDownAndCloses()
		{
			StartAgent();
			MainWindowController controller = null;
			var closed = new ManualResetEventSlim();
			TestEnvironment.OnMainThread(() =>
			{
				controller = new MainWindowController();
				controller.Window.WillClose += (sender, e) => closed.Set();
				controller.Window.MakeKeyAndOrderFront(null);
			});

			var close = Views<NSButton>(controller.Window).Single(b => b.Title.StartsWith("Close", StringComparison.Ordinal));
			TestEnvironment.WaitUntil(() => close.Title == "Close (4)", 15);
			Assert.Equal("Close (4)", close.Title);
			var rows = ((SystemStatusTableData)Views<NSTableView>(controller.Window).Single().DataSource).DataLines;
			Assert.Equal(new[] { "Status:", "Version:", "Daemon:" }, rows.Select(r => r.Caption));
			Assert.Equal(new[] { "Running", "1.0.0", "Not running" }, rows.Select(r => r.Value));

			Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));
		}

		[Fact]
		public void UrlHandlerForwardsTheUrlToTheAgentAndQuits()
		{
			StartAgent();
			var port = TestEnvironment.FreePort();
			using (TestEnvironment.Portal.ServeDiscoveryOverTls(port, TestEnvironment.Portal.DiscoveryXml(Guid.NewGuid().ToString())))
			{
				Assert.Equal(0, TestEnvironment.RunProgram("belvovik-tcs://approve?site=https://localhost:" + port));
			}

			Assert.Equal(SiteApproveState.ApprovedAlways, SiteDataManager.GetSiteEntryByAddress("https://localhost:" + port).ApproveState);
		}

		[Fact]
		public void ApprovalWindowShowsTheVerifiedPortalAndTrustSendsTheChoice()
		{
			var port = TestEnvironment.FreePort();
			var guid = Guid.NewGuid().ToString();
			var key = Guid.NewGuid().ToString("N");
			string received = null;
			var answered = new ManualResetEventSlim();
			TestEnvironment.RunOnOwnLoop(() =>
			{
				var listener = CFMessagePort.CreateLocalPort("com.belvovik.mactaccs.useragent.gui." + key, (type, data) =>
				{
					received = data.ToString();
					answered.Set();
					return null;
				}, CFAllocator.Default);
				CFRunLoop.Current.AddSource(listener.CreateRunLoopSource(), CFRunLoop.ModeCommon);
			});
			typeof(MainClass).GetField("_startArgs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
				.SetValue(null, new[] { "3", "-site:http://127.0.0.1:" + port, "-key:" + key });

			using (Portal.ServeDiscovery(port, TestEnvironment.Portal.DiscoveryXml(guid)))
			{
				PortalApproveWindowController controller = null;
				TestEnvironment.OnMainThread(() =>
				{
					controller = new PortalApproveWindowController();
					controller.Window.MakeKeyAndOrderFront(null);
				});

				var trust = Views<NSButton>(controller.Window).Single(b => b.Title == "Trust");
				TestEnvironment.WaitUntil(() => trust.Enabled, 20);
				var texts = Views<NSTextField>(controller.Window).Select(t => t.StringValue).ToArray();
				Assert.Contains("N/A (Non Secure Connection)", texts);
				Assert.Contains(Portal.Owner + " (Verified)", texts);

				TestEnvironment.OnMainThread(() => trust.PerformClick(null));
			}

			Assert.True(answered.Wait(TimeSpan.FromSeconds(10)));
			Assert.Contains("\"trustAlways\":true", received);
			Assert.Contains("\"siteId\": \"" + guid + "\"", received);
		}
	}
}
