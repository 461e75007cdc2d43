// Stand-in for the maker's PoeShared library (not served by any registry): holds the current
// settings record of one type, saves a new one and reports changes.
using System;
using System.Linq.Expressions;

namespace PoeShared.Modularity;

public interface IConfigProvider<TConfig> where TConfig : IPoeEyeConfig
{
    TConfig ActualConfig { get; }

    IObservable<T> ListenTo<T>(Expression<Func<TConfig, T>> fieldToMonitor);

    void Save(TConfig config);
}
