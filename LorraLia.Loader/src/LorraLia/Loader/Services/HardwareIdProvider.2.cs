/*
 * Builds one hardware identifier string for the machine and exposes it through Id. The string is
 * computed on the first read of Id from four WMI groups (processor, disk drive, base board, BIOS)
 * plus the vendor string and feature bits from a CpuInfoProvider. Each Get*Info helper reads
 * properties through GetWmiProperty and folds them into a generic record, and that record's
 * ToString becomes one part of the fingerprint. The CpuInfoProvider is added to Anchors, so it is
 * disposed along with this object.
 */
using System;
using System.Linq;
using System.Management;
using System.Threading;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services
{
    internal sealed class HardwareIdProvider : DisposableReactiveObject, HardwareIdProvider2
    {
        private static readonly IFluentLog Log = typeof(HardwareIdProvider).PrepareLogger();

        private readonly CpuInfoProvider cpuInfoProvider;

        private readonly Lazy<string> hardwareId;

        public HardwareIdProvider()
        {
            cpuInfoProvider = new CpuInfoProvider().AddTo(Anchors);
            // With ExecutionAndPublication, concurrent first reads of Id run BuildHardwareId only
            // once and every caller gets the same string, so the WMI queries are not repeated.
            hardwareId = new(BuildHardwareId, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public string Id => hardwareId.Value;

        private string BuildHardwareId()
        {
            return new HardwareFingerprint<string, string, string, string, string, string>(GetProcessorInfo(), GetDiskInfo(), GetBaseBoardInfo(), GetBiosInfo(), cpuInfoProvider.GetVendorString(), cpuInfoProvider.GetFeatureBits()).ToString();
        }

        /// <summary>
        /// Returns the first non-empty value of the property across the WMI class's instances, or
        /// null if there are no instances or every instance gives null or empty. For example, with
        /// two disk drives where the first has an empty SerialNumber, the second drive's serial is
        /// returned.
        /// </summary>
        private static string GetWmiProperty(string className, string propertyName)
        {
            foreach (var f in new ManagementClass(className).GetInstances().OfType<ManagementObject>())
                try
                {
                    var b = f;
                    object g = b[propertyName];
                    string c = g == null ? null : g.ToString();
                    if (!string.IsNullOrEmpty(c))
                    {
                        return c;
                    }
                }
                catch (Exception e)
                {
                    // A failure on one instance is logged and the loop goes on to the next
                    // instance instead of ending the lookup.
                    Log.Error("Failed to get property value " + className + " for " + propertyName, e);
                }

            return null;
        }

        private static string GetProcessorInfo()
        {
            return new ComputerSystemInfo<string, string, string, string, string>(GetWmiProperty("win32_processor", "UniqueId"), GetWmiProperty("win32_processor", "ProcessorId"), GetWmiProperty("win32_processor", "Name"), GetWmiProperty("win32_processor", "Manufacturer"), GetWmiProperty("win32_processor", "PropertyName")).ToString();
        }

        private static string GetBaseBoardInfo()
        {
            return new SystemBoardInfo<string, string, string, string, string, string>(GetWmiProperty("win32_BaseBoard", "Model"), GetWmiProperty("win32_BaseBoard", "Manufacturer"), GetWmiProperty("win32_BaseBoard", "Name"), GetWmiProperty("win32_BaseBoard", "SerialNumber"), GetWmiProperty("win32_BaseBoard", "Tag"), GetWmiProperty("win32_BaseBoard", "Product")).ToString();
        }

        private static string GetBiosInfo()
        {
            return new StorageInfo<string, string, string, string>(GetWmiProperty("Win32_BIOS", "Manufacturer"), GetWmiProperty("Win32_BIOS", "IdentificationCode"), GetWmiProperty("Win32_BIOS", "SerialNumber"), GetWmiProperty("Win32_BIOS", "Version")).ToString();
        }

        private static string GetDiskInfo()
        {
            return new ProcessorInfo<string>(GetWmiProperty("win32_diskdrive", "SerialNumber")).ToString();
        }
    }
}
