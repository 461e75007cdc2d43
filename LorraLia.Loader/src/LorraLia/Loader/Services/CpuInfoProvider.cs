/*
 * Reads processor identification data by handing a function number and a byte buffer to a native
 * CPUID invoker, then decoding the filled buffer as four 32-bit register slices. QueryCpuId is the
 * single path to the hardware: it checks the requested function against maxFunction, pins the
 * buffer, calls the invoker and wraps the bytes in a CpuIdResult. GetVendorString and
 * GetFeatureBits build text from that result. Numeric constants and message texts come from the
 * NumberLookup and StringLookup tables rather than literals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services;

internal sealed class CpuInfoProvider : DisposableReactiveObject
{
    /// <summary>
    /// Native callable that writes register output for the given function into the pinned buffer;
    /// QueryCpuId is its only caller.
    /// </summary>
    private readonly CpuIdInvoker cpuIdInvoker;
    private readonly byte[] primaryCode;
    private readonly byte[] secondaryCode;
    /// <summary>
    /// Highest function number QueryCpuId will pass to the invoker; larger requests are rejected
    /// before any native call.
    /// </summary>
    private readonly uint maxFunction;

    [DllImport("kernel32.dll", EntryPoint = "VirtualAlloc", SetLastError = true)]
    private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, AllocationType allocationType, MemoryProtection protection);

    [DllImport("kernel32.dll", EntryPoint = "VirtualFree", SetLastError = true)]
    private static extern bool VirtualFree(IntPtr address, uint size, uint freeType);

    /// <summary>
    /// Finalizer that calls Dispose, so teardown in the base class also runs when callers never
    /// dispose explicitly.
    /// </summary>
    ~CpuInfoProvider()
    {
        Dispose();
    }

    public string GetVendorString()
    {
        var result = QueryCpuId((uint)NumberLookup.ndulkmumvu(0));
        // Joins the EBX, EDX and ECX slices in that order, each decoded as ASCII, so the text
        // follows register order rather than buffer order.
        return result.EbxAsString + result.EdxAsString + result.EcxAsString;
    }

    public string GetFeatureBits()
    {
        // Only the EAX slice is read; the six fields below are each cut out of that one integer
        // with GetBits, using a position and width taken from the lookup table.
        var value = QueryCpuId((uint)NumberLookup.ndulkmumvu(4)).EaxValue;
        var stepping = value.GetBits((byte)NumberLookup.ndulkmumvu(0), (byte)NumberLookup.ndulkmumvu(10));
        var model = value.GetBits((byte)NumberLookup.ndulkmumvu(10), (byte)NumberLookup.ndulkmumvu(10));
        var family = value.GetBits((byte)NumberLookup.ndulkmumvu(24), (byte)NumberLookup.ndulkmumvu(10));
        var processorType = value.GetBits((byte)NumberLookup.ndulkmumvu(25), (byte)NumberLookup.ndulkmumvu(3));
        var extendedModel = value.GetBits((byte)NumberLookup.ndulkmumvu(18), (byte)NumberLookup.ndulkmumvu(10));
        var extendedFamily = value.GetBits((byte)NumberLookup.ndulkmumvu(26), (byte)NumberLookup.ndulkmumvu(24));
        // The six values are packed into a CpuBitFields tuple and returned in its ToString form
        // rather than as numbers.
        return new CpuBitFields<int, int, int, int, int, int>(stepping, model, family, processorType, extendedModel, extendedFamily).ToString();
    }

    private CpuIdResult QueryCpuId(uint function)
    {
        CpuIdResult result = default;

        // Guard that runs before the buffer is allocated, so an unsupported request throws
        // NotSupportedException with both the limit and the requested value in the message.
        if (function > maxFunction)
        {
            throw new NotSupportedException(string.Format(StringLookup.ndulkmumvq(20295), maxFunction, function));
        }

        var handle = default(GCHandle);
        var buffer = new byte[NumberLookup.ndulkmumvu(18)];

        try
        {
            // Pinning keeps the garbage collector from moving the array while native code writes
            // into it.
            handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            cpuIdInvoker(function, buffer);
            result = new CpuIdResult(buffer);
        }
        finally
        {
            // A default handle means Alloc never succeeded, so there is nothing to free; otherwise
            // the pin is released even when the invoker throws.
            if (handle != default(GCHandle))
            {
                handle.Free();
            }
        }

        return result;
    }

    /// <summary>
    /// Maps a few fixed inputs to negative results, and any other input to -1; for example 13 gives
    /// -8, while 8 and an unlisted 5 both give -1.
    /// </summary>
    internal static int ResolveConstant(int value)
    {
        switch (value)
        {
            case 8:
            {
                return -1;
            }

            case 13:
            {
                return -8;
            }

            case 17:
            {
                return -4;
            }

            case 21:
            {
                return -29;
            }

            case 23:
            {
                return -30;
            }

            default:
            {
                return -1;
            }
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CpuIdInvoker(uint function, byte[] buffer);

    /// <summary>
    /// Mirrors the Win32 allocation type flags accepted by VirtualAlloc, so values can be combined
    /// bitwise.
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
    /// Mirrors the Win32 page protection constants that VirtualAlloc takes for a new region.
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

    /// <summary>
    /// Wraps the raw buffer and exposes each register as a span, an Int32 and an ASCII string, all
    /// read on demand from the same bytes.
    /// </summary>
    private sealed class CpuIdResult : IEquatable<CpuIdResult>
    {
        private readonly byte[] registers;
        private readonly BitArray bits;

        public CpuIdResult(byte[] buffer)
        {
            // The buffer is kept by reference rather than copied, so a length mismatch is rejected
            // with ArgumentException before anything is stored.
            if (buffer.Length == NumberLookup.ndulkmumvu(18))
            {
                registers = buffer;
                return;
            }

            throw new ArgumentException(StringLookup.ndulkmumvq(20237));
        }

        public int EaxValue => BitConverter.ToInt32(EaxBytes);
        public int EbxValue => BitConverter.ToInt32(EbxBytes);
        public int EcxValue => BitConverter.ToInt32(EcxBytes);
        public int EdxValue => BitConverter.ToInt32(EdxBytes);
        private Type EqualityContract => typeof(CpuIdResult);

        public ReadOnlySpan<byte> EaxBytes => new(registers, NumberLookup.ndulkmumvu(0), NumberLookup.ndulkmumvu(10));
        public ReadOnlySpan<byte> EbxBytes => new(registers, NumberLookup.ndulkmumvu(10), NumberLookup.ndulkmumvu(10));
        public ReadOnlySpan<byte> EcxBytes => new(registers, NumberLookup.ndulkmumvu(24), NumberLookup.ndulkmumvu(10));
        public ReadOnlySpan<byte> EdxBytes => new(registers, NumberLookup.ndulkmumvu(25), NumberLookup.ndulkmumvu(10));
        public string EaxAsString => System.Text.Encoding.ASCII.GetString(EaxBytes);
        public string EbxAsString => System.Text.Encoding.ASCII.GetString(EbxBytes);
        public string EcxAsString => System.Text.Encoding.ASCII.GetString(EcxBytes);
        public string EdxAsString => System.Text.Encoding.ASCII.GetString(EdxBytes);

        public static bool operator !=(CpuIdResult r1, CpuIdResult r2)
        {
            return (r1 == r2 ? 1 : 0) == NumberLookup.ndulkmumvu(0);
        }

        public static bool operator ==(CpuIdResult r1, CpuIdResult r2)
        {
            // Reference identity is checked first, and a null left operand returns without calling
            // Equals, which would otherwise dereference null.
            if ((object)r1 == (object)r2)
            {
                return NumberLookup.ndulkmumvu(4) != 0;
            }

            if ((object)r1 == null)
            {
                return NumberLookup.ndulkmumvu(0) != 0;
            }

            return r1.Equals(r2);
        }

        public override int GetHashCode()
        {
            // Mixes the type hash, the array reference hash and the bits hash by repeated
            // multiply-and-add, matching the fields compared in Equals.
            return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * NumberLookup.ndulkmumvu(2)) + EqualityComparer<byte[]>.Default.GetHashCode(registers)) * NumberLookup.ndulkmumvu(2) + EqualityComparer<BitArray>.Default.GetHashCode(bits);
        }

        public override bool Equals(object? other)
        {
            return Equals(other as CpuIdResult);
        }

        public bool Equals(CpuIdResult? other)
        {
            if ((object)other == null)
            {
                return NumberLookup.ndulkmumvu(0) != 0;
            }

            if (EqualityContract != other.EqualityContract)
            {
                return NumberLookup.ndulkmumvu(0) != 0;
            }

            // EqualityComparer for byte arrays compares references, not contents, so two results
            // match only when they wrap the same array, as a Clone does.
            if (!EqualityComparer<byte[]>.Default.Equals(registers, other.registers))
            {
                return NumberLookup.ndulkmumvu(0) != 0;
            }

            return EqualityComparer<BitArray>.Default.Equals(bits, other.bits);
        }

        public CpuIdResult Clone() => new(this);

        /// <summary>
        /// Copy constructor used by Clone; it shares the original's array and BitArray instead of
        /// duplicating them.
        /// </summary>
        private CpuIdResult(CpuIdResult original)
        {
            registers = original.registers;
            bits = original.bits;
        }
    }

    /// <summary>
    /// Holds a pointer to a native region; Release passes it to VirtualFree with the size and free
    /// type taken from the lookup table.
    /// </summary>
    private sealed class NativeMemoryBlock
    {
        public IntPtr Handle;

        internal void Release()
        {
            VirtualFree(Handle, (uint)NumberLookup.ndulkmumvu(0), (uint)NumberLookup.ndulkmumvu(27));
        }
    }
}
