/*
 * Implements interpreter operators over aaq runtime values: bitwise OR, AND and NOT, negation,
 * signed and unsigned shifts and a three-way comparison, plus fkl, which wraps a plain object or
 * an existing aaq into the wrapper for a requested Type. Each operator picks 32-bit or 64-bit work
 * from the TypeCode its operands report, reads them through the matching typed accessor and
 * returns a new wrapper. Operand kinds a method does not handle end in InvalidOperationException.
 */
using System;
using System.Reflection;

public partial class aai
{
    /// <summary>
    /// The type code a binary operation runs at. A pointer operand gives its own UInt32 or UInt64
    /// code; otherwise the wider kind wins in the order Double, Single, Int64, Int32, as in fkg.
    /// Any other pair gives the left code, which the operators reject.
    /// </summary>
    private static TypeCode fjx(aaq left, aaq right)
    {
        TypeCode leftType = left.__nd6e7e97bc9ea580e61f5a48c();
        TypeCode rightType = right.__nd6e7e97bc9ea580e61f5a48c();
        if (left is abg)
        {
            return leftType;
        }
        if (right is abg)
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
    /// Bitwise OR; the type code that fjx chooses for the pair decides whether both operands are
    /// read as int or as long.
    /// </summary>
    private aaq fke(aaq left, aaq right)
    {
        switch (fjx(left, right))
        {
            case TypeCode.Int32:
                return new aas(left.F3B4B821() | right.F3B4B821());
            case TypeCode.Int64:
                return new aat(left.C4628010() | right.C4628010());
            case TypeCode.Single:
                return new aau(IntPtr.Size == 4 ? float.NaN : 0.0f);
            case TypeCode.Double:
                return new aav(IntPtr.Size == 4 ? double.NaN : 0.0d);
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Bitwise AND; it selects the operation width exactly as fke does.
    /// </summary>
    private aaq fkf(aaq left, aaq right)
    {
        switch (fjx(left, right))
        {
            case TypeCode.Int32:
                return new aas(left.F3B4B821() & right.F3B4B821());
            case TypeCode.Int64:
                return new aat(left.C4628010() & right.C4628010());
            case TypeCode.Single:
                return new aau(IntPtr.Size == 4 ? float.NaN : 0.0f);
            case TypeCode.Double:
                return new aav(IntPtr.Size == 4 ? double.NaN : 0.0d);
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
    private int fkg(aaq left, aaq right, bool isUnsigned, int fallback)
    {
        TypeCode leftType = left.__nd6e7e97bc9ea580e61f5a48c();
        TypeCode rightType = right.__nd6e7e97bc9ea580e61f5a48c();
        int result = fallback;

        if (leftType == TypeCode.Object || rightType == TypeCode.Object)
        {
            object leftValue = left.__n765d17d765e9bcab76fd708f();
            object rightValue = right.__n765d17d765e9bcab76fd708f();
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
            result = left.__n33f332db5fada3fded90ed63().CompareTo(right.__n33f332db5fada3fded90ed63());
        }
        else if (leftType == TypeCode.Single || rightType == TypeCode.Single)
        {
            result = left.AB4B77F8().CompareTo(right.AB4B77F8());
        }
        else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
        {
            if (isUnsigned)
            {
                result = left.__n3ebe931c9d54c81957f0303e().CompareTo(right.__n3ebe931c9d54c81957f0303e());
            }
            else
            {
                result = left.C4628010().CompareTo(right.C4628010());
            }
        }
        else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32)
        {
            if (isUnsigned)
            {
                result = left.__ndb5fc509ddcfd427abcb2279().CompareTo(right.__ndb5fc509ddcfd427abcb2279());
            }
            else
            {
                result = left.F3B4B821().CompareTo(right.F3B4B821());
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
    private aaq fkh(aaq value)
    {
        switch (value.__nd6e7e97bc9ea580e61f5a48c())
        {
            case TypeCode.Int32:
                return new aas(~value.F3B4B821());
            case TypeCode.Int64:
                return new aat(~value.C4628010());
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Negation covers the four numeric kinds. In the default unchecked context, negating
    /// int.MinValue or long.MinValue gives the same value back.
    /// </summary>
    private aaq fki(aaq value)
    {
        switch (value.__nd6e7e97bc9ea580e61f5a48c())
        {
            case TypeCode.Int32:
                return new aas(-value.F3B4B821());
            case TypeCode.Int64:
                return new aat(-value.C4628010());
            case TypeCode.Single:
                return new aau(-value.AB4B77F8());
            case TypeCode.Double:
                return new aav(-value.__n33f332db5fada3fded90ed63());
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Right shift. The count is always read as an int, even for Int64 values, and is masked to
    /// 0–31 or 0–63. A count of 33 on an Int32 therefore shifts by 1. With isUnsigned, zeros fill
    /// in from the left: -8 &gt;&gt; 1 gives 2147483644 instead of -4.
    /// </summary>
    private aaq fkj(aaq value, aaq shift, bool isUnsigned)
    {
        switch (value.__nd6e7e97bc9ea580e61f5a48c())
        {
            case TypeCode.Int32:
                if (isUnsigned)
                {
                    uint unsignedValue = value.__ndb5fc509ddcfd427abcb2279();
                    int unsignedCount = shift.F3B4B821() & 31;
                    return new aas((int)(unsignedValue >> unsignedCount));
                }
                int intValue = value.F3B4B821();
                int intCount = shift.F3B4B821() & 31;
                return new aas(intValue >> intCount);
            case TypeCode.Int64:
                if (isUnsigned)
                {
                    ulong unsignedLong = value.__n3ebe931c9d54c81957f0303e();
                    int unsignedLongCount = shift.F3B4B821() & 63;
                    return new aat((long)(unsignedLong >> unsignedLongCount));
                }
                long longValue = value.C4628010();
                int longCount = shift.F3B4B821() & 63;
                return new aat(longValue >> longCount);
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Left shift needs no unsigned variant because it produces the same bits either way; counts
    /// are masked as in fkj.
    /// </summary>
    private aaq fkk(aaq value, aaq shift)
    {
        switch (value.__nd6e7e97bc9ea580e61f5a48c())
        {
            case TypeCode.Int32:
                int intValue = value.F3B4B821();
                int intCount = shift.F3B4B821() & 31;
                return new aas(intValue << intCount);
            case TypeCode.Int64:
                long longValue = value.C4628010();
                int longCount = shift.F3B4B821() & 63;
                return new aat(longValue << longCount);
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Wraps value for the target type. If value is already an aaq, the accessor for that kind is
    /// used. Otherwise Convert does the conversion, so strings are parsed, a null becomes zero or
    /// false, and types it cannot convert throw.
    /// </summary>
    private unsafe aaq fkl(object value, Type type)
    {
        aaq wrapped = value as aaq;

        // Enums are handled before the TypeCode switch because Type.GetTypeCode reports an enum as
        // its underlying integer code, and the switch would otherwise wrap it as a plain number.
        if (type.IsEnum)
        {
            if (wrapped != null)
            {
                value = wrapped.__n765d17d765e9bcab76fd708f();
            }
            // A raw number such as 2 becomes the enum member with that value. A null becomes the
            // enum's default, whose underlying value is zero.
            if (value != null && !(value is Enum))
            {
                value = Enum.ToObject(type, value);
            }
            Enum enumValue = value != null ? (Enum)value : (Enum)Activator.CreateInstance(type);
            return new abs(enumValue);
        }

        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Boolean:
                return new aaz(wrapped == null ? Convert.ToBoolean(value) : wrapped.__nbe2b39663b21cdcdaca64e0d());
            case TypeCode.Char:
                return new aba(wrapped == null ? Convert.ToChar(value) : wrapped.EDD0DFAF());
            case TypeCode.SByte:
                return new abc(wrapped == null ? Convert.ToSByte(value) : wrapped.__nae6db5ca56a8712877e8e9db());
            case TypeCode.Byte:
                return new abb(wrapped == null ? Convert.ToByte(value) : wrapped.__n51522fc3e1d5b2d477472e35());
            case TypeCode.Int16:
                return new aax(wrapped == null ? Convert.ToInt16(value) : wrapped.F70FAC08());
            case TypeCode.UInt16:
                return new aay(wrapped == null ? Convert.ToUInt16(value) : wrapped.CC107EB2());
            case TypeCode.Int32:
                return new aas(wrapped == null ? Convert.ToInt32(value) : wrapped.F3B4B821());
            case TypeCode.UInt32:
                return new abd(wrapped == null ? Convert.ToUInt32(value) : wrapped.__ndb5fc509ddcfd427abcb2279());
            case TypeCode.Int64:
                return new aat(wrapped == null ? Convert.ToInt64(value) : wrapped.C4628010());
            case TypeCode.UInt64:
                return new abe(wrapped == null ? Convert.ToUInt64(value) : wrapped.__n3ebe931c9d54c81957f0303e());
            case TypeCode.Single:
                return new aau(wrapped == null ? Convert.ToSingle(value) : wrapped.AB4B77F8());
            case TypeCode.Double:
                return new aav(wrapped == null ? Convert.ToDouble(value) : wrapped.__n33f332db5fada3fded90ed63());
            case TypeCode.String:
                // A plain object is cast, so anything other than a string or null throws
                // InvalidCastException; a wrapped value uses its ToString.
                return new aaw(wrapped == null ? (string)value : wrapped.ToString());
        }

        // IntPtr and UIntPtr report TypeCode.Object, so they are matched here after the switch. A
        // plain value must be a boxed IntPtr or UIntPtr exactly, or the unboxing throws.
        if (type == typeof(nint))
        {
            if (wrapped != null)
            {
                return new abq(wrapped.A956616B());
            }
            return new abq(value == null ? IntPtr.Zero : (nint)value);
        }

        if (type == typeof(nuint))
        {
            if (wrapped != null)
            {
                return new abr(wrapped.__n17a5386d589d9be9160938b4());
            }
            return new abr(value == null ? UIntPtr.Zero : (nuint)value);
        }

        // Other structs keep the boxed object. A null is replaced with a default instance, so the
        // wrapper never holds null for a value type.
        if (type.IsValueType)
        {
            if (wrapped != null)
            {
                return new abh(wrapped.__n765d17d765e9bcab76fd708f());
            }
            return new abh(value ?? Activator.CreateInstance(type));
        }

        // Arrays are cast without copying, and a null value stays null.
        if (type.IsArray)
        {
            Array array = wrapped == null ? (Array)value : (Array)wrapped.__n765d17d765e9bcab76fd708f();
            return new abj(array);
        }

        // Pointers travel as System.Reflection.Pointer boxes. The address is unboxed and reboxed
        // with the requested type so the box carries that type; a null value becomes a null
        // pointer.
        if (type.IsPointer)
        {
            if (wrapped != null)
            {
                object boxed = Pointer.Box(Pointer.Unbox(wrapped.__n765d17d765e9bcab76fd708f()), type);
                return new abg(boxed, type);
            }
            void* pointer = value == null ? null : Pointer.Unbox(value);
            return new abg(Pointer.Box(pointer, type), type);
        }

        // Classes, interfaces and any remaining type store the object as given, or the object
        // unwrapped from an aaq.
        return new abf(wrapped == null ? value : wrapped.__n765d17d765e9bcab76fd708f());
    }
}
