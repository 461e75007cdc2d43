using System;
using System.Collections.ObjectModel;
using DynamicData;

namespace LorraLia.Shared;

/// <summary>
/// The registry of aura part types: which model type serves which settings type, and the models
/// it creates from settings.
/// </summary>
public interface IAuraRepository
{
    /// <summary>One model of each registered type, with its default settings.</summary>
    IObservableList<IAuraModel> KnownEntities { get; }

    ReadOnlyObservableCollection<IAuraModel> KnownAuraTypes { get; }

    IObservable<Type> WatchModelType(IAuraProperties auraProperties);

    bool TryResolveModelType(IAuraProperties auraProperties, out Type modelType);

    TAuraBaseType CreateModel<TAuraBaseType>(IAuraProperties auraProperties) where TAuraBaseType : IAuraModel;

    TAuraBaseType CreateModel<TAuraBaseType>(Type modelType) where TAuraBaseType : IAuraModel;

    IAuraProperties ResolveDefaultProperties(IAuraProperties auraProperties);

    IAuraPropertiesEditor CreateEditor(IAuraModel model);
}
