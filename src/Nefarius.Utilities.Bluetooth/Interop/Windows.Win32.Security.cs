/*
 * Declares a token-privilege entry pairing a LUID with attribute flags, plus a fixed one-entry
 * inline buffer of such entries that can be viewed as a span or built from one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Windows.Win32.Security;

internal struct LUID_AND_ATTRIBUTES
{
    internal global::Windows.Win32.Foundation.LUID Luid;

    internal uint Attributes;
}

internal struct __LUID_AND_ATTRIBUTES_1
{
    private const int SpanLength = 1;

    internal LUID_AND_ATTRIBUTES _0;

    /// <summary>
    /// The span points into this struct's own storage, so it is valid only while the instance
    /// lives.
    /// </summary>
    [UnscopedRef]
    internal Span<LUID_AND_ATTRIBUTES> AsSpan() =>
        MemoryMarshal.CreateSpan(ref this._0, SpanLength);

    [UnscopedRef]
    internal readonly ReadOnlySpan<LUID_AND_ATTRIBUTES> AsReadOnlySpan() =>
        MemoryMarshal.CreateReadOnlySpan(in _0, SpanLength);

    internal readonly int Length => SpanLength;

    public static implicit operator __LUID_AND_ATTRIBUTES_1(ReadOnlySpan<LUID_AND_ATTRIBUTES> value)
    {
        __LUID_AND_ATTRIBUTES_1 result = default;
        // CopyTo throws if value holds more than one entry.
        value.CopyTo(result.AsSpan());
        int copiedLength = value.Length;
        // With one entry copied the slice is empty; an empty input clears the single slot.
        result.AsSpan().Slice(start: copiedLength, length: SpanLength - copiedLength).Clear();
        return result;
    }
}
