using System;
using System.Collections.Generic;
using AppKit;

namespace BelvoVik.Tac.ClientServices.Mac.Core.Gui
{
	/// <summary>
	/// One row of the status table.
	/// </summary>
	public class SystemStatusLineEntry
	{
		public string Caption { get; set; }

		public string Value { get; set; }

		public string Details { get; set; }
	}

	/// <summary>
	/// Status table rows.
	/// </summary>
	public class SystemStatusTableData : NSTableViewDataSource
	{
		public readonly List<SystemStatusLineEntry> DataLines = new List<SystemStatusLineEntry>();

		public override nint GetRowCount(NSTableView tableView)
		{
			return DataLines.Count;
		}
	}

	/// <summary>
	/// Gives each status table cell its text, by the column identifiers Caption, Value and Details.
	/// </summary>
	public class SystemStatusTableDelegate : NSTableViewDelegate
	{
		private readonly SystemStatusTableData _data;

		public SystemStatusTableDelegate(SystemStatusTableData data)
		{
			_data = data;
		}

		public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			var line = _data.DataLines[(int)row];
			string text;
			switch (tableColumn.Identifier)
			{
				case "Caption":
					text = line.Caption;
					break;
				case "Value":
					text = line.Value;
					break;
				default:
					text = line.Details;
					break;
			}

			return new NSTextField() { StringValue = text ?? string.Empty };
		}
	}
}
