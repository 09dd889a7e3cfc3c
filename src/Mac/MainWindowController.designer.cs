using AppKit;
using Foundation;

namespace BelvoVik.Tac.ClientServices.Mac
{
	[Register ("MainWindowController")]
	partial class MainWindowController
	{
		[Outlet]
		NSButton btnClose { get; set; }

		[Outlet]
		NSButton btnRefresh { get; set; }

		[Outlet]
		NSTextField lblStatus { get; set; }

		[Outlet]
		NSTableView tblMain { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (btnClose != null) {
				btnClose.Dispose ();
				btnClose = null;
			}

			if (btnRefresh != null) {
				btnRefresh.Dispose ();
				btnRefresh = null;
			}

			if (lblStatus != null) {
				lblStatus.Dispose ();
				lblStatus = null;
			}

			if (tblMain != null) {
				tblMain.Dispose ();
				tblMain = null;
			}
		}
	}
}
