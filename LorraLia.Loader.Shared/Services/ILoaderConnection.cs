// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
using System.ComponentModel;
using LorraLia.Loader.Shared.Api;

namespace LorraLia.Loader.Shared.Services;

/// <summary>
/// The licensing server connection: its address and state.
/// </summary>
public interface ILoaderConnection : INotifyPropertyChanged
{
    string Address { get; }

    ConnectionState State { get; }
}
