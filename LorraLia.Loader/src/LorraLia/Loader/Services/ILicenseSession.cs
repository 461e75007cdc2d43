/*
 * Contract for a disposable reactive session holding user credentials, a parsed JWT and a license,
 * each set or reset separately, plus token-refresh timing checks.
 */
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services;

public interface ILicenseSession : IDisposableReactiveObject
{
    LorraLia.Loader.Api.UserCredentials Credentials { get; }
    System.IdentityModel.Tokens.Jwt.JwtSecurityToken Token { get; }
    Standard.Licensing.License License { get; }
    System.DateTime LastAutoRefreshTimestamp { get; set; }
    void ResetToken();
    void ResetCredentials();
    void ResetLicense();
    /// <summary>
    /// Takes the raw JWT text, while Token exposes the parsed form.
    /// </summary>
    void SetToken(string jwtString);
    void SetLicense(string licenseText);
    void SetCredentials(LorraLia.Loader.Api.UserCredentials credentials);
    bool NeedToRefreshToken(System.DateTime now);
    System.TimeSpan CalculateTokenTimeToLive(System.DateTime now);
}
