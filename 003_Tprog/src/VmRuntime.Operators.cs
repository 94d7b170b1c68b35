/*
 * Implements interpreter operators over VmValue runtime values: bitwise OR, AND and NOT, negation,
 * signed and unsigned shifts and a three-way comparison, plus Wrap, which wraps a plain object or
 * an existing VmValue into the wrapper for a requested Type. Each operator picks 32-bit or 64-bit work
 * from the TypeCode its operands report, reads them through the matching typed accessor and
 * returns a new wrapper. Operand kinds a method does not handle end in InvalidOperationException.
 */
using System;
using System.Reflection;

public partial class VmRuntime
{
    /// <summary>
    /// The type code a binary operation runs at. A pointer operand gives its own UInt32 or UInt64
    /// code; otherwise the wider kind wins in the order Double, Single, Int64, Int32, as in Compare.
    /// Any other pair gives the left code, which the operators reject.
    /// </summary>
    private static TypeCode OperationTypeCode(VmValue left, VmValue right)
    {
        TypeCode leftType = left.GetTypeCode();
        TypeCode rightType = right.GetTypeCode();
        if (left is PointerValue)
        {
            return leftType;
        }
        if (right is PointerValue)
        {
            return rightType;
        }
        foreach (TypeCode code in new[] { TypeCode.Double, TypeCode.Single, TypeCode.Int64, TypeCode.Int32 })
        {
            if (leftType == code || rightType == code)
            {
                return code;
            }
        }
        return leftType;
    }

    /// <summary>
    /// Bitwise OR; the type code that OperationTypeCode chooses for the pair decides whether both operands are
    /// read as int or as long.
    /// </summary>
    private VmValue Or(VmValue left, VmValue right)
    {
        switch (OperationTypeCode(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() | right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() | right.ToInt64());
            case TypeCode.Single:
                return new SingleValue(IntPtr.Size == 4 ? float.NaN : 0.0f);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0.0d);
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Bitwise AND; it selects the operation width exactly as Or does.
    /// </summary>
    private VmValue And(VmValue left, VmValue right)
    {
        switch (OperationTypeCode(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() & right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() & right.ToInt64());
            case TypeCode.Single:
                return new SingleValue(IntPtr.Size == 4 ? float.NaN : 0.0f);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0.0d);
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Three-way comparison returning -1, 0 or 1, where the wider kind wins in the order Double,
    /// Single, Int64, Int32. For example, Int32 against Int64 compares both as long. With
    /// isUnsigned the bits are read as unsigned, so -1 against 1 gives 1, because -1 reads as
    /// 4294967295. Any other pair of type codes keeps fallback.
    /// </summary>
    private int Compare(VmValue left, VmValue right, bool isUnsigned, int fallback)
    {
        TypeCode leftType = left.GetTypeCode();
        TypeCode rightType = right.GetTypeCode();
        int result = fallback;

        if (leftType == TypeCode.Object || rightType == TypeCode.Object)
        {
            object leftValue = left.GetValue();
            object rightValue = right.GetValue();
            // On object operands == compares references, so two separate boxes holding equal
            // values fall through and leave fallback in place.
            if (leftValue == rightValue)
            {
                return 0;
            }
            if (rightValue == null)
            {
                return 1;
            }
            if (leftValue == null)
            {
                return -1;
            }
        }
        else if (leftType == TypeCode.Double || rightType == TypeCode.Double)
        {
            // Double.CompareTo orders NaN below every number and equal to NaN, so NaN operands
            // still give a defined answer.
            result = left.ToDouble().CompareTo(right.ToDouble());
        }
        else if (leftType == TypeCode.Single || rightType == TypeCode.Single)
        {
            result = left.ToSingle().CompareTo(right.ToSingle());
        }
        else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
        {
            if (isUnsigned)
            {
                result = left.ToUInt64().CompareTo(right.ToUInt64());
            }
            else
            {
                result = left.ToInt64().CompareTo(right.ToInt64());
            }
        }
        else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32)
        {
            if (isUnsigned)
            {
                result = left.ToUInt32().CompareTo(right.ToUInt32());
            }
            else
            {
                result = left.ToInt32().CompareTo(right.ToInt32());
            }
        }

        // The raw result is clamped to -1, 0 or 1 because fallback may have any magnitude; a
        // fallback of 5 returns 1.
        if (result < 0)
        {
            return -1;
        }
        return result > 0 ? 1 : 0;
    }

    /// <summary>
    /// Bitwise NOT is defined only for Int32 and Int64 values, so floating-point and object values
    /// throw.
    /// </summary>
    private VmValue Not(VmValue value)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(~value.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(~value.ToInt64());
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Negation covers the four numeric kinds. In the default unchecked context, negating
    /// int.MinValue or long.MinValue gives the same value back.
    /// </summary>
    private VmValue Negate(VmValue value)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(-value.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(-value.ToInt64());
            case TypeCode.Single:
                return new SingleValue(-value.ToSingle());
            case TypeCode.Double:
                return new DoubleValue(-value.ToDouble());
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Right shift. The count is always read as an int, even for Int64 values, and is masked to
    /// 0–31 or 0–63. A count of 33 on an Int32 therefore shifts by 1. With isUnsigned, zeros fill
    /// in from the left: -8 &gt;&gt; 1 gives 2147483644 instead of -4.
    /// </summary>
    private VmValue ShiftRight(VmValue value, VmValue shift, bool isUnsigned)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                if (isUnsigned)
                {
                    uint unsignedValue = value.ToUInt32();
                    int unsignedCount = shift.ToInt32() & 31;
                    return new Int32Value((int)(unsignedValue >> unsignedCount));
                }
                int intValue = value.ToInt32();
                int intCount = shift.ToInt32() & 31;
                return new Int32Value(intValue >> intCount);
            case TypeCode.Int64:
                if (isUnsigned)
                {
                    ulong unsignedLong = value.ToUInt64();
                    int unsignedLongCount = shift.ToInt32() & 63;
                    return new Int64Value((long)(unsignedLong >> unsignedLongCount));
                }
                long longValue = value.ToInt64();
                int longCount = shift.ToInt32() & 63;
                return new Int64Value(longValue >> longCount);
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Left shift needs no unsigned variant because it produces the same bits either way; counts
    /// are masked as in ShiftRight.
    /// </summary>
    private VmValue ShiftLeft(VmValue value, VmValue shift)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                int intValue = value.ToInt32();
                int intCount = shift.ToInt32() & 31;
                return new Int32Value(intValue << intCount);
            case TypeCode.Int64:
                long longValue = value.ToInt64();
                int longCount = shift.ToInt32() & 63;
                return new Int64Value(longValue << longCount);
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Wraps value for the target type. If value is already an VmValue, the accessor for that kind is
    /// used. Otherwise Convert does the conversion, so strings are parsed, a null becomes zero or
    /// false, and types it cannot convert throw.
    /// </summary>
    private unsafe VmValue Wrap(object value, Type type)
    {
        VmValue wrapped = value as VmValue;

        // Enums are handled before the TypeCode switch because Type.GetTypeCode reports an enum as
        // its underlying integer code, and the switch would otherwise wrap it as a plain number.
        if (type.IsEnum)
        {
            if (wrapped != null)
            {
                value = wrapped.GetValue();
            }
            // A raw number such as 2 becomes the enum member with that value. A null becomes the
            // enum's default, whose underlying value is zero.
            if (value != null && !(value is Enum))
            {
                value = Enum.ToObject(type, value);
            }
            Enum enumValue = value != null ? (Enum)value : (Enum)Activator.CreateInstance(type);
            return new EnumValue(enumValue);
        }

        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Boolean:
                return new BooleanValue(wrapped == null ? Convert.ToBoolean(value) : wrapped.IsTrue());
            case TypeCode.Char:
                return new CharValue(wrapped == null ? Convert.ToChar(value) : wrapped.ToChar());
            case TypeCode.SByte:
                return new SByteValue(wrapped == null ? Convert.ToSByte(value) : wrapped.ToSByte());
            case TypeCode.Byte:
                return new ByteValue(wrapped == null ? Convert.ToByte(value) : wrapped.ToByte());
            case TypeCode.Int16:
                return new Int16Value(wrapped == null ? Convert.ToInt16(value) : wrapped.ToInt16());
            case TypeCode.UInt16:
                return new UInt16Value(wrapped == null ? Convert.ToUInt16(value) : wrapped.ToUInt16());
            case TypeCode.Int32:
                return new Int32Value(wrapped == null ? Convert.ToInt32(value) : wrapped.ToInt32());
            case TypeCode.UInt32:
                return new UInt32Value(wrapped == null ? Convert.ToUInt32(value) : wrapped.ToUInt32());
            case TypeCode.Int64:
                return new Int64Value(wrapped == null ? Convert.ToInt64(value) : wrapped.ToInt64());
            case TypeCode.UInt64:
                return new UInt64Value(wrapped == null ? Convert.ToUInt64(value) : wrapped.ToUInt64());
            case TypeCode.Single:
                return new SingleValue(wrapped == null ? Convert.ToSingle(value) : wrapped.ToSingle());
            case TypeCode.Double:
                return new DoubleValue(wrapped == null ? Convert.ToDouble(value) : wrapped.ToDouble());
            case TypeCode.String:
                // A plain object is cast, so anything other than a string or null throws
                // InvalidCastException; a wrapped value uses its ToString.
                return new StringValue(wrapped == null ? (string)value : wrapped.ToString());
        }

        // IntPtr and UIntPtr report TypeCode.Object, so they are matched here after the switch. A
        // plain value must be a boxed IntPtr or UIntPtr exactly, or the unboxing throws.
        if (type == typeof(nint))
        {
            if (wrapped != null)
            {
                return new NativeIntValue(wrapped.ToIntPtr());
            }
            return new NativeIntValue(value == null ? IntPtr.Zero : (nint)value);
        }

        if (type == typeof(nuint))
        {
            if (wrapped != null)
            {
                return new NativeUIntValue(wrapped.ToUIntPtr());
            }
            return new NativeUIntValue(value == null ? UIntPtr.Zero : (nuint)value);
        }

        // Other structs keep the boxed object. A null is replaced with a default instance, so the
        // wrapper never holds null for a value type.
        if (type.IsValueType)
        {
            if (wrapped != null)
            {
                return new StructValue(wrapped.GetValue());
            }
            return new StructValue(value ?? Activator.CreateInstance(type));
        }

        // Arrays are cast without copying, and a null value stays null.
        if (type.IsArray)
        {
            Array array = wrapped == null ? (Array)value : (Array)wrapped.GetValue();
            return new ArrayValue(array);
        }

        // Pointers travel as System.Reflection.Pointer boxes. The address is unboxed and reboxed
        // with the requested type so the box carries that type; a null value becomes a null
        // pointer.
        if (type.IsPointer)
        {
            if (wrapped != null)
            {
                object boxed = Pointer.Box(Pointer.Unbox(wrapped.GetValue()), type);
                return new PointerValue(boxed, type);
            }
            void* pointer = value == null ? null : Pointer.Unbox(value);
            return new PointerValue(Pointer.Box(pointer, type), type);
        }

        // Classes, interfaces and any remaining type store the object as given, or the object
        // unwrapped from an VmValue.
        return new ObjectValue(wrapped == null ? value : wrapped.GetValue());
    }
}
