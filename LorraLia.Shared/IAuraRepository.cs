using System;

namespace LorraLia.Shared;

/// <summary>
/// The registry of aura part types: which model type serves which settings type, and the models
/// it creates from settings.
/// </summary>
public interface IAuraRepository
{
    bool TryResolveModelType(IAuraProperties auraProperties, out Type modelType);

    TAuraBaseType CreateModel<TAuraBaseType>(IAuraProperties auraProperties) where TAuraBaseType : IAuraModel;
}
