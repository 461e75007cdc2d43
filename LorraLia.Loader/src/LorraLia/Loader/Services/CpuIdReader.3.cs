/*
 * Reads x86 CPUID registers through a native callback and turns them into the processor vendor
 * string and a set of bit fields taken from EAX. Every query goes through ReadRegisters, which
 * checks the leaf against maxSupportedLeaf, pins a byte buffer, lets cpuIdCallback fill it, and
 * wraps the bytes in CpuIdRegisters. CpuIdRegisters slices that buffer into EAX, EBX, ECX and EDX
 * views, either as integers or as ASCII text. Each public call runs the callback again rather than
 * caching. The kernel32 imports, their flag enums and NativeMemoryBlock handle raw memory
 * allocation and release.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services
{
    internal sealed class CpuIdReader : DisposableReactiveObject
    {
        /// <summary>
        /// Invoked once per ReadRegisters call with the leaf and the pinned buffer it must fill.
        /// </summary>
        private readonly NativeCallback cpuIdCallback;
        private readonly byte[] codeBytes;
        private readonly byte[] alternateCodeBytes;
        /// <summary>
        /// Upper bound for leaves. ReadRegisters rejects any larger leaf before the native code
        /// runs.
        /// </summary>
        private readonly uint maxSupportedLeaf;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint VirtualAlloc(
            nint lpAddress,
            nuint dwSize,
            AllocationType allocationType,
            MemoryProtection protect
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualFree(nint lpAddress, uint dwSize, uint dwFreeType);

        /// <summary>
        /// Cdecl is used, so the caller cleans the stack. The byte[] is marshalled as a pointer to
        /// its data, and ReadRegisters discards the int result.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NativeCallback(uint leaf, byte[] buffer);

        /// <summary>
        /// The values mirror the Win32 MEM_* allocation flags and are passed straight to
        /// VirtualAlloc; Flags lets them combine, for example Commit | Reserve = 0x3000.
        /// </summary>
        [Flags]
        private enum AllocationType : uint
        {
            Commit = 0x00001000,
            Reserve = 0x00002000,
            Reset = 0x80000 /* 0x80000 */,
            LargePages = 0x20000000,
            Physical = 0x400000,
            TopDown = 0x100000,
            WriteWatch = 0x200000
        }

        /// <summary>
        /// The values mirror the Win32 PAGE_* constants. Normally one base protection is chosen and
        /// Guard, NoCache or WriteCombine is OR'd onto it, for example ReadWrite | Guard = 0x104.
        /// </summary>
        [Flags]
        private enum MemoryProtection : uint
        {
            ExecuteRead = 0x10, /* 0x10 */
            ExecuteReadWrite = 0x20, /* 0x20 */
            ExecuteWriteCopy = 0x40, /* 0x40 */
            Execute = 0x80, /* 0x80 */
            NoAccess = 0x1, /* 0x1 */
            ReadOnly = 0x2, /* 0x2 */
            ReadWrite = 0x4, /* 0x4 */
            WriteCopy = 0x8, /* 0x8 */
            Guard = 0x100, /* 0x100 */
            NoCache = 0x200, /* 0x200 */
            WriteCombine = 0x400 /* 0x400 */
        }

        /// <summary>
        /// Runs Dispose when the GC finalizes an instance that was never disposed.
        /// </summary>
        ~CpuIdReader()
        {
            Dispose();
        }

        /// <summary>
        /// Joins the EBX, EDX and ECX slices in that order rather than register order, because that
        /// is how CPUID spreads the vendor name across the registers.
        /// </summary>
        public string GetVendorString()
        {
            var vendorInfo = ReadRegisters((uint)ArrayResources.GetInt(0));
            return vendorInfo.EbxAsString + vendorInfo.EdxAsString + vendorInfo.EcxAsString;
        }

        /// <summary>
        /// Reads only EAX of its leaf and unpacks six bit fields from it with GetBits. It returns
        /// the text form of the resulting BitFieldTuple rather than the numbers.
        /// </summary>
        public string GetFeatureBits()
        {
            var raw = ReadRegisters((uint)ArrayResources.GetInt(4)).EaxValue;
            var raw1 = raw.GetBits((byte)ArrayResources.GetInt(0), (byte)ArrayResources.GetInt(10));
            var raw2 = raw.GetBits((byte)ArrayResources.GetInt(10), (byte)ArrayResources.GetInt(10));
            var raw3 = raw.GetBits((byte)ArrayResources.GetInt(24), (byte)ArrayResources.GetInt(10));
            var raw4 = raw.GetBits((byte)ArrayResources.GetInt(25), (byte)ArrayResources.GetInt(3));
            var raw6 = raw.GetBits((byte)ArrayResources.GetInt(18), (byte)ArrayResources.GetInt(10));
            var raw7 = raw.GetBits((byte)ArrayResources.GetInt(26), (byte)ArrayResources.GetInt(24));
            return new BitFieldTuple<int, int, int, int, int, int>(raw1, raw2, raw3, raw4, raw6, raw7).ToString();
        }

        private CpuIdRegisters ReadRegisters(uint leaf)
        {
            var result = default(CpuIdRegisters);
            // The comparison is strict: with maxSupportedLeaf 13, leaf 13 passes and leaf 20
            // throws. The message shows both values.
            if (leaf > maxSupportedLeaf)
            {
                throw new NotSupportedException(string.Format(StringResources.GetString(30112), maxSupportedLeaf, leaf));
            }

            var gcHandle = default(GCHandle);
            var rawResult = new byte[ArrayResources.GetInt(18)];
            try
            {
                // Pinning stops the GC from moving rawResult while native code writes into it.
                gcHandle = GCHandle.Alloc(rawResult, (GCHandleType)ArrayResources.GetInt(9));

                {
                    cpuIdCallback(leaf, rawResult);
                    result = new CpuIdRegisters(rawResult);
                }
            }
            finally
            {
                // The handle is only freed if Alloc succeeded; a default handle means Alloc threw
                // and there is nothing to release.
                if (gcHandle != default)
                {
                    gcHandle.Free();
                }
            }

            return result;
        }

        /// <summary>
        /// Maps a few fixed inputs to fixed negative values, for example 31 gives -17 and 41 gives
        /// -55. Any other input, including 0 or a negative number, gives -1.
        /// </summary>
        internal static int DeriveConstant(int value)
        {
            switch (value)
            {
                case 31:
                    return -17;
                case 37:
                    return -13;
                case 38:
                    return -54;
                case 41:
                    return -55;
                case 47:
                    return -3;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Wraps one CPUID result buffer. Equality and hashing work on the buffer reference, so two
        /// reads of the same leaf give unequal instances even when their bytes match.
        /// </summary>
        private sealed class CpuIdRegisters : IEquatable<CpuIdRegisters>
        {
            private readonly byte[] registerBytes;
            private readonly BitArray bits;

            private Type EqualityContract
            {
                get { return typeof(CpuIdRegisters); }
            }

            public CpuIdRegisters(byte[] bytes)
            {
                // Rejecting any other length keeps the fixed-offset register slices inside the
                // array.
                if (bytes.Length != ArrayResources.GetInt(18))
                {
                    throw new ArgumentException(StringResources.GetString(30190));
                }

                // Stores the caller's array without copying it, so later writes to that array show
                // through every register view.
                registerBytes = bytes;
            }

            public int EaxValue
            {
                get { return BitConverter.ToInt32(EaxBytes); }
            }

            public int EbxValue
            {
                get { return BitConverter.ToInt32(EbxBytes); }
            }

            public int EcxValue
            {
                get { return BitConverter.ToInt32(EcxBytes); }
            }

            public int EdxValue
            {
                get { return BitConverter.ToInt32(EdxBytes); }
            }

            /// <summary>
            /// Each register view is a fixed slice of registerBytes with no copy. The Value
            /// properties decode these slices with BitConverter in machine byte order, and the
            /// AsString properties decode them as ASCII.
            /// </summary>
            public ReadOnlySpan<byte> EaxBytes
            {
                get { return new ReadOnlySpan<byte>(registerBytes, ArrayResources.GetInt(0), ArrayResources.GetInt(10)); }
            }

            public ReadOnlySpan<byte> EbxBytes
            {
                get { return new ReadOnlySpan<byte>(registerBytes, ArrayResources.GetInt(10), ArrayResources.GetInt(10)); }
            }

            public ReadOnlySpan<byte> EcxBytes
            {
                get { return new ReadOnlySpan<byte>(registerBytes, ArrayResources.GetInt(24), ArrayResources.GetInt(10)); }
            }

            public ReadOnlySpan<byte> EdxBytes
            {
                get { return new ReadOnlySpan<byte>(registerBytes, ArrayResources.GetInt(25), ArrayResources.GetInt(10)); }
            }

            public string EaxAsString
            {
                get { return Encoding.ASCII.GetString(EaxBytes); }
            }

            public string EbxAsString
            {
                get { return Encoding.ASCII.GetString(EbxBytes); }
            }

            public string EcxAsString
            {
                get { return Encoding.ASCII.GetString(EcxBytes); }
            }

            public string EdxAsString
            {
                get { return Encoding.ASCII.GetString(EdxBytes); }
            }

            /// <summary>
            /// Defined in terms of ==, so the two operators cannot disagree.
            /// </summary>
            public static bool operator !=(CpuIdRegisters r1, CpuIdRegisters r2)
            {
                return (r1 == r2 ? 1 : 0) == ArrayResources.GetInt(0);
            }

            public static bool operator ==(CpuIdRegisters r1, CpuIdRegisters r2)
            {
                // Handles same reference and both-null before anything else. The null check on r1
                // avoids calling Equals on a null instance.
                if ((object)r1 == (object)r2)
                {
                    return ArrayResources.GetInt(4) != 0;
                }

                if ((object)r1 == null)
                {
                    return ArrayResources.GetInt(0) != 0;
                }

                return r1.Equals(r2);
            }

            /// <summary>
            /// Combines the same three members that Equals compares, so equal instances always hash
            /// alike.
            /// </summary>
            public override int GetHashCode()
            {
                return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * ArrayResources.GetInt(2))
                        + EqualityComparer<byte[]>.Default.GetHashCode(registerBytes)) * ArrayResources.GetInt(2)
                       + EqualityComparer<BitArray>.Default.GetHashCode(bits);
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as CpuIdRegisters);
            }

            public bool Equals(CpuIdRegisters other)
            {
                // EqualityComparer<byte[]>.Default compares arrays by reference, not by content.
                return (object)other != null && (EqualityContract == other.EqualityContract
                                                 && EqualityComparer<byte[]>.Default.Equals(registerBytes, other.registerBytes)
                                                 && EqualityComparer<BitArray>.Default.Equals(bits, other.bits));
            }

            /// <summary>
            /// The clone shares the original's array and BitArray, so it compares equal to the
            /// original.
            /// </summary>
            public CpuIdRegisters Clone()
            {
                return new CpuIdRegisters(this);
            }

            private CpuIdRegisters(CpuIdRegisters original)
            {
                registerBytes = original.registerBytes;
                bits = original.bits;
            }
        }

        /// <summary>
        /// Holds an address returned by an allocation. Release passes that address to VirtualFree
        /// with a size and free type read from ArrayResources.
        /// </summary>
        private sealed class NativeMemoryBlock
        {
            public nint AllocationAddress;

            internal void Release()
            {
                VirtualFree(AllocationAddress, (uint)ArrayResources.GetInt(0), (uint)ArrayResources.GetInt(27));
            }
        }
    }
}
