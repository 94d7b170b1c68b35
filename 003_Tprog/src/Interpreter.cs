/*
 * Typed storage slots for the interpreter. Each class wraps one storage location or value behind
 * the shared aaq surface of __n765d17d765e9bcab76fd708f, __n3bc2e2052a98dc05973af84e, __n3621f36c4b023322c5d2f2f2, __nc57e3f627a2aaf38bbaa55b5 and the numeric
 * conversions. The reference slots (linked, field, array element and pointer) read and write
 * through to their location on every call and cache nothing. The native int, native unsigned int
 * and enum scalars keep the raw value next to an aas or aat numeric companion that __n3bc2e2052a98dc05973af84e
 * rebuilds; every numeric conversion is forwarded to that companion, so the two must change
 * together. PointerReference reads and writes unmanaged memory directly, sizing each access by the
 * type written or the conversion asked for.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class aai
{
    private sealed partial class abm : abk
    {
        /// <summary>
        /// Writes into fsj first, then reads fsj back and stores that result into fsk. fsk
        /// therefore receives whatever fsj actually holds after its own store, not the raw
        /// argument. Swapping the two steps would copy the old value.
        /// </summary>
        public override void __n3bc2e2052a98dc05973af84e(object value)
        {
            this.fsj.__n3bc2e2052a98dc05973af84e(value);
            this.fsk.__n3bc2e2052a98dc05973af84e(this.fsj.__n765d17d765e9bcab76fd708f());
        }

        /// <summary>
        /// Checks only that fsj is set. The value it holds is never looked at, so a link to a zero
        /// or false value still counts as true.
        /// </summary>
        public override bool __nbe2b39663b21cdcdaca64e0d()
        {
            return this.fsj != null;
        }
    }

    private sealed partial class FieldReference : abk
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

        public override Type __nc57e3f627a2aaf38bbaa55b5()
        {
            return this.field.FieldType;
        }

        /// <summary>
        /// The clone shares the same field and target, so it aliases the same storage rather than
        /// snapshotting the current value.
        /// </summary>
        public override aaq __n3621f36c4b023322c5d2f2f2()
        {
            return new FieldReference(this.field, this.target);
        }

        public override object __n765d17d765e9bcab76fd708f()
        {
            return this.field.GetValue(this.target);
        }

        public override void __n3bc2e2052a98dc05973af84e(object value)
        {
            this.field.SetValue(this.target, value);
        }
    }

    private sealed class ArrayElementReference : abk
    {
        /// <summary>
        /// The wrapped array is shared, not copied, so writes through this slot are visible to
        /// every holder of the array.
        /// </summary>
        private Array array;
        /// <summary>
        /// Not range-checked here. An out-of-range index only fails when __n765d17d765e9bcab76fd708f or __n3bc2e2052a98dc05973af84e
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
        public override Type __nc57e3f627a2aaf38bbaa55b5()
        {
            return this.array.GetType().GetElementType();
        }

        /// <summary>
        /// Aliases the same element of the same array, so it is not a snapshot.
        /// </summary>
        public override aaq __n3621f36c4b023322c5d2f2f2()
        {
            return new ArrayElementReference(this.array, this.index);
        }

        public override object __n765d17d765e9bcab76fd708f()
        {
            return this.array.GetValue(this.index);
        }

        public override void __n3bc2e2052a98dc05973af84e(object value)
        {
            this.array.SetValue(value, this.index);
        }
    }

    private sealed class MethodValue : aar
    {
        /// <summary>
        /// May be null after __n3bc2e2052a98dc05973af84e(null). __nbe2b39663b21cdcdaca64e0d reports that case as false, while A956616B
        /// would then throw a NullReferenceException.
        /// </summary>
        private MethodBase method;

        public MethodValue(MethodBase method)
        {
            this.method = method;
        }

        public override Type __nc57e3f627a2aaf38bbaa55b5()
        {
            return typeof(MethodBase);
        }

        public override aaq __n3621f36c4b023322c5d2f2f2()
        {
            return new MethodValue(this.method);
        }

        public override object __n765d17d765e9bcab76fd708f()
        {
            return this.method;
        }

        /// <summary>
        /// A non-MethodBase argument fails the cast with InvalidCastException, while null is
        /// accepted.
        /// </summary>
        public override void __n3bc2e2052a98dc05973af84e(object value)
        {
            this.method = (MethodBase)value;
        }

        public override bool __nbe2b39663b21cdcdaca64e0d()
        {
            return this.method != null;
        }

        /// <summary>
        /// Returns the native entry point of the method through its runtime handle, so the slot can
        /// be used where a function address is expected.
        /// </summary>
        public override IntPtr A956616B()
        {
            return this.method.MethodHandle.GetFunctionPointer();
        }
    }

    private sealed partial class abq : aar
    {
        /// <summary>
        /// Raw pointer value that __n765d17d765e9bcab76fd708f and A956616B return unchanged.
        /// </summary>
        private IntPtr value;
        /// <summary>
        /// Numeric companion built by CreateNumeric from value. All the other conversions and
        /// D48C3229 forward to it, so it must be rebuilt whenever value changes.
        /// </summary>
        private aaq numeric;

        public abq(IntPtr value)
        {
            this.__n3bc2e2052a98dc05973af84e(value);
        }

        /// <summary>
        /// Chooses the width by process bitness. On a 64-bit process a pointer of 16 becomes
        /// aat(16). On a 32-bit process F3B4B821 always fits, because IntPtr is itself 4 bytes.
        /// </summary>
        private static aaq CreateNumeric(IntPtr pointer)
        {
            if (IntPtr.Size == 4)
            {
                int value32 = pointer.ToInt32();
                return new aas(value32);
            }
            long value64 = pointer.ToInt64();
            return new aat(value64);
        }

        public override Type __nc57e3f627a2aaf38bbaa55b5()
        {
            return typeof(IntPtr);
        }

        /// <summary>
        /// Reports the companion's type code rather than anything specific to IntPtr, so callers
        /// treat the value as a plain 32- or 64-bit integer.
        /// </summary>
        public override TypeCode __nd6e7e97bc9ea580e61f5a48c()
        {
            return this.numeric.__nd6e7e97bc9ea580e61f5a48c();
        }

        public override aaq __n3621f36c4b023322c5d2f2f2()
        {
            return new abq(this.value);
        }

        public override object __n765d17d765e9bcab76fd708f()
        {
            return this.value;
        }

        /// <summary>
        /// Unboxing a non-IntPtr argument throws InvalidCastException and null throws
        /// NullReferenceException. The companion is refreshed right after, keeping both fields in
        /// step.
        /// </summary>
        public override void __n3bc2e2052a98dc05973af84e(object value)
        {
            this.value = (IntPtr)value;
            this.numeric = CreateNumeric(this.value);
        }

        public override bool __nbe2b39663b21cdcdaca64e0d()
        {
            return this.value != IntPtr.Zero;
        }

        public override sbyte __nae6db5ca56a8712877e8e9db()
        {
            return this.numeric.__nae6db5ca56a8712877e8e9db();
        }

        public override short F70FAC08()
        {
            return this.numeric.F70FAC08();
        }

        public override int F3B4B821()
        {
            return this.numeric.F3B4B821();
        }

        public override long C4628010()
        {
            return this.numeric.C4628010();
        }

        public override byte __n51522fc3e1d5b2d477472e35()
        {
            return this.numeric.__n51522fc3e1d5b2d477472e35();
        }

        public override ushort CC107EB2()
        {
            return this.numeric.CC107EB2();
        }

        public override uint __ndb5fc509ddcfd427abcb2279()
        {
            return this.numeric.__ndb5fc509ddcfd427abcb2279();
        }

        public override ulong __n3ebe931c9d54c81957f0303e()
        {
            return this.numeric.__n3ebe931c9d54c81957f0303e();
        }

        public override float AB4B77F8()
        {
            return this.numeric.AB4B77F8();
        }

        public override double __n33f332db5fada3fded90ed63()
        {
            return this.numeric.__n33f332db5fada3fded90ed63();
        }

        /// <summary>
        /// Skips the companion and returns the stored pointer directly.
        /// </summary>
        public override IntPtr A956616B()
        {
            return this.value;
        }

        public override UIntPtr __n17a5386d589d9be9160938b4()
        {
            return this.numeric.__n17a5386d589d9be9160938b4();
        }

        public override object D48C3229(Type type, bool flag)
        {
            return this.numeric.D48C3229(type, flag);
        }
    }

    private sealed partial class abr : aar
    {
        /// <summary>
        /// Raw unsigned pointer value. Only __n765d17d765e9bcab76fd708f and __n17a5386d589d9be9160938b4 return it unchanged.
        /// </summary>
        private UIntPtr value;
        private aaq numeric;

        public abr(UIntPtr value)
        {
            this.__n3bc2e2052a98dc05973af84e(value);
        }

        /// <summary>
        /// Keeps the bit pattern and reinterprets it as signed. On a 32-bit process a UIntPtr of
        /// 4294967295 becomes aas(-1). On a 64-bit process values above long.MaxValue likewise
        /// become negative aat values.
        /// </summary>
        private static aaq CreateNumeric(UIntPtr pointer)
        {
            if (IntPtr.Size == 4)
            {
                uint value32 = pointer.ToUInt32();
                return new aas((int)value32);
            }
            ulong value64 = pointer.ToUInt64();
            return new aat((long)value64);
        }

        public override Type __nc57e3f627a2aaf38bbaa55b5()
        {
            return typeof(UIntPtr);
        }

        public override TypeCode __nd6e7e97bc9ea580e61f5a48c()
        {
            return this.numeric.__nd6e7e97bc9ea580e61f5a48c();
        }

        public override aaq __n3621f36c4b023322c5d2f2f2()
        {
            return new abr(this.value);
        }

        public override object __n765d17d765e9bcab76fd708f()
        {
            return this.value;
        }

        /// <summary>
        /// Same unboxing rules as abq: a wrong type throws InvalidCastException and null
        /// throws NullReferenceException. The signed companion is then rebuilt from the new value.
        /// </summary>
        public override void __n3bc2e2052a98dc05973af84e(object value)
        {
            this.value = (UIntPtr)value;
            this.numeric = CreateNumeric(this.value);
        }

        public override bool __nbe2b39663b21cdcdaca64e0d()
        {
            return this.value != UIntPtr.Zero;
        }

        public override sbyte __nae6db5ca56a8712877e8e9db()
        {
            return this.numeric.__nae6db5ca56a8712877e8e9db();
        }

        public override short F70FAC08()
        {
            return this.numeric.F70FAC08();
        }

        public override int F3B4B821()
        {
            return this.numeric.F3B4B821();
        }

        public override long C4628010()
        {
            return this.numeric.C4628010();
        }

        public override byte __n51522fc3e1d5b2d477472e35()
        {
            return this.numeric.__n51522fc3e1d5b2d477472e35();
        }

        public override ushort CC107EB2()
        {
            return this.numeric.CC107EB2();
        }

        public override uint __ndb5fc509ddcfd427abcb2279()
        {
            return this.numeric.__ndb5fc509ddcfd427abcb2279();
        }

        public override ulong __n3ebe931c9d54c81957f0303e()
        {
            return this.numeric.__n3ebe931c9d54c81957f0303e();
        }

        public override float AB4B77F8()
        {
            return this.numeric.AB4B77F8();
        }

        public override double __n33f332db5fada3fded90ed63()
        {
            return this.numeric.__n33f332db5fada3fded90ed63();
        }

        /// <summary>
        /// Goes through the signed companion, so the bit pattern is kept even when the unsigned
        /// value exceeds the signed range.
        /// </summary>
        public override IntPtr A956616B()
        {
            return this.numeric.A956616B();
        }

        /// <summary>
        /// Returns the stored unsigned value directly, so the full unsigned range survives here.
        /// </summary>
        public override UIntPtr __n17a5386d589d9be9160938b4()
        {
            return this.value;
        }

        public override object D48C3229(Type type, bool flag)
        {
            return this.numeric.D48C3229(type, flag);
        }
    }

    private sealed partial class abs : aar
    {
        /// <summary>
        /// Boxed enum value whose concrete enum type __nc57e3f627a2aaf38bbaa55b5 reports.
        /// </summary>
        private Enum value;
        /// <summary>
        /// Integer companion built from the enum's underlying value. __n31758162d0c2d03cf9bacc53, __nd6e7e97bc9ea580e61f5a48c and
        /// every numeric conversion are forwarded to it.
        /// </summary>
        private aaq numeric;

        public abs(Enum value)
        {
            this.__n3bc2e2052a98dc05973af84e(value);
        }

        /// <summary>
        /// Switches on the enum's underlying type code. Unsigned types up to 32 bits are read as
        /// uint and bit-cast to int, so an underlying value of 3000000000 becomes
        /// aas(-1294967296). UInt64 is bit-cast to long in the same way. Any other underlying
        /// type code throws InvalidOperationException.
        /// </summary>
        private static aaq CreateNumeric(Enum value)
        {
            TypeCode typeCode = value.GetTypeCode();
            switch (typeCode)
            {
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                    {
                        uint unsigned32 = Convert.ToUInt32(value);
                        return new aas((int)unsigned32);
                    }
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                    {
                        int value32 = Convert.ToInt32(value);
                        return new aas(value32);
                    }
                case TypeCode.Int64:
                    {
                        long value64 = Convert.ToInt64(value);
                        return new aat(value64);
                    }
                case TypeCode.UInt64:
                    {
                        ulong unsigned64 = Convert.ToUInt64(value);
                        return new aat((long)unsigned64);
                    }
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Hands back the companion's underlying value, which drops the enum type and leaves only
        /// the integer.
        /// </summary>
        public override aar __n31758162d0c2d03cf9bacc53()
        {
            return this.numeric.__n31758162d0c2d03cf9bacc53();
        }

        public override Type __nc57e3f627a2aaf38bbaa55b5()
        {
            return this.value.GetType();
        }

        public override TypeCode __nd6e7e97bc9ea580e61f5a48c()
        {
            return this.numeric.__nd6e7e97bc9ea580e61f5a48c();
        }

        public override aaq __n3621f36c4b023322c5d2f2f2()
        {
            return new abs(this.value);
        }

        public override object __n765d17d765e9bcab76fd708f()
        {
            return this.value;
        }

        /// <summary>
        /// Null is rejected explicitly with ArgumentException, and a non-Enum argument fails the
        /// cast. Only after both checks pass is the companion rebuilt.
        /// </summary>
        public override void __n3bc2e2052a98dc05973af84e(object value)
        {
            if (value == null)
            {
                throw new ArgumentException();
            }
            this.value = (Enum)value;
            this.numeric = CreateNumeric(this.value);
        }

        public override byte __n51522fc3e1d5b2d477472e35()
        {
            return this.numeric.__n51522fc3e1d5b2d477472e35();
        }

        public override sbyte __nae6db5ca56a8712877e8e9db()
        {
            return this.numeric.__nae6db5ca56a8712877e8e9db();
        }

        public override short F70FAC08()
        {
            return this.numeric.F70FAC08();
        }

        public override ushort CC107EB2()
        {
            return this.numeric.CC107EB2();
        }

        public override int F3B4B821()
        {
            return this.numeric.F3B4B821();
        }

        public override uint __ndb5fc509ddcfd427abcb2279()
        {
            return this.numeric.__ndb5fc509ddcfd427abcb2279();
        }

        public override long C4628010()
        {
            return this.numeric.C4628010();
        }

        public override ulong __n3ebe931c9d54c81957f0303e()
        {
            return this.numeric.__n3ebe931c9d54c81957f0303e();
        }

        public override float AB4B77F8()
        {
            return this.numeric.AB4B77F8();
        }

        public override double __n33f332db5fada3fded90ed63()
        {
            return this.numeric.__n33f332db5fada3fded90ed63();
        }

        /// <summary>
        /// Picks the 4- or 8-byte conversion to match pointer size, so the companion's value is
        /// never narrowed on a 64-bit process.
        /// </summary>
        public override IntPtr A956616B()
        {
            return new IntPtr(IntPtr.Size == 4 ? this.F3B4B821() : this.C4628010());
        }

        public override UIntPtr __n17a5386d589d9be9160938b4()
        {
            return new UIntPtr((IntPtr.Size == 4) ? this.__ndb5fc509ddcfd427abcb2279() : this.__n3ebe931c9d54c81957f0303e());
        }

        public override object D48C3229(Type type, bool flag)
        {
            return this.numeric.D48C3229(type, flag);
        }
    }

    private sealed partial class PointerReference : abk
    {
        /// <summary>
        /// Unmanaged address that every read and write accesses directly. The code never checks it
        /// for validity or alignment.
        /// </summary>
        private IntPtr address;
        /// <summary>
        /// Decides how __n765d17d765e9bcab76fd708f and __n3bc2e2052a98dc05973af84e treat the memory: value types are marshalled as whole
        /// structures, while other types restrict __n3bc2e2052a98dc05973af84e to primitive writes.
        /// </summary>
        private Type targetType;

        public PointerReference(IntPtr address, Type targetType)
        {
            this.address = address;
            this.targetType = targetType;
        }

        /// <summary>
        /// Reports the reflection Pointer type rather than targetType, and __nd6e7e97bc9ea580e61f5a48c returns
        /// Empty, so the slot is not treated as a primitive.
        /// </summary>
        public override Type __nc57e3f627a2aaf38bbaa55b5()
        {
            return typeof(Pointer);
        }

        public override TypeCode __nd6e7e97bc9ea580e61f5a48c()
        {
            return TypeCode.Empty;
        }

        public override aaq __n3621f36c4b023322c5d2f2f2()
        {
            return new PointerReference(this.address, this.targetType);
        }

        /// <summary>
        /// Copies a fresh boxed structure out of unmanaged memory on each call, so changes to the
        /// returned object are not written back. Non-value target types throw
        /// InvalidOperationException.
        /// </summary>
        public override object __n765d17d765e9bcab76fd708f()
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
        public override void __n3bc2e2052a98dc05973af84e(object value)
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
                // integer bit pattern of that float. The read-back in AB4B77F8 uses the same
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
        public override sbyte __nae6db5ca56a8712877e8e9db()
        {
            return (sbyte)Marshal.ReadByte(this.address);
        }

        public override short F70FAC08()
        {
            return Marshal.ReadInt16(this.address);
        }

        public override int F3B4B821()
        {
            return Marshal.ReadInt32(this.address);
        }

        public override long C4628010()
        {
            return Marshal.ReadInt64(this.address);
        }

        /// <summary>
        /// Reads 2 bytes, matching the width that __n3bc2e2052a98dc05973af84e writes for a Char.
        /// </summary>
        public override char EDD0DFAF()
        {
            return (char)Marshal.ReadInt16(this.address);
        }

        public override byte __n51522fc3e1d5b2d477472e35()
        {
            return Marshal.ReadByte(this.address);
        }

        public override ushort CC107EB2()
        {
            return (ushort)Marshal.ReadInt16(this.address);
        }

        public override uint __ndb5fc509ddcfd427abcb2279()
        {
            return (uint)Marshal.ReadInt32(this.address);
        }

        public override ulong __n3ebe931c9d54c81957f0303e()
        {
            return (ulong)Marshal.ReadInt64(this.address);
        }

        /// <summary>
        /// Reads 4 bytes as an integer and reinterprets the bits as a float, which reverses the
        /// Single write in __n3bc2e2052a98dc05973af84e.
        /// </summary>
        public override float AB4B77F8()
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(this.address)), 0);
        }

        public override double __n33f332db5fada3fded90ed63()
        {
            return BitConverter.ToDouble(BitConverter.GetBytes(Marshal.ReadInt64(this.address)), 0);
        }

        /// <summary>
        /// Reads 4 or 8 bytes according to process bitness, so a pointer stored at the address is
        /// read back at full width.
        /// </summary>
        public override IntPtr A956616B()
        {
            return new IntPtr((IntPtr.Size == 4) ? Marshal.ReadInt32(this.address) : Marshal.ReadInt64(this.address));
        }
    }
}
