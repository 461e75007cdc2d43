/*
 * Reads processor identification through the CPUID instruction. InvokeCpuid runs one leaf and
 * packs EAX, EBX, ECX and EDX, in that order, into a 16-byte CpuRegisters. GetVendorId and
 * GetProcessorSignature read that packed data back as ASCII text or as bit fields. The class also
 * declares kernel32 VirtualAlloc and VirtualFree, their flag enums and a cdecl callback delegate.
 * The finalizer routes to Dispose.
 */
using System;
using System.Collections;
using System.Runtime.Intrinsics.X86;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services;

internal sealed partial class HardwareQueries : DisposableReactiveObject
{
    private readonly NativeCallback callback;
    private readonly byte[] primaryCode;
    private readonly byte[] secondaryCode;
    private readonly uint codeLength;

    /// <summary>
    /// Reads one CPUID leaf through the runtime's X86Base intrinsic. The machine-code stub that the
    /// fields above were meant to hold is in no file, so they stay unset; without an x86 processor
    /// this fails.
    /// </summary>
    private CpuRegisters InvokeCpuid(int function)
    {
        if (!X86Base.IsSupported)
        {
            throw new PlatformNotSupportedException("CPUID needs an x86 or x64 processor");
        }

        // The second argument is the subleaf, passed in ECX; 0 is used for every leaf.
        var (eax, ebx, ecx, edx) = X86Base.CpuId(function, 0);
        var data = new byte[16];
        // The register order written here fixes the offsets CpuRegisters reads: EAX at 0, EBX at
        // 4, ECX at 8, EDX at 12. Bytes go out in machine order, little-endian on x86.
        BitConverter.TryWriteBytes(data.AsSpan(0, 4), eax);
        BitConverter.TryWriteBytes(data.AsSpan(4, 4), ebx);
        BitConverter.TryWriteBytes(data.AsSpan(8, 4), ecx);
        BitConverter.TryWriteBytes(data.AsSpan(12, 4), edx);
        return new CpuRegisters(data);
    }

    ~HardwareQueries()
    {
        Dispose();
    }

    public string GetVendorId()
    {
        var data = InvokeCpuid(0);
        // Leaf 0 spreads a 12-character vendor string over EBX, EDX, ECX in that order. For
        // example "Genu" + "ineI" + "ntel" gives "GenuineIntel".
        return data.EbxAsString + data.EdxAsString + data.EcxAsString;
    }

    public string GetProcessorSignature()
    {
        // Leaf 1 EAX holds the version fields. The calls below take (start bit, bit count):
        // stepping 0–3, model 4–7, family 8–11, type 12–13, extended model 16–19, extended family
        // 20–27.
        var version = InvokeCpuid(1).Eax;
        var stepping = version.GetBits(0, 4);
        var baseModel = version.GetBits(4, 4);
        var baseFamily = version.GetBits(8, 4);
        var processorType = version.GetBits(12, 2);
        var extendedModel = version.GetBits(16, 4);
        var extendedFamily = version.GetBits(20, 8);
        var baseValue = new { stepping, baseModel, baseFamily, processorType, extendedModel, extendedFamily };

        // An anonymous type's ToString lists every member by name, as "{ stepping = 10, baseModel
        // = 14, ... }".
        return baseValue.ToString();
    }

    /// <summary>
    /// Matches a native routine that takes a CPUID function number and a buffer to fill, using the
    /// cdecl convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NativeCallback(uint function, byte[] buffer);

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "VirtualAlloc")]
    private static extern IntPtr VirtualAlloc(IntPtr address, nuint size, AllocationType allocationType, MemoryProtection protection);

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "VirtualFree")] private static extern bool VirtualFree(IntPtr address, uint size, uint freeType);

    /// <summary>
    /// Values are the Win32 MEM_* allocation constants.
    /// </summary>
    [Flags]
    private enum AllocationType : uint
    {
        Commit = 0x00001000,
        Reserve = 0x00002000,
        Reset = 0x00080000,
        LargePages = 0x20000000,
        Physical = 0x00400000,
        TopDown = 0x00100000,
        WriteWatch = 0x00200000
    }

    /// <summary>
    /// Values are the Win32 PAGE_* protection constants.
    /// </summary>
    [Flags]
    private enum MemoryProtection : uint
    {
        Execute = 0x00000010,
        ExecuteRead = 0x00000020,
        ExecuteReadWrite = 0x00000040,
        ExecuteWriteCopy = 0x00000080,
        NoAccess = 0x00000001,
        ReadOnly = 0x00000002,
        ReadWrite = 0x00000004,
        WriteCopy = 0x00000008,
        Guard = 0x00000100,
        NoCache = 0x00000200,
        WriteCombine = 0x00000400
    }

    private sealed record CpuRegisters
    {
        private readonly byte[] data;
        private readonly BitArray bits;

        public CpuRegisters(byte[] data)
        {
            // Exactly four 4-byte registers are expected; any other length is rejected before the
            // array is kept.
            if (data.Length != 16)
            {
                throw new ArgumentException(StringResources.GetString(40553));
            }

            // The array is kept by reference, so the spans below view it directly.
            this.data = data;
        }

        public int Eax => BitConverter.ToInt32(EaxBytes);

        public int Ebx => BitConverter.ToInt32(EbxBytes);

        public int Ecx => BitConverter.ToInt32(EcxBytes);

        public int Edx => BitConverter.ToInt32(EdxBytes);

        public ReadOnlySpan<byte> EaxBytes => new(data, 0, 4);

        public ReadOnlySpan<byte> EbxBytes => new(data, 4, 4);

        public ReadOnlySpan<byte> EcxBytes => new(data, 8, 4);

        public ReadOnlySpan<byte> EdxBytes => new(data, 12, 4);

        /// <summary>
        /// ASCII decoding turns any byte above 0x7F into '?'.
        /// </summary>
        public string EaxAsString => Encoding.ASCII.GetString(EaxBytes);

        public string EbxAsString => Encoding.ASCII.GetString(EbxBytes);

        public string EcxAsString => Encoding.ASCII.GetString(EcxBytes);

        public string EdxAsString => Encoding.ASCII.GetString(EdxBytes);
    }
}
