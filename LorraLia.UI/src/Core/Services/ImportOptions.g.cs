using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using DynamicData;
using Newtonsoft.Json.Linq;
using PoeShared.Prism;
using PoeShared.Scaffolding;

// ReSharper disable once CheckNamespace
namespace LorraLia.UI.Core.Services
{
    internal sealed class ImportOptions : IEquatable<ImportOptions>
    {
        public bool FixInvalidIds { get; init; }
        public ConflictResolution ConflictResolutionStrategy { get; init; }
        public bool IgnorePermissionChecks { get; init; }
        public AuraTreeSnapshot Data { get; }

        private Type EqualityContract => typeof(ImportOptions);

        public ImportOptions(AuraTreeSnapshot data)
        {
            Data = data;
        }
        
        public ImportOptions(params LorraLia.UI.Core.Models.OverlayAuraProperties[] data) : this(new AuraTreeSnapshot(data))
        {
        }
        
        public ImportOptions(params LorraLia.Shared.AuraFolderProperties[] data) : this(new AuraTreeSnapshot(data))
        {
        }
        public static bool operator !=(ImportOptions? left, ImportOptions? right)
        {
            return !(left == right);
        }

        public static bool operator ==(ImportOptions? left, ImportOptions? right)
        {
            return Equals(left, right);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(EqualityContract, FixInvalidIds, ConflictResolutionStrategy, IgnorePermissionChecks, Data);
        }

        public override bool Equals(object? obj) => Equals(obj as ImportOptions);

        public bool Equals(ImportOptions? other)
        {
            return ReferenceEquals(this, other) || (!(other is null) && EqualityContract == other.EqualityContract && EqualityComparer<bool>.Default.Equals(FixInvalidIds, other.FixInvalidIds) && EqualityComparer<ConflictResolution>.Default.Equals(ConflictResolutionStrategy, other.ConflictResolutionStrategy) && EqualityComparer<bool>.Default.Equals(IgnorePermissionChecks, other.IgnorePermissionChecks) && EqualityComparer<AuraTreeSnapshot>.Default.Equals(Data, other.Data));
        }
        public ImportOptions Clone()
        {
            return new ImportOptions(this);
        }

        private ImportOptions(ImportOptions original)
        {
            FixInvalidIds = original.FixInvalidIds;
            ConflictResolutionStrategy = original.ConflictResolutionStrategy;
            IgnorePermissionChecks = original.IgnorePermissionChecks;
            Data = original.Data;
        }
    }
}
