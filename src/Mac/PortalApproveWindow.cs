/*
 * Window for the portal approval mode whose close action also quits the app, so dismissing it ends
 * the process instead of leaving it running without a window.
 */
using System;
using AppKit;
using Foundation;
using ObjCRuntime;

namespace BelvoVik.Tac.ClientServices.Mac
{
	[Register ("PortalApproveWindow")]
	public class PortalApproveWindow : NSWindow
	{
		public PortalApproveWindow (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public PortalApproveWindow (NSCoder coder) : base (coder)
		{
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
		}

		public override void PerformClose (NSObject sender)
		{
			base.PerformClose (sender);
			NSApplication.SharedApplication.Terminate (sender);
		}
	}
}
