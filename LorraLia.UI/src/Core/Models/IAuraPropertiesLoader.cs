/*
 * Holds the PoeConfigMetadata array for a model type, replaced through SetProperties. It reports
 * whether loading is under way and whether proxies exist.
 */
using System;
using System.Reactive.Subjects;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using PoeShared.Modularity;

namespace LorraLia.UI.Core.Models
{
    internal interface IAuraPropertiesLoader<TModel> : IDisposable where TModel : IAuraModel
    {
        PoeConfigMetadata<IAuraProperties>[] Properties { get; }
        
        bool HasProxies { get; }

        bool IsLoading { get; }

        void SetProperties(PoeConfigMetadata<IAuraProperties>[] supportedProperties);
    }
}
