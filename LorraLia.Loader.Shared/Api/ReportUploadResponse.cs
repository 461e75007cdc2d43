// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
namespace LorraLia.Loader.Shared.Api;

/// <summary>
/// The hub's answer to an uploaded crash report: Data carries the id it keeps the report under.
/// </summary>
public sealed record ReportUploadResponse
{
    public ReportRecord Data { get; set; }
}

public sealed record ReportRecord
{
    public string Id { get; set; }
}
