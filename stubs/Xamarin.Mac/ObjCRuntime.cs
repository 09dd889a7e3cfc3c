// Stand-in for Xamarin.Mac's ObjCRuntime namespace (the Objective-C bridge), which macOS alone has.
using System;
using System.Runtime.InteropServices;
using Foundation;

namespace ObjCRuntime
{
	/// <summary>
	/// An Objective-C selector, kept by its name.
	/// </summary>
	public class Selector
	{
		public Selector(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	public static class Runtime
	{
		/// <summary>
		/// The object whose Handle this is, or null.
		/// </summary>
		public static T GetNSObject<T>(IntPtr handle) where T : NSObject
		{
			return handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(handle).Target as T;
		}
	}
}
