/*
 * Runs the CPUID processor instruction for a requested leaf through a native cdecl delegate and
 * decodes the four registers it returns. CpuId pins a 16-byte buffer, lets the delegate fill it
 * with EAX, EBX, ECX and EDX, and wraps it in CpuIdResult, which reads each 4-byte register as an
 * integer or as ASCII text. GetVendorString reads leaf 0, and GetFeatureBits decodes the signature
 * fields in leaf 1's EAX. The kernel32 VirtualAlloc and VirtualFree imports and their flag enums
 * give access to native memory allocation and page protection.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services;

internal sealed class CpuInfoReader : DisposableReactiveObject
{
    /// <summary>
    /// Size of the CPUID output buffer: four 32-bit registers of 4 bytes each.
    /// </summary>
    private const int ReturnInstrctionSize = 16;

    [DllImport("kernel32.dll", EntryPoint = "VirtualAlloc", SetLastError = true)]
    static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, AllocationType flAllocationType, MemoryProtection flProtect);

    [DllImport("kernel32.dll", EntryPoint = "VirtualFree", SetLastError = true)]
    static extern bool VirtualFree(IntPtr lpAddress, uint dwSize, uint dwFreeType);

    private readonly CodeInvoker cpuidWrapper;
    private readonly byte[] wrapperMask32;
    private readonly byte[] wrapperMask64;
    /// <summary>
    /// Upper bound on leaf numbers; CpuId rejects any leaf greater than this.
    /// </summary>
    private readonly uint wrapperMaskRegister;

    ~CpuInfoReader()
    {
        Dispose();
    }

    /// <summary>
    /// Joins EBX, EDX and ECX in that order, which gives the 12-character vendor text of leaf 0.
    /// </summary>
    public string GetVendorString()
    {
        var response = CpuId(0);
        return response.EbxAsString + response.EdxAsString + response.EcxAsString;
    }

    public string GetFeatureBits()
    {
        var response = CpuId(1);
        var eax = response.Eax;
        
        // bits         Feature
        // 0-3          Stepping
        // 4-7          Model
        // 8-11         Family Code
        // 12-13        Processor Type
        // 16-19        Extended model
        // 20-27        Extended Family code

        int Stepping = eax.GetBits(0, 4);
        // Example: eax = 0x000306A9 gives Stepping 9, Model 10, Family 6, ProcessType 0, ExtModel
        // 3 and ExtFamily 0; bits 14-15 and 28-31 are not read.
        int Model = eax.GetBits(4, 4);
        int Family = eax.GetBits(8, 4);
        int ProcessType = eax.GetBits(12, 2);
        int ExtModel = eax.GetBits(16, 4);
        int ExtFamily = eax.GetBits(20, 8);
        // An anonymous type's ToString lists each property as "Name = value" inside braces.
        return new
        {
            Stepping, Model, Family, ProcessType, ExtModel, ExtFamily
        }.ToString();
    }

    /// <summary>
    /// Leaf numbers from 0 up to wrapperMaskRegister inclusive are accepted; any larger one throws
    /// before native code runs.
    /// </summary>
    private CpuIdResult CpuId(uint functionNumber)
    {
        CpuIdResult response = default;

        if (functionNumber > wrapperMaskRegister)
        {
            throw new NotSupportedException($"Value {wrapperMaskRegister} exceeds supported mask size {functionNumber}");
        }

        GCHandle pFuncPtr = default;

        var bytes = new byte[ReturnInstrctionSize];


        try
        {
            // Pins the buffer so its address stays fixed while native code writes into it.
            pFuncPtr = GCHandle.Alloc(bytes, GCHandleType.Pinned);

            cpuidWrapper(functionNumber, bytes);
            response = new CpuIdResult(bytes);
        }
        finally
        {
            // Free the Memory.
            if (pFuncPtr != default)
            {
                pFuncPtr.Free();
            }
        }

        return response;
    }

    /// <summary>
    /// Views the 16-byte CPUID output as four registers at offsets 0, 4, 8 and 12.
    /// </summary>
    private sealed record CpuIdResult
    {
        private const int RegisterSize = 4;
        private const int EaxOffset = 0;
        private const int EbxOffset = 4;
        private const int EcxOffset = 8;
        private const int EdxOffset = 12;

        private readonly byte[] data;
        private readonly BitArray bits;

        /// <summary>
        /// Keeps a reference to the caller's array without copying it, so later writes to that
        /// array show through every property.
        /// </summary>
        public CpuIdResult(byte[] data)
        {
            if (data.Length != ReturnInstrctionSize)
            {
                throw new ArgumentException("Unexpected CPUID response size");
            }
            this.data = data;
        }
    
        /// <summary>
        /// BitConverter uses the machine's byte order, which is little-endian on x86.
        /// </summary>
        public int Eax => BitConverter.ToInt32(EaxBytes);
    
        public int Ebx => BitConverter.ToInt32(EbxBytes);
    
        public int Ecx => BitConverter.ToInt32(EcxBytes);
    
        public int Edx => BitConverter.ToInt32(EdxBytes);
    
        public ReadOnlySpan<byte> EaxBytes => new(data, EaxOffset, RegisterSize); 
    
        public ReadOnlySpan<byte> EbxBytes => new(data, EbxOffset, RegisterSize); 
    
        public ReadOnlySpan<byte> EcxBytes => new(data, EcxOffset, RegisterSize); 
    
        public ReadOnlySpan<byte> EdxBytes => new(data, EdxOffset, RegisterSize); 
    
        public string EaxAsString => Encoding.ASCII.GetString(EaxBytes); 
    
        public string EbxAsString => Encoding.ASCII.GetString(EbxBytes); 
    
        public string EcxAsString => Encoding.ASCII.GetString(EcxBytes); 
    
        public string EdxAsString => Encoding.ASCII.GetString(EdxBytes); 
    }

    /// <summary>
    /// Native entry point that takes the leaf number in its first argument and writes the 16
    /// register bytes into the array; CpuId ignores its return value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CodeInvoker(uint eax, byte[] bytes);

    /// <summary>
    /// Values match the Win32 allocation-type flags that VirtualAlloc accepts.
    /// </summary>
    [Flags]
    private enum AllocationType : uint
    {
        Reserve = 0x1000,
        Commit = 0x2000,
        Reset = 0x80000,
        LargePages = 0x20000000,
        Physical = 0x400000,
        TopDown = 0x100000,
        WriteWatch = 0x200000
    }

    /// <summary>
    /// Values match the Win32 page-protection constants.
    /// </summary>
    [Flags]
    private enum MemoryProtection : uint
    {
        Execute = 0x10,
        ExecuteRead = 0x20,
        ExecuteReadWrite = 0x40,
        ExecuteWriteCopy = 0x80,
        NoAccess = 0x1,
        ReadOnly = 0x2,
        ReadWrite = 0x4,
        WriteCopy = 0x8,
        Guard = 0x100,
        NoCache = 0x200,
        WriteCombine = 0x400,
    }
}
