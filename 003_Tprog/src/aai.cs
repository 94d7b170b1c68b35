/*
 * Carries out binary arithmetic for an interpreter whose operands are aai.aaq values. Each method
 * takes a System.TypeCode from fjx (or, for Remainder, from the left operand alone), reads both
 * operands at that width, computes, and wraps the result in a new value: aai.aas for Int32,
 * aai.aat for Int64, aai.aau or aai.aav for floating types, and aai.abg for the pointer-carrying
 * cases. The asUnsigned flag reinterprets integer bits as uint or ulong, and checkOverflow chooses
 * between checked and wrapping arithmetic. A type code a method does not handle raises
 * InvalidOperationException, and no state is kept between calls.
 */
using System;
using System.Reflection;

public partial class aai {
  private unsafe aai.aaq Subtract(aai.aaq left, aai.aaq right, bool checkOverflow, bool asUnsigned) {
    System.TypeCode typeCode = fjx(left, right);
    switch (typeCode) {
    case TypeCode.Int32: {
      int result;
      if (asUnsigned) {
        uint x = left.__ndb5fc509ddcfd427abcb2279();
        uint y = right.__ndb5fc509ddcfd427abcb2279();
        // Unchecked unsigned subtraction wraps modulo 2^32: 1 - 2 gives 4294967295, which the cast
        // turns into -1. Under checked, the same inputs throw OverflowException.
        result = (int)(checkOverflow ? checked(x - y) : unchecked(x - y));
      } else {
        int x = left.F3B4B821();
        int y = right.F3B4B821();
        // Signed checked subtraction throws OverflowException for int.MinValue - 1, while the
        // unchecked form wraps it to int.MaxValue.
        result = checkOverflow ? checked(x - y) : unchecked(x - y);
      }
      return new aai.aas(result);
    }
    // Here the difference becomes an address for a boxed pointer rather than a plain number.
    case TypeCode.UInt32: {
      int offset;
      if (asUnsigned) {
        uint x = left.__ndb5fc509ddcfd427abcb2279();
        uint y = right.__ndb5fc509ddcfd427abcb2279();
        offset = (int)(checkOverflow ? checked(x - y) : unchecked(x - y));
      } else {
        int x = left.F3B4B821();
        int y = right.F3B4B821();
        offset = checkOverflow ? checked(x - y) : unchecked(x - y);
      }
      // Uses the left operand unless its own type code differs from the combined one, in which
      // case it uses the right. The cast throws InvalidCastException if the chosen operand is not
      // an aai.abg.
      aai.abg pointer = (aai.abg)(left.__nd6e7e97bc9ea580e61f5a48c() != typeCode ? right : left);
      // Pointer.Box needs a Type, which fsf supplies from the pointer operand, so the result keeps
      // that operand's pointee type.
      object boxed = Pointer.Box(new IntPtr(offset).ToPointer(), pointer.fsf());
      return new aai.abg(boxed, pointer.fsf());
    }
    case TypeCode.Int64: {
      long result;
      if (asUnsigned) {
        ulong x = left.__n3ebe931c9d54c81957f0303e();
        ulong y = right.__n3ebe931c9d54c81957f0303e();
        result = (long)(checkOverflow ? checked(x - y) : unchecked(x - y));
      } else {
        long x = left.C4628010();
        long y = right.C4628010();
        result = checkOverflow ? checked(x - y) : unchecked(x - y);
      }
      return new aai.aat(result);
    }
    case TypeCode.UInt64: {
      long offset;
      if (asUnsigned) {
        ulong x = left.__n3ebe931c9d54c81957f0303e();
        ulong y = right.__n3ebe931c9d54c81957f0303e();
        offset = (long)(checkOverflow ? checked(x - y) : unchecked(x - y));
      } else {
        long x = left.C4628010();
        long y = right.C4628010();
        offset = checkOverflow ? checked(x - y) : unchecked(x - y);
      }
      aai.abg pointer = (aai.abg)(left.__nd6e7e97bc9ea580e61f5a48c() != typeCode ? right : left);
      // new IntPtr(long) throws OverflowException in a 32-bit process when the offset lies outside
      // the int range.
      object boxed = Pointer.Box(new IntPtr(offset).ToPointer(), pointer.fsf());
      return new aai.abg(boxed, pointer.fsf());
    }
    case TypeCode.Single: {
      // Each operand goes through __n2c0c5925456f0ef674c5dcbd only when asUnsigned is set.
      // Floating subtraction has no checked form, so overflow gives infinity instead of an
      // exception.
      float x = (asUnsigned ? left.__n2c0c5925456f0ef674c5dcbd() : left).AB4B77F8();
      float y = (asUnsigned ? right.__n2c0c5925456f0ef674c5dcbd() : right).AB4B77F8();
      return new aai.aau(x - y);
    }
    case TypeCode.Double: {
      double x = (asUnsigned ? left.__n2c0c5925456f0ef674c5dcbd() : left).__n33f332db5fada3fded90ed63();
      double y = (asUnsigned ? right.__n2c0c5925456f0ef674c5dcbd() : right).__n33f332db5fada3fded90ed63();
      return new aai.aav(x - y);
    }
    default:
      throw new System.InvalidOperationException();
    }
  }
  private aai.aaq Multiply(aai.aaq left, aai.aaq right, bool checkOverflow, bool asUnsigned) {
    System.TypeCode typeCode = fjx(left, right);
    switch (typeCode) {
    case TypeCode.Int32: {
      int result;
      if (asUnsigned) {
        uint x = left.__ndb5fc509ddcfd427abcb2279();
        uint y = right.__ndb5fc509ddcfd427abcb2279();
        // Unchecked unsigned multiplication keeps only the low 32 bits: 65536 * 65536 gives 0.
        // Checked multiplication throws OverflowException for the same inputs.
        result = (int)(checkOverflow ? checked(x * y) : unchecked(x * y));
      } else {
        int x = left.F3B4B821();
        int y = right.F3B4B821();
        result = checkOverflow ? checked(x * y) : unchecked(x * y);
      }
      return new aai.aas(result);
    }
    case TypeCode.Int64: {
      long result;
      if (asUnsigned) {
        ulong x = left.__n3ebe931c9d54c81957f0303e();
        ulong y = right.__n3ebe931c9d54c81957f0303e();
        result = (long)(checkOverflow ? checked(x * y) : unchecked(x * y));
      } else {
        long x = left.C4628010();
        long y = right.C4628010();
        result = checkOverflow ? checked(x * y) : unchecked(x * y);
      }
      return new aai.aat(result);
    }
    case TypeCode.Single: {
      float x = (asUnsigned ? left.__n2c0c5925456f0ef674c5dcbd() : left).AB4B77F8();
      float y = (asUnsigned ? right.__n2c0c5925456f0ef674c5dcbd() : right).AB4B77F8();
      float product = x * y;
      return new aai.aau(product);
    }
    case TypeCode.Double: {
      double x = (asUnsigned ? left.__n2c0c5925456f0ef674c5dcbd() : left).__n33f332db5fada3fded90ed63();
      double y = (asUnsigned ? right.__n2c0c5925456f0ef674c5dcbd() : right).__n33f332db5fada3fded90ed63();
      return new aai.aav(x * y);
    }
    default:
      throw new System.InvalidOperationException();
    }
  }
  /// <summary>
  /// There is no overflow flag here, and an integer divisor of zero throws DivideByZeroException
  /// whether or not asUnsigned is set.
  /// </summary>
  private aai.aaq Divide(aai.aaq left, aai.aaq right, bool asUnsigned) {
    System.TypeCode typeCode = fjx(left, right);
    switch (typeCode) {
    case TypeCode.Int32: {
      int result;
      if (asUnsigned) {
        uint x = left.__ndb5fc509ddcfd427abcb2279();
        uint y = right.__ndb5fc509ddcfd427abcb2279();
        // Reading the bits as unsigned changes the quotient: -1 becomes 4294967295, and 4294967295
        // / 2 gives 2147483647, where signed -1 / 2 gives 0.
        result = (int)(x / y);
      } else {
        int x = left.F3B4B821();
        int y = right.F3B4B821();
        result = x / y;
      }
      return new aai.aas(result);
    }
    case TypeCode.Int64: {
      long result;
      if (asUnsigned) {
        ulong x = left.__n3ebe931c9d54c81957f0303e();
        ulong y = right.__n3ebe931c9d54c81957f0303e();
        result = (long)(x / y);
      } else {
        long x = left.C4628010();
        long y = right.C4628010();
        result = x / y;
      }
      return new aai.aat(result);
    }
    case TypeCode.Single: {
      float x = (asUnsigned ? left.__n2c0c5925456f0ef674c5dcbd() : left).AB4B77F8();
      float y = (asUnsigned ? right.__n2c0c5925456f0ef674c5dcbd() : right).AB4B77F8();
      // Floating division by zero does not throw; it gives infinity, or NaN when both operands are
      // zero.
      return new aai.aau(x / y);
    }
    case TypeCode.Double: {
      double x = (asUnsigned ? left.__n2c0c5925456f0ef674c5dcbd() : left).__n33f332db5fada3fded90ed63();
      double y = (asUnsigned ? right.__n2c0c5925456f0ef674c5dcbd() : right).__n33f332db5fada3fded90ed63();
      return new aai.aav(x / y);
    }
    default:
      throw new System.InvalidOperationException();
    }
  }
  /// <summary>
  /// The type code comes from the left operand alone, so the right operand is read at the left
  /// one's width.
  /// </summary>
  private aai.aaq Remainder(aai.aaq left, aai.aaq right, bool asUnsigned) {
    switch (left.__nd6e7e97bc9ea580e61f5a48c()) {
    case TypeCode.Int32: {
      if (asUnsigned) {
        uint x = left.__ndb5fc509ddcfd427abcb2279();
        uint y = right.__ndb5fc509ddcfd427abcb2279();
        return new aai.aas((int)(x % y));
      }
      int first = left.F3B4B821();
      int second = right.F3B4B821();
      // The signed remainder takes the dividend's sign, so -7 % 2 gives -1. With asUnsigned set,
      // the same bits read as 4294967289, and 4294967289 % 2 gives 1.
      return new aai.aas(first % second);
    }
    case TypeCode.Int64: {
      if (asUnsigned) {
        ulong x = left.__n3ebe931c9d54c81957f0303e();
        ulong y = right.__n3ebe931c9d54c81957f0303e();
        return new aai.aat((long)(x % y));
      }
      long first = left.C4628010();
      long second = right.C4628010();
      return new aai.aat(first % second);
    }
    default:
      throw new System.InvalidOperationException();
    }
  }
  private aai.aaq Xor(aai.aaq left, aai.aaq right) {
    System.TypeCode typeCode = fjx(left, right);
    switch (typeCode) {
    case TypeCode.Int32: {
      int x = left.F3B4B821();
      int y = right.F3B4B821();
      return new aai.aas(x ^ y);
    }
    case TypeCode.Int64: {
      long x = left.C4628010();
      long y = right.C4628010();
      return new aai.aat(x ^ y);
    }
    case TypeCode.Single: {
      // Neither operand is read in the floating cases. The result is NaN when IntPtr.Size is 4, as
      // in a 32-bit process, and zero otherwise.
      float result = System.IntPtr.Size == 4 ? float.NaN : 0F;
      return new aai.aau(result);
    }
    case TypeCode.Double: {
      double result = System.IntPtr.Size == 4 ? double.NaN : 0D;
      return new aai.aav(result);
    }
    default:
      throw new System.InvalidOperationException();
    }
  }
}
