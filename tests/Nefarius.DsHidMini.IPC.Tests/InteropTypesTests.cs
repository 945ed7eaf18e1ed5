/*
 * Checks the interop value types without any native call: the one-slot privilege array filled from
 * a span, equality, casts and hex printing of the handle and view-address wrappers, and reading a
 * null-terminated UTF-16 string through a pointer. Each test builds its own values. Only the
 * string test touches unmanaged memory, and it frees that memory in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.System.Memory;
using Xunit;

namespace Nefarius.DsHidMini.IPC.Tests;

public class InteropTypesTests
{
    /// <summary>
    /// HighPart is -1 so that a negative value must survive in the signed field. Being a static
    /// readonly struct, each use copies the entry and leaves this field unchanged.
    /// </summary>
    private static readonly LUID_AND_ATTRIBUTES Entry = new() { Luid = new LUID { LowPart = 20, HighPart = -1 }, Attributes = 2 };

    [Fact]
    public void PrivilegeArrayIsFilledFromASpanAndReadAndWrittenAsOne()
    {
        // The implicit conversion from a span copies the single element into the array struct's
        // own storage.
        __LUID_AND_ATTRIBUTES_1 privileges = new ReadOnlySpan<LUID_AND_ATTRIBUTES>(new[] { Entry });

        Assert.Equal(1, privileges.Length);
        Assert.Equal(20u, privileges.AsReadOnlySpan()[0].Luid.LowPart);
        Assert.Equal(-1, privileges.AsReadOnlySpan()[0].Luid.HighPart);
        Assert.Equal(2u, privileges.AsReadOnlySpan()[0].Attributes);

        // Writing through AsSpan and reading back through AsReadOnlySpan shows that both spans
        // cover the same storage inside the local struct.
        privileges.AsSpan()[0].Attributes = 7;
        Assert.Equal(7u, privileges.AsReadOnlySpan()[0].Attributes);
    }

    [Fact]
    public void PrivilegeArrayZeroesAMissingEntryAndRefusesASecond()
    {
        // An empty span converts without error and leaves the only slot at its default value, so
        // index 0 reads back an all-zero entry instead of throwing.
        __LUID_AND_ATTRIBUTES_1 empty = ReadOnlySpan<LUID_AND_ATTRIBUTES>.Empty;
        Assert.Equal(default(LUID_AND_ATTRIBUTES), empty.AsReadOnlySpan()[0]);

        // Two elements do not fit the one slot, so the conversion throws ArgumentException.
        Assert.Throws<ArgumentException>(() => (__LUID_AND_ATTRIBUTES_1)new ReadOnlySpan<LUID_AND_ATTRIBUTES>(new[] { Entry, Entry }));
    }

    [Fact]
    public void HandleValuesCompareConvertAndPrintAsHex()
    {
        Assert.True(HANDLE.Null.IsNull);
        Assert.False(new HANDLE(0x1F).IsNull);
        // The explicit cast from nint produces a value equal to one built with the constructor.
        Assert.True(new HANDLE(0x1F) == (HANDLE)(nint)0x1F);
        Assert.True(new HANDLE(0x1F).Equals((object)new HANDLE(0x1F)));
        Assert.Equal(new HANDLE(0x1F).GetHashCode(), new HANDLE(0x1F).GetHashCode());
        Assert.True(new HANDLE(0x1F) != new HANDLE(0x20));
        // ToString gives lowercase hex with a 0x prefix and no padding, so 0x1F prints as "0x1f".
        Assert.Equal("0x1f", new HANDLE(0x1F).ToString());
        Assert.Equal((nint)0x1F, (nint)new HANDLE(0x1F));

        Assert.True(MEMORY_MAPPED_VIEW_ADDRESS.Null.IsNull);
        Assert.False(new MEMORY_MAPPED_VIEW_ADDRESS(0xAB0).IsNull);
        // This address type is built from nuint but is also compared after a cast to nint further
        // down.
        Assert.True(new MEMORY_MAPPED_VIEW_ADDRESS(0xAB0) == (MEMORY_MAPPED_VIEW_ADDRESS)(nuint)0xAB0);
        Assert.True(new MEMORY_MAPPED_VIEW_ADDRESS(0xAB0).Equals((object)new MEMORY_MAPPED_VIEW_ADDRESS(0xAB0)));
        Assert.Equal(new MEMORY_MAPPED_VIEW_ADDRESS(0xAB0).GetHashCode(), new MEMORY_MAPPED_VIEW_ADDRESS(0xAB0).GetHashCode());
        Assert.True(new MEMORY_MAPPED_VIEW_ADDRESS(0xAB0) != new MEMORY_MAPPED_VIEW_ADDRESS(0xAB1));
        Assert.Equal("0xab0", new MEMORY_MAPPED_VIEW_ADDRESS(0xAB0).ToString());
        Assert.Equal((nint)0xAB0, (nint)new MEMORY_MAPPED_VIEW_ADDRESS(0xAB0));
    }

    [Fact]
    public unsafe void WideStringGivesLengthTextAndSpan()
    {
        // StringToHGlobalUni allocates a UTF-16 copy ending in a null character. The finally block
        // frees it even when an assertion fails.
        nint native = Marshal.StringToHGlobalUni("DsHidMini");
        try
        {
            PCWSTR text = (char*)native;
            // Length counts characters up to the terminator: the nine letters give 9, and the
            // terminator itself is not counted.
            Assert.Equal(9, text.Length);
            Assert.Equal("DsHidMini", text.ToString());
            Assert.Equal("DsHidMini", text.AsSpan().ToString());
        }
        finally
        {
            Marshal.FreeHGlobal(native);
        }

        // With a null pointer nothing is read: Length is 0, ToString returns null and AsSpan is
        // empty.
        PCWSTR none = (char*)null;
        Assert.Equal(0, none.Length);
        Assert.Null(none.ToString());
        Assert.True(none.AsSpan().IsEmpty);
    }
}
