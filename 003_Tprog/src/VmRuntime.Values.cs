/*
 * Wraps single values (integers of each width, bool, char, string, object, pointer, boxed value
 * type, array) in holder classes that share one set of virtual members to report a type, clone,
 * read the boxed content, overwrite it from any object through Convert, and narrow to other
 * integer widths. Holders of 32 bits or less widen to int and wrap that int in a new Int32Value, while
 * the ulong holder widens to long and wraps it in Int64Value. Their narrowing members use plain casts, so
 * with default compiler settings they keep the low bits instead of throwing; DoubleValue's ConvertTo uses
 * checked casts instead. The pointer holder keeps a numeric shadow in step with every assignment
 * and sends each numeric conversion to it. The VmReference subclasses pass calls on to another holder
 * instead of storing a value.
 */
using System;
using System.Reflection;
public partial class VmRuntime {
    /// <summary>
    /// Base of every holder. A member a holder does not override answers here: the type code, the
    /// truth test, the unsigned reading, the int form and ConvertTo come from the stack value that
    /// ToUnderlying gives; the narrower forms cut the int form and the wider and
    /// floating forms widen the long form, with plain casts. A stack value has no other value to
    /// ask, so there these members throw InvalidOperationException, as the operators do.
    /// </summary>
    private abstract class VmValue {
        public abstract Type GetValueType();
        public abstract VmValue Clone();
        public abstract object GetValue();
        public abstract void SetValue(object value);
        public abstract VmScalar ToUnderlying();
        private VmScalar Underlying() {
            VmScalar value = this.ToUnderlying();
            if (value == this)
                throw new InvalidOperationException();
            return value;
        }
        public virtual TypeCode GetTypeCode() {
            return this.Underlying().GetTypeCode();
        }
        public virtual bool IsTrue() {
            return this.Underlying().IsTrue();
        }
        public virtual VmValue ToUnsignedValue() {
            return this.Underlying().ToUnsignedValue();
        }
        /// <summary>
        /// True only for the VmReference holders, which pass their calls on to another holder.
        /// </summary>
        public virtual bool IsReference() {
            return false;
        }
        public virtual int ToInt32() {
            return this.Underlying().ToInt32();
        }
        public virtual sbyte ToSByte() {
            return (sbyte) this.ToInt32();
        }
        public virtual byte ToByte() {
            return (byte) this.ToInt32();
        }
        public virtual short ToInt16() {
            return (short) this.ToInt32();
        }
        public virtual ushort ToUInt16() {
            return (ushort) this.ToInt32();
        }
        public virtual char ToChar() {
            return (char) this.ToInt32();
        }
        public virtual uint ToUInt32() {
            return (uint) this.ToInt32();
        }
        public virtual long ToInt64() {
            return (long) this.ToInt32();
        }
        public virtual ulong ToUInt64() {
            return (ulong) this.ToInt64();
        }
        public virtual float ToSingle() {
            return (float) this.ToInt64();
        }
        public virtual double ToDouble() {
            return (double) this.ToInt64();
        }
        public virtual IntPtr ToIntPtr() {
            if (IntPtr.Size == 4) return new IntPtr(this.ToInt32());
            return new IntPtr(this.ToInt64());
        }
        public virtual UIntPtr ToUIntPtr() {
            if (IntPtr.Size == 4) return new UIntPtr(this.ToUInt32());
            return new UIntPtr(this.ToUInt64());
        }
        public virtual object ConvertTo(Type targetType, bool asUnsigned) {
            return this.Underlying().ConvertTo(targetType, asUnsigned);
        }
    }
    /// <summary>
    /// Base of the stack values, each its own underlying value. The type code is Object unless the
    /// holder reports another, and a value with no unsigned form, such as a float, is its own.
    /// </summary>
    private abstract class VmScalar : VmValue {
        public override VmScalar ToUnderlying() {
            return this;
        }
        public override TypeCode GetTypeCode() {
            return TypeCode.Object;
        }
        public override VmValue ToUnsignedValue() {
            return this;
        }
    }
    /// <summary>
    /// The other half of Int32Value. Only ToInt32 is overridden among the integer forms; the others come
    /// from the VmValue defaults, which cast this int.
    /// </summary>
    private sealed partial class Int32Value : VmScalar {
        private int number;
        public Int32Value(int value) {
            this.number = value;
        }
        public override Type GetValueType() {
            return typeof(int);
        }
        public override TypeCode GetTypeCode() {
            return TypeCode.Int32;
        }
        public override VmValue Clone() {
            return new Int32Value(this.number);
        }
        public override object GetValue() {
            return this.number;
        }
        public override void SetValue(object value) {
            this.number = Convert.ToInt32(value);
        }
        public override bool IsTrue() {
            return this.number != 0;
        }
        /// <summary>
        /// Reinterprets the bits as a uint holder, so -1 becomes 4294967295.
        /// </summary>
        public override VmValue ToUnsignedValue() {
            return new UInt32Value((uint) this.number);
        }
        public override int ToInt32() {
            return this.number;
        }
    }
    private sealed partial class DoubleValue : VmScalar {
        /// <summary>
        /// Converts number to the requested type with checked casts, so a value outside the target
        /// range throws OverflowException instead of wrapping. asUnsigned only changes the SByte
        /// and Int16 paths.
        /// </summary>
        public override object ConvertTo(Type targetType, bool asUnsigned) {
            // Pointer-sized targets are tested by reference before the TypeCode switch, because
            // Type.GetTypeCode reports TypeCode.Object for IntPtr and UIntPtr and the switch has
            // no case for that.
            if ((object) targetType == (object) typeof(IntPtr))
                return new IntPtr(checked ((long) this.number));
            if ((object) targetType == (object) typeof(UIntPtr))
                return new UIntPtr(checked ((ulong) this.number));
            switch (Type.GetTypeCode(targetType)) {
                // With asUnsigned the value first goes through a checked conversion to uint, so a
                // negative value throws there, before the narrowing cast. For example, -1 returns
                // (sbyte)-1 when asUnsigned is false and throws when it is true.
                case TypeCode.SByte:
                    if (!asUnsigned) return checked ((sbyte) this.number);
                    return checked ((sbyte) (uint) this.number);
                case TypeCode.Byte:
                    return checked ((byte) this.number);
                case TypeCode.Int16:
                    // Same two paths as the SByte case: with asUnsigned, -5 fails the checked uint
                    // step and 40000 fails the short step, while without it -5 comes back as -5.
                    if (!asUnsigned) return checked ((short) this.number);
                    return checked ((short) (uint) this.number);
                case TypeCode.UInt16:
                    return checked ((ushort) this.number);
                case TypeCode.Int32:
                    return checked ((int) this.number);
                case TypeCode.UInt32:
                    return checked ((uint) this.number);
                case TypeCode.Int64:
                    return checked ((long) this.number);
                case TypeCode.UInt64:
                    return checked ((ulong) this.number);
                // Double returns number boxed as it is, with no conversion.
                case TypeCode.Double:
                    return this.number;
            }
            // Any type code without a case above, such as Single, Decimal, Boolean, Char or
            // String, ends here with ArgumentException.
            throw new ArgumentException();
        }
    }
    private sealed partial class StringValue : VmScalar {
        /// <summary>
        /// Holds the string content. It can be null, which IsTrue reports as false.
        /// </summary>
        private string text;
        public StringValue(string value) {
            this.text = value;
        }
        public override Type GetValueType() {
            return typeof(string);
        }
        /// <summary>
        /// Reports TypeCode.Object even though the CLR type reported above is string, so type-code
        /// based callers treat this holder like the object holders.
        /// </summary>
        public override TypeCode GetTypeCode() {
            return TypeCode.Object;
        }
        public override VmValue Clone() {
            return new StringValue(this.text);
        }
        public override object GetValue() {
            return this.text;
        }
        public override void SetValue(object value) {
            // null is kept as null. Any other value is turned into text by Convert.ToString, so
            // assigning the int 42 stores "42".
            this.text = value == null ? null : Convert.ToString(value);
        }
        public override bool IsTrue() {
            return this.text != null;
        }
        public override string ToString() {
            return this.text;
        }
    }
    /// <summary>
    /// Holds a short. Its conversion members apply plain casts to number, so with default settings
    /// a negative value reinterprets into the unsigned forms.
    /// </summary>
    private sealed class Int16Value : VmValue {
        private short number;
        public Int16Value(short value) : base() {
            this.number = value;
        }
        public override Type GetValueType() {
            return typeof(short);
        }
        public override VmValue Clone() {
            return new Int16Value(this.number);
        }
        public override object GetValue() {
            return this.number;
        }
        public override void SetValue(object value) {
            // Convert.ToInt16 throws OverflowException for values outside -32768..32767 and
            // FormatException for text that is not a number. A null value becomes 0.
            this.number = Convert.ToInt16(value);
        }
        /// <summary>
        /// Widens through ToInt32, so the new Int32Value always receives the sign-extended int, for
        /// example -1 stays -1.
        /// </summary>
        public override VmScalar ToUnderlying() {
            return new Int32Value(this.ToInt32());
        }
        public override sbyte ToSByte() {
            return (sbyte) this.number;
        }
        public override byte ToByte() {
            // Keeps only the low 8 bits: 300 (0x12C) becomes 44, and -1 becomes 255.
            return (byte) this.number;
        }
        public override short ToInt16() {
            return this.number;
        }
        public override ushort ToUInt16() {
            // Reinterprets the bits without checking: -1 becomes 65535.
            return (ushort) this.number;
        }
        public override int ToInt32() {
            return (int) this.number;
        }
        public override uint ToUInt32() {
            // Sign-extends before reinterpreting: -1 becomes 4294967295.
            return (uint) this.number;
        }
    }
    private sealed partial class UInt16Value : VmValue {
        /// <summary>
        /// Holds an unsigned 16-bit value. The int form is always non-negative, but the short form
        /// wraps for values above 32767.
        /// </summary>
        private ushort number;
        public UInt16Value(ushort value) {
            this.number = value;
        }
        public override Type GetValueType() {
            return typeof(ushort);
        }
        public override VmValue Clone() {
            return new UInt16Value(this.number);
        }
        public override object GetValue() {
            return this.number;
        }
        public override void SetValue(object value) {
            // Convert.ToUInt16 throws OverflowException for negative input or input above 65535.
            this.number = Convert.ToUInt16(value);
        }
        public override VmScalar ToUnderlying() {
            return new Int32Value(this.ToInt32());
        }
        public override sbyte ToSByte() {
            return (sbyte) this.number;
        }
        public override byte ToByte() {
            return (byte) this.number;
        }
        public override short ToInt16() {
            // Bit reinterpretation: 65535 becomes -1 and 40000 becomes -25536.
            return (short) this.number;
        }
        public override ushort ToUInt16() {
            return this.number;
        }
        public override int ToInt32() {
            return (int) this.number;
        }
        public override uint ToUInt32() {
            return (uint) this.number;
        }
    }
    private sealed partial class BooleanValue : VmValue {
        /// <summary>
        /// Holds a bool. Only the int conversion is overridden here; it gives 1 for true and 0 for
        /// false.
        /// </summary>
        private bool flag;
        public BooleanValue(bool value) {
            this.flag = value;
        }
        public override Type GetValueType() {
            return typeof(bool);
        }
        public override VmValue Clone() {
            return new BooleanValue(this.flag);
        }
        public override object GetValue() {
            return this.flag;
        }
        public override void SetValue(object value) {
            // Convert.ToBoolean accepts numbers, where any non-zero is true, and the strings
            // "True"/"False" in any case. A null value becomes false.
            this.flag = Convert.ToBoolean(value);
        }
        public override VmScalar ToUnderlying() {
            // The int passed to Int32Value here is always 0 or 1, from ToInt32 below.
            return new Int32Value(this.ToInt32());
        }
        public override int ToInt32() {
            if (!this.flag) return 0;
            return 1;
        }
    }
    private sealed partial class CharValue : VmValue {
        /// <summary>
        /// Holds a UTF-16 code unit. The numeric forms come from its code point value.
        /// </summary>
        private char number;
        public CharValue(char value) {
            this.number = value;
        }
        public override Type GetValueType() {
            return typeof(char);
        }
        public override VmValue Clone() {
            return new CharValue(this.number);
        }
        public override object GetValue() {
            return this.number;
        }
        public override void SetValue(object value) {
            // Convert.ToChar takes a one-character string or an integer in 0..65535. A longer
            // string throws FormatException and an out-of-range number throws OverflowException.
            this.number = Convert.ToChar(value);
        }
        public override VmScalar ToUnderlying() {
            return new Int32Value(this.ToInt32());
        }
        public override sbyte ToSByte() {
            // Truncates the 16-bit code point: 'A' (65) stays 65, while 0x0141 becomes 0x41.
            return (sbyte) this.number;
        }
        public override byte ToByte() {
            return (byte) this.number;
        }
        public override short ToInt16() {
            // Code points above 0x7FFF become negative shorts, so 0xFFFF becomes -1.
            return (short) this.number;
        }
        public override ushort ToUInt16() {
            return (ushort) this.number;
        }
        public override int ToInt32() {
            return (int) this.number;
        }
        public override uint ToUInt32() {
            return (uint) this.number;
        }
    }
    private sealed partial class ByteValue : VmValue {
        /// <summary>
        /// Holds a byte. Widening always gives a value in 0..255, and only the sbyte form can turn
        /// negative.
        /// </summary>
        private byte number;
        public ByteValue(byte value) {
            this.number = value;
        }
        public override Type GetValueType() {
            return typeof(byte);
        }
        public override VmValue Clone() {
            return new ByteValue(this.number);
        }
        public override object GetValue() {
            return this.number;
        }
        public override void SetValue(object value) {
            // Convert.ToByte throws OverflowException outside 0..255, so 256 or -1 cannot be
            // stored.
            this.number = Convert.ToByte(value);
        }
        public override VmScalar ToUnderlying() {
            return new Int32Value(this.ToInt32());
        }
        public override sbyte ToSByte() {
            // Values 128..255 reinterpret as negatives: 200 becomes -56.
            return (sbyte) this.number;
        }
        public override byte ToByte() {
            return this.number;
        }
        public override short ToInt16() {
            return (short) this.number;
        }
        public override ushort ToUInt16() {
            return (ushort) this.number;
        }
        public override int ToInt32() {
            return (int) this.number;
        }
        public override uint ToUInt32() {
            return (uint) this.number;
        }
    }
    private sealed partial class SByteValue : VmValue {
        /// <summary>
        /// Holds a signed byte. Wider signed forms sign-extend it, and unsigned forms reinterpret
        /// the sign-extended bits.
        /// </summary>
        private sbyte number;
        public SByteValue(sbyte value) {
            this.number = value;
        }
        public override Type GetValueType() {
            return typeof(sbyte);
        }
        public override VmValue Clone() {
            return new SByteValue(this.number);
        }
        public override object GetValue() {
            return this.number;
        }
        public override void SetValue(object value) {
            // Convert.ToSByte throws OverflowException outside -128..127.
            this.number = Convert.ToSByte(value);
        }
        public override VmScalar ToUnderlying() {
            return new Int32Value(this.ToInt32());
        }
        public override sbyte ToSByte() {
            return this.number;
        }
        public override byte ToByte() {
            // -1 becomes 255 and -128 becomes 128.
            return (byte) this.number;
        }
        public override short ToInt16() {
            return (short) this.number;
        }
        public override ushort ToUInt16() {
            // Sign-extends first, so -1 becomes 65535, not 255.
            return (ushort) this.number;
        }
        public override int ToInt32() {
            return (int) this.number;
        }
        public override uint ToUInt32() {
            return (uint) this.number;
        }
    }
    private sealed partial class UInt32Value : VmValue {
        /// <summary>
        /// Holds a uint. The int form it passes on reinterprets the top bit as a sign.
        /// </summary>
        private uint number;
        public UInt32Value(uint value) {
            this.number = value;
        }
        public override Type GetValueType() {
            return typeof(uint);
        }
        public override VmValue Clone() {
            return new UInt32Value(this.number);
        }
        public override object GetValue() {
            return this.number;
        }
        public override void SetValue(object value) {
            this.number = Convert.ToUInt32(value);
        }
        public override VmScalar ToUnderlying() {
            // Uses the int form, so uint.MaxValue reaches Int32Value as -1.
            return new Int32Value(this.ToInt32());
        }
        public override sbyte ToSByte() {
            return (sbyte) this.number;
        }
        public override byte ToByte() {
            return (byte) this.number;
        }
        public override short ToInt16() {
            return (short) this.number;
        }
        public override ushort ToUInt16() {
            return (ushort) this.number;
        }
        public override int ToInt32() {
            // Bit reinterpretation: 4294967295 becomes -1 and 2147483648 becomes int.MinValue.
            return (int) this.number;
        }
        public override uint ToUInt32() {
            return this.number;
        }
    }
    private sealed partial class UInt64Value : VmValue {
        /// <summary>
        /// Holds a ulong. Unlike the narrower holders it widens to long, so all 64 bits are kept.
        /// </summary>
        private ulong number;
        public UInt64Value(ulong value) {
            this.number = value;
        }
        public override Type GetValueType() {
            return typeof(ulong);
        }
        public override VmValue Clone() {
            return new UInt64Value(this.number);
        }
        public override object GetValue() {
            return this.number;
        }
        public override void SetValue(object value) {
            this.number = Convert.ToUInt64(value);
        }
        public override VmScalar ToUnderlying() {
            // Wraps the long form in Int64Value instead of Int32Value, so no bits are lost; ulong.MaxValue
            // arrives as -1L.
            return new Int64Value(this.ToInt64());
        }
        public override sbyte ToSByte() {
            return (sbyte) this.number;
        }
        public override byte ToByte() {
            return (byte) this.number;
        }
        public override short ToInt16() {
            return (short) this.number;
        }
        public override ushort ToUInt16() {
            return (ushort) this.number;
        }
        public override int ToInt32() {
            // Keeps the low 32 bits: 0x1_0000_0005 becomes 5.
            return (int) this.number;
        }
        public override uint ToUInt32() {
            return (uint) this.number;
        }
        public override long ToInt64() {
            // Values above long.MaxValue become negative: 2^63 becomes long.MinValue.
            return (long) this.number;
        }
        public override ulong ToUInt64() {
            return this.number;
        }
    }
    private sealed partial class ObjectValue : VmScalar {
        /// <summary>
        /// Holds any object reference with no conversion, and null is allowed.
        /// </summary>
        private object content;
        public ObjectValue(object value) {
            this.content = value;
        }
        public override Type GetValueType() {
            return typeof(object);
        }
        public override TypeCode GetTypeCode() {
            return TypeCode.Object;
        }
        public override VmValue Clone() {
            return new ObjectValue(this.content);
        }
        public override object GetValue() {
            return this.content;
        }
        public override void SetValue(object value) {
            // Stores value as given. Unlike the numeric holders nothing is converted, so any type
            // is accepted.
            this.content = value;
        }
        public override bool IsTrue() {
            return this.content != null;
        }
    }
    private sealed partial class PointerValue : VmScalar {
        /// <summary>
        /// boxed keeps the assigned object and address keeps a numeric holder for the same address. pointerType
        /// is the type this holder was made for, which GetPointerType returns.
        /// </summary>
        private object boxed;
        private Type pointerType;
        private VmValue address;
        public PointerValue(object value, Type type) {
            this.pointerType = type;
            this.SetValue(value);
        }
        /// <summary>
        /// Unboxes a boxed pointer with Pointer.Unbox and stores its address in a holder as wide as
        /// the process pointer: Int32Value for a 4-byte IntPtr, Int64Value otherwise. A null value gives address
        /// zero.
        /// </summary>
        private static unsafe VmValue ToAddress(object value) {
            IntPtr pointer = value != null ? new IntPtr(Pointer.Unbox(value)) : IntPtr.Zero;
            if (IntPtr.Size == 4)
                return new Int32Value(pointer.ToInt32());
            return new Int64Value(pointer.ToInt64());
        }
        public override Type GetValueType() {
            return typeof(object);
        }
        public Type GetPointerType() {
            return this.pointerType;
        }
        public override TypeCode GetTypeCode() {
            // The type code follows the pointer width, UInt32 for 32-bit and UInt64 for 64-bit
            // processes, even though the reported CLR type is object.
            if (IntPtr.Size != 4) return TypeCode.UInt64;
            return TypeCode.UInt32;
        }
        public override VmValue Clone() {
            return new PointerValue(this.boxed, this.pointerType);
        }
        public override object GetValue() {
            return this.boxed;
        }
        /// <summary>
        /// The two fields must change together: boxed gives back the original object and address answers
        /// every numeric conversion below. Setting only one would let them disagree.
        /// </summary>
        public override void SetValue(object value) {
            this.boxed = value;
            this.address = PointerValue.ToAddress(value);
        }
        public override bool IsTrue() {
            return this.boxed != null;
        }
        public override sbyte ToSByte() {
            // This and each member down to ConvertTo pass the call to address, so results follow the
            // pointer width: for example ToInt64 widens a 32-bit address through Int32Value.
            return this.address.ToSByte();
        }
        public override short ToInt16() {
            return this.address.ToInt16();
        }
        public override int ToInt32() {
            return this.address.ToInt32();
        }
        public override long ToInt64() {
            return this.address.ToInt64();
        }
        public override byte ToByte() {
            return this.address.ToByte();
        }
        public override ushort ToUInt16() {
            return this.address.ToUInt16();
        }
        public override uint ToUInt32() {
            return this.address.ToUInt32();
        }
        public override ulong ToUInt64() {
            return this.address.ToUInt64();
        }
        public override float ToSingle() {
            return this.address.ToSingle();
        }
        public override double ToDouble() {
            return this.address.ToDouble();
        }
        public override IntPtr ToIntPtr() {
            return this.address.ToIntPtr();
        }
        public override UIntPtr ToUIntPtr() {
            return this.address.ToUIntPtr();
        }
        public override object ConvertTo(Type targetType, bool asUnsigned) {
            return this.address.ConvertTo(targetType, asUnsigned);
        }
    }
    private sealed partial class StructValue : VmScalar {
        /// <summary>
        /// Holds a boxed value type or null.
        /// </summary>
        private object content;
        public StructValue(object value) {
            this.content = value;
        }
        public override Type GetValueType() {
            return typeof(ValueType);
        }
        public override VmValue Clone() {
            return new StructValue(this.content);
        }
        public override object GetValue() {
            return this.content;
        }
        public override void SetValue(object value) {
            // Anything that is not a boxed struct or primitive is refused with ArgumentException,
            // so a string throws but an int or a DateTime is stored.
            if (value != null && !(value is ValueType))
                throw new ArgumentException();
            this.content = value;
        }
    }
    private sealed partial class ArrayValue : VmScalar {
        /// <summary>
        /// Holds any array, whatever its element type or rank, or null.
        /// </summary>
        private Array array;
        public ArrayValue(Array value) {
            this.array = value;
        }
        public override Type GetValueType() {
            return typeof(Array);
        }
        public override VmValue Clone() {
            return new ArrayValue(this.array);
        }
        public override object GetValue() {
            return this.array;
        }
        public override void SetValue(object value) {
            // The cast throws InvalidCastException when value is not null and not an array. No
            // element conversion or copying happens here.
            this.array = (Array) value;
        }
        public override bool IsTrue() {
            return this.array != null;
        }
    }
    /// <summary>
    /// Shared base for holders that hand their value on to another holder. Every subclass answers
    /// true to IsReference.
    /// </summary>
    private abstract class VmReference : VmScalar {
        public override bool IsReference() {
            return true;
        }
    }
    private sealed partial class ValueReference : VmReference {
        /// <summary>
        /// The holder that all calls below go to. Reads and writes through this object reach target
        /// directly.
        /// </summary>
        private VmValue target;
        public ValueReference(VmValue value) {
            this.target = value;
        }
        public override Type GetValueType() {
            return this.target.GetValueType();
        }
        public override VmValue Clone() {
            // The new holder gets target itself, not a copy made here, so the copy and the original
            // write to the same target.
            return new ValueReference(this.target);
        }
        public override object GetValue() {
            return this.target.GetValue();
        }
        public override void SetValue(object value) {
            // The write goes to target, which applies its own conversion rules; a short target, for
            // example, still uses Convert.ToInt16.
            this.target.SetValue(value);
        }
        public override bool IsTrue() {
            return this.target != null;
        }
    }
    private sealed partial class LinkedReference : VmReference {
        /// <summary>
        /// primary supplies the type and value. linked is only passed along when copying.
        /// </summary>
        private VmValue primary;
        private VmValue linked;
        public LinkedReference(VmValue primary, VmValue linked) {
            this.primary = primary;
            this.linked = linked;
        }
        public override Type GetValueType() {
            return this.primary.GetValueType();
        }
        public override VmValue Clone() {
            // Both inner holders are handed to the new instance as they are, so the copy reads
            // from the same primary.
            return new LinkedReference(this.primary, this.linked);
        }
        public override object GetValue() {
            return this.primary.GetValue();
        }
    }
}
