/*
 * NSWindow subclass bound by name to the window in the XIB file; closing it terminates the whole
 * application, not just the window.
 */
using System;

using Foundation;
using AppKit;

namespace BelvoVik.Tac.ClientServices.Mac
{
    [Register("MainWindow")]
    public class MainWindow : NSWindow
    {
        #region Constructors
        // Called when created from unmanaged code
        public MainWindow(IntPtr handle) : base(handle)
        {
        }
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public MainWindow(NSCoder coder) : base(coder)
        {
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }

        public override void PerformClose(NSObject sender)
        {
            base.PerformClose(sender);
            // Terminate runs after the base close, so closing this window quits the app.
            NSApplication.SharedApplication.Terminate(sender);
        }
        #endregion
    }
}
