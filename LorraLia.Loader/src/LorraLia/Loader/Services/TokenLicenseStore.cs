/*
 * Holds the session's credentials, parsed JWT and license as properties that raise change
 * notifications, and decides when the token should be renewed. Callers pass the raw JWT or license
 * XML, and empty input becomes null. NeedToRefreshToken asks for a refresh once 60 seconds have
 * passed since LastAutoRefreshTimestamp, which the caller sets, or when the token is missing or
 * near expiry. Disposing the store writes a debug message.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Threading;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LorraLia.Loader.Api;
using JetBrains.Annotations;
using Microsoft.IdentityModel.Tokens;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using Standard.Licensing;

namespace LorraLia.Loader.Services;

internal sealed partial class TokenLicenseStore : DisposableReactiveObject, ILicenseSession
{
    private static readonly TimeSpan TokenRefreshThreshold = TimeSpan.FromSeconds(300);
    private static readonly TimeSpan AutoRefreshInterval = TimeSpan.FromSeconds(60);
    private const string LogSuffix = "Session";

    private readonly ReaderWriterLockSlim gate = new(LockRecursionPolicy.SupportsRecursion);
    private readonly IFluentLog logger;
    private UserCredentials? credentials;
    private JwtSecurityToken? token;
    private License? license;
    private DateTime lastAutoRefreshTimestamp;

    [PublicAPI]
    public TokenLicenseStore(IFluentLog log)
    {
        logger = log.WithSuffix(LogSuffix);

        // Registered on Anchors, so the message is logged when the store is disposed.
        Disposable
            .Create(() => Log.Debug(StringResources.GetString(40824)))
            .AddTo(Anchors);
    }

    private IFluentLog Log => logger;

    [PublicAPI]
    public UserCredentials? Credentials
    {
        get => credentials;
        private set => RaiseAndSetIfChanged(ref credentials, value);
    }

    [PublicAPI]
    public JwtSecurityToken? Token
    {
        get => token;
        private set => RaiseAndSetIfChanged(ref token, value);
    }

    [PublicAPI]
    public License? License
    {
        get => license;
        private set => RaiseAndSetIfChanged(ref license, value);
    }

    /// <summary>
    /// A plain field with no change notification. Until it is set it stays DateTime.MinValue, so
    /// the interval check in NeedToRefreshToken returns true on every call.
    /// </summary>
    public DateTime LastAutoRefreshTimestamp
    {
        get => lastAutoRefreshTimestamp;
        set => lastAutoRefreshTimestamp = value;
    }

    [PublicAPI]
    public void ResetToken()
    {
        Token = null;
    }

    [PublicAPI]
    public void ResetCredentials()
    {
        Credentials = null;
    }

    [PublicAPI]
    public void ResetLicense()
    {
        License = null;
    }

    [PublicAPI]
    public void SetToken([NotNull] string jwt)
    {
        // ReadJwtToken only decodes the token, with no signature or lifetime check. A non-empty
        // string that is not a well-formed JWT makes it throw, which leaves Token unchanged.
        var token = ParseJwt(jwt);

        if (token == null)
        {
            Log.Debug(() => StringResources.GetString(40807));
        }
        else
        {
            Log.Debug(() => StringResources.GetString(40708) + token.Header);
        }

        Token = token;
    }

    public bool NeedToRefreshToken(DateTime now)
    {
        // Example: last attempt at 12:00:00 and now 12:00:45 gives 45 s, under 60 s, so the expiry
        // check decides. If ValidTo is 12:04:00, 3:15 is left, which is under 5 minutes, so the
        // result is true.
        var timeSinceLastAttempt = now - LastAutoRefreshTimestamp;
        if (timeSinceLastAttempt >= AutoRefreshInterval)
        {
            Log.Debug(() => StringResources.GetString(40806));
            return true;
        }

        return CheckIfTokenShouldBeRefreshed(Log, Token, now);
    }

    public TimeSpan CalculateTokenTimeToLive(DateTime now)
    {
        // Negative once the token has expired.
        return Token == null ? TimeSpan.Zero : Token.ValidTo - now;
    }

    public void SetLicense(string licenseText)
    {
        License = ParseLicense(licenseText);
    }

    public void SetCredentials(UserCredentials credentials)
    {
        Credentials = credentials;
    }

    /// <summary>
    /// A missing token must be fetched; a token is renewed once less than TokenRefreshThreshold of
    /// it is left.
    /// </summary>
    private static bool CheckIfTokenShouldBeRefreshed(IFluentLog log, JwtSecurityToken? token, DateTime now)
    {
        if (token == null)
        {
            return true;
        }

        // ValidTo is a UTC time, so now should be UTC as well, or the time left shifts by the
        // local offset.
        var timeLeft = token.ValidTo - now;
        log.Debug(() => $"Token is valid until {token.ValidTo}, time left: {timeLeft}");
        return timeLeft < TokenRefreshThreshold;
    }

    private static JwtSecurityToken? ParseJwt([NotNull] string jwt)
    {
        return string.IsNullOrEmpty(jwt) ? null : new JwtSecurityTokenHandler().ReadJwtToken(jwt);
    }

    private static License? ParseLicense([CanBeNull] string xml)
    {
        // License.Load parses the license XML. An empty string gives null, which clears the
        // current license.
        return string.IsNullOrEmpty(xml) ? null : License.Load(xml);
    }
}
