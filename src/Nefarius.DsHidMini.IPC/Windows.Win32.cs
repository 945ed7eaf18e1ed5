/*
 * Declares interop layouts for Win32 system-information and memory-mapping calls. SYSTEM_INFO
 * keeps C#'s default sequential layout, so its fields must stay in this order to match the native
 * structure. The union inside it gives two views of the same leading four bytes. The two enums fix
 * the integer sizes and flag values that native code expects.
 */
namespace Windows.Win32.System.SystemInformation
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.196+10ff614acb.RR")]
    internal struct SYSTEM_INFO
    {
        /// <summary>
        /// Both union members start at offset 0, so dwOemId and the architecture/reserved pair read
        /// the same four bytes.
        /// </summary>
        internal SYSTEM_INFO._Anonymous_e__Union Anonymous;
        internal uint dwPageSize;
        /// <summary>
        /// These pointers and the nuint mask are pointer-sized, so the struct's size and offsets
        /// differ between 32-bit and 64-bit processes.
        /// </summary>
        internal unsafe void* lpMinimumApplicationAddress;
        internal unsafe void* lpMaximumApplicationAddress;
        internal nuint dwActiveProcessorMask;
        internal uint dwNumberOfProcessors;
        internal uint dwProcessorType;
        internal uint dwAllocationGranularity;
        internal ushort wProcessorLevel;
        internal ushort wProcessorRevision;

        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.196+10ff614acb.RR")]
        internal struct _Anonymous_e__Union
        {
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal uint dwOemId;

            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal SYSTEM_INFO._Anonymous_e__Union._Anonymous_e__Struct Anonymous;

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.196+10ff614acb.RR")]
            internal struct _Anonymous_e__Struct
            {
                /// <summary>
                /// Because the enum is backed by ushort, this field takes two bytes, and wReserved
                /// fills the other two of the 32-bit union.
                /// </summary>
                internal PROCESSOR_ARCHITECTURE wProcessorArchitecture;
                internal ushort wReserved;
            }
        }
    }
}

namespace Windows.Win32.System.SystemInformation
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.196+10ff614acb.RR")]
    internal enum PROCESSOR_ARCHITECTURE : ushort
    {
        PROCESSOR_ARCHITECTURE_INTEL = 0,
        PROCESSOR_ARCHITECTURE_ARM = 5,
        PROCESSOR_ARCHITECTURE_IA64 = 6,
        PROCESSOR_ARCHITECTURE_AMD64 = 9,
        PROCESSOR_ARCHITECTURE_ARM64 = 12,
        PROCESSOR_ARCHITECTURE_UNKNOWN = 65535,
    }
}

namespace Windows.Win32.System.Memory
{
    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.196+10ff614acb.RR")]
    internal enum FILE_MAP : uint
    {
        FILE_MAP_WRITE = 2u,
        FILE_MAP_READ = 4u,
        /// <summary>
        /// 983071 is 0xF001F, so it already contains the COPY (1), WRITE (2) and READ (4) bits but
        /// not EXECUTE (32).
        /// </summary>
        FILE_MAP_ALL_ACCESS = 983071u,
        FILE_MAP_EXECUTE = 32u,
        FILE_MAP_COPY = 1u,
        FILE_MAP_RESERVE = 2147483648u,
        FILE_MAP_TARGETS_INVALID = 1073741824u,
        FILE_MAP_LARGE_PAGES = 536870912u,
    }
}
