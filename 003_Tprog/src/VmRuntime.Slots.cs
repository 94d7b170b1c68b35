/*
 * Typed storage slots for the interpreter. Each class wraps one storage location or value behind
 * the shared VmValue surface of GetValue, SetValue, Clone, GetValueType and the numeric
 * conversions. The reference slots (linked, field, array element and pointer) read and write
 * through to their location on every call and cache nothing. The native int, native unsigned int
 * and enum scalars keep the raw value next to an Int32Value or Int64Value numeric companion that SetValue
 * rebuilds; every numeric conversion is forwarded to that companion, so the two must change
 * together. PointerReference reads and writes unmanaged memory directly, sizing each access by the
 * type written or the conversion asked for.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class VmRuntime
{
    private sealed partial class LinkedReference : VmReference
    {
        /// <summary>
        /// Writes into primary first, then reads primary back and stores that result into linked. linked
        /// therefore receives whatever primary actually holds after its own store, not the raw
        /// argument. Swapping the two steps would copy the old value.
        /// </summary>
        public override void SetValue(object value)
        {
            this.primary.SetValue(value);
            this.linked.SetValue(this.primary.GetValue());
        }

        /// <summary>
        /// Checks only that primary is set. The value it holds is never looked at, so a link to a zero
        /// or false value still counts as true.
        /// </summary>
        public override bool IsTrue()
        {
            return this.primary != null;
        }
    }

    private sealed partial class FieldReference : VmReference
    {
        /// <summary>
        /// Reflection handle of the wrapped field. Every read and write goes through it against
        /// target.
        /// </summary>
        private FieldInfo field;
        /// <summary>
        /// Instance whose field is accessed. For a static field the reflection API ignores it, so
        /// it may be null.
        /// </summary>
        private object target;

        public FieldReference(FieldInfo field, object target)
        {
            this.field = field;
            this.target = target;
        }

        public override Type GetValueType()
        {
            return this.field.FieldType;
        }

        /// <summary>
        /// The clone shares the same field and target, so it aliases the same storage rather than
        /// snapshotting the current value.
        /// </summary>
        public override VmValue Clone()
        {
            return new FieldReference(this.field, this.target);
        }

        public override object GetValue()
        {
            return this.field.GetValue(this.target);
        }

        public override void SetValue(object value)
        {
            this.field.SetValue(this.target, value);
        }
    }

    private sealed class ArrayElementReference : VmReference
    {
        /// <summary>
        /// The wrapped array is shared, not copied, so writes through this slot are visible to
        /// every holder of the array.
        /// </summary>
        private Array array;
        /// <summary>
        /// Not range-checked here. An out-of-range index only fails when GetValue or SetValue
        /// touches the array. Access uses the single-index overloads, so it assumes a
        /// one-dimensional array.
        /// </summary>
        private int index;

        public ArrayElementReference(Array array, int index)
        {
            this.array = array;
            this.index = index;
        }

        /// <summary>
        /// Comes from the array's runtime type, so an object[] that holds strings reports object,
        /// not string.
        /// </summary>
        public override Type GetValueType()
        {
            return this.array.GetType().GetElementType();
        }

        /// <summary>
        /// Aliases the same element of the same array, so it is not a snapshot.
        /// </summary>
        public override VmValue Clone()
        {
            return new ArrayElementReference(this.array, this.index);
        }

        public override object GetValue()
        {
            return this.array.GetValue(this.index);
        }

        public override void SetValue(object value)
        {
            this.array.SetValue(value, this.index);
        }
    }

    private sealed class MethodValue : VmScalar
    {
        /// <summary>
        /// May be null after SetValue(null). IsTrue reports that case as false, while ToIntPtr
        /// would then throw a NullReferenceException.
        /// </summary>
        private MethodBase method;

        public MethodValue(MethodBase method)
        {
            this.method = method;
        }

        public override Type GetValueType()
        {
            return typeof(MethodBase);
        }

        public override VmValue Clone()
        {
            return new MethodValue(this.method);
        }

        public override object GetValue()
        {
            return this.method;
        }

        /// <summary>
        /// A non-MethodBase argument fails the cast with InvalidCastException, while null is
        /// accepted.
        /// </summary>
        public override void SetValue(object value)
        {
            this.method = (MethodBase)value;
        }

        public override bool IsTrue()
        {
            return this.method != null;
        }

        /// <summary>
        /// Returns the native entry point of the method through its runtime handle, so the slot can
        /// be used where a function address is expected.
        /// </summary>
        public override IntPtr ToIntPtr()
        {
            return this.method.MethodHandle.GetFunctionPointer();
        }
    }

    private sealed partial class NativeIntValue : VmScalar
    {
        /// <summary>
        /// Raw pointer value that GetValue and ToIntPtr return unchanged.
        /// </summary>
        private IntPtr value;
        /// <summary>
        /// Numeric companion built by CreateNumeric from value. All the other conversions and
        /// ConvertTo forward to it, so it must be rebuilt whenever value changes.
        /// </summary>
        private VmValue numeric;

        public NativeIntValue(IntPtr value)
        {
            this.SetValue(value);
        }

        /// <summary>
        /// Chooses the width by process bitness. On a 64-bit process a pointer of 16 becomes
        /// Int64Value(16). On a 32-bit process ToInt32 always fits, because IntPtr is itself 4 bytes.
        /// </summary>
        private static VmValue CreateNumeric(IntPtr pointer)
        {
            if (IntPtr.Size == 4)
            {
                int value32 = pointer.ToInt32();
                return new Int32Value(value32);
            }
            long value64 = pointer.ToInt64();
            return new Int64Value(value64);
        }

        public override Type GetValueType()
        {
            return typeof(IntPtr);
        }

        /// <summary>
        /// Reports the companion's type code rather than anything specific to IntPtr, so callers
        /// treat the value as a plain 32- or 64-bit integer.
        /// </summary>
        public override TypeCode GetTypeCode()
        {
            return this.numeric.GetTypeCode();
        }

        public override VmValue Clone()
        {
            return new NativeIntValue(this.value);
        }

        public override object GetValue()
        {
            return this.value;
        }

        /// <summary>
        /// Unboxing a non-IntPtr argument throws InvalidCastException and null throws
        /// NullReferenceException. The companion is refreshed right after, keeping both fields in
        /// step.
        /// </summary>
        public override void SetValue(object value)
        {
            this.value = (IntPtr)value;
            this.numeric = CreateNumeric(this.value);
        }

        public override bool IsTrue()
        {
            return this.value != IntPtr.Zero;
        }

        public override sbyte ToSByte()
        {
            return this.numeric.ToSByte();
        }

        public override short ToInt16()
        {
            return this.numeric.ToInt16();
        }

        public override int ToInt32()
        {
            return this.numeric.ToInt32();
        }

        public override long ToInt64()
        {
            return this.numeric.ToInt64();
        }

        public override byte ToByte()
        {
            return this.numeric.ToByte();
        }

        public override ushort ToUInt16()
        {
            return this.numeric.ToUInt16();
        }

        public override uint ToUInt32()
        {
            return this.numeric.ToUInt32();
        }

        public override ulong ToUInt64()
        {
            return this.numeric.ToUInt64();
        }

        public override float ToSingle()
        {
            return this.numeric.ToSingle();
        }

        public override double ToDouble()
        {
            return this.numeric.ToDouble();
        }

        /// <summary>
        /// Skips the companion and returns the stored pointer directly.
        /// </summary>
        public override IntPtr ToIntPtr()
        {
            return this.value;
        }

        public override UIntPtr ToUIntPtr()
        {
            return this.numeric.ToUIntPtr();
        }

        public override object ConvertTo(Type type, bool asUnsigned)
        {
            return this.numeric.ConvertTo(type, asUnsigned);
        }
    }

    private sealed partial class NativeUIntValue : VmScalar
    {
        /// <summary>
        /// Raw unsigned pointer value. Only GetValue and ToUIntPtr return it unchanged.
        /// </summary>
        private UIntPtr value;
        private VmValue numeric;

        public NativeUIntValue(UIntPtr value)
        {
            this.SetValue(value);
        }

        /// <summary>
        /// Keeps the bit pattern and reinterprets it as signed. On a 32-bit process a UIntPtr of
        /// 4294967295 becomes Int32Value(-1). On a 64-bit process values above long.MaxValue likewise
        /// become negative Int64Value values.
        /// </summary>
        private static VmValue CreateNumeric(UIntPtr pointer)
        {
            if (IntPtr.Size == 4)
            {
                uint value32 = pointer.ToUInt32();
                return new Int32Value((int)value32);
            }
            ulong value64 = pointer.ToUInt64();
            return new Int64Value((long)value64);
        }

        public override Type GetValueType()
        {
            return typeof(UIntPtr);
        }

        public override TypeCode GetTypeCode()
        {
            return this.numeric.GetTypeCode();
        }

        public override VmValue Clone()
        {
            return new NativeUIntValue(this.value);
        }

        public override object GetValue()
        {
            return this.value;
        }

        /// <summary>
        /// Same unboxing rules as NativeIntValue: a wrong type throws InvalidCastException and null
        /// throws NullReferenceException. The signed companion is then rebuilt from the new value.
        /// </summary>
        public override void SetValue(object value)
        {
            this.value = (UIntPtr)value;
            this.numeric = CreateNumeric(this.value);
        }

        public override bool IsTrue()
        {
            return this.value != UIntPtr.Zero;
        }

        public override sbyte ToSByte()
        {
            return this.numeric.ToSByte();
        }

        public override short ToInt16()
        {
            return this.numeric.ToInt16();
        }

        public override int ToInt32()
        {
            return this.numeric.ToInt32();
        }

        public override long ToInt64()
        {
            return this.numeric.ToInt64();
        }

        public override byte ToByte()
        {
            return this.numeric.ToByte();
        }

        public override ushort ToUInt16()
        {
            return this.numeric.ToUInt16();
        }

        public override uint ToUInt32()
        {
            return this.numeric.ToUInt32();
        }

        public override ulong ToUInt64()
        {
            return this.numeric.ToUInt64();
        }

        public override float ToSingle()
        {
            return this.numeric.ToSingle();
        }

        public override double ToDouble()
        {
            return this.numeric.ToDouble();
        }

        /// <summary>
        /// Goes through the signed companion, so the bit pattern is kept even when the unsigned
        /// value exceeds the signed range.
        /// </summary>
        public override IntPtr ToIntPtr()
        {
            return this.numeric.ToIntPtr();
        }

        /// <summary>
        /// Returns the stored unsigned value directly, so the full unsigned range survives here.
        /// </summary>
        public override UIntPtr ToUIntPtr()
        {
            return this.value;
        }

        public override object ConvertTo(Type type, bool asUnsigned)
        {
            return this.numeric.ConvertTo(type, asUnsigned);
        }
    }

    private sealed partial class EnumValue : VmScalar
    {
        /// <summary>
        /// Boxed enum value whose concrete enum type GetValueType reports.
        /// </summary>
        private Enum value;
        /// <summary>
        /// Integer companion built from the enum's underlying value. ToUnderlying, GetTypeCode and
        /// every numeric conversion are forwarded to it.
        /// </summary>
        private VmValue numeric;

        public EnumValue(Enum value)
        {
            this.SetValue(value);
        }

        /// <summary>
        /// Switches on the enum's underlying type code. Unsigned types up to 32 bits are read as
        /// uint and bit-cast to int, so an underlying value of 3000000000 becomes
        /// Int32Value(-1294967296). UInt64 is bit-cast to long in the same way. Any other underlying
        /// type code throws InvalidOperationException.
        /// </summary>
        private static VmValue CreateNumeric(Enum value)
        {
            TypeCode typeCode = value.GetTypeCode();
            switch (typeCode)
            {
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                    {
                        uint unsigned32 = Convert.ToUInt32(value);
                        return new Int32Value((int)unsigned32);
                    }
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                    {
                        int value32 = Convert.ToInt32(value);
                        return new Int32Value(value32);
                    }
                case TypeCode.Int64:
                    {
                        long value64 = Convert.ToInt64(value);
                        return new Int64Value(value64);
                    }
                case TypeCode.UInt64:
                    {
                        ulong unsigned64 = Convert.ToUInt64(value);
                        return new Int64Value((long)unsigned64);
                    }
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Hands back the companion's underlying value, which drops the enum type and leaves only
        /// the integer.
        /// </summary>
        public override VmScalar ToUnderlying()
        {
            return this.numeric.ToUnderlying();
        }

        public override Type GetValueType()
        {
            return this.value.GetType();
        }

        public override TypeCode GetTypeCode()
        {
            return this.numeric.GetTypeCode();
        }

        public override VmValue Clone()
        {
            return new EnumValue(this.value);
        }

        public override object GetValue()
        {
            return this.value;
        }

        /// <summary>
        /// Null is rejected explicitly with ArgumentException, and a non-Enum argument fails the
        /// cast. Only after both checks pass is the companion rebuilt.
        /// </summary>
        public override void SetValue(object value)
        {
            if (value == null)
            {
                throw new ArgumentException();
            }
            this.value = (Enum)value;
            this.numeric = CreateNumeric(this.value);
        }

        public override byte ToByte()
        {
            return this.numeric.ToByte();
        }

        public override sbyte ToSByte()
        {
            return this.numeric.ToSByte();
        }

        public override short ToInt16()
        {
            return this.numeric.ToInt16();
        }

        public override ushort ToUInt16()
        {
            return this.numeric.ToUInt16();
        }

        public override int ToInt32()
        {
            return this.numeric.ToInt32();
        }

        public override uint ToUInt32()
        {
            return this.numeric.ToUInt32();
        }

        public override long ToInt64()
        {
            return this.numeric.ToInt64();
        }

        public override ulong ToUInt64()
        {
            return this.numeric.ToUInt64();
        }

        public override float ToSingle()
        {
            return this.numeric.ToSingle();
        }

        public override double ToDouble()
        {
            return this.numeric.ToDouble();
        }

        /// <summary>
        /// Picks the 4- or 8-byte conversion to match pointer size, so the companion's value is
        /// never narrowed on a 64-bit process.
        /// </summary>
        public override IntPtr ToIntPtr()
        {
            return new IntPtr(IntPtr.Size == 4 ? this.ToInt32() : this.ToInt64());
        }

        public override UIntPtr ToUIntPtr()
        {
            return new UIntPtr((IntPtr.Size == 4) ? this.ToUInt32() : this.ToUInt64());
        }

        public override object ConvertTo(Type type, bool asUnsigned)
        {
            return this.numeric.ConvertTo(type, asUnsigned);
        }
    }

    private sealed partial class PointerReference : VmReference
    {
        /// <summary>
        /// Unmanaged address that every read and write accesses directly. The code never checks it
        /// for validity or alignment.
        /// </summary>
        private IntPtr address;
        /// <summary>
        /// Decides how GetValue and SetValue treat the memory: value types are marshalled as whole
        /// structures, while other types restrict SetValue to primitive writes.
        /// </summary>
        private Type targetType;

        public PointerReference(IntPtr address, Type targetType)
        {
            this.address = address;
            this.targetType = targetType;
        }

        /// <summary>
        /// Reports the reflection Pointer type rather than targetType, and GetTypeCode returns
        /// Empty, so the slot is not treated as a primitive.
        /// </summary>
        public override Type GetValueType()
        {
            return typeof(Pointer);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Empty;
        }

        public override VmValue Clone()
        {
            return new PointerReference(this.address, this.targetType);
        }

        /// <summary>
        /// Copies a fresh boxed structure out of unmanaged memory on each call, so changes to the
        /// returned object are not written back. Non-value target types throw
        /// InvalidOperationException.
        /// </summary>
        public override object GetValue()
        {
            if (this.targetType.IsValueType)
            {
                return Marshal.PtrToStructure(this.address, this.targetType);
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Null is always rejected. For a value-type target the whole structure is marshalled in,
        /// and passing false means whatever the address held before is not released first.
        /// </summary>
        public override void SetValue(object value)
        {
            if (value == null)
            {
                throw new ArgumentException();
            }
            if (this.targetType.IsValueType)
            {
                Marshal.StructureToPtr(value, this.address, false);
                return;
            }
            // Reached only when targetType is not a value type, for example a pointer type. The
            // write width then follows the value's own runtime type: an Int16 writes 2 bytes and a
            // Double writes 8, whatever the target is.
            TypeCode typeCode = Type.GetTypeCode(value.GetType());
            switch (typeCode)
            {
                // Unsigned and signed variants of the same width are cast so that their bits are
                // kept, so a UInt32 of 4294967295 is written as the int -1.
                case TypeCode.SByte:
                    Marshal.WriteByte(this.address, (byte)Convert.ToSByte(value));
                    return;
                case TypeCode.Byte:
                    Marshal.WriteByte(this.address, Convert.ToByte(value));
                    return;
                case TypeCode.Char:
                    Marshal.WriteInt16(this.address, Convert.ToChar(value));
                    return;
                case TypeCode.Int16:
                    Marshal.WriteInt16(this.address, Convert.ToInt16(value));
                    return;
                case TypeCode.UInt16:
                    Marshal.WriteInt16(this.address, (short)Convert.ToUInt16(value));
                    return;
                case TypeCode.Int32:
                    Marshal.WriteInt32(this.address, Convert.ToInt32(value));
                    return;
                case TypeCode.UInt32:
                    Marshal.WriteInt32(this.address, (int)Convert.ToUInt32(value));
                    return;
                case TypeCode.Int64:
                    Marshal.WriteInt64(this.address, Convert.ToInt64(value));
                    return;
                case TypeCode.UInt64:
                    Marshal.WriteInt64(this.address, (long)Convert.ToUInt64(value));
                    return;
                // Floating-point values are written as their raw bits, so 1.0f is stored as the
                // integer bit pattern of that float. The read-back in ToSingle uses the same
                // machine byte order. Type codes without a case, such as Boolean, Decimal or
                // String, fall through to the ArgumentException.
                case TypeCode.Single:
                    Marshal.WriteInt32(this.address, BitConverter.ToInt32(BitConverter.GetBytes(Convert.ToSingle(value)), 0));
                    return;
                case TypeCode.Double:
                    Marshal.WriteInt64(this.address, BitConverter.ToInt64(BitConverter.GetBytes(Convert.ToDouble(value)), 0));
                    return;
            }
            throw new ArgumentException();
        }

        /// <summary>
        /// Each conversion reads exactly the width of the type it returns, regardless of
        /// targetType, and reinterprets the bits. An unsigned byte of 255 comes back as -1 here.
        /// </summary>
        public override sbyte ToSByte()
        {
            return (sbyte)Marshal.ReadByte(this.address);
        }

        public override short ToInt16()
        {
            return Marshal.ReadInt16(this.address);
        }

        public override int ToInt32()
        {
            return Marshal.ReadInt32(this.address);
        }

        public override long ToInt64()
        {
            return Marshal.ReadInt64(this.address);
        }

        /// <summary>
        /// Reads 2 bytes, matching the width that SetValue writes for a Char.
        /// </summary>
        public override char ToChar()
        {
            return (char)Marshal.ReadInt16(this.address);
        }

        public override byte ToByte()
        {
            return Marshal.ReadByte(this.address);
        }

        public override ushort ToUInt16()
        {
            return (ushort)Marshal.ReadInt16(this.address);
        }

        public override uint ToUInt32()
        {
            return (uint)Marshal.ReadInt32(this.address);
        }

        public override ulong ToUInt64()
        {
            return (ulong)Marshal.ReadInt64(this.address);
        }

        /// <summary>
        /// Reads 4 bytes as an integer and reinterprets the bits as a float, which reverses the
        /// Single write in SetValue.
        /// </summary>
        public override float ToSingle()
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(this.address)), 0);
        }

        public override double ToDouble()
        {
            return BitConverter.ToDouble(BitConverter.GetBytes(Marshal.ReadInt64(this.address)), 0);
        }

        /// <summary>
        /// Reads 4 or 8 bytes according to process bitness, so a pointer stored at the address is
        /// read back at full width.
        /// </summary>
        public override IntPtr ToIntPtr()
        {
            return new IntPtr((IntPtr.Size == 4) ? Marshal.ReadInt32(this.address) : Marshal.ReadInt64(this.address));
        }
    }
}
