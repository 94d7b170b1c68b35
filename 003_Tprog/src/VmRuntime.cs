/*
 * Numeric value holders for the aai interpreter, one class per numeric type, each wrapping a
 * single private field. Callers read the type through __nc57e3f627a2aaf38bbaa55b5 and __nd6e7e97bc9ea580e61f5a48c, duplicate
 * a value with __n3621f36c4b023322c5d2f2f2, overwrite it with __n3bc2e2052a98dc05973af84e and read it back through the To* accessors, which
 * use plain casts outside any checked block. D48C3229 is the checked path. It boxes the value as
 * the requested type, and when unsignedSource is set it first reads integer bits as unsigned, so a
 * negative value raises OverflowException where a signed read would not.
 */
using System;

public partial class aai
{
	private sealed partial class aas : aar
	{
		/// <summary>
		/// Pointer-sized targets are handled before the TypeCode switch because IntPtr and UIntPtr
		/// map to TypeCode.Object.
		/// </summary>
		public override object D48C3229(Type targetType, bool unsignedSource)
		{
			if (targetType == typeof(IntPtr))
			{
				// On a 32-bit process the value must fit an int, so an unsigned read of a negative
				// value overflows: frn = -1 becomes 4294967295, which is above int.MaxValue and
				// throws.
				if (IntPtr.Size == 4)
				{
					int narrow = unsignedSource ? checked((int)(uint)frn) : frn;
					return new IntPtr(narrow);
				}
				// A 64-bit pointer holds any uint, so an unsigned read zero-extends: -1 becomes
				// 4294967295 with no exception.
				long wide = unsignedSource ? (long)(uint)frn : frn;
				return new IntPtr(wide);
			}
			if (targetType == typeof(UIntPtr))
			{
				// A signed read rejects negatives with OverflowException, while an unsigned read
				// keeps the bits as they are.
				uint value = unsignedSource ? (uint)frn : checked((uint)frn);
				return new UIntPtr(value);
			}
			switch (Type.GetTypeCode(targetType))
			{
			case TypeCode.SByte:
				// With unsignedSource, the bits are first taken as a uint without a check, and
				// then narrowed with a check. So -1 becomes 4294967295 and throws, while a signed
				// read returns -1.
				return unsignedSource ? checked((sbyte)unchecked((uint)frn)) : checked((sbyte)frn);
			case TypeCode.Byte:
				return unsignedSource ? checked((byte)unchecked((uint)frn)) : checked((byte)frn);
			case TypeCode.Int16:
				return unsignedSource ? checked((short)unchecked((uint)frn)) : checked((short)frn);
			case TypeCode.UInt16:
				return unsignedSource ? checked((ushort)(uint)frn) : checked((ushort)frn);
			case TypeCode.Int32:
				return unsignedSource ? checked((int)(uint)frn) : frn;
			case TypeCode.UInt32:
				return unsignedSource ? (uint)frn : checked((uint)frn);
			case TypeCode.Int64:
				return unsignedSource ? (long)(uint)frn : (long)frn;
			case TypeCode.UInt64:
				return unsignedSource ? (ulong)(uint)frn : checked((ulong)frn);
			case TypeCode.Double:
				// An unsigned read of -1 yields 4294967295.0.
				return unsignedSource ? (double)(uint)frn : (double)frn;
			// Every other type code, including Single, Boolean and Char, is rejected.
			default:
				throw new ArgumentException();
			}
		}
	}

	private sealed partial class aat : aar
	{
		public aat(long value)
		{
			this.fro = value;
		}

		/// <summary>
		/// The stored 64-bit value that every accessor and conversion reads.
		/// </summary>
		private long fro;

		public override Type __nc57e3f627a2aaf38bbaa55b5()
		{
			return typeof(long);
		}

		public override TypeCode __nd6e7e97bc9ea580e61f5a48c()
		{
			return TypeCode.Int64;
		}

		/// <summary>
		/// This reinterprets the bits without a check, so -1 becomes 18446744073709551615.
		/// </summary>
		public override aaq __n2c0c5925456f0ef674c5dcbd()
		{
			return new abe((ulong)this.fro);
		}

		public override aaq __n3621f36c4b023322c5d2f2f2()
		{
			return new aat(this.fro);
		}

		public override object __n765d17d765e9bcab76fd708f()
		{
			return this.fro;
		}

		public override void __n3bc2e2052a98dc05973af84e(object value)
		{
			this.fro = Convert.ToInt64(value);
		}

		public override bool __nbe2b39663b21cdcdaca64e0d()
		{
			// Any nonzero value, negative ones included, counts as true.
			return (ulong)this.fro > 0UL;
		}

		public override char EDD0DFAF()
		{
			return (char)this.fro;
		}

		public override byte __n51522fc3e1d5b2d477472e35()
		{
			return (byte)this.fro;
		}

		public override sbyte __nae6db5ca56a8712877e8e9db()
		{
			return (sbyte)this.fro;
		}

		public override short F70FAC08()
		{
			return (short)this.fro;
		}

		public override int F3B4B821()
		{
			return (int)this.fro;
		}

		public override long C4628010()
		{
			return this.fro;
		}

		public override ushort CC107EB2()
		{
			return (ushort)this.fro;
		}

		public override uint __ndb5fc509ddcfd427abcb2279()
		{
			return (uint)this.fro;
		}

		public override ulong __n3ebe931c9d54c81957f0303e()
		{
			return (ulong)this.fro;
		}

		public override float AB4B77F8()
		{
			return (float)this.fro;
		}

		public override double __n33f332db5fada3fded90ed63()
		{
			return this.fro;
		}

		public override IntPtr A956616B()
		{
			// On a 32-bit process, the value is first cut to its low 32 bits and sign-extended.
			// This keeps the IntPtr(long) constructor from throwing on values beyond the int
			// range.
			if (IntPtr.Size != 4)
			{
				return new IntPtr(this.fro);
			}
			long value = (int)this.fro;
			return new IntPtr(value);
		}

		public override UIntPtr __n17a5386d589d9be9160938b4()
		{
			if (UIntPtr.Size != 4)
			{
				return new UIntPtr((ulong)this.fro);
			}
			// Keeps only the low 32 bits on a 32-bit process, for the same reason as A956616B.
			return new UIntPtr((ulong)(uint)this.fro);
		}

		public override object D48C3229(Type targetType, bool unsignedSource)
		{
			if (targetType == typeof(IntPtr))
			{
				// With unsignedSource, a negative fro reads as a ulong above long.MaxValue, and
				// the checked cast throws.
				long value = unsignedSource ? checked((long)unchecked((ulong)fro)) : fro;
				return new IntPtr(value);
			}
			if (targetType == typeof(UIntPtr))
			{
				ulong value = unsignedSource ? (ulong)fro : checked((ulong)fro);
				return new UIntPtr(value);
			}
			switch (Type.GetTypeCode(targetType))
			{
			case TypeCode.SByte:
				return unsignedSource ? checked((sbyte)(ulong)fro) : checked((sbyte)fro);
			case TypeCode.Byte:
				return unsignedSource ? checked((byte)(ulong)fro) : checked((byte)fro);
			case TypeCode.Int16:
				return unsignedSource ? checked((short)unchecked((ulong)fro)) : checked((short)fro);
			case TypeCode.UInt16:
				return unsignedSource ? checked((ushort)unchecked((ulong)fro)) : checked((ushort)fro);
			case TypeCode.Int32:
				return unsignedSource ? checked((int)(ulong)fro) : checked((int)fro);
			case TypeCode.UInt32:
				return unsignedSource ? checked((uint)(ulong)fro) : checked((uint)fro);
			case TypeCode.Int64:
				return unsignedSource ? checked((long)unchecked((ulong)fro)) : fro;
			case TypeCode.UInt64:
				return unsignedSource ? (ulong)fro : checked((ulong)fro);
			case TypeCode.Double:
				// An unsigned read of -1 yields about 1.8446744073709552E19.
				return unsignedSource ? (double)(ulong)fro : (double)fro;
			default:
				throw new ArgumentException();
			}
		}
	}

	private sealed partial class aau : aar
	{
		public aau(float value)
		{
			this.frp = value;
		}

		/// <summary>
		/// The stored single-precision value.
		/// </summary>
		private float frp;

		public override Type __nc57e3f627a2aaf38bbaa55b5()
		{
			return typeof(float);
		}

		public override TypeCode __nd6e7e97bc9ea580e61f5a48c()
		{
			return TypeCode.Single;
		}

		public override aaq __n3621f36c4b023322c5d2f2f2()
		{
			return new aau(this.frp);
		}

		public override object __n765d17d765e9bcab76fd708f()
		{
			return frp;
		}

		public override void __n3bc2e2052a98dc05973af84e(object value)
		{
			this.frp = Convert.ToSingle(value);
		}

		public override bool __nbe2b39663b21cdcdaca64e0d()
		{
			// Returns true for any nonzero value.
			return Convert.ToBoolean(frp);
		}

		public override sbyte __nae6db5ca56a8712877e8e9db()
		{
			return (sbyte)frp;
		}

		public override short F70FAC08()
		{
			return (short)this.frp;
		}

		public override int F3B4B821()
		{
			return (int)this.frp;
		}

		public override long C4628010()
		{
			return (long)frp;
		}

		public override char EDD0DFAF()
		{
			// The value goes through ushort first, because char holds 16-bit code units.
			return (char)(ushort)this.frp;
		}

		public override byte __n51522fc3e1d5b2d477472e35()
		{
			return (byte)this.frp;
		}

		public override ushort CC107EB2()
		{
			return (ushort)this.frp;
		}

		public override uint __ndb5fc509ddcfd427abcb2279()
		{
			return (uint)this.frp;
		}

		public override ulong __n3ebe931c9d54c81957f0303e()
		{
			return (ulong)frp;
		}

		public override float AB4B77F8()
		{
			return frp;
		}

		public override double __n33f332db5fada3fded90ed63()
		{
			return this.frp;
		}

		public override IntPtr A956616B()
		{
			if (IntPtr.Size != 4)
			{
				return new IntPtr((long)frp);
			}
			long value = (int)frp;
			return new IntPtr(value);
		}

		public override UIntPtr __n17a5386d589d9be9160938b4()
		{
			if (IntPtr.Size != 4)
			{
				return new UIntPtr((ulong)frp);
			}
			return new UIntPtr((ulong)(uint)frp);
		}

		/// <summary>
		/// A checked cast from float truncates toward zero and throws only when the truncated value
		/// is out of range. For example, 3.7f to Int32 gives 3, and 300.9f to Byte throws.
		/// </summary>
		public override object D48C3229(Type targetType, bool unsignedSource)
		{
			if (targetType == typeof(IntPtr))
			{
				// The pointer targets ignore unsignedSource and always check against the 64-bit
				// range.
				return new IntPtr(checked((long)frp));
			}
			if (targetType == typeof(UIntPtr))
			{
				return new UIntPtr(checked((ulong)frp));
			}
			switch (Type.GetTypeCode(targetType))
			{
			case TypeCode.SByte:
				// With unsignedSource, the value passes through a checked uint cast, so -5f throws
				// here, while a signed read returns -5.
				return unsignedSource ? checked((sbyte)(uint)frp) : checked((sbyte)frp);
			case TypeCode.Byte:
				return checked((byte)frp);
			case TypeCode.Int16:
				return unsignedSource ? checked((short)(uint)frp) : checked((short)frp);
			case TypeCode.UInt16:
				return checked((ushort)frp);
			case TypeCode.Int32:
				return checked((int)frp);
			case TypeCode.UInt32:
				return checked((uint)frp);
			case TypeCode.UInt64:
				return checked((ulong)frp);
			// Single, Double, Int64 and the non-numeric codes are not handled and throw
			// ArgumentException.
			default:
				throw new ArgumentException();
			}
		}
	}

	private sealed partial class aav : aar
	{
		private double frq;

		/// <summary>
		/// The only way to set the initial value; it is stored as given, including NaN and
		/// infinities.
		/// </summary>
		public aav(double value)
		{
			frq = value;
		}

		public override Type __nc57e3f627a2aaf38bbaa55b5()
		{
			return typeof(double);
		}

		public override TypeCode __nd6e7e97bc9ea580e61f5a48c()
		{
			return TypeCode.Double;
		}

		public override aaq __n3621f36c4b023322c5d2f2f2()
		{
			return new aav(frq);
		}

		public override object __n765d17d765e9bcab76fd708f()
		{
			return frq;
		}

		public override void __n3bc2e2052a98dc05973af84e(object value)
		{
			// Unlike the other classes, this unboxes directly instead of calling Convert. A boxed
			// int throws InvalidCastException, and null throws NullReferenceException.
			this.frq = (double)value;
		}

		public override bool __nbe2b39663b21cdcdaca64e0d()
		{
			// Returns true for any nonzero value.
			return Convert.ToBoolean(this.frq);
		}

		public override sbyte __nae6db5ca56a8712877e8e9db()
		{
			return (sbyte)this.frq;
		}

		public override short F70FAC08()
		{
			return (short)this.frq;
		}

		public override int F3B4B821()
		{
			return (int)this.frq;
		}

		public override long C4628010()
		{
			return (long)frq;
		}

		public override char EDD0DFAF()
		{
			return (char)(ushort)frq;
		}

		public override byte __n51522fc3e1d5b2d477472e35()
		{
			return (byte)this.frq;
		}

		public override ushort CC107EB2()
		{
			return (ushort)frq;
		}

		public override uint __ndb5fc509ddcfd427abcb2279()
		{
			return (uint)frq;
		}

		public override ulong __n3ebe931c9d54c81957f0303e()
		{
			return (ulong)frq;
		}

		public override float AB4B77F8()
		{
			return (float)frq;
		}

		public override double __n33f332db5fada3fded90ed63()
		{
			return frq;
		}

		public override IntPtr A956616B()
		{
			if (IntPtr.Size != 4)
			{
				return new IntPtr((long)frq);
			}
			// On a 32-bit process, the value is cut to int before widening, so the IntPtr(long)
			// constructor receives a value that fits.
			long value = (int)frq;
			return new IntPtr(value);
		}

		public override UIntPtr __n17a5386d589d9be9160938b4()
		{
			if (IntPtr.Size != 4)
			{
				return new UIntPtr((ulong)frq);
			}
			return new UIntPtr((ulong)(uint)frq);
		}
	}
}
