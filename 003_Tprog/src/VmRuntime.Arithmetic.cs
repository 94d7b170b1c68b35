/*
 * Carries out binary arithmetic for an interpreter whose operands are VmValue values. Each method
 * takes a System.TypeCode from OperationTypeCode (or, for Remainder, from the left operand alone), reads both
 * operands at that width, computes, and wraps the result in a new value: Int32Value for Int32,
 * Int64Value for Int64, SingleValue or DoubleValue for floating types, and PointerValue for the pointer-carrying
 * cases. The asUnsigned flag reinterprets integer bits as uint or ulong, and checkOverflow chooses
 * between checked and wrapping arithmetic. A type code a method does not handle raises
 * InvalidOperationException, and no state is kept between calls.
 */
using System;
using System.Reflection;

public partial class VmRuntime {
  private unsafe VmValue Subtract(VmValue left, VmValue right, bool checkOverflow, bool asUnsigned) {
    System.TypeCode typeCode = OperationTypeCode(left, right);
    switch (typeCode) {
    case TypeCode.Int32: {
      int result;
      if (asUnsigned) {
        uint x = left.ToUInt32();
        uint y = right.ToUInt32();
        // Unchecked unsigned subtraction wraps modulo 2^32: 1 - 2 gives 4294967295, which the cast
        // turns into -1. Under checked, the same inputs throw OverflowException.
        result = (int)(checkOverflow ? checked(x - y) : unchecked(x - y));
      } else {
        int x = left.ToInt32();
        int y = right.ToInt32();
        // Signed checked subtraction throws OverflowException for int.MinValue - 1, while the
        // unchecked form wraps it to int.MaxValue.
        result = checkOverflow ? checked(x - y) : unchecked(x - y);
      }
      return new Int32Value(result);
    }
    // Here the difference becomes an address for a boxed pointer rather than a plain number.
    case TypeCode.UInt32: {
      int offset;
      if (asUnsigned) {
        uint x = left.ToUInt32();
        uint y = right.ToUInt32();
        offset = (int)(checkOverflow ? checked(x - y) : unchecked(x - y));
      } else {
        int x = left.ToInt32();
        int y = right.ToInt32();
        offset = checkOverflow ? checked(x - y) : unchecked(x - y);
      }
      // Uses the left operand unless its own type code differs from the combined one, in which
      // case it uses the right. The cast throws InvalidCastException if the chosen operand is not
      // an PointerValue.
      PointerValue pointer = (PointerValue)(left.GetTypeCode() != typeCode ? right : left);
      // Pointer.Box needs a Type, which GetPointerType supplies from the pointer operand, so the result keeps
      // that operand's pointee type.
      object boxed = Pointer.Box(new IntPtr(offset).ToPointer(), pointer.GetPointerType());
      return new PointerValue(boxed, pointer.GetPointerType());
    }
    case TypeCode.Int64: {
      long result;
      if (asUnsigned) {
        ulong x = left.ToUInt64();
        ulong y = right.ToUInt64();
        result = (long)(checkOverflow ? checked(x - y) : unchecked(x - y));
      } else {
        long x = left.ToInt64();
        long y = right.ToInt64();
        result = checkOverflow ? checked(x - y) : unchecked(x - y);
      }
      return new Int64Value(result);
    }
    case TypeCode.UInt64: {
      long offset;
      if (asUnsigned) {
        ulong x = left.ToUInt64();
        ulong y = right.ToUInt64();
        offset = (long)(checkOverflow ? checked(x - y) : unchecked(x - y));
      } else {
        long x = left.ToInt64();
        long y = right.ToInt64();
        offset = checkOverflow ? checked(x - y) : unchecked(x - y);
      }
      PointerValue pointer = (PointerValue)(left.GetTypeCode() != typeCode ? right : left);
      // new IntPtr(long) throws OverflowException in a 32-bit process when the offset lies outside
      // the int range.
      object boxed = Pointer.Box(new IntPtr(offset).ToPointer(), pointer.GetPointerType());
      return new PointerValue(boxed, pointer.GetPointerType());
    }
    case TypeCode.Single: {
      // Each operand goes through ToUnsignedValue only when asUnsigned is set.
      // Floating subtraction has no checked form, so overflow gives infinity instead of an
      // exception.
      float x = (asUnsigned ? left.ToUnsignedValue() : left).ToSingle();
      float y = (asUnsigned ? right.ToUnsignedValue() : right).ToSingle();
      return new SingleValue(x - y);
    }
    case TypeCode.Double: {
      double x = (asUnsigned ? left.ToUnsignedValue() : left).ToDouble();
      double y = (asUnsigned ? right.ToUnsignedValue() : right).ToDouble();
      return new DoubleValue(x - y);
    }
    default:
      throw new System.InvalidOperationException();
    }
  }
  private VmValue Multiply(VmValue left, VmValue right, bool checkOverflow, bool asUnsigned) {
    System.TypeCode typeCode = OperationTypeCode(left, right);
    switch (typeCode) {
    case TypeCode.Int32: {
      int result;
      if (asUnsigned) {
        uint x = left.ToUInt32();
        uint y = right.ToUInt32();
        // Unchecked unsigned multiplication keeps only the low 32 bits: 65536 * 65536 gives 0.
        // Checked multiplication throws OverflowException for the same inputs.
        result = (int)(checkOverflow ? checked(x * y) : unchecked(x * y));
      } else {
        int x = left.ToInt32();
        int y = right.ToInt32();
        result = checkOverflow ? checked(x * y) : unchecked(x * y);
      }
      return new Int32Value(result);
    }
    case TypeCode.Int64: {
      long result;
      if (asUnsigned) {
        ulong x = left.ToUInt64();
        ulong y = right.ToUInt64();
        result = (long)(checkOverflow ? checked(x * y) : unchecked(x * y));
      } else {
        long x = left.ToInt64();
        long y = right.ToInt64();
        result = checkOverflow ? checked(x * y) : unchecked(x * y);
      }
      return new Int64Value(result);
    }
    case TypeCode.Single: {
      float x = (asUnsigned ? left.ToUnsignedValue() : left).ToSingle();
      float y = (asUnsigned ? right.ToUnsignedValue() : right).ToSingle();
      float product = x * y;
      return new SingleValue(product);
    }
    case TypeCode.Double: {
      double x = (asUnsigned ? left.ToUnsignedValue() : left).ToDouble();
      double y = (asUnsigned ? right.ToUnsignedValue() : right).ToDouble();
      return new DoubleValue(x * y);
    }
    default:
      throw new System.InvalidOperationException();
    }
  }
  /// <summary>
  /// There is no overflow flag here, and an integer divisor of zero throws DivideByZeroException
  /// whether or not asUnsigned is set.
  /// </summary>
  private VmValue Divide(VmValue left, VmValue right, bool asUnsigned) {
    System.TypeCode typeCode = OperationTypeCode(left, right);
    switch (typeCode) {
    case TypeCode.Int32: {
      int result;
      if (asUnsigned) {
        uint x = left.ToUInt32();
        uint y = right.ToUInt32();
        // Reading the bits as unsigned changes the quotient: -1 becomes 4294967295, and 4294967295
        // / 2 gives 2147483647, where signed -1 / 2 gives 0.
        result = (int)(x / y);
      } else {
        int x = left.ToInt32();
        int y = right.ToInt32();
        result = x / y;
      }
      return new Int32Value(result);
    }
    case TypeCode.Int64: {
      long result;
      if (asUnsigned) {
        ulong x = left.ToUInt64();
        ulong y = right.ToUInt64();
        result = (long)(x / y);
      } else {
        long x = left.ToInt64();
        long y = right.ToInt64();
        result = x / y;
      }
      return new Int64Value(result);
    }
    case TypeCode.Single: {
      float x = (asUnsigned ? left.ToUnsignedValue() : left).ToSingle();
      float y = (asUnsigned ? right.ToUnsignedValue() : right).ToSingle();
      // Floating division by zero does not throw; it gives infinity, or NaN when both operands are
      // zero.
      return new SingleValue(x / y);
    }
    case TypeCode.Double: {
      double x = (asUnsigned ? left.ToUnsignedValue() : left).ToDouble();
      double y = (asUnsigned ? right.ToUnsignedValue() : right).ToDouble();
      return new DoubleValue(x / y);
    }
    default:
      throw new System.InvalidOperationException();
    }
  }
  /// <summary>
  /// The type code comes from the left operand alone, so the right operand is read at the left
  /// one's width.
  /// </summary>
  private VmValue Remainder(VmValue left, VmValue right, bool asUnsigned) {
    switch (left.GetTypeCode()) {
    case TypeCode.Int32: {
      if (asUnsigned) {
        uint x = left.ToUInt32();
        uint y = right.ToUInt32();
        return new Int32Value((int)(x % y));
      }
      int first = left.ToInt32();
      int second = right.ToInt32();
      // The signed remainder takes the dividend's sign, so -7 % 2 gives -1. With asUnsigned set,
      // the same bits read as 4294967289, and 4294967289 % 2 gives 1.
      return new Int32Value(first % second);
    }
    case TypeCode.Int64: {
      if (asUnsigned) {
        ulong x = left.ToUInt64();
        ulong y = right.ToUInt64();
        return new Int64Value((long)(x % y));
      }
      long first = left.ToInt64();
      long second = right.ToInt64();
      return new Int64Value(first % second);
    }
    default:
      throw new System.InvalidOperationException();
    }
  }
  private VmValue Xor(VmValue left, VmValue right) {
    System.TypeCode typeCode = OperationTypeCode(left, right);
    switch (typeCode) {
    case TypeCode.Int32: {
      int x = left.ToInt32();
      int y = right.ToInt32();
      return new Int32Value(x ^ y);
    }
    case TypeCode.Int64: {
      long x = left.ToInt64();
      long y = right.ToInt64();
      return new Int64Value(x ^ y);
    }
    case TypeCode.Single: {
      // Neither operand is read in the floating cases. The result is NaN when IntPtr.Size is 4, as
      // in a 32-bit process, and zero otherwise.
      float result = System.IntPtr.Size == 4 ? float.NaN : 0F;
      return new SingleValue(result);
    }
    case TypeCode.Double: {
      double result = System.IntPtr.Size == 4 ? double.NaN : 0D;
      return new DoubleValue(result);
    }
    default:
      throw new System.InvalidOperationException();
    }
  }
}
