/*
 * Holds a fixed snapshot of one Prism module catalog entry: its name, reference, type, and whether
 * its state was Initialized when the snapshot was taken. Equality and hashing compare only those
 * four captured values, never the live IModuleInfo. Because of this, the same module seen before
 * and after loading gives two unequal snapshots.
 */
using System;
using Prism.Modularity;

namespace LorraLia.UI.MainWindow.Models;

internal sealed class PrismModuleStatus : IEquatable<PrismModuleStatus>
{
    private readonly IModuleInfo info;
    private readonly string moduleName;
    private readonly string moduleRef;
    private readonly string moduleType;
    /// <summary>
    /// True only for ModuleState.Initialized, so a module that is still loading or initializing
    /// counts as not loaded. The value does not follow later state changes of info.
    /// </summary>
    private readonly bool isLoaded;

    public PrismModuleStatus(IModuleInfo info)
    {
        this.info = info;
        moduleName = info.ModuleName;
        moduleRef = info.Ref;
        moduleType = info.ModuleType;
        isLoaded = info.State == ModuleState.Initialized;
    }

    public IModuleInfo Info => info;

    public string ModuleName => moduleName;

    public string Ref => moduleRef;

    public string ModuleType => moduleType;

    public bool IsLoaded => isLoaded;

    /// <summary>
    /// Info is left out, so two snapshots taken from different IModuleInfo objects with the same
    /// four values compare equal.
    /// </summary>
    public bool Equals(PrismModuleStatus other)
    {
        if (ReferenceEquals(null, other)) return false;
        if (ReferenceEquals(this, other)) return true;
            
        return moduleName == other.moduleName
               && moduleRef == other.moduleRef
               && moduleType == other.moduleType
               && isLoaded == other.isLoaded;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj is PrismModuleStatus other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Uses the same four fields as Equals, so equal snapshots always get equal hashes.
        return HashCode.Combine(moduleName, moduleRef, moduleType, isLoaded);
    }

    public static bool operator ==(PrismModuleStatus left, PrismModuleStatus right)
    {
        // The static object.Equals handles null on either side, with two nulls counting as equal,
        // and only then calls the overridden Equals.
        return Equals(left, right);
    }

    public static bool operator !=(PrismModuleStatus left, PrismModuleStatus right)
    {
        return !Equals(left, right);
    }
}
