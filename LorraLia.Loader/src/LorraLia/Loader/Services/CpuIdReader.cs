/*
 * Reads processor identification through the CPUID instruction, which a native delegate runs for a
 * requested leaf, filling a 16-byte buffer with EAX, EBX, ECX and EDX. ReadVendor and
 * ReadFeatureFlags both go through ReadCpuId. ReadCpuId rejects leaves above supportedLevel, pins
 * a fresh buffer for the call and wraps it in a CpuIdResult, which exposes each register as an
 * integer, raw bytes or ASCII text. The Win32 VirtualAlloc and VirtualFree imports, their flag
 * enums and NativeBlock deal with native memory pages.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services
{
    internal sealed class CpuIdReader : DisposableReactiveObject
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NativeCodeInvoker(uint code, byte[] buffer);
        
        private readonly NativeCodeInvoker cpuIdInvoker;
        private readonly byte[] x86Code;
        private readonly byte[] x64Code;
        /// <summary>
        /// Highest leaf ReadCpuId accepts; a larger code throws NotSupportedException before any
        /// native call.
        /// </summary>
        private readonly uint supportedLevel;
        
        ~CpuIdReader()
        {
            Dispose();
        }
        
        public string ReadVendor()
        {
            // Leaf 0 splits the vendor string over EBX, EDX and ECX in that order, so Genu + ineI
            // + ntel gives GenuineIntel.
            var result = ReadCpuId(0);
            return result.EbxAsString + result.EdxAsString + result.EcxAsString;
        }

        public string ReadFeatureFlags()
        {
            var result = ReadCpuId(0x1);
            var eax = result.Eax;
            // These are the standard leaf 1 EAX fields: stepping bits 0-3, model 4-7, family 8-11,
            // type 12-13, extended model 16-19 and extended family 20-27, matching the arguments
            // read as start bit and width.
            var stepping = eax.GetBits(0, 4);
            var baseModel = eax.GetBits(4, 4);
            var family = eax.GetBits(8, 4);
            var cpuType = eax.GetBits(12, 2);
            var extModel = eax.GetBits(16, 4);
            var extFamily = eax.GetBits(20, 8);
            // Fields stay raw, so family 0xF with extended family 0x1 is reported as two values,
            // not merged.
            return new FeatureTuple<int, int, int, int, int, int>(stepping, baseModel, family, cpuType, extModel, extFamily).ToString();
        }
        
        private CpuIdResult ReadCpuId(uint code)
        {
            CpuIdResult cpuidInfo = default;
            if (code > supportedLevel)
                throw new NotSupportedException($"Not Supported(extCpuIdSupportLevel=0x{(uint)supportedLevel:x},code=0x{(uint)code:x})");
            // handle starts as default so the finally block frees it only if Alloc succeeded;
            // freeing an unallocated GCHandle throws.
            var handle = default(GCHandle);
            // A new array per call matters because CpuIdResult keeps it without copying, so a
            // reused buffer would alter earlier results.
            var temp = new byte[16];
            try
            {
                // Pinning stops the garbage collector from moving the array while native code
                // writes into it.
                handle = GCHandle.Alloc(temp, GCHandleType.Pinned);
                cpuIdInvoker(code, temp);
                cpuidInfo = new CpuIdResult(temp);
            }
            finally
            {
                if (handle != default(GCHandle)) { handle.Free(); }
            }
            return cpuidInfo;
        }

        [DllImport(@"kernel32.dll", EntryPoint = @"VirtualAlloc", SetLastError = true)]
        private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, AllocationType allocationType, MemoryProtection protection);

        [DllImport(@"kernel32.dll", EntryPoint = @"VirtualFree", SetLastError = true)]
        private static extern bool VirtualFree(IntPtr address, uint size, uint freeType);

        private sealed class NativeBlock
        {
            public IntPtr handle;

            internal void Release()
            {
                // 0x8000 is the Win32 MEM_RELEASE flag, which frees the whole region at handle and
                // requires a size of 0.
                VirtualFree(handle, 0, 0x8000);
            }
        }
        
        /// <summary>
        /// Buffer layout is EAX at bytes 0-3, EBX 4-7, ECX 8-11 and EDX 12-15.
        /// </summary>
        private sealed class CpuIdResult : IEquatable<CpuIdResult>
        {
            private readonly byte[] bytes;
            private readonly System.Collections.BitArray bits;

            public CpuIdResult(byte[] source)
            {
                // Any other length throws, which keeps every register span below in range.
                if (source.Length != 16)
                {
                    throw new ArgumentException(@"Cpuid byte range must be 16 bits of length");
                }
                bytes = source;
            }

            public int Eax => BitConverter.ToInt32(EaxBytes);

            public int Ebx => BitConverter.ToInt32(EbxBytes);

            public int Ecx => BitConverter.ToInt32(EcxBytes);

            public int Edx => BitConverter.ToInt32(EdxBytes);

            public ReadOnlySpan<byte> EaxBytes => new ReadOnlySpan<byte>(bytes, 0, 4);
            public ReadOnlySpan<byte> EbxBytes => new ReadOnlySpan<byte>(bytes, 4, 4);
            public ReadOnlySpan<byte> EcxBytes => new ReadOnlySpan<byte>(bytes, 8, 4);
            public ReadOnlySpan<byte> EdxBytes => new ReadOnlySpan<byte>(bytes, 12, 4);

            public string EaxAsString => Encoding.ASCII.GetString(EaxBytes);
            public string EbxAsString => Encoding.ASCII.GetString(EbxBytes);
            public string EcxAsString => Encoding.ASCII.GetString(EcxBytes);
            public string EdxAsString => Encoding.ASCII.GetString(EdxBytes);

            public static bool operator !=(CpuIdResult r1, CpuIdResult r2)
            {
                return !(r1 == r2);
            }
            
            /// <summary>
            /// Same reference, including two nulls, is equal; a null left side against a non-null
            /// right is not; otherwise Equals decides.
            /// </summary>
            public static bool operator ==(CpuIdResult r1, CpuIdResult r2)
            {
                if ((object)r1 == (object)r2) { return true; }
                if ((object)r1 == null) { return false; }
                return r1.Equals(r2);
            }

            public override int GetHashCode()
            {
                return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<byte[]>.Default.GetHashCode(bytes)) * -1521134295 + EqualityComparer<System.Collections.BitArray>.Default.GetHashCode(bits);
            }
            
            public override bool Equals(object other)
            {
                return Equals(other as CpuIdResult);
            }
            
            /// <summary>
            /// The default comparers for byte[] and BitArray compare references, so two separate
            /// reads with identical registers are unequal, while a result and its clone are equal.
            /// </summary>
            public bool Equals(CpuIdResult other)
            {
                return (object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<byte[]>.Default.Equals(bytes, other.bytes) && EqualityComparer<System.Collections.BitArray>.Default.Equals(bits, other.bits);
            }
            
            public CpuIdResult Clone()
            {
                return new CpuIdResult(this);
            }
            
            /// <summary>
            /// References are copied, not the arrays, so the clone shares its buffer with the
            /// original.
            /// </summary>
            private CpuIdResult(CpuIdResult original)
            {
                bytes = original.bytes;
                bits = original.bits;
            }
            
            private Type EqualityContract => typeof(CpuIdResult);
        } 

        /// <summary>
        /// Values match the Win32 MEM_* constants and combine, e.g. Commit | Reserve gives 0x3000.
        /// </summary>
        [Flags]
        private enum AllocationType : uint
        {
            Commit = 0x1000, 
            Reserve = 0x2000, 
            Reset = 0x80000, 
            LargePages = 0x20000000, 
            Physical = 0x400000, 
            TopDown = 0x100000, 
            WriteWatch = 0x200000, 
        }

        /// <summary>
        /// Values match the Win32 PAGE_* constants; Guard, NoCache and WriteCombine modify one base
        /// protection, e.g. ReadWrite | Guard gives 0x104.
        /// </summary>
        [Flags]
        private enum MemoryProtection : uint
        {
            ExecuteReadWriteCopy = 0x10, 
            ExecuteRead = 0x20, 
            ExecuteReadWrite = 0x40, 
            ExecuteWriteCopy = 0x80, 
            NoAccess = 0x01, 
            ReadOnly = 0x02, 
            ReadWrite = 0x04, 
            WriteCopy = 0x08, 
            Guard = 0x100, 
            NoCache = 0x200, 
            WriteCombine = 0x400,
        }
    }
}
