/*
 * Queries the processor through a native callback that writes register values into a byte buffer,
 * and turns the results into a vendor string and a formatted signature. All queries go through
 * ExecuteCpuId, which checks the function number against maxFunction, pins a new buffer, runs the
 * callback and wraps the buffer in a CpuIdResult. GetVendorId joins the ASCII text of three
 * registers, and GetCpuFeatures cuts one register value into six fields for CpuSignature. The
 * Win32 imports and enums describe native memory allocation, and NativeMemoryBlock frees such
 * memory through VirtualFree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services
{
    internal sealed class CpuInfoProvider : DisposableReactiveObject
    {
        /// <summary>
        /// Called only by ExecuteCpuId; it fills the buffer it is given for the requested function,
        /// and its int return value is ignored.
        /// </summary>
        private readonly CpuIdCallback cpuIdCallback;
        private readonly byte[] primaryCode;
        private readonly byte[] secondaryCode;
        /// <summary>
        /// Highest function number ExecuteCpuId accepts; equal values pass and larger ones throw.
        /// </summary>
        private readonly uint maxFunction;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why an allocation returned
        /// IntPtr.Zero.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "VirtualAlloc", SetLastError = true)]
        private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, AllocationType allocationType,
            MemoryProtection protection);

        [DllImport("kernel32.dll", EntryPoint = "VirtualFree", SetLastError = true)]
        private static extern bool VirtualFree(IntPtr address, uint size, uint freeType);

        /// <summary>
        /// Cdecl must match the native routine; the byte array is passed so native code writes its
        /// results straight into managed memory.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CpuIdCallback(uint function, byte[] buffer);

        /// <summary>
        /// Values are the Win32 MEM_* flags, so they can be combined, such as Commit | Reserve.
        /// </summary>
        [Flags]
        private enum AllocationType : uint
        {
            Commit = 4096u,
            Reserve = 8192u,
            Reset = 524288u,
            LargePages = 536870912u,
            Physical = 4194304u,
            TopDown = 1048576u,
            WriteWatch = 2097152u,
        }

        /// <summary>
        /// Values are the Win32 PAGE_* constants; the Execute variants let code placed in the block
        /// run.
        /// </summary>
        [Flags]
        private enum MemoryProtection : uint
        {
            Execute = 16u,
            ExecuteRead = 32u,
            ExecuteReadWrite = 64u,
            ExecuteWriteCopy = 128u,
            NoAccess = 1u,
            ReadOnly = 2u,
            ReadWrite = 4u,
            WriteCopy = 8u,
            Guard = 256u,
            NoCache = 512u,
            WriteCombine = 1024u,
        }

        /// <summary>
        /// Keeps the caller's array by reference, so the register accessors are views over that
        /// array and not copies.
        /// </summary>
        private sealed class CpuIdResult : IEquatable<CpuIdResult>
        {
            private readonly byte[] data;
            private readonly BitArray bits;

            private Type EqualityContract => typeof(CpuIdResult);

            public CpuIdResult(byte[] buffer)
            {
                // Rejects any buffer whose length differs from the size ExecuteCpuId allocates, so
                // every slice below stays in range.
                if (buffer.Length != TypedArrays.GetInt32(18)) throw new ArgumentException(ResourceStrings.LookupText(28130));
                data = buffer;
            }

            /// <summary>
            /// BitConverter reads in machine byte order, which is little-endian on x86.
            /// </summary>
            public int EaxValue => BitConverter.ToInt32(EaxBytes);

            public int EbxValue => BitConverter.ToInt32(EbxBytes);

            public int EcxValue => BitConverter.ToInt32(EcxBytes);

            public int EdxValue => BitConverter.ToInt32(EdxBytes);

            /// <summary>
            /// Offset and length come from TypedArrays lookups; the span is a view over data with
            /// no copy.
            /// </summary>
            public ReadOnlySpan<byte> EaxBytes => new(data, TypedArrays.GetInt32(0), TypedArrays.GetInt32(10));

            public ReadOnlySpan<byte> EbxBytes => new(data, TypedArrays.GetInt32(10), TypedArrays.GetInt32(10));

            public ReadOnlySpan<byte> EcxBytes => new(data, TypedArrays.GetInt32(24), TypedArrays.GetInt32(10));

            public ReadOnlySpan<byte> EdxBytes => new(data, TypedArrays.GetInt32(25), TypedArrays.GetInt32(10));

            /// <summary>
            /// Decodes the register's bytes as ASCII; GetVendorId joins three of these.
            /// </summary>
            public string EaxAsString => System.Text.Encoding.ASCII.GetString(EaxBytes);

            public string EbxAsString => System.Text.Encoding.ASCII.GetString(EbxBytes);

            public string EcxAsString => System.Text.Encoding.ASCII.GetString(EcxBytes);

            public string EdxAsString => System.Text.Encoding.ASCII.GetString(EdxBytes);

            /// <summary>
            /// Arrays hash by reference, so two results holding equal bytes in different arrays
            /// usually hash differently.
            /// </summary>
            public override int GetHashCode()
            {
                return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * TypedArrays.GetInt32(2) +
                        EqualityComparer<byte[]>.Default.GetHashCode(data)) * TypedArrays.GetInt32(2) +
                       EqualityComparer<BitArray>.Default.GetHashCode(bits);
            }

            public override bool Equals(object other)
            {
                return Equals(other as CpuIdResult);
            }

            /// <summary>
            /// Null or a different EqualityContract gives false; otherwise data is compared by
            /// reference, then bits.
            /// </summary>
            public bool Equals(CpuIdResult other)
            {
                if ((object)other == null)
                {
                }
                else if (EqualityContract != other.EqualityContract)
                {
                }
                else if (EqualityComparer<byte[]>.Default.Equals(data, other.data))
                {
                    return EqualityComparer<BitArray>.Default.Equals(bits, other.bits);
                }

                return false;
            }

            /// <summary>
            /// The clone shares the same data array and bits object.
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

            public static bool operator !=(CpuIdResult r1, CpuIdResult r2)
            {
                return !(r1 == r2);
            }

            public static bool operator ==(CpuIdResult r1, CpuIdResult r2)
            {
                var left = r1;
                var right = r2;
                // Reference equality also covers both sides being null; a null left side with a
                // non-null right side falls through to false.
                if ((object)left == (object)right) return true;
                if ((object)left != null) return r1.Equals(r2);
                return false;
            }
        }

        private sealed class NativeMemoryBlock
        {
            public IntPtr MemoryHandle;
            public NativeMemoryBlock()
            {
            }

            /// <summary>
            /// Size and free type both come from TypedArrays lookups.
            /// </summary>
            internal void Release()
            {
                VirtualFree(MemoryHandle, (uint)TypedArrays.GetInt32(0), (uint)TypedArrays.GetInt32(27));
            }
        }

        /// <summary>
        /// Routes finalization through Dispose.
        /// </summary>
        ~CpuInfoProvider()
        {
            Dispose();
        }

        public string GetVendorId()
        {
            var result = ExecuteCpuId((uint)TypedArrays.GetInt32(0));
            // The register order is part of the result: joining EBX, EDX, then ECX gives different
            // text from any other order.
            return result.EbxAsString + result.EdxAsString + result.EcxAsString;
        }

        public string GetCpuFeatures()
        {
            // Only EAX of this query is used; each GetBits call gets two lookup-supplied byte
            // arguments.
            var value = ExecuteCpuId((uint)TypedArrays.GetInt32(4)).EaxValue;
            var part1 = value.GetBits((byte)TypedArrays.GetInt32(0), (byte)TypedArrays.GetInt32(10));
            var part2 = value.GetBits((byte)TypedArrays.GetInt32(10), (byte)TypedArrays.GetInt32(10));
            var part3 = value.GetBits((byte)TypedArrays.GetInt32(24), (byte)TypedArrays.GetInt32(10));
            var part4 = value.GetBits((byte)TypedArrays.GetInt32(25), (byte)TypedArrays.GetInt32(3));
            var part5 = value.GetBits((byte)TypedArrays.GetInt32(18), (byte)TypedArrays.GetInt32(10));
            var part6 = value.GetBits((byte)TypedArrays.GetInt32(26), (byte)TypedArrays.GetInt32(24));
            return new CpuSignature<int, int, int, int, int, int>(part1, part2, part3, part4, part5, part6).ToString();
        }

        private CpuIdResult ExecuteCpuId(uint function)
        {
            var result = default(CpuIdResult);
            if (function > maxFunction)
            {
                throw new NotSupportedException(string.Format(ResourceStrings.LookupText(28072), maxFunction, function));
            }

            var handle = default(GCHandle);
            // A new buffer for each call is needed because CpuIdResult keeps the array and does
            // not copy it.
            var buffer = new byte[TypedArrays.GetInt32(18)];
            try
            {
                // Pinning keeps the array at a fixed address while native code writes into it.
                handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                cpuIdCallback(function, buffer);
                result = new CpuIdResult(buffer);
            }
            finally
            {
                // If Alloc threw, the handle is still default, so Free is skipped; freeing after
                // wrapping is fine because CpuIdResult needs only the managed array.
                if (handle != default(GCHandle)) handle.Free();
            }

            return result;
        }
    }
}
