/*
 * Reads processor identification through CPUID by calling native code via a cdecl delegate that
 * takes a leaf number and a 16-byte buffer. ReadRegisters rejects leaves above maxLevel, pins a
 * fresh buffer, calls the delegate and wraps the bytes in CpuIdResult, which slices them into the
 * four 32-bit registers. GetVendor reads leaf 0 and GetProcessorSignature reads leaf 1.
 * VirtualAlloc, VirtualFree and the two flag enums form the native memory interface, and
 * MemoryBlock frees a region by its address.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services
{
    internal sealed class CpuIdReader : DisposableReactiveObject
    {
        /// <summary>
        /// The native code gets the leaf in level and must write EAX, EBX, ECX and EDX into buffer,
        /// four bytes each and in that order, since CpuIdResult reads that layout.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CpuIdDelegate(
            uint level,
            byte[] buffer);

        [DllImport("kernel32.dll", EntryPoint = "VirtualAlloc", SetLastError = true)]
        private static extern IntPtr
            VirtualAlloc(IntPtr address, UIntPtr size, AllocationType allocationType, MemoryProtection protection);

        [DllImport("kernel32.dll", EntryPoint = "VirtualFree", SetLastError = true)]
        private static extern bool VirtualFree(IntPtr address, uint size, uint freeType);

        /// <summary>
        /// Flags for the allocation type passed to VirtualAlloc; values can be combined with |.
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
            WriteWatch = 0x00200000
        }

        /// <summary>
        /// Page protection values for VirtualAlloc; the Execute* members allow code in the
        /// allocated pages to run.
        /// </summary>
        [Flags]
        private enum MemoryProtection : uint
        {
            Execute = 0x10,
            ExecuteRead = 0x20,
            ExecuteReadWrite = 0x40,
            ExecuteWriteCopy = 0x80,
            NoAccess = 0x01,
            ReadOnly = 0x02,
            ReadWrite = 0x04,
            WriteCopy = 0x08,
            GuardModifierflag = 0x100,
            NoCacheModifierflag = 0x200,
            WriteCombineModifierflag = 0x400
        }

        private readonly CpuIdDelegate cpuIdDelegate;
        private readonly byte[] cpuId32Code;
        private readonly byte[] cpuId64Code;
        private readonly uint maxLevel;

        /// <summary>
        /// The finalizer routes to Dispose, so cleanup also runs when the object is collected
        /// without being disposed.
        /// </summary>
        ~CpuIdReader()
        {
            Dispose();
        }

        /// <summary>
        /// Leaf 0 returns the vendor as twelve ASCII characters spread over registers in the order
        /// EBX, EDX, ECX, not register order, so the concatenation must keep this sequence.
        /// </summary>
        public string GetVendor()
        {
            var vendor = ReadRegisters(0);
            return vendor.EbxAsString + vendor.EdxAsString + vendor.EcxAsString;
        }

        /// <summary>
        /// Decodes leaf 1 EAX by the CPUID signature layout, where each GetBits pair is a bit
        /// offset and a width: Family is bits 8 to 11 and ExtendedFamily is bits 20 to 27. The
        /// result is the anonymous type's ToString, such as "{ Stepping = 10, Model = 14, ... }".
        /// </summary>
        public string GetProcessorSignature()
        {
            var eax = ReadRegisters(1).Eax;
            var Stepping = eax.GetBits(0, 4);
            var Model = eax.GetBits(4, 4);
            var Family = eax.GetBits(8, 4);
            var ProcessorType = eax.GetBits(12, 2);
            var ExtendedModel = eax.GetBits(16, 4);
            var ExtendedFamily = eax.GetBits(20, 8);

            return new
            {
                Stepping,
                Model,
                Family,
                ProcessorType,
                ExtendedModel,
                ExtendedFamily
            }.ToString();
        }

        private CpuIdResult ReadRegisters(uint level)
        {
            CpuIdResult result = default;

            // Any level above maxLevel throws NotSupportedException before the native code is
            // called.
            if (level > maxLevel)
            {
                throw new NotSupportedException($"Max supported value for processor param: {maxLevel} (requested: {level})");
            }

            GCHandle handle = default;
            var buffer = new byte[16];
            try
            {
                // Pinning stops the GC from moving the array while native code writes into it.
                handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);

                cpuIdDelegate(level, buffer);
                result = new CpuIdResult(buffer);
            }
            finally
            {
                // handle is still default if Alloc threw, so Free runs only for a handle that was
                // actually allocated.
                if (handle != default)
                {
                    handle.Free();
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps the 16 CPUID output bytes and gives them record-like equality.
        /// </summary>
        private sealed class CpuIdResult : IEquatable<CpuIdResult>
        {
            private readonly byte[] data;
            private readonly BitArray bits;

            private Type EqualityContract
            {
                get
                {
                    return typeof(CpuIdResult);
                }
            }

            public CpuIdResult(byte[] data)
            {
                // Any length other than exactly 16 bytes (four registers of four bytes) is
                // rejected with ArgumentException.
                if (data.Length != 16)
                {
                    throw new ArgumentException(
                        "Internal error: data.Length != 16; recommended to use the [byte[] data, bool reverseOrder] constructor instead");
                }
                else
                {
                    this.data = data;
                }
            }

            /// <summary>
            /// BitConverter uses the machine's byte order, which is little-endian on x86 and
            /// matches how the registers were stored.
            /// </summary>
            public int Eax => BitConverter.ToInt32(EaxBytes);

            public int Ebx => BitConverter.ToInt32(EbxBytes);

            public int Ecx => BitConverter.ToInt32(EcxBytes);

            public int Edx => BitConverter.ToInt32(EdxBytes);

            public ReadOnlySpan<byte> EaxBytes
            {
                get
                {
                    return new ReadOnlySpan<byte>(data, 0, 4);
                }
            }

            public ReadOnlySpan<byte> EbxBytes
            {
                get
                {
                    return new ReadOnlySpan<byte>(data, 4, 4);
                }
            }

            public ReadOnlySpan<byte> EcxBytes
            {
                get
                {
                    return new ReadOnlySpan<byte>(data, 8, 4);
                }
            }

            public ReadOnlySpan<byte> EdxBytes
            {
                get
                {
                    return new ReadOnlySpan<byte>(data, 12, 4);
                }
            }

            /// <summary>
            /// Each register's four bytes are decoded as ASCII text, which GetVendor uses.
            /// </summary>
            public string EaxAsString => System.Text.Encoding.ASCII.GetString(EaxBytes);

            public string EbxAsString => System.Text.Encoding.ASCII.GetString(EbxBytes);

            public string EcxAsString => System.Text.Encoding.ASCII.GetString(EcxBytes);

            public string EdxAsString => System.Text.Encoding.ASCII.GetString(EdxBytes);

            public static bool operator ==(CpuIdResult r1, CpuIdResult r2)
            {
                // ReferenceEquals covers the case where both are null; otherwise r1 must be
                // non-null before Equals is called on it.
                return object.ReferenceEquals(r1, r2) || ((object)r1 != null && r1.Equals(r2));
            }

            public static bool operator !=(CpuIdResult r1, CpuIdResult r2)
            {
                return !(r1 == r2);
            }

            public override int GetHashCode()
            {
                return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295
                        + EqualityComparer<byte[]>.Default.GetHashCode(data)) * -1521134295
                       + EqualityComparer<BitArray>.Default.GetHashCode(bits);
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as CpuIdResult);
            }

            public bool Equals(CpuIdResult other)
            {
                // EqualityComparer<byte[]>.Default compares arrays by reference, so two results
                // are equal only when they share the same data array, not merely equal bytes.
                return (object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<byte[]>.Default.Equals(data, other.data) && EqualityComparer<BitArray>.Default.Equals(bits, other.bits);
            }

            /// <summary>
            /// The copy shares data and bits with the original and does not duplicate the arrays.
            /// </summary>
            public CpuIdResult Clone()
            {
                return new CpuIdResult(this);
            }

            private CpuIdResult(CpuIdResult original)
            {
                data = original.data;
                bits = original.bits;
            }
        }

        private sealed class MemoryBlock
        {
            public IntPtr Address;

            public MemoryBlock()
            {
            }

            /// <summary>
            /// Passes Address to VirtualFree with size 0, so Address must hold the start of the
            /// region as returned by VirtualAlloc.
            /// </summary>
            internal void Release()
            {
                VirtualFree(Address, 0, 0x8000);
            }
        }
    }
}
