/*
 * Runs a native routine through a cdecl delegate to read processor identification registers and
 * turns the result into readable strings. GetCpuId rejects function numbers above maxFunction,
 * pins a fresh buffer, lets the invoker fill it and wraps it in CpuIdData, which slices it into
 * four register views. GetVendorId and GetFeatureSummary each make one GetCpuId call and decode
 * the registers they need. The VirtualAlloc and VirtualFree imports, their flag enums and
 * AllocationHandle cover raw memory allocation and release, and the finalizer routes cleanup
 * through Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using log4net;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services
{
    internal sealed class NativeCodeHost : DisposableReactiveObject
    {
        private readonly NativeCodeInvoker invoker;
        private readonly byte[] codeBytes;
        private readonly byte[] secondaryCodeBytes;
        private readonly uint maxFunction;

        /// <summary>
        /// The finalizer falls back to Dispose, so cleanup still runs when the owner never disposes
        /// the host.
        /// </summary>
        ~NativeCodeHost()
        {
            Dispose();
        }

        [DllImport("kernel32.dll", EntryPoint = "VirtualAlloc", SetLastError = true)]
        private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, AllocationType allocationType, ProtectionFlags protection);

        [DllImport("kernel32.dll", EntryPoint = "VirtualFree", SetLastError = true)]
        private static extern bool VirtualFree(IntPtr address, uint size, uint freeType);

        /// <summary>
        /// These values mirror the Win32 MEM_* allocation flags that VirtualAlloc expects, so they
        /// must not be renumbered.
        /// </summary>
        [Flags]
        private enum AllocationType : uint
        {
            Commit = 4096,
            Reserve = 8192,
            Reset = 524288,
            LargePages = 536870912,
            Physical = 4194304,
            TopDown = 1048576,
            WriteWatch = 2097152
        }

        /// <summary>
        /// These values mirror the Win32 PAGE_* protection constants that VirtualAlloc takes.
        /// </summary>
        [Flags]
        private enum ProtectionFlags : uint
        {
            Execute = 16,
            ExecuteRead = 32,
            ExecuteReadWrite = 64,
            ExecuteWriteCopy = 128,
            NoAccess = 1,
            ReadOnly = 2,
            ReadWrite = 4,
            WriteCopy = 8,
            Guard = 256,
            NoCache = 512,
            WriteCombine = 1024
        }

        /// <summary>
        /// The native entry point receives the requested function number and a buffer to fill with
        /// register output. Cdecl must match how the native routine cleans up the stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NativeCodeInvoker(uint function, byte[] buffer);
        
        /// <summary>
        /// Wraps one register dump. The constructor stores the caller's array without copying it,
        /// so later writes to that array show through every property.
        /// </summary>
        private sealed class CpuIdData : IEquatable<CpuIdData>
        {
            private readonly byte[] registers;
            private readonly BitArray registerBits;

            private Type EqualityContract
            {
                get { return typeof(CpuIdData); }
            }
            
            public CpuIdData(byte[] bytes)
            {
                // Rejects any buffer whose length differs from the expected dump size, so the span
                // slices below stay inside the array.
                if (bytes.Length != IntConstants.fnjiohqatu(18))
                {
                    throw new ArgumentException("CPUID returns 16 bytes");
                }
                
                this.registers = bytes;
            }

            public int EaxValue => BitConverter.ToInt32(EaxBytes);
            public int EbxValue => BitConverter.ToInt32(EbxBytes);
            public int EcxValue => BitConverter.ToInt32(EcxBytes);
            public int EdxValue => BitConverter.ToInt32(EdxBytes);

            /// <summary>
            /// The four register views are slices of the same array at fixed offsets, with no copy
            /// made. The Value and AsString properties read through these slices.
            /// </summary>
            public ReadOnlySpan<byte> EaxBytes => new ReadOnlySpan<byte>(registers, IntConstants.fnjiohqatu(0), IntConstants.fnjiohqatu(10));

            public ReadOnlySpan<byte> EbxBytes => new ReadOnlySpan<byte>(registers, IntConstants.fnjiohqatu(10), IntConstants.fnjiohqatu(10));

            public ReadOnlySpan<byte> EcxBytes => new ReadOnlySpan<byte>(registers, IntConstants.fnjiohqatu(24), IntConstants.fnjiohqatu(10));

            public ReadOnlySpan<byte> EdxBytes => new ReadOnlySpan<byte>(registers, IntConstants.fnjiohqatu(25), IntConstants.fnjiohqatu(10));

            /// <summary>
            /// ASCII decoding turns each register's raw bytes into characters, which is how text
            /// packed into registers is read back.
            /// </summary>
            public string EaxAsString => System.Text.Encoding.ASCII.GetString(EaxBytes);

            public string EbxAsString => System.Text.Encoding.ASCII.GetString(EbxBytes);

            public string EcxAsString => System.Text.Encoding.ASCII.GetString(EcxBytes);

            public string EdxAsString => System.Text.Encoding.ASCII.GetString(EdxBytes);

            public static bool operator !=(CpuIdData r1, CpuIdData r2)
            {
                return (r1 == r2 ? 1 : 0) == IntConstants.fnjiohqatu(0);
            }

            /// <summary>
            /// Handles identical references and a null left operand before deferring to Equals, so
            /// comparing a null left operand does not throw.
            /// </summary>
            public static bool operator ==(CpuIdData r1, CpuIdData r2)
            {
                if (ReferenceEquals(r1, r2))
                {
                    return IntConstants.fnjiohqatu(4) != 0;
                }

                if ((object)r1 == null)
                {
                    return IntConstants.fnjiohqatu(0) != 0;
                }

                return r1.Equals(r2);
            }

            public override int GetHashCode()
            {
                // Folds the contract type, the registers array and registerBits into one hash. The
                // running value is multiplied before each addition, so the order of the fields
                // matters.
                return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * IntConstants.fnjiohqatu(2) + EqualityComparer<byte[]>.Default.GetHashCode(registers)) * IntConstants.fnjiohqatu(2) + EqualityComparer<BitArray>.Default.GetHashCode(registerBits);
            }

            public override bool Equals(object other)
            {
                return Equals(other as CpuIdData);
            }

            /// <summary>
            /// Requires a non-null instance with the same contract type and a registers array that
            /// the default comparer finds equal. Only then does it compare registerBits.
            /// </summary>
            public bool Equals(CpuIdData other)
            {
                if (((object)other == null) || 
                    (EqualityContract != other.EqualityContract) || 
                    (!EqualityComparer<byte[]>.Default.Equals(registers, other.registers)))
                {
                    return IntConstants.fnjiohqatu(0) != 0;
                }

                return EqualityComparer<BitArray>.Default.Equals(registerBits, other.registerBits);
            }

            /// <summary>
            /// The clone shares the source's arrays rather than copying them.
            /// </summary>
            public CpuIdData Clone()
            {
                return new CpuIdData(this);
            }

            private CpuIdData(CpuIdData source)
            {
                registers = source.registers;
                registerBits = source.registerBits;
            }
        }

        private sealed class AllocationHandle
        {
            public IntPtr allocationBase;

            internal void ReleaseMemory()
            {
                // Hands allocationBase to VirtualFree together with the size and free-type
                // constants.
                VirtualFree(allocationBase, (uint)IntConstants.fnjiohqatu(0), (uint)IntConstants.fnjiohqatu(27));
            }
        }

        public string GetVendorId()
        {
            var cpuVendorId = GetCpuId((uint)IntConstants.fnjiohqatu(0));
            // Joins EBX, EDX and ECX in that order, not in register order, to rebuild the vendor
            // text spread across them.
            return cpuVendorId.EbxAsString + cpuVendorId.EdxAsString + cpuVendorId.EcxAsString;
        }

        public string GetFeatureSummary()
        {
            // One GetCpuId call supplies EAX, and GetBits extracts six fields from it by start bit
            // and width. The sextet's ToString becomes the returned summary.
            var eax = GetCpuId((uint)IntConstants.fnjiohqatu(4)).EaxValue;
            int stepping = eax.GetBits((byte)IntConstants.fnjiohqatu(0), (byte)IntConstants.fnjiohqatu(10));
            int model = eax.GetBits((byte)IntConstants.fnjiohqatu(10), (byte)IntConstants.fnjiohqatu(10));
            int processorType = eax.GetBits((byte)IntConstants.fnjiohqatu(24), (byte)IntConstants.fnjiohqatu(10));
            int extendedModel = eax.GetBits((byte)IntConstants.fnjiohqatu(25), (byte)IntConstants.fnjiohqatu(3));
            int familyCode = eax.GetBits((byte)IntConstants.fnjiohqatu(18), (byte)IntConstants.fnjiohqatu(10));
            int extendedFamilyCode = eax.GetBits((byte)IntConstants.fnjiohqatu(26), (byte)IntConstants.fnjiohqatu(24));
            
            return new IntSextet<int, int, int, int, int, int>(stepping, model, processorType, extendedModel, familyCode, extendedFamilyCode).ToString();
        }

        private CpuIdData GetCpuId(uint function)
        {
            CpuIdData result = default;
            // For example, with maxFunction 13 a request for 20 throws, and the message shows
            // CPUID(0x00000014).
            if (function > maxFunction)
            {
                throw new NotSupportedException($"Max CPUID instruction is {maxFunction}, but requested CPUID(0x{function:X8})");
            }

            GCHandle handle = default;
            var buffer = new byte[IntConstants.fnjiohqatu(18)];
            try
            {
                // Pinning keeps the buffer at a fixed address while the native routine writes into
                // it.
                handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);

                invoker(function, buffer);
                result = new CpuIdData(buffer);
            }
            finally
            {
                // The handle is freed only if Alloc succeeded, so a failing Alloc does not raise a
                // second exception in finally.
                if (handle != default)
                {
                    handle.Free();
                }
            }

            return result;
        }
    }
}
