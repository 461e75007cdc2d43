// Stand-in for the maker's PoeShared library (not served by any registry): the typed view of the
// config provider for one settings type. It holds the stored object of that type (a new one when
// none is stored); Save stores the object through the provider and tells ListenTo's subscribers.
using System;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace PoeShared.Modularity;

public sealed class GenericConfigProvider<TConfig> : IConfigProvider<TConfig> where TConfig : IPoeEyeConfig
{
    private readonly IConfigProvider configProvider;
    private readonly BehaviorSubject<TConfig> actualConfig;

    public GenericConfigProvider(IConfigProvider configProvider)
    {
        this.configProvider = configProvider;
        actualConfig = new BehaviorSubject<TConfig>(
            configProvider.Configs.TryGetValue(typeof(TConfig).FullName, out var stored) && stored is TConfig config
                ? config
                : Activator.CreateInstance<TConfig>());
    }

    public TConfig ActualConfig => actualConfig.Value;

    public IObservable<T> ListenTo<T>(Expression<Func<TConfig, T>> fieldToMonitor)
    {
        var field = fieldToMonitor.Compile();
        return actualConfig.Select(field).DistinctUntilChanged();
    }

    public void Save(TConfig config)
    {
        configProvider.Save(config);
        actualConfig.OnNext(config);
    }
}
