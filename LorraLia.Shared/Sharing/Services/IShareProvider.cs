// The product's own shared contract (no file of the first commit holds it): a place auras are
// shared to and downloaded from, as LorraLia.Loader's share providers implement it.
using System;
using System.Threading.Tasks;

namespace LorraLia.Shared.Sharing.Services;

public interface IShareProvider
{
    string Name { get; }

    Task<Uri> UploadProperties(IAuraProperties[] properties);

    Task<IAuraProperties[]> DownloadProperties(Uri uri);
}
