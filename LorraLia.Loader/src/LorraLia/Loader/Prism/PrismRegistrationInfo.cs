/*
 * Describes a registration record with four string fields that compares by value, and wires the
 * loader's services into a Unity container. Two instances are equal only when every field matches,
 * and the hash is built from the same fields, so equal instances hash alike and can act as
 * dictionary keys. LoaderUnityExtension, once added to a container, registers the license,
 * connection, token, script-factory, key-provider and host services as singletons and then adds
 * the shared Prism module.
 */
using System;
using System.Collections.Generic;
using Unity.Extension;
using Unity;
using PoeShared.Scaffolding;
using LorraLia.Loader.Services;
using LorraLia.Loader.Security;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using LorraLia.Loader.Shared.Services;

namespace LorraLia.Loader.Prism;

public sealed partial class PrismRegistrationInfo : IEquatable<PrismRegistrationInfo>
{
    private string description;

    private string uri;
    
    private string registrationUri;

    private string profileUri;

    public PrismRegistrationInfo()
    {
    }

    /// <summary>
    /// Fixed to this type and folded into both Equals and GetHashCode; the class is sealed, so this
    /// check passes whenever both sides are instances of this class.
    /// </summary>
    private Type EqualityContract => typeof(PrismRegistrationInfo);

    public string Description
    {
        get => this.description;
        set => this.description = value;
    }

    public string Uri
    {
        get => this.uri;
        set => this.uri = value;
    }

    public string RegistrationUri
    {
        
        get => this.registrationUri;
        
        set => this.registrationUri = value;
    }

    public string ProfileUri
    {
        get => this.profileUri;
        
        set => this.profileUri = value;
    }

    public static bool operator !=(PrismRegistrationInfo left, PrismRegistrationInfo right)

    {
        return !(left == right);
    }

    public static bool operator ==(PrismRegistrationInfo left, PrismRegistrationInfo right)
    {
        // The reference check makes two nulls equal. When only left is null, left?.Equals yields
        // null, which is not true, so the result is false.
        return (object)left == right || left?.Equals(right) == true;
    }

    public override int GetHashCode()
    {
        // Each step multiplies the running hash by -1521134295 and adds the next field's hash.
        // Null strings hash to 0 through the default comparer, and overflow wraps in an unchecked
        // context. Field order matters, so swapping two field values usually changes the hash.
        return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + 
                EqualityComparer<string>.Default.GetHashCode(description)) * -1521134295 + 
            EqualityComparer<string>.Default.GetHashCode(uri)) * -1521134295 + 
            EqualityComparer<string>.Default.GetHashCode(registrationUri)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(profileUri);
    }

    public override bool Equals(object other)
    {
        return Equals(other as PrismRegistrationInfo);
    }

    public bool Equals(PrismRegistrationInfo other)
    {
        // Strings compare ordinally through the default comparer, so a difference in case makes
        // two records unequal, while two null fields count as equal.
        return (object)this == other || this is { } && 
            other is { } && 
            EqualityContract == other.EqualityContract && 
            EqualityComparer<string>.Default.Equals(description, other.description) &&
            EqualityComparer<string>.Default.Equals(uri, other.uri) && 
            EqualityComparer<string>.Default.Equals(registrationUri, other.registrationUri) && 
            EqualityComparer<string>.Default.Equals(profileUri, other.profileUri);
    }

    public PrismRegistrationInfo Clone()
    {
        // Returns a separate object built from this one through the constructor that takes an
        // instance of this type.
        return new PrismRegistrationInfo(this);
    }
}

public sealed class LoaderUnityExtension : UnityContainerExtension

{
    protected override void Initialize()
    {
        // Each call registers the named implementation as a singleton for the listed service
        // types; the calls are chained on the container.
        base.Container.RegisterSingleton<ModuleKeyLoader>(typeof(IAssemblyKeyProvider))
            .RegisterSingleton<LicenseManager>(typeof(ILoaderService), typeof(ILicenseApi))
            .RegisterSingleton<LoaderHost>(typeof(ILoaderHost))
            .RegisterSingleton<IRemoteScriptFactory, RemoteScriptFactory>()
            .RegisterSingleton<AuthTokenManager, TokenProviderService>()
            .RegisterSingleton<LoaderConnectionService>(typeof(ILicenseProvider), typeof(ILicenseService), typeof(IConnectionInfoProvider));
        // Added only when the container does not already hold this extension, so the shared module
        // is not registered a second time.
        base.Container.AddNewExtensionIfNotExists<SharedPrismModule>();
    }

}
