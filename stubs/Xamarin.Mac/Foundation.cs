// Stand-in for Xamarin.Mac's Foundation namespace (macOS's Foundation framework): the members the
// program calls, doing their work with .NET and Mono on this machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using CoreFoundation;
using ObjCRuntime;

namespace Foundation
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector)
		{
			Selector = selector;
		}

		public string Selector { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class OutletAttribute : Attribute
	{
	}

	public class NSObject : IDisposable
	{
		private GCHandle _handle;

		public NSObject()
		{
			_handle = GCHandle.Alloc(this, GCHandleType.Weak);
		}

		/// <summary>
		/// The handle is ignored here, so the object wraps nothing native, unlike Xamarin.Mac,
		/// where this constructor binds to the Objective-C object at that pointer.
		/// </summary>
		public NSObject(IntPtr handle) : this()
		{
		}

		/// <summary>
		/// The coder is ignored and nothing is decoded, unlike Xamarin.Mac, where this constructor
		/// initializes the object from the archived data.
		/// </summary>
		public NSObject(NSCoder coder) : this()
		{
		}

		/// <summary>
		/// A weak GCHandle to this managed object, which Runtime.GetNSObject turns back into the
		/// object; in Xamarin.Mac it is the pointer to the native Objective-C object.
		/// </summary>
		public IntPtr Handle
		{
			get { return GCHandle.ToIntPtr(_handle); }
		}

		public virtual void AwakeFromNib()
		{
		}

		/// <summary>
		/// Runs the action on the main run loop and waits for it.
		/// </summary>
		public void InvokeOnMainThread(Action action)
		{
			CFRunLoop.Main.Invoke(action);
		}

		public virtual NSObject ValueForKey(NSString key)
		{
			// Gives null for every key in this stub, unlike Xamarin.Mac, which does key-value
			// coding and raises an Objective-C exception for a key the object does not define.
			return null;
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Releases nothing in this stub, unlike Xamarin.Mac, where disposing releases the native
		/// object.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}
	}

	public class NSCoder : NSObject
	{
	}

	public class NSNotification : NSObject
	{
	}

	public class NSString : NSObject
	{
		private readonly string _value;

		public NSString(string value)
		{
			_value = value;
		}

		public static explicit operator NSString(string value)
		{
			return new NSString(value);
		}

		public static string FromHandle(IntPtr handle)
		{
			return Runtime.GetNSObject<NSObject>(handle)?.ToString();
		}

		public override string ToString()
		{
			return _value;
		}
	}

	public class NSData : NSObject
	{
		private readonly byte[] _bytes;

		private NSData(byte[] bytes)
		{
			_bytes = bytes;
		}

		public static NSData FromArray(byte[] bytes)
		{
			return new NSData((byte[])bytes.Clone());
		}

		public static NSData FromString(string value)
		{
			return new NSData(Encoding.UTF8.GetBytes(value));
		}

		public nuint Length
		{
			get { return (ulong)_bytes.Length; }
		}

		public byte[] ToArray()
		{
			return (byte[])_bytes.Clone();
		}

		/// <summary>
		/// The bytes as UTF-8 text.
		/// </summary>
		public override string ToString()
		{
			return Encoding.UTF8.GetString(_bytes);
		}
	}

	public class NSDictionary : NSObject
	{
		private readonly Dictionary<string, NSObject> _values;

		internal NSDictionary(Dictionary<string, NSObject> values)
		{
			_values = values;
		}

		public NSObject this[string key]
		{
			get
			{
				NSObject value;
				return _values.TryGetValue(key, out value) ? value : null;
			}
		}

		public override NSObject ValueForKey(NSString key)
		{
			return this[key.ToString()];
		}
	}

	public class NSBundle : NSObject
	{
		private static NSBundle _mainBundle;
		private NSDictionary _infoDictionary;

		/// <summary>
		/// The application bundle holding this assembly in Contents/MonoBundle; elsewhere, the
		/// folder of the program.
		/// </summary>
		public static NSBundle MainBundle
		{
			get
			{
				if (_mainBundle == null)
				{
					var folder = Path.GetDirectoryName(typeof(NSBundle).Assembly.Location);
					var bundle = new NSBundle();
					bundle.ContentsPath = Path.GetFileName(folder) == "MonoBundle" ? Path.GetDirectoryName(folder) : folder;
					bundle.ResourcePath = Path.GetFileName(folder) == "MonoBundle" ? Path.Combine(bundle.ContentsPath, "Resources") : folder;
					_mainBundle = bundle;
				}

				return _mainBundle;
			}
		}

		internal string ContentsPath { get; private set; }

		internal string ResourcePath { get; private set; }

		/// <summary>
		/// The string values of Info.plist's top dictionary.
		/// </summary>
		public NSDictionary InfoDictionary
		{
			get
			{
				if (_infoDictionary == null)
				{
					var values = new Dictionary<string, NSObject>();
					var plistPath = Path.Combine(ContentsPath, "Info.plist");
					if (File.Exists(plistPath))
					{
						var doc = new XmlDocument();
						doc.XmlResolver = null;
						// Only an XML property list loads here; a binary Info.plist makes
						// XmlDocument.Load throw, whereas NSBundle reads both forms.
						doc.Load(plistPath);
						foreach (XmlNode key in doc.SelectNodes("/plist/dict/key"))
						{
							var value = key.NextSibling as XmlElement;
							// Keys whose value is not a string are left out, unlike NSBundle,
							// whose info dictionary also holds numbers, booleans, arrays and
							// dictionaries.
							if (value != null && value.Name == "string")
							{
								values[key.InnerText] = new NSString(value.InnerText);
							}
						}
					}

					_infoDictionary = new NSDictionary(values);
				}

				return _infoDictionary;
			}
		}
	}

	/// <summary>
	/// Collects what a task writes to it, until the task's stream ends.
	/// </summary>
	/// <summary>
	/// A child's output pipe, read only when asked, as a real pipe is: a child that fills the
	/// pipe's buffer waits until it is read.
	/// </summary>
	public class NSPipe : NSObject
	{
		private Stream _source;

		public NSPipe()
		{
			ReadHandle = new NSFileHandle(this);
		}

		public NSFileHandle ReadHandle { get; private set; }

		internal void Connect(Stream source)
		{
			_source = source;
		}

		internal byte[] ReadToEnd()
		{
			using (var buffer = new MemoryStream())
			{
				_source.CopyTo(buffer);
				return buffer.ToArray();
			}
		}
	}

	public class NSFileHandle : NSObject
	{
		private readonly NSPipe _pipe;

		internal NSFileHandle(NSPipe pipe)
		{
			_pipe = pipe;
		}

		public NSData ReadDataToEndOfFile()
		{
			return NSData.FromArray(_pipe.ReadToEnd());
		}
	}

	/// <summary>
	/// A child process.
	/// </summary>
	public class NSTask : NSObject
	{
		private Process _process;

		public string LaunchPath { get; set; }

		public string[] Arguments { get; set; }

		public NSObject StandardOutput { get; set; }

		public NSObject StandardError { get; set; }

		/// <exception cref="InvalidOperationException">The launch path is not accessible.</exception>
		public void Launch()
		{
			if (string.IsNullOrEmpty(LaunchPath) || !File.Exists(LaunchPath))
			{
				throw new InvalidOperationException("launch path not accessible: " + LaunchPath);
			}

			// Only an NSPipe is connected; any other object set as StandardOutput or StandardError
			// is ignored and the child writes to this process's streams, unlike NSTask, which also
			// takes a file handle.
			var startInfo = new ProcessStartInfo(LaunchPath, JoinArguments(Arguments ?? new string[0]))
			{
				UseShellExecute = false,
				RedirectStandardOutput = StandardOutput is NSPipe,
				RedirectStandardError = StandardError is NSPipe,
			};
			_process = Process.Start(startInfo);
			(StandardOutput as NSPipe)?.Connect(_process.StandardOutput.BaseStream);
			(StandardError as NSPipe)?.Connect(_process.StandardError.BaseStream);
		}

		public void WaitUntilExit()
		{
			_process.WaitForExit();
		}

		public void Terminate()
		{
			if (_process != null && !_process.HasExited)
			{
				// Process.Kill sends SIGKILL on macOS and Linux, whereas NSTask's terminate sends
				// SIGTERM, which the child can catch.
				_process.Kill();
			}
		}

		/// <summary>
		/// One command line from separate arguments, each quoted.
		/// </summary>
		internal static string JoinArguments(IEnumerable<string> args)
		{
			return string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
		}
	}

	public enum AEEventClass : uint
	{
		Internet = 0x4755524C,
	}

	public enum AEEventID : uint
	{
		GetUrl = 0x4755524C,
	}

	public class NSAppleEventDescriptor : NSObject
	{
		private readonly Dictionary<uint, NSAppleEventDescriptor> _params = new Dictionary<uint, NSAppleEventDescriptor>();

		internal NSAppleEventDescriptor(string stringValue)
		{
			StringValue = stringValue;
		}

		public string StringValue { get; private set; }

		internal void SetParamDescriptor(NSAppleEventDescriptor descriptor, uint keyword)
		{
			_params[keyword] = descriptor;
		}

		public NSAppleEventDescriptor ParamDescriptorForKeyword(uint keyword)
		{
			NSAppleEventDescriptor descriptor;
			return _params.TryGetValue(keyword, out descriptor) ? descriptor : null;
		}
	}

	public class NSAppleEventManager : NSObject
	{
		private readonly Dictionary<Tuple<AEEventClass, AEEventID>, Tuple<NSObject, Selector>> _handlers =
			new Dictionary<Tuple<AEEventClass, AEEventID>, Tuple<NSObject, Selector>>();

		public static readonly NSAppleEventManager SharedAppleEventManager = new NSAppleEventManager();

		public void SetEventHandler(NSObject handler, Selector handleEventSelector, AEEventClass eventClass, AEEventID eventID)
		{
			_handlers[Tuple.Create(eventClass, eventID)] = Tuple.Create(handler, handleEventSelector);
		}

		/// <summary>
		/// Calls the handler's method exported under the selector with the event and an empty reply;
		/// false when no handler is set.
		/// </summary>
		internal bool Dispatch(AEEventClass eventClass, AEEventID eventID, NSAppleEventDescriptor appleEvent)
		{
			Tuple<NSObject, Selector> handler;
			if (!_handlers.TryGetValue(Tuple.Create(eventClass, eventID), out handler))
			{
				return false;
			}

			var method = handler.Item1.GetType()
				.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
				.First(m => m.GetCustomAttributes(typeof(ExportAttribute), true).Cast<ExportAttribute>().Any(e => e.Selector == handler.Item2.Name));
			method.Invoke(handler.Item1, new object[] { appleEvent, new NSAppleEventDescriptor(null) });
			return true;
		}
	}
}
