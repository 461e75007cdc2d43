using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services
{
    internal sealed partial class CpuIdReader : DisposableReactiveObject
    {
        private readonly CpuIdCallback cpuIdCallback;
        private readonly byte[] primaryBuffer;
        private readonly byte[] secondaryBuffer;
        private readonly uint maxFunctionId;

        ~CpuIdReader()
        {
            // The finalizer routes through Dispose, so disposal must tolerate running on the
            // finalizer thread and more than once.
            Dispose();
        }

        /// <summary>
        /// The EAX, EBX, EDX, and ECX registers are used for storing the processor info as a
        /// vendor identification string.
        /// <br />
        /// If cpuID is set to 0 then the highest CPUID parameter and the vendor identification is
        /// placed in the EBX, EDX and ECX registers <br />
        /// The highest CPUID parameter is placed in the EAX register
        /// </summary>
        /// <seealso cref="IA32TechnicalOverview_September_2012_r1_4.02.pdf" />
        /// <returns>vendor identification string</returns>
        public string GetVendorString()
        {
            var result = QueryCpuId(0);
            // The vendor text is read in EBX, EDX, ECX order, not register order; swapping these
            // would scramble the 12-character string.
            return $"{result.EbxAsString}{result.EdxAsString}{result.EcxAsString}";
        }

        /// <summary>
        /// When cpuID is set to 01H, version information is returned in registers EAX (see Figure
        /// 3-6).
        /// </summary>
        /// <remarks>Before calling this method one have to check the MSB of the value of the
        /// returned EAX register is 0</remarks>
        /// <seealso cref="IA32TechnicalOverview_September_2012_r1_4.02.pdf" />
        /// <returns>cpu stepping information</returns>
        public string GetSignature()
        {
            var eax = QueryCpuId(1).Eax;
            // Each field is a bit range of EAX given as start bit and width. For example, EAX
            // 0x000306A9 gives stepping 9, model 10, family 6, type 0, extended model 3 and
            // extended family 0.
            int iSteppingID = eax.GetBits(0, 4);
            int iModel = eax.GetBits(4, 4);
            int iExtendedModelID = eax.GetBits(16, 4);
            int iFamilyID = eax.GetBits(8, 4);
            int iExtendedFamilyID = eax.GetBits(20, 8);
            int iProcessorType = eax.GetBits(12, 2);

            // The anonymous type's ToString lists the fields in this order. Reordering them
            // changes the returned text.
            return new { iSteppingID, iModel, iFamilyID, iProcessorType, iExtendedModelID, iExtendedFamilyID }.ToString();
        }

        private sealed partial class CpuIdResult : IEquatable<CpuIdResult>
        {
            private readonly byte[] registers;
            private readonly BitArray bits;
            private Type EqualityContract => typeof(CpuIdResult);

            public CpuIdResult(byte[] payload)
            {
                // Four 32-bit registers at 4 bytes each make 16 bytes. The span properties below
                // index into this buffer without further checks.
                if (payload.Length != 16)
                    throw new ArgumentException("Invalid byte[] length of CpuId - expected 16");

                // The caller's array is kept, not copied, so later writes to it show through every
                // property.
                registers = payload;
            }

            private CpuIdResult(CpuIdResult other)
            {
                // The copy shares the same arrays as the source. Clone therefore gives a second
                // view of the same data, not an independent snapshot.
                registers = other.registers;
                bits = other.bits;
            }

            // The EAX register contains at bits 0 thru 31 the maximum value of the argument for the CPUID instruction. (EAX = 0)
            public int Eax => BitConverter.ToInt32(EaxBytes);

            // The EBX,
            public int Ebx => BitConverter.ToInt32(EbxBytes);

            // ECX and EDX registers concatenated provide a vendor identification In the case of an Intel processor, that identification happens to be that the values are in the order ECX:EDX:EBX
            // ordered from most to least significant (from left to right) when the three 4-character ASCII strings are read in their sequential order
            public int Ecx => BitConverter.ToInt32(EcxBytes);

            public int Edx => BitConverter.ToInt32(EdxBytes);

            /// <summary>
            /// The layout is fixed as EAX, EBX, ECX, EDX at offsets 0, 4, 8 and 12. This differs
            /// from the EBX, EDX, ECX order used to build the vendor text.
            /// </summary>
            public ReadOnlySpan<byte> EaxBytes => new ReadOnlySpan<byte>(registers, 0, length: 4);
            public ReadOnlySpan<byte> EbxBytes => new ReadOnlySpan<byte>(registers, 4, length: 4);
            public ReadOnlySpan<byte> EcxBytes => new ReadOnlySpan<byte>(registers, 4 + 4, length: 4);
            public ReadOnlySpan<byte> EdxBytes => new ReadOnlySpan<byte>(registers, 4 + 4 + 4, length: 4);
            /// <summary>
            /// ASCII decoding turns any byte above 127 into '?', so non-text register values come
            /// out lossy.
            /// </summary>
            public string EaxAsString => Encoding.ASCII.GetString(EaxBytes);
            public string EbxAsString => Encoding.ASCII.GetString(EbxBytes);
            public string EcxAsString => Encoding.ASCII.GetString(EcxBytes);
            public string EdxAsString => Encoding.ASCII.GetString(EdxBytes);

            public static bool operator !=(CpuIdResult r1, CpuIdResult r2)
            {
                // This inequality is defined only as the negation of ==, so it follows whatever ==
                // does.
                return r1 == r2 == false;
            }

            public override int GetHashCode()
            {
                // The default comparer for arrays and BitArray hashes by reference. Two results
                // with equal bytes in different arrays usually hash differently.
                return
                    (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * 2 + EqualityComparer<byte[]>.Default.GetHashCode(registers)) * 2 +
                    EqualityComparer<BitArray>.Default.GetHashCode(bits);
            }

            public override bool Equals(object other)
            {
                return Equals(other as CpuIdResult);
            }

            public CpuIdResult Clone()
            {
                return new CpuIdResult(this);
            }
        }

        [DllImport("kernel32.dll", EntryPoint = "VirtualAlloc", SetLastError = true)]
        private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, AllocationType allocationType, MemoryProtection protection);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CpuIdCallback(uint function, byte[] output);
            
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

        [Flags]
        private enum MemoryProtection : uint
        {
            PageExecute = 0x00000010,
            PageExecuteRead = 0x00000020,
            PageExecuteReadWrite = 0x00000040,
            PageExecuteWriteCopy = 0x00000080,
            PageNoAccess = 0x00000001,
            PageReadOnly = 0x00000002,
            PageReadWrite = 0x00000004,
            PageWriteCopy = 0x00000008,
            PageGuard = 0x00000100,
            PageNoCache = 0x00000200,
            PageWriteCombine = 0x00000400
        }

        [DllImport("kernel32.dll", EntryPoint = "VirtualFree", SetLastError = true)]
        private static extern bool VirtualFree(IntPtr address, uint size, uint freeType);

        private sealed class MemoryRegion
        {
            public IntPtr Address;

            internal void Release()
            {
                // MEM_RELEASE needs a size of 0 and the base address returned by VirtualAlloc. It
                // frees the whole reservation at once.
                VirtualFree(Address, 0, 0x00008000 /*MEM_RELEASE*/);
            }
        }
    }
}
