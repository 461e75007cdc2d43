/*
 * Carries the inputs for an aura import. ImportOptions wraps an AuraTreeSnapshot built from auras
 * or folders, plus flags set through init. FolderImportRequest holds a list of folders and can be
 * deconstructed into that list.
 */
using System.Collections.Generic;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;

namespace LorraLia.UI.Core.Services;

internal sealed record ImportOptions
{
    public ImportOptions(AuraTreeSnapshot Data)
    {
        this.Data = Data;
    }

    public ImportOptions(params OverlayAuraProperties[] Auras) : this(new AuraTreeSnapshot(Auras))
    {
    }

    public ImportOptions(params AuraFolderProperties[] Folders) : this(new AuraTreeSnapshot(Folders))
    {
    }

    public bool FixInvalidIds { get; init; } = false;

    /// <summary>
    /// With no initializer, this stays at the enum's zero value unless a caller sets it.
    /// </summary>
    public ConflictResolution ConflictResolutionStrategy { get; init; }

    public bool IgnorePermissionChecks { get; init; } = false;

    public AuraTreeSnapshot Data { get; }
}

internal sealed record FolderImportRequest
{
    public FolderImportRequest(IReadOnlyList<AuraFolderProperties> folders)
    {
        Folders = folders;
    }

    /// <summary>
    /// A single folder is wrapped in a one-element array, so both constructors store a list.
    /// </summary>
    public FolderImportRequest(AuraFolderProperties folder) : this(new[] {folder})
    {
    }

    public IReadOnlyList<AuraFolderProperties> Folders { get; init; }

    public bool IgnorePermissionChecks { get; init; } = false;

    public void Deconstruct(out IReadOnlyList<AuraFolderProperties> folders)
    {
        folders = Folders;
    }
}
