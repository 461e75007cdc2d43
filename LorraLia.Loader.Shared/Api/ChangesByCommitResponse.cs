// The loader's own shared contract (no file of the first commit holds it), written from its caller in LorraLia.UI (UpdaterViewModel).
using System.Collections.Generic;
using Google.Protobuf.WellKnownTypes;

namespace LorraLia.Loader.Shared.Api;

public sealed record ChangesByCommitResponse
{
    public List<PackageChange> Changes { get; set; } = new();
}

/// <summary>
/// One released package: its version, release time (unset when unknown) and Markdown notes.
/// </summary>
public sealed record PackageChange
{
    public string Version { get; set; }

    public Timestamp ReleaseDate { get; set; }

    public string Content { get; set; }
}
