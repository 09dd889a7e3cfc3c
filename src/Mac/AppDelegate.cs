/*
 * Starts the app in one of two modes chosen by MainClass.ExecutionTypeValue: in PortalApprove mode
 * it only shows the approval window, otherwise it shows the main status window and also accepts
 * GetURL Apple Events. Each received URL is sent to the agent as a ProcessCommandUrlCommand with
 * the current user id. Success quits the app, while an error that persists is shown in a warning
 * alert.
 */
using System;
using AppKit;
using Foundation;
using System.Threading;
using ObjCRuntime;
using BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands.UserAgent;
using BelvoVik.Tac.ClientServices.Mac.Core;
using BelvoVik.Tac.ClientServices.Mac.Core.Gui;

namespace BelvoVik.Tac.ClientServices.Mac
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		/// <summary>
		/// Keeps the created window controller referenced while the app runs; DidFinishLaunching
		/// sets only one of these two, depending on the mode.
		/// </summary>
		MainWindowController mainWindowController;
		PortalApproveWindowController portalApproveController;

		public AppDelegate ()
		{
		}

		public override void WillFinishLaunching(NSNotification notification)
		{
			// Registering before launch finishes lets a URL that opened the app reach
			// HandleGetURLEvent; in PortalApprove mode URL events are left unhandled.
			if (MainClass.ExecutionTypeValue != MainClass.ExecutionType.PortalApprove)
			{
				NSAppleEventManager.SharedAppleEventManager.SetEventHandler(this, new Selector("handleGetURLEvent:withReplyEvent:"), AEEventClass.Internet, AEEventID.GetUrl);
			}
		}

		public override void DidFinishLaunching(NSNotification notification)
		{
			NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);

			if (MainClass.ExecutionTypeValue == MainClass.ExecutionType.PortalApprove)
			{
				portalApproveController = new PortalApproveWindowController();
				// CanJoinAllSpaces shows the window on every desktop space; the early return keeps
				// the main window from also being created.
				portalApproveController.Window.CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces;
				portalApproveController.Window.MakeKeyAndOrderFront(this);
				return;
			}

			mainWindowController = new MainWindowController();
			mainWindowController.Window.CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces;
			mainWindowController.Window.MakeKeyAndOrderFront(this);
		}

		public override void WillTerminate(NSNotification notification)
		{
		}

		[Export("handleGetURLEvent:withReplyEvent:")]
		void HandleGetURLEvent(NSAppleEventDescriptor descriptor, NSAppleEventDescriptor replyEvent)
		{
			var keyDescription = "----";
			// Packs the four characters into one big-endian 32-bit code, first character in the
			// top byte, which is the keyword the URL parameter is read under.
			var keyInt = (uint)(keyDescription[0] << 24 | keyDescription[1] << 16 | keyDescription[2] << 8 | keyDescription[3]);
			var url = descriptor.ParamDescriptorForKeyword(keyInt).StringValue;

			Tracer.WriteLineWithCallerInfo("url: \"" + url + "\".", System.Diagnostics.TraceLevel.Verbose);

			string errorMessage = null;

			try
			{
				// One retry after one second if the agent reports an error; on success the app
				// quits at once with no UI, otherwise the error is shown below.
				AgentCommunicator.ExecuteCommand(new ProcessCommandUrlCommand() { Url = url, Uid = Installer.GetCurrentUserId() }, 3, out errorMessage);

				if (!String.IsNullOrEmpty(errorMessage))
				{
					Thread.Sleep(1000);
					AgentCommunicator.ExecuteCommand(new ProcessCommandUrlCommand() { Url = url, Uid = Installer.GetCurrentUserId() }, 3, out errorMessage);
				}

				if (String.IsNullOrEmpty(errorMessage))
				{
					NSApplication.SharedApplication.Terminate(this);
					return;
				}
			}
			catch(Exception ex)
			{
				Tracer.DumpExceptionWithCallerInfo("Error during URL command send load.", ex);
				errorMessage = "Error processing URL callback: " + ex.Message;
			}

			// Reached when the agent still reports an error after the retry, or an exception was
			// thrown.
			if (!String.IsNullOrEmpty(errorMessage))
			{
				var messageBox = new NSAlert()
				{
					AlertStyle = NSAlertStyle.Warning,
					InformativeText = errorMessage,
					MessageText = "Integration Error"
				};
				
				messageBox.RunModal();
			}
		}
	}
}
