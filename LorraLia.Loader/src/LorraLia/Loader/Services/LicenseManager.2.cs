/*
 * Loads license text, checks it against the configured public key and publishes the result through
 * change-notifying properties. LoadLicense passes the text with a null username to
 * LoadAndValidateLicense, which throws if the content is empty or validation fails. TryLoadLicense
 * turns any of these exceptions into a false result. ApplyLicense sets ActiveLicense first and
 * then hands a feature map to the assembly key provider.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DynamicData;
using LorraLia.Loader;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Security;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using Grpc.Core;
using PoeShared.Communications;
using PoeShared.Communications.Payload;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PropertyBinder;
using ReactiveUI;
using Standard.Licensing;

namespace LorraLia.Loader.Services;

internal sealed partial class LicenseManager : DisposableReactiveObject, ILoaderService, ILicenseApi
{
    private readonly ILoaderHost loaderHost;
    private readonly IAssemblyKeyProvider assemblyKeyProvider;
    private readonly IConfigProvider<EyeSecurityConfig> securityConfigProvider;

    private readonly ObservableAsPropertyHelper<string>
        usernameHelper;

    private NetworkCredential credentials;
    private License activeLicense;

    private static readonly IFluentLog Log =
        typeof(LicenseManager).PrepareLogger();

    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    public NetworkCredential Credentials
    {
        get => credentials;
        // RaiseAndSetIfChanged raises a change notification only when the new value differs from
        // the stored one.
        private set => RaiseAndSetIfChanged(ref credentials, value);
    }

    public string Username => usernameHelper.Value;

    public License ActiveLicense
    {
        get => activeLicense;
        private set => RaiseAndSetIfChanged(ref activeLicense, value);
    }

    public License LoadLicense(string licenseKey)
    {
        // The public key is read from ActualConfig on each call, so the next load picks up a
        // changed key.
        return LoadAndValidateLicense(null, licenseKey, securityConfigProvider.ActualConfig.PublicKey);
    }

    private bool TryLoadLicense(string licenseKey,
        [NotNullWhen(true)] out License license)

    {
        Log.Debug(() => string.Concat("sdgkymspeh", licenseKey));
        try
        {
            license = LoadLicense(licenseKey);


            return true;
        }
        catch (Exception e)
        {
            // Every exception is caught here, whether from parsing or validation, so callers see
            // only false and a null license.
            Log.Warn(string.Concat("skldjfksdjf", licenseKey), e);
            license = null;
            return false;
        }
    }

    private void ApplyLicense(License? license,
        IDictionary<string, string>? features)
    {
        SetLicense(license);


        // A null feature map becomes an empty dictionary, so the provider always gets a non-null
        // argument.
        assemblyKeyProvider.etebhadpxg(features ?? new Dictionary<string, string>());
    }

    private void SetLicense(License? license)
    {
        // The old customer name is read before ActiveLicense is replaced below; a missing license
        // or customer logs as "null".
        Log.Debug(string.Concat(
            "slkpaksfkp",
            ActiveLicense?.Customer?.Name ?? "null",
            "license wil change to: ",
            license?.Customer?.Name ?? "null"));

        ActiveLicense = license;
        if (license == null)
            Log.Info("llsfp");
        else
            Log.Info(string.Concat("ssipaksgk", Username));
    }

    private static IDictionary<string, string> GetTextFeatures(License license)
    {
        var features = license.ProductFeatures?.GetAll() ??
                new Dictionary<string, string>();
        // Keeps only values that are non-empty and don't parse as booleans; for example
        // {"A":"true","B":"","C":"pro"} yields {"C":"pro"}.
        return features.Where(feature => { return !string.IsNullOrEmpty(feature.Value) &&
                                              !bool.TryParse(feature.Value, out _); })
            .ToDictionary(feature => feature.Key, feature => feature.Value);
    }

    private static License LoadAndValidateLicense(string? username, string licenseContent,
        string publicKey)
    {
        // The license is returned only after ValidateLicense returns normally; empty or null
        // content throws without any parse attempt.
        if (!string.IsNullOrEmpty(licenseContent))
        {
            var license = License.Load(licenseContent);
            ValidateLicense(username, license, publicKey);
            return license;
        }

        throw new ArgumentNullException("netCredentials", "eggeggg");
    }
}
