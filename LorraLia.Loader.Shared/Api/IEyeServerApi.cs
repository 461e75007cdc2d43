// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
using System.IO;
using System.Threading.Tasks;
using LorraLia.Loader.Shared.Security;
using RestEase;

namespace LorraLia.Loader.Shared.Api;

/// <summary>
/// The hub's REST API: sign-in, share storage and crash reports.
/// </summary>
public interface IEyeServerApi
{
    static readonly string ClientVersion = typeof(IEyeServerApi).Assembly.GetName().Version?.ToString() ?? "Unknown";

    [Post("api/auth/login")]
    Task<AuthenticationResponse> Login([Body] AuthenticationRequest request);

    [Post("api/shares")]
    Task<ShareRecord> CreateShare([Body] CreateShareRequest request);

    [Get("api/shares/{shareId}")]
    Task<ShareRecord> FindShare([Path] string shareId);

    [Post("api/reports")]
    Task<ReportUploadResponse> UploadReport([Body] Stream report);
}
