/*
 * Wraps single values (integers of each width, bool, char, string, object, pointer, boxed value
 * type, array) in holder classes that share one set of virtual members to report a type, clone,
 * read the boxed content, overwrite it from any object through Convert, and narrow to other
 * integer widths. Holders of 32 bits or less widen to int and wrap that int in a new aas, while
 * the ulong holder widens to long and wraps it in aat. Their narrowing members use plain casts, so
 * with default compiler settings they keep the low bits instead of throwing; aav's D48C3229 uses
 * checked casts instead. The pointer holder keeps a numeric shadow in step with every assignment
 * and sends each numeric conversion to it. The abk subclasses pass calls on to another holder
 * instead of storing a value.
 */
using System;
using System.Reflection;
public partial class aai {
    /// <summary>
    /// Base of every holder. A member a holder does not override answers here: the type code, the
    /// truth test, the unsigned reading, the int form and D48C3229 come from the stack value that
    /// __n31758162d0c2d03cf9bacc53 gives; the narrower forms cut the int form and the wider and
    /// floating forms widen the long form, with plain casts. A stack value has no other value to
    /// ask, so there these members throw InvalidOperationException, as the operators do.
    /// </summary>
    private abstract class aaq {
        public abstract Type __nc57e3f627a2aaf38bbaa55b5();
        public abstract aai.aaq __n3621f36c4b023322c5d2f2f2();
        public abstract object __n765d17d765e9bcab76fd708f();
        public abstract void __n3bc2e2052a98dc05973af84e(object value);
        public abstract aai.aar __n31758162d0c2d03cf9bacc53();
        private aai.aar fsl() {
            aai.aar value = this.__n31758162d0c2d03cf9bacc53();
            if ((object) value == (object) this)
                throw new InvalidOperationException();
            return value;
        }
        public virtual TypeCode __nd6e7e97bc9ea580e61f5a48c() {
            return this.fsl().__nd6e7e97bc9ea580e61f5a48c();
        }
        public virtual bool __nbe2b39663b21cdcdaca64e0d() {
            return this.fsl().__nbe2b39663b21cdcdaca64e0d();
        }
        public virtual aai.aaq __n2c0c5925456f0ef674c5dcbd() {
            return this.fsl().__n2c0c5925456f0ef674c5dcbd();
        }
        /// <summary>
        /// True only for the abk holders, which pass their calls on to another holder.
        /// </summary>
        public virtual bool __nccfe636c61669ac083804dd4() {
            return false;
        }
        public virtual int F3B4B821() {
            return this.fsl().F3B4B821();
        }
        public virtual sbyte __nae6db5ca56a8712877e8e9db() {
            return (sbyte) this.F3B4B821();
        }
        public virtual byte __n51522fc3e1d5b2d477472e35() {
            return (byte) this.F3B4B821();
        }
        public virtual short F70FAC08() {
            return (short) this.F3B4B821();
        }
        public virtual ushort CC107EB2() {
            return (ushort) this.F3B4B821();
        }
        public virtual char EDD0DFAF() {
            return (char) this.F3B4B821();
        }
        public virtual uint __ndb5fc509ddcfd427abcb2279() {
            return (uint) this.F3B4B821();
        }
        public virtual long C4628010() {
            return (long) this.F3B4B821();
        }
        public virtual ulong __n3ebe931c9d54c81957f0303e() {
            return (ulong) this.C4628010();
        }
        public virtual float AB4B77F8() {
            return (float) this.C4628010();
        }
        public virtual double __n33f332db5fada3fded90ed63() {
            return (double) this.C4628010();
        }
        public virtual IntPtr A956616B() {
            if (IntPtr.Size == 4) return new IntPtr(this.F3B4B821());
            return new IntPtr(this.C4628010());
        }
        public virtual UIntPtr __n17a5386d589d9be9160938b4() {
            if (IntPtr.Size == 4) return new UIntPtr(this.__ndb5fc509ddcfd427abcb2279());
            return new UIntPtr(this.__n3ebe931c9d54c81957f0303e());
        }
        public virtual object D48C3229(Type targetType, bool asUnsigned) {
            return this.fsl().D48C3229(targetType, asUnsigned);
        }
    }
    /// <summary>
    /// Base of the stack values, each its own underlying value. The type code is Object unless the
    /// holder reports another, and a value with no unsigned form, such as a float, is its own.
    /// </summary>
    private abstract class aar : aai.aaq {
        public override aai.aar __n31758162d0c2d03cf9bacc53() {
            return this;
        }
        public override TypeCode __nd6e7e97bc9ea580e61f5a48c() {
            return TypeCode.Object;
        }
        public override aai.aaq __n2c0c5925456f0ef674c5dcbd() {
            return this;
        }
    }
    /// <summary>
    /// The other half of aas. Only F3B4B821 is overridden among the integer forms; the others come
    /// from the aaq defaults, which cast this int.
    /// </summary>
    private sealed partial class aas : aai.aar {
        private int frn;
        public aas(int value) {
            this.frn = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(int);
        }
        public override TypeCode __nd6e7e97bc9ea580e61f5a48c() {
            return TypeCode.Int32;
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.aas(this.frn);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.frn;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            this.frn = Convert.ToInt32(value);
        }
        public override bool __nbe2b39663b21cdcdaca64e0d() {
            return this.frn != 0;
        }
        /// <summary>
        /// Reinterprets the bits as a uint holder, so -1 becomes 4294967295.
        /// </summary>
        public override aai.aaq __n2c0c5925456f0ef674c5dcbd() {
            return (aai.aaq) new aai.abd((uint) this.frn);
        }
        public override int F3B4B821() {
            return this.frn;
        }
    }
    private sealed partial class aav : aai.aar {
        /// <summary>
        /// Converts frq to the requested type with checked casts, so a value outside the target
        /// range throws OverflowException instead of wrapping. asUnsigned only changes the SByte
        /// and Int16 paths.
        /// </summary>
        public override object D48C3229(Type targetType, bool asUnsigned) {
            // Pointer-sized targets are tested by reference before the TypeCode switch, because
            // Type.GetTypeCode reports TypeCode.Object for IntPtr and UIntPtr and the switch has
            // no case for that.
            if ((object) targetType == (object) typeof(IntPtr))
                return (object) new IntPtr(checked ((long) this.frq));
            if ((object) targetType == (object) typeof(UIntPtr))
                return (object) new UIntPtr(checked ((ulong) this.frq));
            switch (Type.GetTypeCode(targetType)) {
                // With asUnsigned the value first goes through a checked conversion to uint, so a
                // negative value throws there, before the narrowing cast. For example, -1 returns
                // (sbyte)-1 when asUnsigned is false and throws when it is true.
                case TypeCode.SByte:
                    if (!asUnsigned) return (object) checked ((sbyte) this.frq);
                    return (object) checked ((sbyte) (uint) this.frq);
                case TypeCode.Byte:
                    return (object) checked ((byte) this.frq);
                case TypeCode.Int16:
                    // Same two paths as the SByte case: with asUnsigned, -5 fails the checked uint
                    // step and 40000 fails the short step, while without it -5 comes back as -5.
                    if (!asUnsigned) return (object) checked ((short) this.frq);
                    return (object) checked ((short) (uint) this.frq);
                case TypeCode.UInt16:
                    return (object) checked ((ushort) this.frq);
                case TypeCode.Int32:
                    return (object) checked ((int) this.frq);
                case TypeCode.UInt32:
                    return (object) checked ((uint) this.frq);
                case TypeCode.Int64:
                    return (object) checked ((long) this.frq);
                case TypeCode.UInt64:
                    return (object) checked ((ulong) this.frq);
                // Double returns frq boxed as it is, with no conversion.
                case TypeCode.Double:
                    return (object) this.frq;
            }
            // Any type code without a case above, such as Single, Decimal, Boolean, Char or
            // String, ends here with ArgumentException.
            throw new ArgumentException();
        }
    }
    private sealed partial class aaw : aai.aar {
        /// <summary>
        /// Holds the string content. It can be null, which the presence check at 56 reports as
        /// false.
        /// </summary>
        private string frr;
        public aaw(string value) {
            this.frr = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(string);
        }
        /// <summary>
        /// Reports TypeCode.Object even though the CLR type reported above is string, so type-code
        /// based callers treat this holder like the object holders.
        /// </summary>
        public override TypeCode __nd6e7e97bc9ea580e61f5a48c() {
            return TypeCode.Object;
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.aaw(this.frr);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.frr;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            // null is kept as null. Any other value is turned into text by Convert.ToString, so
            // assigning the int 42 stores "42".
            this.frr = value == null ? (string) null : Convert.ToString((object) value);
        }
        public override bool __nbe2b39663b21cdcdaca64e0d() {
            return this.frr != null;
        }
        public override string ToString() {
            return this.frr;
        }
    }
    /// <summary>
    /// Holds a short. Its conversion members apply plain casts to number, so with default settings
    /// a negative value reinterprets into the unsigned forms.
    /// </summary>
    private sealed class aax : aai.aaq {
        private short number;
        public aax(short value) : base() {
            this.number = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(short);
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.aax(this.number);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.number;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            // Convert.ToInt16 throws OverflowException for values outside -32768..32767 and
            // FormatException for text that is not a number. A null value becomes 0.
            this.number = Convert.ToInt16(value);
        }
        /// <summary>
        /// Widens through F3B4B821, so the new aas always receives the sign-extended int, for
        /// example -1 stays -1.
        /// </summary>
        public override aai.aar __n31758162d0c2d03cf9bacc53() {
            return (aai.aar) new aai.aas(this.F3B4B821());
        }
        public override sbyte __nae6db5ca56a8712877e8e9db() {
            return (sbyte) this.number;
        }
        public override byte __n51522fc3e1d5b2d477472e35() {
            // Keeps only the low 8 bits: 300 (0x12C) becomes 44, and -1 becomes 255.
            return (byte) this.number;
        }
        public override short F70FAC08() {
            return this.number;
        }
        public override ushort CC107EB2() {
            // Reinterprets the bits without checking: -1 becomes 65535.
            return (ushort) this.number;
        }
        public override int F3B4B821() {
            return (int) this.number;
        }
        public override uint __ndb5fc509ddcfd427abcb2279() {
            // Sign-extends before reinterpreting: -1 becomes 4294967295.
            return (uint) this.number;
        }
    }
    private sealed partial class aay : aai.aaq {
        /// <summary>
        /// Holds an unsigned 16-bit value. The int form is always non-negative, but the short form
        /// wraps for values above 32767.
        /// </summary>
        private ushort frt;
        public aay(ushort value) {
            this.frt = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(ushort);
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.aay(this.frt);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.frt;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            // Convert.ToUInt16 throws OverflowException for negative input or input above 65535.
            this.frt = Convert.ToUInt16(value);
        }
        public override aai.aar __n31758162d0c2d03cf9bacc53() {
            return (aai.aar) new aai.aas(this.F3B4B821());
        }
        public override sbyte __nae6db5ca56a8712877e8e9db() {
            return (sbyte) this.frt;
        }
        public override byte __n51522fc3e1d5b2d477472e35() {
            return (byte) this.frt;
        }
        public override short F70FAC08() {
            // Bit reinterpretation: 65535 becomes -1 and 40000 becomes -25536.
            return (short) this.frt;
        }
        public override ushort CC107EB2() {
            return this.frt;
        }
        public override int F3B4B821() {
            return (int) this.frt;
        }
        public override uint __ndb5fc509ddcfd427abcb2279() {
            return (uint) this.frt;
        }
    }
    private sealed partial class aaz : aai.aaq {
        /// <summary>
        /// Holds a bool. Only the int conversion is overridden here; it gives 1 for true and 0 for
        /// false.
        /// </summary>
        private bool fru;
        public aaz(bool value) {
            this.fru = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(bool);
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.aaz(this.fru);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.fru;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            // Convert.ToBoolean accepts numbers, where any non-zero is true, and the strings
            // "True"/"False" in any case. A null value becomes false.
            this.fru = Convert.ToBoolean(value);
        }
        public override aai.aar __n31758162d0c2d03cf9bacc53() {
            // The int passed to aas here is always 0 or 1, from F3B4B821 below.
            return (aai.aar) new aai.aas(this.F3B4B821());
        }
        public override int F3B4B821() {
            if (!this.fru) return 0;
            return 1;
        }
    }
    private sealed partial class aba : aai.aaq {
        /// <summary>
        /// Holds a UTF-16 code unit. The numeric forms come from its code point value.
        /// </summary>
        private char frv;
        public aba(char value) {
            this.frv = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(char);
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.aba(this.frv);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.frv;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            // Convert.ToChar takes a one-character string or an integer in 0..65535. A longer
            // string throws FormatException and an out-of-range number throws OverflowException.
            this.frv = Convert.ToChar(value);
        }
        public override aai.aar __n31758162d0c2d03cf9bacc53() {
            return (aai.aar) new aai.aas(this.F3B4B821());
        }
        public override sbyte __nae6db5ca56a8712877e8e9db() {
            // Truncates the 16-bit code point: 'A' (65) stays 65, while 0x0141 becomes 0x41.
            return (sbyte) this.frv;
        }
        public override byte __n51522fc3e1d5b2d477472e35() {
            return (byte) this.frv;
        }
        public override short F70FAC08() {
            // Code points above 0x7FFF become negative shorts, so 0xFFFF becomes -1.
            return (short) this.frv;
        }
        public override ushort CC107EB2() {
            return (ushort) this.frv;
        }
        public override int F3B4B821() {
            return (int) this.frv;
        }
        public override uint __ndb5fc509ddcfd427abcb2279() {
            return (uint) this.frv;
        }
    }
    private sealed partial class abb : aai.aaq {
        /// <summary>
        /// Holds a byte. Widening always gives a value in 0..255, and only the sbyte form can turn
        /// negative.
        /// </summary>
        private byte frw;
        public abb(byte value) {
            this.frw = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(byte);
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.abb(this.frw);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.frw;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            // Convert.ToByte throws OverflowException outside 0..255, so 256 or -1 cannot be
            // stored.
            this.frw = Convert.ToByte(value);
        }
        public override aai.aar __n31758162d0c2d03cf9bacc53() {
            return (aai.aar) new aai.aas(this.F3B4B821());
        }
        public override sbyte __nae6db5ca56a8712877e8e9db() {
            // Values 128..255 reinterpret as negatives: 200 becomes -56.
            return (sbyte) this.frw;
        }
        public override byte __n51522fc3e1d5b2d477472e35() {
            return this.frw;
        }
        public override short F70FAC08() {
            return (short) this.frw;
        }
        public override ushort CC107EB2() {
            return (ushort) this.frw;
        }
        public override int F3B4B821() {
            return (int) this.frw;
        }
        public override uint __ndb5fc509ddcfd427abcb2279() {
            return (uint) this.frw;
        }
    }
    private sealed partial class abc : aai.aaq {
        /// <summary>
        /// Holds a signed byte. Wider signed forms sign-extend it, and unsigned forms reinterpret
        /// the sign-extended bits.
        /// </summary>
        private sbyte frx;
        public abc(sbyte value) {
            this.frx = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(sbyte);
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.abc(this.frx);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.frx;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            // Convert.ToSByte throws OverflowException outside -128..127.
            this.frx = Convert.ToSByte(value);
        }
        public override aai.aar __n31758162d0c2d03cf9bacc53() {
            return (aai.aar) new aai.aas(this.F3B4B821());
        }
        public override sbyte __nae6db5ca56a8712877e8e9db() {
            return this.frx;
        }
        public override byte __n51522fc3e1d5b2d477472e35() {
            // -1 becomes 255 and -128 becomes 128.
            return (byte) this.frx;
        }
        public override short F70FAC08() {
            return (short) this.frx;
        }
        public override ushort CC107EB2() {
            // Sign-extends first, so -1 becomes 65535, not 255.
            return (ushort) this.frx;
        }
        public override int F3B4B821() {
            return (int) this.frx;
        }
        public override uint __ndb5fc509ddcfd427abcb2279() {
            return (uint) this.frx;
        }
    }
    private sealed partial class abd : aai.aaq {
        /// <summary>
        /// Holds a uint. The int form it passes on reinterprets the top bit as a sign.
        /// </summary>
        private uint fry;
        public abd(uint value) {
            this.fry = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(uint);
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.abd(this.fry);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.fry;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            this.fry = Convert.ToUInt32(value);
        }
        public override aai.aar __n31758162d0c2d03cf9bacc53() {
            // Uses the int form, so uint.MaxValue reaches aas as -1.
            return (aai.aar) new aai.aas(this.F3B4B821());
        }
        public override sbyte __nae6db5ca56a8712877e8e9db() {
            return (sbyte) this.fry;
        }
        public override byte __n51522fc3e1d5b2d477472e35() {
            return (byte) this.fry;
        }
        public override short F70FAC08() {
            return (short) this.fry;
        }
        public override ushort CC107EB2() {
            return (ushort) this.fry;
        }
        public override int F3B4B821() {
            // Bit reinterpretation: 4294967295 becomes -1 and 2147483648 becomes int.MinValue.
            return (int) this.fry;
        }
        public override uint __ndb5fc509ddcfd427abcb2279() {
            return this.fry;
        }
    }
    private sealed partial class abe : aai.aaq {
        /// <summary>
        /// Holds a ulong. Unlike the narrower holders it widens to long, so all 64 bits are kept.
        /// </summary>
        private ulong frz;
        public abe(ulong value) {
            this.frz = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(ulong);
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.abe(this.frz);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.frz;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            this.frz = Convert.ToUInt64(value);
        }
        public override aai.aar __n31758162d0c2d03cf9bacc53() {
            // Wraps the long form in aat instead of aas, so no bits are lost; ulong.MaxValue
            // arrives as -1L.
            return (aai.aar) new aai.aat(this.C4628010());
        }
        public override sbyte __nae6db5ca56a8712877e8e9db() {
            return (sbyte) this.frz;
        }
        public override byte __n51522fc3e1d5b2d477472e35() {
            return (byte) this.frz;
        }
        public override short F70FAC08() {
            return (short) this.frz;
        }
        public override ushort CC107EB2() {
            return (ushort) this.frz;
        }
        public override int F3B4B821() {
            // Keeps the low 32 bits: 0x1_0000_0005 becomes 5.
            return (int) this.frz;
        }
        public override uint __ndb5fc509ddcfd427abcb2279() {
            return (uint) this.frz;
        }
        public override long C4628010() {
            // Values above long.MaxValue become negative: 2^63 becomes long.MinValue.
            return (long) this.frz;
        }
        public override ulong __n3ebe931c9d54c81957f0303e() {
            return this.frz;
        }
    }
    private sealed partial class abf : aai.aar {
        /// <summary>
        /// Holds any object reference with no conversion, and null is allowed.
        /// </summary>
        private object fsa;
        public abf(object value) {
            this.fsa = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(object);
        }
        public override TypeCode __nd6e7e97bc9ea580e61f5a48c() {
            return TypeCode.Object;
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.abf(this.fsa);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.fsa;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            // Stores value as given. Unlike the numeric holders nothing is converted, so any type
            // is accepted.
            this.fsa = value;
        }
        public override bool __nbe2b39663b21cdcdaca64e0d() {
            return this.fsa != null;
        }
    }
    private sealed partial class abg : aai.aar {
        /// <summary>
        /// fsb keeps the assigned object and fsd keeps a numeric holder for the same address. fsc
        /// is the type this holder was made for, which fsf returns.
        /// </summary>
        private object fsb;
        private Type fsc;
        private aai.aaq fsd;
        public abg(object value, Type type) {
            this.fsc = type;
            this.__n3bc2e2052a98dc05973af84e(value);
        }
        /// <summary>
        /// Unboxes a boxed pointer with Pointer.Unbox and stores its address in a holder as wide as
        /// the process pointer: aas for a 4-byte IntPtr, aat otherwise. A null value gives address
        /// zero.
        /// </summary>
        private static unsafe aai.aaq fse(object value) {
            IntPtr pointer = value != null ? new IntPtr(Pointer.Unbox(value)) : IntPtr.Zero;
            if (IntPtr.Size == 4)
                return (aai.aaq) new aai.aas(pointer.ToInt32());
            return (aai.aaq) new aai.aat(pointer.ToInt64());
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(object);
        }
        public Type fsf() {
            return this.fsc;
        }
        public override TypeCode __nd6e7e97bc9ea580e61f5a48c() {
            // The type code follows the pointer width, UInt32 for 32-bit and UInt64 for 64-bit
            // processes, even though the reported CLR type is object.
            if (IntPtr.Size != 4) return TypeCode.UInt64;
            return TypeCode.UInt32;
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.abg(this.fsb, this.fsc);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.fsb;
        }
        /// <summary>
        /// The two fields must change together: fsb gives back the original object and fsd answers
        /// every numeric conversion below. Setting only one would let them disagree.
        /// </summary>
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            this.fsb = value;
            this.fsd = aai.abg.fse(value);
        }
        public override bool __nbe2b39663b21cdcdaca64e0d() {
            return this.fsb != null;
        }
        public override sbyte __nae6db5ca56a8712877e8e9db() {
            // This and each member down to D48C3229 pass the call to fsd, so results follow the
            // pointer width: for example C4628010 widens a 32-bit address through aas.
            return this.fsd.__nae6db5ca56a8712877e8e9db();
        }
        public override short F70FAC08() {
            return this.fsd.F70FAC08();
        }
        public override int F3B4B821() {
            return this.fsd.F3B4B821();
        }
        public override long C4628010() {
            return this.fsd.C4628010();
        }
        public override byte __n51522fc3e1d5b2d477472e35() {
            return this.fsd.__n51522fc3e1d5b2d477472e35();
        }
        public override ushort CC107EB2() {
            return this.fsd.CC107EB2();
        }
        public override uint __ndb5fc509ddcfd427abcb2279() {
            return this.fsd.__ndb5fc509ddcfd427abcb2279();
        }
        public override ulong __n3ebe931c9d54c81957f0303e() {
            return this.fsd.__n3ebe931c9d54c81957f0303e();
        }
        public override float AB4B77F8() {
            return this.fsd.AB4B77F8();
        }
        public override double __n33f332db5fada3fded90ed63() {
            return this.fsd.__n33f332db5fada3fded90ed63();
        }
        public override IntPtr A956616B() {
            return this.fsd.A956616B();
        }
        public override UIntPtr __n17a5386d589d9be9160938b4() {
            return this.fsd.__n17a5386d589d9be9160938b4();
        }
        public override object D48C3229(Type targetType, bool asUnsigned) {
            return this.fsd.D48C3229(targetType, asUnsigned);
        }
    }
    private sealed partial class abh : aai.aar {
        /// <summary>
        /// Holds a boxed value type or null.
        /// </summary>
        private object fsg;
        public abh(object value) {
            this.fsg = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(ValueType);
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.abh(this.fsg);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.fsg;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            // Anything that is not a boxed struct or primitive is refused with ArgumentException,
            // so a string throws but an int or a DateTime is stored.
            if (value != null && !(value is ValueType))
                throw new ArgumentException();
            this.fsg = value;
        }
    }
    private sealed partial class abj : aai.aar {
        /// <summary>
        /// Holds any array, whatever its element type or rank, or null.
        /// </summary>
        private Array fsh;
        public abj(Array value) {
            this.fsh = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return typeof(Array);
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            return (aai.aaq) new aai.abj(this.fsh);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return (object) this.fsh;
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            // The cast throws InvalidCastException when value is not null and not an array. No
            // element conversion or copying happens here.
            this.fsh = (Array) value;
        }
        public override bool __nbe2b39663b21cdcdaca64e0d() {
            return this.fsh != null;
        }
    }
    /// <summary>
    /// Shared base for holders that hand their value on to another holder. Every subclass answers
    /// true to __nccfe636c61669ac083804dd4.
    /// </summary>
    private abstract class abk : aai.aar {
        public override bool __nccfe636c61669ac083804dd4() {
            return true;
        }
    }
    private sealed partial class abl : aai.abk {
        /// <summary>
        /// The holder that all calls below go to. Reads and writes through this object reach fsi
        /// directly.
        /// </summary>
        private aai.aaq fsi;
        public abl(aai.aaq value) {
            this.fsi = value;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return this.fsi.__nc57e3f627a2aaf38bbaa55b5();
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            // The new holder gets fsi itself, not a copy made here, so the copy and the original
            // write to the same target.
            return (aai.aaq) new aai.abl(this.fsi);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return this.fsi.__n765d17d765e9bcab76fd708f();
        }
        public override void __n3bc2e2052a98dc05973af84e(object value) {
            // The write goes to fsi, which applies its own conversion rules; a short target, for
            // example, still uses Convert.ToInt16.
            this.fsi.__n3bc2e2052a98dc05973af84e(value);
        }
        public override bool __nbe2b39663b21cdcdaca64e0d() {
            return this.fsi != null;
        }
    }
    private sealed partial class abm : aai.abk {
        /// <summary>
        /// fsj supplies the type and value. fsk is only passed along when copying.
        /// </summary>
        private aai.aaq fsj;
        private aai.aaq fsk;
        public abm(aai.aaq fsj, aai.aaq fsk) {
            this.fsj = fsj;
            this.fsk = fsk;
        }
        public override Type __nc57e3f627a2aaf38bbaa55b5() {
            return this.fsj.__nc57e3f627a2aaf38bbaa55b5();
        }
        public override aai.aaq __n3621f36c4b023322c5d2f2f2() {
            // Both inner holders are handed to the new instance as they are, so the copy reads
            // from the same fsj.
            return (aai.aaq) new aai.abm(this.fsj, this.fsk);
        }
        public override object __n765d17d765e9bcab76fd708f() {
            return this.fsj.__n765d17d765e9bcab76fd708f();
        }
    }
}
