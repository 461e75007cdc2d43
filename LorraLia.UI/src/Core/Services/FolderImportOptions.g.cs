using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Newtonsoft.Json;
using DynamicData;
using LorraLia.UI.Core.Models;
using Newtonsoft.Json.Linq;
using PoeShared.Prism;
using PoeShared.Scaffolding;

// ReSharper disable once CheckNamespace

namespace LorraLia.UI.Core.Services
{
    internal sealed class FolderImportOptions : IEquatable<FolderImportOptions>
    {
        public IReadOnlyList<LorraLia.Shared.AuraFolderProperties> Folders { get; init; }
        public bool IgnorePermissionChecks { get; init; }

        private Type EqualityContract => typeof(FolderImportOptions);

        public FolderImportOptions(IReadOnlyList<LorraLia.Shared.AuraFolderProperties> folders)
        {
            Folders = folders;
        }

        public FolderImportOptions(LorraLia.Shared.AuraFolderProperties data) : this(new [] { data })
        {
        }
        public static bool operator !=(FolderImportOptions? left, FolderImportOptions? right)
        {
            return !(left == right);
        }

        public static bool operator ==(FolderImportOptions? left, FolderImportOptions? right)
        {
            return Equals(left, right);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(EqualityContract, Folders, IgnorePermissionChecks);
        }

        public override bool Equals(object? obj) => Equals(obj as FolderImportOptions);

        public bool Equals(FolderImportOptions? other)
        {
            return ReferenceEquals(this, other) || (!(other is null) && EqualityContract == other.EqualityContract && EqualityComparer<IReadOnlyList<LorraLia.Shared.AuraFolderProperties>>.Default.Equals(Folders, other.Folders) && EqualityComparer<bool>.Default.Equals(IgnorePermissionChecks, other.IgnorePermissionChecks));
        }
        public FolderImportOptions Clone()
        {
            return new FolderImportOptions(this);
        }

        private FolderImportOptions(FolderImportOptions original)
        {
            Folders = original.Folders;
            IgnorePermissionChecks = original.IgnorePermissionChecks;
        }

        public void Deconstruct(out IReadOnlyList<LorraLia.Shared.AuraFolderProperties> Folders)
        {
            Folders = this.Folders;
        }
    }
}
