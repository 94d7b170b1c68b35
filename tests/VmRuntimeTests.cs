/*
 * Checks VmRuntime's private value classes by reflection: Value builds one by nested type name,
 * Convert calls its ConvertTo, and the tests check result types and overflow.
 */
using System;
using System.Reflection;
using Xunit;

/// <summary>
/// The value runtime's stack values (VmRuntime's private nested classes), reached by reflection.
/// </summary>
public class VmRuntimeTests
{
    static object Value(string name, object raw) =>
        Activator.CreateInstance(typeof(VmRuntime).GetNestedType(name, BindingFlags.NonPublic), raw);

    static object Convert(object value, Type target, bool unsignedSource) =>
        value.GetType().GetMethod("ConvertTo").Invoke(value, new object[] { target, unsignedSource });

    [Fact]
    public void ConversionsKeepTargetTypeAndCheckRange()
    {
        // Boxed objects are compared, so a ulong must come back; -1 read as unsigned is
        // 0xFFFFFFFF, 4294967295, and 0x100000005 exceeds ushort either way.
        Assert.Equal(5UL, Convert(Value("Int32Value", 5), typeof(ulong), false));
        Assert.Equal(4294967295UL, Convert(Value("Int32Value", -1), typeof(ulong), true));
        Assert.Throws<OverflowException>(() => Convert(Value("Int64Value", 0x100000005L), typeof(ushort), true));
    }

    [Fact]
    public void SingleProductStaysSingle()
    {
        object product = typeof(VmRuntime).GetMethod("Multiply", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(new VmRuntime(), new[] { Value("SingleValue", 1.5f), Value("SingleValue", 3f), false, false });
        Assert.Equal("SingleValue", product.GetType().Name);
        // 1.5 × 3 = 4.5 is exact in float.
        Assert.Equal(4.5f, product.GetType().GetMethod("ToSingle").Invoke(product, null));
    }
}
