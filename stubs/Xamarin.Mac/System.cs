// Stand-in for Xamarin.Mac's native integer types (macOS's NSInteger and NSUInteger), 64 bits wide.
namespace System
{
	/// <summary>
	/// Only conversions and ToString here; Xamarin.Mac's nint and nuint also define arithmetic and
	/// comparison operators.
	/// </summary>
	public struct nint
	{
		private readonly long _value;

		private nint(long value)
		{
			_value = value;
		}

		public static implicit operator nint(long value)
		{
			return new nint(value);
		}

		public static implicit operator long(nint value)
		{
			return value._value;
		}

		public override string ToString()
		{
			return _value.ToString();
		}
	}

	public struct nuint
	{
		private readonly ulong _value;

		private nuint(ulong value)
		{
			_value = value;
		}

		public static implicit operator nuint(ulong value)
		{
			return new nuint(value);
		}

		public static implicit operator ulong(nuint value)
		{
			return value._value;
		}

		public static explicit operator int(nuint value)
		{
			return (int)value._value;
		}

		public override string ToString()
		{
			return _value.ToString();
		}
	}
}
