// Example: the library's calls put together. Opens a section by name, and optionally through a handle
// duplicated from another process, prints the text at its start, and builds a one-entry privilege array.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.System.Memory;
using Windows.Win32.System.SystemInformation;
using Windows.Win32.System.Threading;

// Without a section name, the program prints usage and exits with code 2, which keeps it apart
// from code 1 for Win32 failures.
if (args.Length == 0)
{
    Console.WriteLine("usage: Nefarius.DsHidMini.IPC.Example SECTION_NAME [PROCESS_ID HANDLE]");
    return 2;
}

try
{
    PInvoke.GetSystemInfo(out SYSTEM_INFO info);
    Console.WriteLine($"page size {info.dwPageSize}, allocation granularity {info.dwAllocationGranularity}, processors {info.dwNumberOfProcessors}, architecture {info.Anonymous.Anonymous.wProcessorArchitecture}");

    // Write access is requested on open. Opened turns a null result into an exception, and the
    // using block closes the section after its view has been printed and unmapped.
    using (SafeFileHandle section = Opened(PInvoke.OpenFileMapping((uint)FILE_MAP.FILE_MAP_WRITE, BOOL.FALSE, args[0]), "section " + args[0]))
    {
        PrintView("section", section, FILE_MAP.FILE_MAP_WRITE);
    }

    // The duplication path runs only when both a process id and a handle value are given. Parse
    // errors there raise FormatException, which the catch below does not handle.
    if (args.Length > 2)
    {
        using SafeFileHandle process = Opened(PInvoke.OpenProcess_SafeHandle(PROCESS_ACCESS_RIGHTS.PROCESS_DUP_HANDLE, BOOL.FALSE, uint.Parse(args[1])), "process " + args[1]);
        using SafeFileHandle remote = new(nint.Parse(args[2]), false);
        // The remote value is wrapped with ownsHandle false because it belongs to the other
        // process. On failure the out handle is marked invalid, so its value is never released,
        // and Win32Exception picks up the last error.
        if (PInvoke.DuplicateHandle(process, remote, PInvoke.GetCurrentProcess_SafeHandle(), out SafeFileHandle duplicate, 0, BOOL.FALSE, DUPLICATE_HANDLE_OPTIONS.DUPLICATE_SAME_ACCESS) == BOOL.FALSE)
        {
            duplicate.SetHandleAsInvalid();
            throw new Win32Exception();
        }

        using (duplicate)
        {
            // The duplicate is mapped read-only, whatever access it was duplicated with.
            PrintView("duplicated handle", duplicate, FILE_MAP.FILE_MAP_READ);
        }
    }
}
catch (Win32Exception e)
{
    // Only the message is printed, and the exit code is 1. The privilege part below runs only when
    // every section step succeeded.
    Console.Error.WriteLine(e.Message);
    return 1;
}

LUID_AND_ATTRIBUTES entry = new() { Luid = new LUID { LowPart = 20 }, Attributes = 2 };
// The span covers the single local entry, and converting it copies that entry into the one-slot
// array. A second element would make the conversion throw ArgumentException.
__LUID_AND_ATTRIBUTES_1 privileges = new ReadOnlySpan<LUID_AND_ATTRIBUTES>(in entry);
LUID_AND_ATTRIBUTES first = privileges.AsReadOnlySpan()[0];
Console.WriteLine($"privileges: Length {privileges.Length}, LUID {first.Luid.HighPart}:{first.Luid.LowPart}, attributes {first.Attributes}");
return 0;

// A null handle (value 0, which on Linux a SafeFileHandle does not take as invalid) fails with the last error.
static SafeFileHandle Opened(SafeFileHandle handle, string what)
{
    if (handle.DangerousGetHandle() != 0)
    {
        return handle;
    }

    // The error is read first, before SetHandleAsInvalid or the exception constructors can make
    // any other call. The message then reads "section NAME: " followed by the system text.
    int error = Marshal.GetLastPInvokeError();
    // Marking the handle invalid keeps it from releasing value 0 when it is disposed or finalized.
    handle.SetHandleAsInvalid();
    throw new Win32Exception(error, $"{what}: {new Win32Exception(error).Message}");
}

static unsafe void PrintView(string what, SafeFileHandle section, FILE_MAP access)
{
    // Offset 0 and size 0 map the section from its start to its end.
    MEMORY_MAPPED_VIEW_ADDRESS view = PInvoke.MapViewOfFile(section, access, 0, 0, 0);
    if (view.IsNull)
    {
        throw new Win32Exception();
    }

    // The view's start is read as UTF-16 text, and Length counts characters up to the first null.
    // This assumes the section holds a terminating null character.
    PCWSTR text = (char*)view.Value;
    Console.WriteLine($"{what}: view {view}, text \"{text}\", Length {text.Length}");
    // The view is unmapped only after the text has been printed, because text points into it.
    PInvoke.UnmapViewOfFile(view);
}
