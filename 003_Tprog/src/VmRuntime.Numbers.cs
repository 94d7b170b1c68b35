/*
 * Numeric value holders for the VmRuntime interpreter, one class per numeric type, each wrapping a
 * single private field. Callers read the type through GetValueType and GetTypeCode, duplicate
 * a value with Clone, overwrite it with SetValue and read it back through the To* accessors, which
 * use plain casts outside any checked block. ConvertTo is the checked path. It boxes the value as
 * the requested type, and when unsignedSource is set it first reads integer bits as unsigned, so a
 * negative value raises OverflowException where a signed read would not.
 */
using System;

public partial class VmRuntime
{
	private sealed partial class Int32Value : VmScalar
	{
		/// <summary>
		/// Pointer-sized targets are handled before the TypeCode switch because IntPtr and UIntPtr
		/// map to TypeCode.Object.
		/// </summary>
		public override object ConvertTo(Type targetType, bool unsignedSource)
		{
			if (targetType == typeof(IntPtr))
			{
				// On a 32-bit process the value must fit an int, so an unsigned read of a negative
				// value overflows: number = -1 becomes 4294967295, which is above int.MaxValue and
				// throws.
				if (IntPtr.Size == 4)
				{
					int narrow = unsignedSource ? checked((int)(uint)number) : number;
					return new IntPtr(narrow);
				}
				// A 64-bit pointer holds any uint, so an unsigned read zero-extends: -1 becomes
				// 4294967295 with no exception.
				long wide = unsignedSource ? (long)(uint)number : number;
				return new IntPtr(wide);
			}
			if (targetType == typeof(UIntPtr))
			{
				// A signed read rejects negatives with OverflowException, while an unsigned read
				// keeps the bits as they are.
				uint value = unsignedSource ? (uint)number : checked((uint)number);
				return new UIntPtr(value);
			}
			switch (Type.GetTypeCode(targetType))
			{
			case TypeCode.SByte:
				// With unsignedSource, the bits are first taken as a uint without a check, and
				// then narrowed with a check. So -1 becomes 4294967295 and throws, while a signed
				// read returns -1.
				return unsignedSource ? checked((sbyte)unchecked((uint)number)) : checked((sbyte)number);
			case TypeCode.Byte:
				return unsignedSource ? checked((byte)unchecked((uint)number)) : checked((byte)number);
			case TypeCode.Int16:
				return unsignedSource ? checked((short)unchecked((uint)number)) : checked((short)number);
			case TypeCode.UInt16:
				return unsignedSource ? checked((ushort)(uint)number) : checked((ushort)number);
			case TypeCode.Int32:
				return unsignedSource ? checked((int)(uint)number) : number;
			case TypeCode.UInt32:
				return unsignedSource ? (uint)number : checked((uint)number);
			case TypeCode.Int64:
				return unsignedSource ? (long)(uint)number : (long)number;
			case TypeCode.UInt64:
				return unsignedSource ? (ulong)(uint)number : checked((ulong)number);
			case TypeCode.Double:
				// An unsigned read of -1 yields 4294967295.0.
				return unsignedSource ? (double)(uint)number : (double)number;
			// Every other type code, including Single, Boolean and Char, is rejected.
			default:
				throw new ArgumentException();
			}
		}
	}

	private sealed partial class Int64Value : VmScalar
	{
		public Int64Value(long value)
		{
			this.number = value;
		}

		/// <summary>
		/// The stored 64-bit value that every accessor and conversion reads.
		/// </summary>
		private long number;

		public override Type GetValueType()
		{
			return typeof(long);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Int64;
		}

		/// <summary>
		/// This reinterprets the bits without a check, so -1 becomes 18446744073709551615.
		/// </summary>
		public override VmValue ToUnsignedValue()
		{
			return new UInt64Value((ulong)this.number);
		}

		public override VmValue Clone()
		{
			return new Int64Value(this.number);
		}

		public override object GetValue()
		{
			return this.number;
		}

		public override void SetValue(object value)
		{
			this.number = Convert.ToInt64(value);
		}

		public override bool IsTrue()
		{
			// Any nonzero value, negative ones included, counts as true.
			return (ulong)this.number > 0UL;
		}

		public override char ToChar()
		{
			return (char)this.number;
		}

		public override byte ToByte()
		{
			return (byte)this.number;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.number;
		}

		public override short ToInt16()
		{
			return (short)this.number;
		}

		public override int ToInt32()
		{
			return (int)this.number;
		}

		public override long ToInt64()
		{
			return this.number;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.number;
		}

		public override uint ToUInt32()
		{
			return (uint)this.number;
		}

		public override ulong ToUInt64()
		{
			return (ulong)this.number;
		}

		public override float ToSingle()
		{
			return (float)this.number;
		}

		public override double ToDouble()
		{
			return this.number;
		}

		public override IntPtr ToIntPtr()
		{
			// On a 32-bit process, the value is first cut to its low 32 bits and sign-extended.
			// This keeps the IntPtr(long) constructor from throwing on values beyond the int
			// range.
			if (IntPtr.Size != 4)
			{
				return new IntPtr(this.number);
			}
			long value = (int)this.number;
			return new IntPtr(value);
		}

		public override UIntPtr ToUIntPtr()
		{
			if (UIntPtr.Size != 4)
			{
				return new UIntPtr((ulong)this.number);
			}
			// Keeps only the low 32 bits on a 32-bit process, for the same reason as ToIntPtr.
			return new UIntPtr((ulong)(uint)this.number);
		}

		public override object ConvertTo(Type targetType, bool unsignedSource)
		{
			if (targetType == typeof(IntPtr))
			{
				// With unsignedSource, a negative number reads as a ulong above long.MaxValue, and
				// the checked cast throws.
				long value = unsignedSource ? checked((long)unchecked((ulong)number)) : number;
				return new IntPtr(value);
			}
			if (targetType == typeof(UIntPtr))
			{
				ulong value = unsignedSource ? (ulong)number : checked((ulong)number);
				return new UIntPtr(value);
			}
			switch (Type.GetTypeCode(targetType))
			{
			case TypeCode.SByte:
				return unsignedSource ? checked((sbyte)(ulong)number) : checked((sbyte)number);
			case TypeCode.Byte:
				return unsignedSource ? checked((byte)(ulong)number) : checked((byte)number);
			case TypeCode.Int16:
				return unsignedSource ? checked((short)unchecked((ulong)number)) : checked((short)number);
			case TypeCode.UInt16:
				return unsignedSource ? checked((ushort)unchecked((ulong)number)) : checked((ushort)number);
			case TypeCode.Int32:
				return unsignedSource ? checked((int)(ulong)number) : checked((int)number);
			case TypeCode.UInt32:
				return unsignedSource ? checked((uint)(ulong)number) : checked((uint)number);
			case TypeCode.Int64:
				return unsignedSource ? checked((long)unchecked((ulong)number)) : number;
			case TypeCode.UInt64:
				return unsignedSource ? (ulong)number : checked((ulong)number);
			case TypeCode.Double:
				// An unsigned read of -1 yields about 1.8446744073709552E19.
				return unsignedSource ? (double)(ulong)number : (double)number;
			default:
				throw new ArgumentException();
			}
		}
	}

	private sealed partial class SingleValue : VmScalar
	{
		public SingleValue(float value)
		{
			this.number = value;
		}

		/// <summary>
		/// The stored single-precision value.
		/// </summary>
		private float number;

		public override Type GetValueType()
		{
			return typeof(float);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Single;
		}

		public override VmValue Clone()
		{
			return new SingleValue(this.number);
		}

		public override object GetValue()
		{
			return number;
		}

		public override void SetValue(object value)
		{
			this.number = Convert.ToSingle(value);
		}

		public override bool IsTrue()
		{
			// Returns true for any nonzero value.
			return Convert.ToBoolean(number);
		}

		public override sbyte ToSByte()
		{
			return (sbyte)number;
		}

		public override short ToInt16()
		{
			return (short)this.number;
		}

		public override int ToInt32()
		{
			return (int)this.number;
		}

		public override long ToInt64()
		{
			return (long)number;
		}

		public override char ToChar()
		{
			// The value goes through ushort first, because char holds 16-bit code units.
			return (char)(ushort)this.number;
		}

		public override byte ToByte()
		{
			return (byte)this.number;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.number;
		}

		public override uint ToUInt32()
		{
			return (uint)this.number;
		}

		public override ulong ToUInt64()
		{
			return (ulong)number;
		}

		public override float ToSingle()
		{
			return number;
		}

		public override double ToDouble()
		{
			return this.number;
		}

		public override IntPtr ToIntPtr()
		{
			if (IntPtr.Size != 4)
			{
				return new IntPtr((long)number);
			}
			long value = (int)number;
			return new IntPtr(value);
		}

		public override UIntPtr ToUIntPtr()
		{
			if (IntPtr.Size != 4)
			{
				return new UIntPtr((ulong)number);
			}
			return new UIntPtr((ulong)(uint)number);
		}

		/// <summary>
		/// A checked cast from float truncates toward zero and throws only when the truncated value
		/// is out of range. For example, 3.7f to Int32 gives 3, and 300.9f to Byte throws.
		/// </summary>
		public override object ConvertTo(Type targetType, bool unsignedSource)
		{
			if (targetType == typeof(IntPtr))
			{
				// The pointer targets ignore unsignedSource and always check against the 64-bit
				// range.
				return new IntPtr(checked((long)number));
			}
			if (targetType == typeof(UIntPtr))
			{
				return new UIntPtr(checked((ulong)number));
			}
			switch (Type.GetTypeCode(targetType))
			{
			case TypeCode.SByte:
				// With unsignedSource, the value passes through a checked uint cast, so -5f throws
				// here, while a signed read returns -5.
				return unsignedSource ? checked((sbyte)(uint)number) : checked((sbyte)number);
			case TypeCode.Byte:
				return checked((byte)number);
			case TypeCode.Int16:
				return unsignedSource ? checked((short)(uint)number) : checked((short)number);
			case TypeCode.UInt16:
				return checked((ushort)number);
			case TypeCode.Int32:
				return checked((int)number);
			case TypeCode.UInt32:
				return checked((uint)number);
			case TypeCode.UInt64:
				return checked((ulong)number);
			// Single, Double, Int64 and the non-numeric codes are not handled and throw
			// ArgumentException.
			default:
				throw new ArgumentException();
			}
		}
	}

	private sealed partial class DoubleValue : VmScalar
	{
		private double number;

		/// <summary>
		/// The only way to set the initial value; it is stored as given, including NaN and
		/// infinities.
		/// </summary>
		public DoubleValue(double value)
		{
			number = value;
		}

		public override Type GetValueType()
		{
			return typeof(double);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Double;
		}

		public override VmValue Clone()
		{
			return new DoubleValue(number);
		}

		public override object GetValue()
		{
			return number;
		}

		public override void SetValue(object value)
		{
			// Unlike the other classes, this unboxes directly instead of calling Convert. A boxed
			// int throws InvalidCastException, and null throws NullReferenceException.
			this.number = (double)value;
		}

		public override bool IsTrue()
		{
			// Returns true for any nonzero value.
			return Convert.ToBoolean(this.number);
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.number;
		}

		public override short ToInt16()
		{
			return (short)this.number;
		}

		public override int ToInt32()
		{
			return (int)this.number;
		}

		public override long ToInt64()
		{
			return (long)number;
		}

		public override char ToChar()
		{
			return (char)(ushort)number;
		}

		public override byte ToByte()
		{
			return (byte)this.number;
		}

		public override ushort ToUInt16()
		{
			return (ushort)number;
		}

		public override uint ToUInt32()
		{
			return (uint)number;
		}

		public override ulong ToUInt64()
		{
			return (ulong)number;
		}

		public override float ToSingle()
		{
			return (float)number;
		}

		public override double ToDouble()
		{
			return number;
		}

		public override IntPtr ToIntPtr()
		{
			if (IntPtr.Size != 4)
			{
				return new IntPtr((long)number);
			}
			// On a 32-bit process, the value is cut to int before widening, so the IntPtr(long)
			// constructor receives a value that fits.
			long value = (int)number;
			return new IntPtr(value);
		}

		public override UIntPtr ToUIntPtr()
		{
			if (IntPtr.Size != 4)
			{
				return new UIntPtr((ulong)number);
			}
			return new UIntPtr((ulong)(uint)number);
		}
	}
}
