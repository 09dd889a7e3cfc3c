// Stand-in for Xamarin.Mac's CoreFoundation namespace (macOS's CoreFoundation framework): run loops
// and named message ports between processes, the ports over Unix domain sockets, one socket file
// per port name in the folder CFMESSAGEPORT_DIR (default /tmp/.cfmessageports).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Foundation;
using Mono.Unix;
using Mono.Unix.Native;

namespace CoreFoundation
{
	public class CFAllocator
	{
		public static readonly CFAllocator Default = new CFAllocator();
	}

	public class CFString : NSString
	{
		public CFString(string value) : base(value)
		{
		}
	}

	/// <summary>
	/// A queue of work that the thread calling Run processes. The main loop belongs to the thread
	/// that called NSApplication.Init, or else the first one that runs it.
	/// </summary>
	public class CFRunLoop
	{
		private static readonly CFRunLoop MainLoop = new CFRunLoop();

		[ThreadStatic]
		private static CFRunLoop _current;

		private readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();
		private static readonly IntPtr WakeByte = Marshal.AllocHGlobal(1);
		private readonly int[] _wakePipe = new int[2];
		private Thread _thread;

		private CFRunLoop()
		{
			Syscall.pipe(out _wakePipe[0], out _wakePipe[1]);
		}

		public static readonly NSString ModeCommon = new NSString("kCFRunLoopCommonModes");

		public static CFRunLoop Main
		{
			get { return MainLoop; }
		}

		public static CFRunLoop Current
		{
			get
			{
				if (_current == null)
				{
					_current = MainLoop._thread == Thread.CurrentThread ? MainLoop : new CFRunLoop();
					_current._thread = Thread.CurrentThread;
				}

				return _current;
			}
		}

		internal bool IsRunning { get; private set; }

		/// <summary>
		/// Makes the calling thread the main loop's thread, with a synchronization context that
		/// posts to it.
		/// </summary>
		internal static void AttachMain()
		{
			MainLoop._thread = Thread.CurrentThread;
			_current = MainLoop;
			SynchronizationContext.SetSynchronizationContext(new RunLoopSynchronizationContext(MainLoop));
		}

		public void AddSource(CFRunLoopSource source, NSString mode)
		{
			source.Loop = this;
		}

		/// <summary>
		/// Processes queued work on the calling thread; it does not return. It waits in a native
		/// read of its wake pipe, so a signal handler can run managed code on this thread.
		/// </summary>
		public void Run()
		{
			if (this == MainLoop && _thread != Thread.CurrentThread)
			{
				AttachMain();
			}

			SynchronizationContext.SetSynchronizationContext(new RunLoopSynchronizationContext(this));
			IsRunning = true;
			var wake = Marshal.AllocHGlobal(64);
			while (true)
			{
				Action action;
				while (_queue.TryDequeue(out action))
				{
					Execute(action);
				}

				Syscall.read(_wakePipe[0], wake, 64);
			}
		}

		internal void Post(Action action)
		{
			_queue.Enqueue(action);
			Syscall.write(_wakePipe[1], WakeByte, 1);
		}

		/// <summary>
		/// Runs the action on this loop and waits for it; at once when called on the loop's thread.
		/// </summary>
		internal void Invoke(Action action)
		{
			if (_thread == Thread.CurrentThread)
			{
				Execute(action);
				return;
			}

			using (var done = new ManualResetEventSlim())
			{
				Post(() =>
				{
					try
					{
						Execute(action);
					}
					finally
					{
						done.Set();
					}
				});
				done.Wait();
			}
		}

		private static void Execute(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Run loop work failed: " + e);
			}
		}

		private class RunLoopSynchronizationContext : SynchronizationContext
		{
			private readonly CFRunLoop _loop;

			public RunLoopSynchronizationContext(CFRunLoop loop)
			{
				_loop = loop;
			}

			public override void Post(SendOrPostCallback d, object state)
			{
				_loop.Post(() => d(state));
			}

			public override void Send(SendOrPostCallback d, object state)
			{
				_loop.Invoke(() => d(state));
			}

			public override SynchronizationContext CreateCopy()
			{
				return this;
			}
		}
	}

	public class CFRunLoopSource : NSObject
	{
		internal CFRunLoop Loop { get; set; }

		public void Invalidate()
		{
			Loop = null;
		}
	}

	public enum CFMessagePortSendRequestStatus
	{
		Success = 0,
		SendTimeout = -1,
		ReceiveTimeout = -2,
		IsInvalid = -3,
	}

	/// <summary>
	/// A named port: a local one answers requests through its callback on the run loop its source
	/// was added to; a remote one sends requests to the local port of that name.
	/// </summary>
	public class CFMessagePort : NSObject
	{
		public delegate NSData CFMessagePortCallBack(int type, NSData data);

		private readonly string _path;
		private readonly CFMessagePortCallBack _callback;
		private Socket _listener;
		private CFRunLoopSource _source;

		private CFMessagePort(string path, CFMessagePortCallBack callback)
		{
			_path = path;
			_callback = callback;
		}

		private static string GetSocketPath(string name)
		{
			var folder = Environment.GetEnvironmentVariable("CFMESSAGEPORT_DIR");
			if (string.IsNullOrEmpty(folder))
			{
				folder = "/tmp/.cfmessageports";
			}

			Directory.CreateDirectory(folder);
			return Path.Combine(folder, name);
		}

		private static Socket Connect(string path)
		{
			var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
			try
			{
				socket.Connect(new UnixEndPoint(path));
				return socket;
			}
			catch (SocketException)
			{
				socket.Close();
				return null;
			}
		}

		/// <summary>
		/// Null when a live port already has the name.
		/// </summary>
		public static CFMessagePort CreateLocalPort(string name, CFMessagePortCallBack callback, CFAllocator allocator)
		{
			var path = GetSocketPath(name);
			var probe = Connect(path);
			if (probe != null)
			{
				probe.Close();
				return null;
			}

			File.Delete(path);
			var port = new CFMessagePort(path, callback);
			port._listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
			port._listener.Bind(new UnixEndPoint(path));
			port._listener.Listen(16);
			new Thread(port.Accept) { IsBackground = true, Name = name }.Start();
			return port;
		}

		/// <summary>
		/// Null when no live port has the name.
		/// </summary>
		public static CFMessagePort CreateRemotePort(CFAllocator allocator, string name)
		{
			var path = GetSocketPath(name);
			var probe = Connect(path);
			if (probe == null)
			{
				return null;
			}

			probe.Close();
			return new CFMessagePort(path, null);
		}

		public CFRunLoopSource CreateRunLoopSource()
		{
			_source = new CFRunLoopSource();
			return _source;
		}

		public void Invalidate()
		{
			var listener = Interlocked.Exchange(ref _listener, null);
			if (listener != null)
			{
				listener.Close();
				File.Delete(_path);
			}
		}

		protected override void Dispose(bool disposing)
		{
			Invalidate();
		}

		/// <summary>
		/// Sends the message and waits up to the receive timeout (seconds) for the reply, which is
		/// null when the port's callback gave none.
		/// </summary>
		public CFMessagePortSendRequestStatus SendRequest(int msgid, NSData data, double sendTimeout, double rcvTimeout, NSString replyMode, out NSData returnData)
		{
			returnData = null;
			var socket = Connect(_path);
			if (socket == null)
			{
				return CFMessagePortSendRequestStatus.IsInvalid;
			}

			using (socket)
			{
				socket.SendTimeout = (int)(sendTimeout * 1000);
				socket.ReceiveTimeout = (int)(rcvTimeout * 1000);
				var stream = new NetworkStream(socket);
				var writer = new BinaryWriter(stream);
				var reader = new BinaryReader(stream);
				try
				{
					var bytes = data.ToArray();
					writer.Write(msgid);
					writer.Write(bytes.Length);
					writer.Write(bytes);
					writer.Flush();
				}
				catch (IOException)
				{
					return CFMessagePortSendRequestStatus.SendTimeout;
				}

				try
				{
					var length = reader.ReadInt32();
					returnData = length < 0 ? null : NSData.FromArray(reader.ReadBytes(length));
					return CFMessagePortSendRequestStatus.Success;
				}
				catch (IOException)
				{
					return CFMessagePortSendRequestStatus.ReceiveTimeout;
				}
			}
		}

		private void Accept()
		{
			while (true)
			{
				Socket client;
				try
				{
					client = _listener.Accept();
				}
				catch (Exception)
				{
					return;
				}

				new Thread(() => Answer(client)) { IsBackground = true }.Start();
			}
		}

		private void Answer(Socket client)
		{
			using (client)
			using (var stream = new NetworkStream(client))
			{
				try
				{
					var reader = new BinaryReader(stream);
					var msgid = reader.ReadInt32();
					var data = NSData.FromArray(reader.ReadBytes(reader.ReadInt32()));

					CFRunLoop loop;
					while ((loop = _source?.Loop) == null)
					{
						if (_listener == null)
						{
							return;
						}

						Thread.Sleep(20);
					}

					NSData reply = null;
					loop.Invoke(() => reply = _callback(msgid, data));

					var writer = new BinaryWriter(stream);
					var bytes = reply?.ToArray();
					writer.Write(bytes == null ? -1 : bytes.Length);
					if (bytes != null)
					{
						writer.Write(bytes);
					}

					writer.Flush();
				}
				catch (IOException)
				{
				}
			}
		}
	}
}
