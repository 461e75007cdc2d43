using System;
using System.IO;
using System.Threading.Tasks;
using PoeShared.Modularity;

namespace LorraLia.UI.Phantom;

/// <summary>
/// Whether this instance is a phantom clone, as its settings say, and the clone's id with the
/// program file it runs from.
/// </summary>
internal sealed class PhantomCloneService : IPhantomCloneService
{
    private readonly IConfigProvider<PhantomConfig> configProvider;

    public PhantomCloneService(IConfigProvider<PhantomConfig> configProvider)
    {
        this.configProvider = configProvider;
    }

    public bool IsClone => configProvider.ActualConfig.IsEnabled;

    public Task<(string Name, FileInfo File)> GetPhantomFileAsync()
    {
        return Task.FromResult((configProvider.ActualConfig.CloneId, new FileInfo(Environment.ProcessPath!)));
    }
}
