/*
 * Shows a table of status values fetched from the agent and, after a successful first load, closes
 * itself after a five-second countdown unless the user refreshes. RefreshData blocks overlapping
 * loads, LoadData polls the agent on a thread-pool thread and hands the result to the main thread,
 * and CloseTimerCallback drives the countdown one tick per second. Closing the window sets
 * CommonProperties.ShouldClose, which the background loops check so they stop early, and then
 * terminates the app.
 */
using System;
using AppKit;
using Foundation;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.IO;
using ObjCRuntime;
using BelvoVik.Tac.ClientServices.Mac.Core;
using BelvoVik.Tac.ClientServices.Mac.Core.Gui;
using BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands.UserAgent;

namespace BelvoVik.Tac.ClientServices.Mac
{
	public partial class MainWindowController : NSWindowController
	{
		/// <summary>
		/// Countdown length in one-second ticks; the close button title shows AutoCloseTimeout
		/// minus the ticks already passed.
		/// </summary>
		private const int AutoCloseTimeout = 5;

		private Timer _closeTimer;
		private bool _closed;
		private int _closeTimerTicks;
		private bool _isDataLoad;
		/// <summary>
		/// True until the user presses Refresh; only a load started while this is true starts the
		/// auto-close countdown.
		/// </summary>
		private bool _defaultDataLoad = true;

		public MainWindowController(IntPtr handle) : base(handle)
		{

		}

		[Export("initWithCoder:")]
		public MainWindowController(NSCoder coder) : base(coder)
		{
		}

		public MainWindowController() : base("MainWindow")
		{
		}

		private void BtnClose_Activated(object sender, EventArgs e)
		{
			Close();
		}

		private void BtnRefresh_Activated(object sender, EventArgs e)
		{
			// Clearing this flag stops a tick that is already running from rescheduling the timer,
			// and the title loses its countdown number.
			_defaultDataLoad = false;
			btnClose.Title = "Close";
			_closeTimer.Change(Timeout.Infinite, Timeout.Infinite);
			RefreshData();
		}

		private void RefreshData()
		{
			// The lock makes the check and set of _isDataLoad one step, so a refresh requested
			// during a load returns at once.
			lock (this)
			{
				if (_isDataLoad)
					return;

				_isDataLoad = true;
			}

			lblStatus.StringValue = "Initializing...";
			btnClose.Enabled = false;
			btnRefresh.Enabled = false;

			// An empty table is shown while loading, and both buttons stay disabled until LoadData
			// finishes on the main thread.
			var data = new SystemStatusTableData();
			tblMain.DataSource = data;
			tblMain.Delegate = new SystemStatusTableDelegate(data);

			LoadData();
		}

		public override void WindowDidLoad()
		{
			base.WindowDidLoad();

			Window.WillClose += (sender, e) => {
				_closed = true;
				// Set before the pause and exit so LoadData stops at its next check instead of
				// updating a closing window.
				CommonProperties.ShouldClose = true;
				Thread.Sleep(500);
				NSApplication.SharedApplication.Terminate(this);
			};

			// Created stopped; it is started only after a successful default load.
			_closeTimer = new Timer(CloseTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
			btnClose.Activated += BtnClose_Activated;
			btnRefresh.Activated += BtnRefresh_Activated;
			RefreshData();
		}
		
		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
		}
		
		//strongly typed window accessor
		public new MainWindow Window
		{
			get
			{
				return (MainWindow)base.Window;
			}
		}

		private void LoadData()
		{
			ThreadPool.QueueUserWorkItem((x) => {
				var data = new SystemStatusTableData();
				// Starts with a single "Status: ERROR" row, so if every attempt fails the table
				// shows that row with the last error as its details.
				data.DataLines.Add(new SystemStatusLineEntry(){ Caption = "Status:", Value = "ERROR" });
				var validDataLoad = false;

				// Up to 10 attempts; a valid reply ends the loop early.
				for (var r = 0; r < 10; r++)
				{
					if (CommonProperties.ShouldClose)
						return;

					try
					{
						var reply = AgentCommunicator.ExecuteCommand(new StatusInfoCommand(), 2, out string errorMessage);

			            if (reply != null && reply.Length != 0)
			            {
							// The reply is JSON for a flat string-to-string object; each key
							// becomes a row caption and each value its value, replacing the
							// placeholder row.
							var serializer = new DataContractJsonSerializer(typeof(Dictionary<string, string>));

							using (var ms = new MemoryStream(reply))
							{
								var info = serializer.ReadObject(ms) as Dictionary<string, string>;
								data.DataLines.Clear();

								foreach (var pair in info)
								{
									data.DataLines.Add(new SystemStatusLineEntry()
									{
										Caption = pair.Key,
										Value = pair.Value
									});
								}

								validDataLoad = true;
							}
			            }

						// An agent error message is attached to the first row even when data was
						// parsed, so a reply with both shows both.
						if ((!string.IsNullOrEmpty(errorMessage)) && (data.DataLines.Count > 0))
							data.DataLines[0].Details = errorMessage;
					}
					catch (Exception ex)
					{
						Tracer.DumpExceptionWithCallerInfo("Error during data load.", ex);
						data.DataLines[0].Details = "Generic error: " + ex.Message;
					}

					if (CommonProperties.ShouldClose)
						return;

					if (validDataLoad)
						break;

					// Waits about one second between attempts in five 200 ms sleeps, so a close
					// request is seen within about 200 ms.
					for (var r2 = 0; r2 < 5; r2++)
					{
						Thread.Sleep(200);

						if (CommonProperties.ShouldClose)
							return;
					}
				}

				if (CommonProperties.ShouldClose)
					return;

				InvokeOnMainThread(new Action(() => {
					if (CommonProperties.ShouldClose)
						return;

					try
					{
						lblStatus.StringValue = "BelvoVik Total Access Control Gateway Client (" + NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"] + ") - ";
						btnClose.Enabled = true;
						btnRefresh.Enabled = true;

						if (validDataLoad)
							lblStatus.StringValue += "Ready";
						else
							lblStatus.StringValue += "Error";
						
						tblMain.DataSource = data;
						tblMain.Delegate = new SystemStatusTableDelegate(data);
				
						// Example: with no ticks yet the title reads "Close (5)" and the first
						// tick fires one second later.
						if (validDataLoad && _defaultDataLoad)
						{
							btnClose.Title = String.Format("Close ({0})", AutoCloseTimeout - _closeTimerTicks);
							_closeTimer.Change(1000, Timeout.Infinite);
						}

						lock (this)
						{
							// Clearing the flag only after the new data is shown is what lets
							// Refresh start another load.
							_isDataLoad = false;
						}
					}
					catch
					{
					}
				}));
			});
		}

		private void CloseTimerCallback(object state)
		{
			try
			{
				// Runs on a thread-pool thread; each tick reschedules itself only while the window
				// is open, no manual refresh has happened and fewer than AutoCloseTimeout ticks
				// have passed, so the fifth tick closes the window and stops the timer.
				_closeTimerTicks++;

				InvokeOnMainThread(new Action(() =>
				{
					btnClose.Title = String.Format("Close ({0})", AutoCloseTimeout - _closeTimerTicks);

					if (AutoCloseTimeout - _closeTimerTicks == 0)
						BtnClose_Activated(null, null);
				}));
			}
			catch (Exception ex)
			{
				Tracer.DumpExceptionWithCallerInfo("", ex);
			}
			finally
			{
				// Rescheduling happens in finally, so an error while posting the UI update does
				// not stop the countdown.
				if ((!_closed) && _defaultDataLoad && (_closeTimerTicks < AutoCloseTimeout))
				{
					try
					{
						_closeTimer.Change(1000, Timeout.Infinite);
					}
					catch
					{
					}
				}
			}
		}
	}
}
