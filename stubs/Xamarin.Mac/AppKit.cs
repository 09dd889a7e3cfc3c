// Stand-in for Xamarin.Mac's AppKit namespace (macOS's windows and controls) as a plain text
// renderer: a shown window prints itself to standard output whenever it changes, and a line on
// standard input with a button's title or outlet name presses it; "close" closes the key window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CoreFoundation;
using Foundation;

namespace AppKit
{
	public class NSApplicationDelegate : NSObject
	{
		public virtual void WillFinishLaunching(NSNotification notification)
		{
		}

		public virtual void DidFinishLaunching(NSNotification notification)
		{
		}

		public virtual void WillTerminate(NSNotification notification)
		{
		}
	}

	public class NSApplication : NSObject
	{
		private static bool _isMainRunning;

		public static readonly NSApplication SharedApplication = new NSApplication();

		internal NSApplicationDelegate Delegate { get; set; }

		internal NSWindow KeyWindow { get; set; }

		/// <summary>
		/// Makes the calling thread the main thread.
		/// </summary>
		public static void Init()
		{
			CFRunLoop.AttachMain();
		}

		/// <summary>
		/// Loads the main nib with the application's delegate, runs WillFinishLaunching, delivers a
		/// URL given in the arguments as the GetURL Apple event, runs DidFinishLaunching, then the
		/// main loop.
		/// </summary>
		public static void Main(string[] args)
		{
			_isMainRunning = true;
			Nib.Load(NSBundle.MainBundle.InfoDictionary["NSMainNibFile"]?.ToString() ?? "MainMenu", SharedApplication);
			CFRunLoop.Main.Post(() =>
			{
				var app = SharedApplication;
				app.Delegate?.WillFinishLaunching(new NSNotification());
				var url = args?.FirstOrDefault(a => a.Contains("://"));
				if (url != null)
				{
					var appleEvent = new NSAppleEventDescriptor(null);
					appleEvent.SetParamDescriptor(new NSAppleEventDescriptor(url), 0x2D2D2D2D);
					NSAppleEventManager.SharedAppleEventManager.Dispatch(AEEventClass.Internet, AEEventID.GetUrl, appleEvent);
				}

				app.Delegate?.DidFinishLaunching(new NSNotification());
				Input.Start();
			});
			CFRunLoop.Main.Run();
		}

		/// <summary>
		/// Does nothing here, unlike AppKit, where this makes the application active and brings its
		/// windows forward even while another application is active.
		/// </summary>
		public void ActivateIgnoringOtherApps(bool flag)
		{
		}

		/// <summary>
		/// Runs the delegate's WillTerminate; the process then exits when NSApplication.Main runs it.
		/// </summary>
		public void Terminate(NSObject sender)
		{
			// Unlike AppKit, which first asks the delegate's ApplicationShouldTerminate and may
			// cancel, this stub calls WillTerminate directly, with no notification center
			// involved.
			Delegate?.WillTerminate(new NSNotification());
			if (_isMainRunning)
			{
				Console.Out.Flush();
				Environment.Exit(0);
			}
		}
	}

	/// <summary>
	/// Standard input, read on one thread: lines go to a running alert, or else press a button of
	/// the key window on the main loop.
	/// </summary>
	internal static class Input
	{
		private static readonly object SyncRoot = new object();
		private static Thread _reader;
		private static bool _ended;
		private static System.Collections.Concurrent.BlockingCollection<string> _modal;

		internal static void Start()
		{
			lock (SyncRoot)
			{
				if (_reader != null)
				{
					return;
				}

				_reader = new Thread(Read) { IsBackground = true, Name = "stdin" };
				_reader.Start();
			}
		}

		private static void Read()
		{
			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				lock (SyncRoot)
				{
					if (_modal != null)
					{
						_modal.Add(line);
						continue;
					}
				}

				var text = line.Trim();
				CFRunLoop.Main.Post(() => NSApplication.SharedApplication.KeyWindow?.Press(text));
			}

			lock (SyncRoot)
			{
				_ended = true;
				_modal?.CompleteAdding();
			}
		}

		/// <summary>
		/// The next line for a modal alert; null at the end of input.
		/// </summary>
		internal static string ReadModalLine()
		{
			var modal = new System.Collections.Concurrent.BlockingCollection<string>();
			lock (SyncRoot)
			{
				if (_ended)
				{
					return null;
				}

				_modal = modal;
			}

			Start();
			try
			{
				string line;
				return modal.TryTake(out line, Timeout.Infinite) ? line : null;
			}
			catch (InvalidOperationException)
			{
				return null;
			}
			finally
			{
				lock (SyncRoot)
				{
					_modal = null;
				}
			}
		}
	}

	public class NSView : NSObject
	{
		private bool _hidden;

		internal NSWindow Window { get; set; }

		internal string OutletName { get; set; }

		public bool Hidden
		{
			get { return _hidden; }
			set { _hidden = value; Changed(); }
		}

		public NSView[] Subviews { get; internal set; } = new NSView[0];

		protected void Changed()
		{
			Window?.Invalidate();
		}

		internal virtual string Render()
		{
			return string.Empty;
		}
	}

	public class NSControl : NSView
	{
		private string _stringValue = string.Empty;
		private bool _enabled = true;

		public event EventHandler Activated;

		public string StringValue
		{
			get { return _stringValue; }
			set { _stringValue = value; Changed(); }
		}

		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; Changed(); }
		}

		public void PerformClick(NSObject sender)
		{
			if (Enabled)
			{
				Activated?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public class NSTextField : NSControl
	{
		internal override string Render()
		{
			return StringValue.Replace("\r\n", "\n").Replace("\n", "\n  ");
		}
	}

	public class NSButton : NSControl
	{
		private string _title = string.Empty;

		public string Title
		{
			get { return _title; }
			set { _title = value; Changed(); }
		}

		internal override string Render()
		{
			return "[" + Title + "]" + (Enabled ? string.Empty : " (disabled)");
		}
	}

	public class NSTableColumn : NSObject
	{
		public string Identifier { get; internal set; }

		internal string Title { get; set; }
	}

	public class NSTableViewDataSource : NSObject
	{
		public virtual nint GetRowCount(NSTableView tableView)
		{
			return 0;
		}
	}

	public class NSTableViewDelegate : NSObject
	{
		public virtual NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			return null;
		}
	}

	public class NSTableView : NSControl
	{
		private NSTableViewDataSource _dataSource;
		private NSTableViewDelegate _delegate;

		internal List<NSTableColumn> Columns { get; } = new List<NSTableColumn>();

		public NSTableViewDataSource DataSource
		{
			get { return _dataSource; }
			set { _dataSource = value; Changed(); }
		}

		public NSTableViewDelegate Delegate
		{
			get { return _delegate; }
			set { _delegate = value; Changed(); }
		}

		internal override string Render()
		{
			var text = new StringBuilder(string.Join(" | ", Columns.Select(c => c.Title)));
			var rows = DataSource == null || Delegate == null ? 0 : (long)DataSource.GetRowCount(this);
			for (long row = 0; row < rows; row++)
			{
				text.Append("\n  ").Append(string.Join(" | ",
					Columns.Select(c => ((Delegate.GetViewForItem(this, c, row) as NSControl)?.StringValue ?? string.Empty).Replace("\n", " "))));
			}

			return text.ToString();
		}
	}

	public enum NSWindowCollectionBehavior
	{
		CanJoinAllSpaces = 1,
	}

	public class NSWindow : NSObject
	{
		private int _renderPending;
		private string _lastRendered;

		public NSWindow(IntPtr handle) : base(handle)
		{
		}

		public NSWindow(NSCoder coder) : base(coder)
		{
		}

		public event EventHandler WillClose;

		/// <summary>
		/// Only stored in this stub; in AppKit, CanJoinAllSpaces makes the window appear on every
		/// Space.
		/// </summary>
		public NSWindowCollectionBehavior CollectionBehavior { get; set; }

		internal string Title { get; set; }

		public NSView ContentView { get; internal set; }

		internal bool IsVisible { get; private set; }

		public void MakeKeyAndOrderFront(NSObject sender)
		{
			IsVisible = true;
			NSApplication.SharedApplication.KeyWindow = this;
			Invalidate();
		}

		public virtual void PerformClose(NSObject sender)
		{
			// Closes at once, unlike AppKit, which first asks the window delegate's
			// WindowShouldClose and beeps without closing when the window has no close button.
			Close();
		}

		public void Close()
		{
			if (!IsVisible)
			{
				return;
			}

			IsVisible = false;
			if (NSApplication.SharedApplication.KeyWindow == this)
			{
				NSApplication.SharedApplication.KeyWindow = null;
			}

			WillClose?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Prints the window on the main loop, once per change.
		/// </summary>
		internal void Invalidate()
		{
			if (IsVisible && CFRunLoop.Main.IsRunning && Interlocked.Exchange(ref _renderPending, 1) == 0)
			{
				CFRunLoop.Main.Post(() =>
				{
					_renderPending = 0;
					var text = Render();
					if (IsVisible && text != _lastRendered)
					{
						_lastRendered = text;
						Console.WriteLine(text);
					}
				});
			}
		}

		private string Render()
		{
			var text = new StringBuilder("== " + Title + " ==\n");
			foreach (var view in ContentView.Subviews.Where(v => !v.Hidden))
			{
				text.Append("  ").Append(view.Render()).Append('\n');
			}

			return text.ToString();
		}

		internal void Press(string name)
		{
			if (name == "close")
			{
				PerformClose(null);
				return;
			}

			var button = ContentView.Subviews.OfType<NSButton>().FirstOrDefault(b =>
				b.Title == name || b.OutletName == name || b.Title.StartsWith(name + " (", StringComparison.Ordinal));
			if (button == null)
			{
				Console.WriteLine("No button \"" + name + "\".");
				return;
			}

			button.PerformClick(null);
		}
	}

	public class NSWindowController : NSObject
	{
		private readonly string _windowNibName;
		private NSWindow _window;

		public NSWindowController(IntPtr handle) : base(handle)
		{
		}

		public NSWindowController(NSCoder coder) : base(coder)
		{
		}

		public NSWindowController(string windowNibName)
		{
			_windowNibName = windowNibName;
		}

		/// <summary>
		/// Loads the window nib on first use, then runs WindowDidLoad.
		/// </summary>
		public NSWindow Window
		{
			get
			{
				if (_window == null && _windowNibName != null)
				{
					Nib.Load(_windowNibName, this);
					WindowDidLoad();
				}

				return _window;
			}
			internal set
			{
				_window = value;
			}
		}

		public virtual void WindowDidLoad()
		{
		}

		public virtual void Close()
		{
			Window?.Close();
		}
	}

	public enum NSAlertStyle
	{
		Warning = 0,
		Informational = 1,
	}

	public class NSAlert : NSObject
	{
		private readonly List<string> _buttons = new List<string>();

		public NSAlertStyle AlertStyle { get; set; }

		public string MessageText { get; set; }

		public string InformativeText { get; set; }

		public NSButton AddButton(string title)
		{
			_buttons.Add(title);
			// The returned button is not the one the alert shows, so changes to it, such as a new
			// Title, never reach RunModal; in AppKit the returned button is the alert's own.
			return new NSButton { Title = title };
		}

		/// <summary>
		/// Prints the alert and reads the chosen button's number or title; the first button is
		/// 1000, and the end of input chooses it.
		/// </summary>
		public nint RunModal()
		{
			var buttons = _buttons.Count == 0 ? new List<string> { "OK" } : _buttons;
			var text = new StringBuilder("== " + MessageText + " ==\n  " + InformativeText + "\n");
			for (int i = 0; i < buttons.Count; i++)
			{
				text.Append("  ").Append(i + 1).Append(") ").Append(buttons[i]).Append('\n');
			}

			Console.Write(text);
			while (true)
			{
				var line = Input.ReadModalLine();
				if (line == null)
				{
					return 1000;
				}

				line = line.Trim();
				int number;
				var index = int.TryParse(line, out number) ? number - 1 : buttons.IndexOf(line);
				if (index >= 0 && index < buttons.Count)
				{
					return 1000 + index;
				}
			}
		}
	}

	/// <summary>
	/// Loads Resources/NAME.xib: creates its window and views, sets the owner's outlets and
	/// calls AwakeFromNib.
	/// </summary>
	internal static class Nib
	{
		internal static void Load(string nibName, NSObject owner)
		{
			var doc = new System.Xml.XmlDocument();
			doc.XmlResolver = null;
			doc.Load(Path.Combine(NSBundle.MainBundle.ResourcePath, nibName + ".xib"));

			var objects = new Dictionary<string, NSObject>();
			var awake = new List<NSObject>();
			foreach (System.Xml.XmlElement element in doc.SelectNodes("/document/objects/*[@id!='-2']"))
			{
				var created = Create(element, objects);
				awake.Add(created);
				if (created is NSWindow)
				{
					var window = (NSWindow)created;
					var views = element.SelectNodes("view/subviews/*").Cast<System.Xml.XmlElement>().Select(e => (NSView)Create(e, objects)).ToArray();
					foreach (var view in views)
					{
						view.Window = window;
					}

					window.ContentView = new NSView { Subviews = views };
					awake.AddRange(views);
				}
			}

			foreach (System.Xml.XmlElement outlet in doc.SelectNodes("/document/objects/*[@id='-2']/connections/outlet"))
			{
				var target = objects[outlet.GetAttribute("destination")];
				var property = outlet.GetAttribute("property");
				if (target is NSView)
				{
					((NSView)target).OutletName = property;
				}

				if (property == "delegate" && owner is NSApplication)
				{
					((NSApplication)owner).Delegate = (NSApplicationDelegate)target;
				}
				else if (property == "window" && owner is NSWindowController)
				{
					((NSWindowController)owner).Window = (NSWindow)target;
				}
				else
				{
					owner.GetType().GetProperty(property, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
						.SetValue(owner, target);
				}
			}

			foreach (var created in awake)
			{
				created.AwakeFromNib();
			}

			owner.AwakeFromNib();
		}

		private static NSObject Create(System.Xml.XmlElement element, Dictionary<string, NSObject> objects)
		{
			NSObject created;
			switch (element.Name)
			{
				case "window":
					created = (NSObject)Activator.CreateInstance(FindClass(element.GetAttribute("customClass")), IntPtr.Zero);
					((NSWindow)created).Title = element.GetAttribute("title");
					break;
				case "textField":
					created = new NSTextField { StringValue = element.GetAttribute("title") };
					break;
				case "button":
					created = new NSButton { Title = element.GetAttribute("title") };
					break;
				case "tableView":
					var table = new NSTableView();
					foreach (System.Xml.XmlElement column in element.SelectNodes("tableColumns/tableColumn"))
					{
						table.Columns.Add(new NSTableColumn { Identifier = column.GetAttribute("identifier"), Title = column.GetAttribute("title") });
					}

					created = table;
					break;
				default:
					created = (NSObject)Activator.CreateInstance(FindClass(element.GetAttribute("customClass")));
					break;
			}

			objects[element.GetAttribute("id")] = created;
			return created;
		}

		/// <summary>
		/// The class registered under the name, in the loaded assemblies.
		/// </summary>
		private static Type FindClass(string name)
		{
			return AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes).First(t =>
				t.GetCustomAttributes(typeof(RegisterAttribute), false).Cast<RegisterAttribute>().Any(r => r.Name == name));
		}

		private static IEnumerable<Type> LoadableTypes(System.Reflection.Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (System.Reflection.ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null);
			}
		}
	}
}
