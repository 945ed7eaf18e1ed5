/*
 * Calls the generated kernel32 wrappers and checks their results against .NET's own values and the
 * file system. The nested Section class writes a file under /dev/shm. Tests open that file by name
 * as a mapping, map views of it, and check that writes through a view reach the file or another
 * view. Handle duplication is tested twice: from a child sleep process into this one, and within
 * this process. The last test covers failure: a missing section, and null SafeHandle arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Memory;
using Windows.Win32.System.SystemInformation;
using Windows.Win32.System.Threading;
using Xunit;

namespace Nefarius.DsHidMini.IPC.Tests;

// Runs on stubs/kernel32, found through LD_LIBRARY_PATH.
public class Kernel32Tests
{
    [Fact]
    public void SystemInfoDescribesThisMachine()
    {
        PInvoke.GetSystemInfo(out SYSTEM_INFO info);

        // Page size and processor count must match what the runtime reports. The architecture must
        // be ARM64 on Arm64 and AMD64 on any other architecture.
        Assert.Equal((uint)Environment.SystemPageSize, info.dwPageSize);
        Assert.Equal((uint)Environment.ProcessorCount, info.dwNumberOfProcessors);
        Assert.Equal(
            RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? PROCESSOR_ARCHITECTURE.PROCESSOR_ARCHITECTURE_ARM64 : PROCESSOR_ARCHITECTURE.PROCESSOR_ARCHITECTURE_AMD64,
            info.Anonymous.Anonymous.wProcessorArchitecture);
    }

    [Fact]
    public unsafe void SectionIsOpenedMappedAndUnmapped()
    {
        using Section driver = new("driver");
        using SafeFileHandle section = PInvoke.OpenFileMapping((uint)FILE_MAP.FILE_MAP_WRITE, BOOL.FALSE, driver.Name);

        // Offset 0 and size 0 map the whole section, starting at the file's first byte.
        MEMORY_MAPPED_VIEW_ADDRESS view = PInvoke.MapViewOfFile(section, FILE_MAP.FILE_MAP_WRITE, 0, 0, 0);
        Assert.Equal("driver", Encoding.ASCII.GetString((byte*)view.Value, 6));
        *(byte*)view.Value = (byte)'D';

        // Changing 'd' to 'D' through the view gives "Driver" on disk, which shows that the view
        // shares the file's pages.
        Assert.Equal("Driver", File.ReadAllText(driver.Path));
        Assert.Equal(BOOL.TRUE, PInvoke.UnmapViewOfFile(view));
    }

    [Fact]
    public void HandleOfAnotherProcessIsDuplicatedIntoThisOne()
    {
        using Process child = Process.Start(new ProcessStartInfo("sleep", "60") { RedirectStandardInput = true });
        // The finally block kills the child even if an assertion fails; otherwise sleep would run
        // for 60 seconds.
        try
        {
            using SafeFileHandle process = PInvoke.OpenProcess_SafeHandle(PROCESS_ACCESS_RIGHTS.PROCESS_DUP_HANDLE, BOOL.FALSE, (uint)child.Id);
            using SafeFileHandle childInput = new(0, false);

            // Value 0 is the child's standard input, which is redirected to a pipe from this
            // process. It is wrapped with ownsHandle false because it names a descriptor of the
            // child. The duplicate becomes the read end of the same pipe in this process.
            Assert.Equal(BOOL.TRUE, PInvoke.DuplicateHandle(process, childInput, PInvoke.GetCurrentProcess_SafeHandle(), out SafeFileHandle duplicate, 0, BOOL.FALSE, DUPLICATE_HANDLE_OPTIONS.DUPLICATE_SAME_ACCESS));
            // The write and flush come after duplication. Without the flush the bytes would stay
            // in the writer and ReadExactly would block.
            child.StandardInput.Write("ping");
            child.StandardInput.Flush();

            using FileStream input = new(duplicate, FileAccess.Read, 0);
            byte[] read = new byte[4];
            // A bufferSize of 0 turns off FileStream buffering. ReadExactly blocks until all four
            // bytes have arrived.
            input.ReadExactly(read);
            Assert.Equal("ping", Encoding.ASCII.GetString(read));
        }
        finally
        {
            child.Kill();
        }
    }

    [Fact]
    public unsafe void SectionHandleDuplicatedInThisProcessMapsTheSameMemory()
    {
        using Section driver = new("driver");
        using SafeFileHandle section = PInvoke.OpenFileMapping((uint)FILE_MAP.FILE_MAP_WRITE, BOOL.FALSE, driver.Name);
        using SafeFileHandle self = PInvoke.GetCurrentProcess_SafeHandle();

        // Using the current process as both source and target gives a second handle to the same
        // section in this process.
        Assert.Equal(BOOL.TRUE, PInvoke.DuplicateHandle(self, section, self, out SafeFileHandle duplicate, 0, BOOL.FALSE, DUPLICATE_HANDLE_OPTIONS.DUPLICATE_SAME_ACCESS));
        using (duplicate)
        {
            MEMORY_MAPPED_VIEW_ADDRESS first = PInvoke.MapViewOfFile(section, FILE_MAP.FILE_MAP_WRITE, 0, 0, 0);
            MEMORY_MAPPED_VIEW_ADDRESS second = PInvoke.MapViewOfFile(duplicate, FILE_MAP.FILE_MAP_WRITE, 0, 0, 0);
            *(byte*)first.Value = (byte)'D';

            // A byte written through the view from the original handle is seen through the view
            // from the duplicate, so both handles name one section.
            Assert.Equal((byte)'D', *(byte*)second.Value);
            PInvoke.UnmapViewOfFile(first);
            PInvoke.UnmapViewOfFile(second);
        }
    }

    [Fact]
    public void MissingSectionAndNullHandlesFail()
    {
        // A random GUID suffix makes sure no section of this name exists.
        SafeFileHandle missing = PInvoke.OpenFileMapping((uint)FILE_MAP.FILE_MAP_WRITE, BOOL.FALSE, "DsHidMiniTestMissing" + Guid.NewGuid().ToString("N"));
        // The last error is read right after the call, before any other P/Invoke can overwrite it.
        int error = Marshal.GetLastPInvokeError();
        nint value = missing.DangerousGetHandle();
        // The zero handle is marked invalid before the assertions run, so it is never released,
        // even when an assertion fails.
        missing.SetHandleAsInvalid();
        // A failed open shows up as handle value 0 with a nonzero error. Program.cs's Opened
        // checks for exactly this pair.
        Assert.Equal(0, value);
        Assert.NotEqual(0, error);

        SafeFileHandle self = PInvoke.GetCurrentProcess_SafeHandle();
        // Each null SafeHandle argument raises ArgumentNullException, and ParamName gives the
        // wrapper's parameter name.
        Assert.Equal("hSourceProcessHandle", Assert.Throws<ArgumentNullException>(() => PInvoke.DuplicateHandle(null, self, self, out _, 0, BOOL.FALSE, DUPLICATE_HANDLE_OPTIONS.DUPLICATE_SAME_ACCESS)).ParamName);
        Assert.Equal("hSourceHandle", Assert.Throws<ArgumentNullException>(() => PInvoke.DuplicateHandle(self, null, self, out _, 0, BOOL.FALSE, DUPLICATE_HANDLE_OPTIONS.DUPLICATE_SAME_ACCESS)).ParamName);
        Assert.Equal("hTargetProcessHandle", Assert.Throws<ArgumentNullException>(() => PInvoke.DuplicateHandle(self, self, null, out _, 0, BOOL.FALSE, DUPLICATE_HANDLE_OPTIONS.DUPLICATE_SAME_ACCESS)).ParamName);
        Assert.Equal("hFileMappingObject", Assert.Throws<ArgumentNullException>(() => PInvoke.MapViewOfFile(null, FILE_MAP.FILE_MAP_READ, 0, 0, 0)).ParamName);
    }

    // Plays the driver: a shared memory section /dev/shm/NAME with content.
    private sealed class Section : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form (32 hex digits) gives every instance its own name, so tests running
        /// in parallel do not share a file.
        /// </summary>
        internal readonly string Name = "DsHidMiniTest" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// The content is written as soon as the object is built. Tests declare it before the
        /// section handle, so the file is deleted only after that handle has been disposed.
        /// </summary>
        internal Section(string content) => File.WriteAllText(this.Path, content);

        internal string Path => "/dev/shm/" + this.Name;

        public void Dispose() => File.Delete(this.Path);
    }
}
