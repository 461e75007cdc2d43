/*
 * Reads x86 CPUID data by passing a leaf number and a 16-byte buffer to a native delegate, then
 * turning the four returned registers into text. ReadCpuId checks the leaf against
 * highestFunction, pins the buffer for the call and wraps the filled bytes in CpuIdResult. The
 * public methods build on it. GetVendorName joins register text from leaf 0, and
 * GetProcessorFeatures splits the signature bit fields from leaf 1. The VirtualAlloc/VirtualFree
 * imports, their flag enums and MemoryBlockHolder handle raw native memory blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using LorraLia.Loader.Sharing.Services;
using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services;

internal sealed class CpuIdProvider : DisposableReactiveObject
{
    /// <summary>
    /// Native entry point that fills the buffer with EAX, EBX, ECX and EDX in that order, four
    /// bytes each.
    /// </summary>
    private readonly CodeInvoker codeInvoker;
    private readonly byte[] primaryCode;
    private readonly byte[] secondaryCode;
    /// <summary>
    /// Largest leaf ReadCpuId accepts. Any higher leaf throws before native code runs.
    /// </summary>
    private readonly uint highestFunction;

    ~CpuIdProvider()
    {
        Dispose();
    }

    public string GetVendorName()
    {
        var reg = ReadCpuId(0);
        // CPUID leaf 0 returns the 12-character vendor text in EBX, EDX, ECX order, not EBX, ECX,
        // EDX, so the concatenation follows that order.
        return reg.EbxAsString + reg.EdxAsString + reg.EcxAsString;
    }
    
    public string GetProcessorFeatures()
    {
        var reg = ReadCpuId(1);
        // The signature lives in EAX of leaf 1. Bits 14-15 and 28-31 are not read.
        var wordBitset = reg.FirstWord;
        var stepping = wordBitset.GetBits(0, 4);
        var baseModel = wordBitset.GetBits(4, 4);
        var baseFamily = wordBitset.GetBits(8, 4);
        var processorType = wordBitset.GetBits(12, 2);
        var extModel = wordBitset.GetBits(16, 4);
        var extFamily = wordBitset.GetBits(20, 8);
        var signature = new { stepping, baseModel, baseFamily, processorType, extModel, extFamily };
        // Anonymous-type ToString yields text such as "{ stepping = 3, baseModel = 12, ... }". For
        // example, EAX 0x000306C3 gives stepping 3, baseModel 12, baseFamily 6, processorType 0,
        // extModel 3, extFamily 0.
        return signature.ToString();
    }

    private CpuIdResult ReadCpuId(uint function)
    {
        CpuIdResult processorIdReg = default!;
        if (function > highestFunction) throw new NotSupportedException($"Function {function} not supported, highest value is {highestFunction}");
        
        // Left at default until Alloc succeeds, so the finally block frees only a handle that was
        // really allocated.
        GCHandle pinCpuId = default;
        var cpuInfo = new byte[0x10];
        try
        {
            // Pinning keeps the GC from moving the array while native code writes into it.
            pinCpuId = GCHandle.Alloc(cpuInfo, GCHandleType.Pinned);
            
            codeInvoker(function, cpuInfo);
            
            processorIdReg = new CpuIdResult(cpuInfo);
        }
        finally
        {
            if (pinCpuId != default) pinCpuId.Free();
        }
        return processorIdReg;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CodeInvoker(uint function, byte[] buffer);

    /// <summary>
    /// Wraps one 16-byte register dump. The buffer is kept by reference, not copied.
    /// </summary>
    private sealed class CpuIdResult : IEquatable<CpuIdResult>
    {
        private readonly byte[] registers;
        private readonly BitArray bits;

        /// <summary>
        /// BitConverter uses machine byte order, which is little-endian on x86, so the bytes read
        /// back as the register value.
        /// </summary>
        public int FirstWord => BitConverter.ToInt32(EaxBytes);
        public int SecondWord => BitConverter.ToInt32(EbxBytes);
        public int ThirdWord => BitConverter.ToInt32(EcxBytes);
        public int FourthWord => BitConverter.ToInt32(EdxBytes);

        public ReadOnlySpan<byte> EaxBytes => new(registers, 0, sizeof(int));
        public ReadOnlySpan<byte> EbxBytes => new(registers, sizeof(int), sizeof(int));
        public ReadOnlySpan<byte> EcxBytes => new(registers, sizeof(int) * 2, sizeof(int));
        /// <summary>
        /// Offset 12 is the fourth slot, matching the EAX, EBX, ECX, EDX layout.
        /// </summary>
        public ReadOnlySpan<byte> EdxBytes => new(registers, sizeof(int) * 2 + sizeof(int), sizeof(int));

        public string EaxAsString => Encoding.ASCII.GetString(EaxBytes);
        public string EbxAsString => Encoding.ASCII.GetString(EbxBytes);
        public string EcxAsString => Encoding.ASCII.GetString(EcxBytes);
        public string EdxAsString => Encoding.ASCII.GetString(EdxBytes);

        public CpuIdResult(byte[] registers)
        {
            // Exactly 16 bytes are required. Both shorter and longer arrays are rejected.
            if (registers.Length != sizeof(int) * 4) throw new ArgumentException("Array length is too small for 4 Int32 values");
            this.registers = registers;
        }

        public static bool operator !=(CpuIdResult r1, CpuIdResult r2)
        {
            return r1 == r2 ? false : true;
        }

        public static bool operator ==(CpuIdResult r1, CpuIdResult r2)
        {
            if (ReferenceEquals(r1, r2)) return true;
            if (r1 is not null) return r1.Equals(r2);
            return false;
        }

        public override int GetHashCode()
        {
            return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295
                    + EqualityComparer<byte[]>.Default.GetHashCode(registers)) * -1521134295
                   + EqualityComparer<BitArray>.Default.GetHashCode(bits);
        }

        public override bool Equals(object? other)
        {
            return Equals(other as CpuIdResult);
        }

        /// <summary>
        /// EqualityComparer&lt;byte[]&gt;.Default compares arrays by reference, so two results are
        /// equal only when they share the same buffer, not merely equal bytes.
        /// </summary>
        public bool Equals(CpuIdResult? other)
        {
            if (other is null) return false;
            if (EqualityContract != other.EqualityContract) return false;
            return EqualityComparer<byte[]>.Default.Equals(registers, other.registers)
                   && EqualityComparer<BitArray>.Default.Equals(bits, other.bits);
        }

        /// <summary>
        /// The clone shares the same registers array and bits instance as the source.
        /// </summary>
        public CpuIdResult Clone()
        {
            return new CpuIdResult(this);
        }

        private CpuIdResult(CpuIdResult other)
        {
            this.registers = other.registers;
            this.bits = other.bits;
        }

        private Type EqualityContract => typeof(CpuIdResult);
    }
    
    /// <summary>
    /// Flags attribute lets values combine, e.g. Commit | Reserve gives 0x3000.
    /// </summary>
    [Flags]
    private enum AllocationType : uint
    {
        Commit = 0x1000,
        Reserve = 0x2000,
        Reset = 0x80000,
        LargePages = 0x20000000,
        Physical = 0x00400000,
        TopDown = 0x00100000,
        WriteWatch = 0x00200000,
    }

    /// <summary>
    /// Protection values for VirtualAlloc. Several can be OR-ed together as flags.
    /// </summary>
    [Flags]
    private enum MemoryProtection : uint
    {
        Execute = 0x000000010,
        ExecuteRead = 0x000000020,
        ExecuteReadWrite = 0x000000040,
        ExecuteWriteCopy = 0x000000080,
        NoAccess = 0x000000001,
        ReadOnly = 0x000000002,
        ReadWrite = 0x000000004,
        WriteCopy = 0x000000008,
        Guard = 0x000000100,
        NoCache = 0x000000200,
        WriteCombine = 0x000000400,
    }

    [DllImport("kernel32.dll", EntryPoint = "VirtualAlloc", SetLastError = true)]
    private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, CpuIdProvider.AllocationType allocationType, CpuIdProvider.MemoryProtection protection);

    [DllImport("kernel32.dll", EntryPoint = "VirtualFree", SetLastError = true)]
    private static extern bool VirtualFree(IntPtr address, uint size, uint freeType);

    /// <summary>
    /// Holds a native address from VirtualAlloc so it can be released later.
    /// </summary>
    private sealed class MemoryBlockHolder
    {
        public nint MemoryHandle;

        internal void ReleaseMemory()
        {
            // Passes size 0 together with the block's base address held in MemoryHandle.
            CpuIdProvider.VirtualFree(this.MemoryHandle, 0x0, 0x8000);
        }
    }
}
