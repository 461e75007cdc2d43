// The compiler-made anonymous types that HardwareIdProvider builds its id parts from (no file of
// the first commit holds them); like those, each compares by value and prints its values.
namespace LorraLia.Loader.Services;

internal sealed record NameRecord<T1>(T1 Name);

internal sealed record ProcessorNamePair<T1, T2>(T1 ProcessorId, T2 Name);

internal sealed record SystemHardwareInfo<T1, T2, T3, T4, T5, T6>(T1 Manufacturer, T2 Model, T3 Name, T4 SerialNumber, T5 Version, T6 Product);

internal sealed record DeviceInfo<T1, T2, T3, T4>(T1 Model, T2 Manufacturer, T3 Signature, T4 TotalHeads);
