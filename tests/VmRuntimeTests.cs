using System;
using System.Reflection;
using Xunit;

/// <summary>
/// The value runtime's stack values (aai's private nested classes), reached by reflection.
/// </summary>
public class VmRuntimeTests
{
    static object Value(string name, object raw) =>
        Activator.CreateInstance(typeof(aai).GetNestedType(name, BindingFlags.NonPublic), raw);

    static object Convert(object value, Type target, bool unsignedSource) =>
        value.GetType().GetMethod("D48C3229").Invoke(value, new object[] { target, unsignedSource });

    [Fact]
    public void ConversionsKeepTargetTypeAndCheckRange()
    {
        Assert.Equal(5UL, Convert(Value("aas", 5), typeof(ulong), false));
        Assert.Equal(4294967295UL, Convert(Value("aas", -1), typeof(ulong), true));
        Assert.Throws<OverflowException>(() => Convert(Value("aat", 0x100000005L), typeof(ushort), true));
    }

    [Fact]
    public void SingleProductStaysSingle()
    {
        object product = typeof(aai).GetMethod("Multiply", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(new aai(), new[] { Value("aau", 1.5f), Value("aau", 3f), false, false });
        Assert.Equal("aau", product.GetType().Name);
        Assert.Equal(4.5f, product.GetType().GetMethod("AB4B77F8").Invoke(product, null));
    }
}
