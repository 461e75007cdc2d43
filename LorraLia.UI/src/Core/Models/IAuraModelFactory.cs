/*
 * Creates aura models and their properties from PoeConfigMetadata describing a properties type. It
 * also resolves which configs apply to given base properties. The three generic Create methods
 * return a model of the caller's IAuraModel type, built either from existing properties or from
 * metadata. IsSupported lets callers check properties beforehand, and ReloadModelsSink emits Unit
 * signals that carry no payload.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using PoeShared.Modularity;
using LorraLia.Shared;
using LorraLia.Shared.Model;

namespace LorraLia.UI.Core.Models
{
    internal interface IAuraModelFactory
    {
        IEnumerable<PoeConfigMetadata<IAuraProperties>> ResolveConfigs(IEnumerable<IAuraProperties> baseProperties);
        
        IObservable<Unit> ReloadModelsSink { get; }

        IAuraProperties CreateProperties(IEyeAuraModel model, PoeConfigMetadata<IAuraProperties> propertiesTypeMetadata);
        
        bool IsSupported(IAuraProperties properties);

        TAura CreateTypedModel<TAura>(IEyeAuraModel eyeAuraModel, PoeConfigMetadata<IAuraProperties> propertiesTypeMetadata) where TAura : IAuraModel;
        
        TAura CreateModelFromProperties<TAura>(IEyeAuraModel eyeAuraModel, IAuraProperties properties) where TAura : IAuraModel;
        
        TAura CreateModelFromMetadata<TAura>(IEyeAuraModel eyeAuraModel, PoeConfigMetadata<IAuraProperties> propertiesTypeMetadata) where TAura : IAuraModel;
    }
}
