// Stand-in for the maker's PoeShared library (not served by any registry): the settings record of
// one type over the program's IConfigProvider. A type with nothing stored yet gets a new record;
// Save stores the record there and tells the listeners.
using System;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace PoeShared.Modularity;

public sealed class GenericConfigProvider<TConfig> : IConfigProvider<TConfig> where TConfig : IPoeEyeConfig, new()
{
    private readonly IConfigProvider configProvider;
    private readonly BehaviorSubject<TConfig> actualConfig;

    public GenericConfigProvider(IConfigProvider configProvider)
    {
        this.configProvider = configProvider;
        actualConfig = new BehaviorSubject<TConfig>(configProvider.Configs.TryGetValue(typeof(TConfig).FullName!, out var stored) && stored is TConfig config ? config : new TConfig());
    }

    public TConfig ActualConfig => actualConfig.Value;

    public IObservable<T> ListenTo<T>(Expression<Func<TConfig, T>> fieldToMonitor)
    {
        return actualConfig.Select(fieldToMonitor.Compile()).DistinctUntilChanged();
    }

    public void Save(TConfig config)
    {
        configProvider.Save(config);
        actualConfig.OnNext(config);
    }
}
