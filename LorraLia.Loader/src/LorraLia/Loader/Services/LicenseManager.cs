/*
 * Parses license text into a License object, holds the active license and the user's credentials
 * as properties that raise change notifications, and hands feature maps to the license validator.
 * Text goes through License.Load and then, with the configured public key, through tsqtrryuzb
 * before it is returned. TryLoadLicense turns any exception from that path into a false result
 * with a null license. ApplyLicense records the new license, logging the old and new customer
 * names, before it forwards features.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Security;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using ReactiveUI;
using Standard.Licensing;
using Standard.Licensing.Validation;

namespace LorraLia.Loader.Services;

internal sealed partial class LicenseManager : DisposableReactiveObject, ILoaderConnection, ILoaderApi
{
    private static readonly IFluentLog Log = typeof(LicenseManager).PrepareLogger();

    private readonly IHubConnectionService hubConnection;
    private readonly ILicenseValidator licenseValidator;
    private readonly IConfigProvider<EyeSecurityConfig> securityConfigProvider;

    private readonly ObservableAsPropertyHelper<string> usernameSupplier;

    private NetworkCredential credentials;
    private static readonly TimeSpan RetryTimeout = TimeSpan.FromSeconds(30);
    private License activeLicense;

    public NetworkCredential Credentials
    {
        get => credentials;
        // The notification fires only when the value actually changes, so assigning the same
        // credentials again raises nothing.
        private set => RaiseAndSetIfChanged(ref credentials, value);
    }

    public License inwyetpaxt(string licenseText)
    {
        // The public key is read from the current config on each call, so a config change applies
        // to the next load.
        return LoadLicense(null, licenseText, securityConfigProvider.ActualConfig.PublicKey);
    }

    public string Username => usernameSupplier.Value;

    public License ActiveLicense
    {
        get => activeLicense;
        private set => RaiseAndSetIfChanged(ref activeLicense, value);
    }

    private bool TryLoadLicense(string licenseText, out License license)
    {
        var result = false;
        try
        {
            Log.Debug(() => $"Loading license data by key {licenseText}");
            license = inwyetpaxt(licenseText);
            result = true;
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to load license by key {licenseText}", e);
            license = null;
        }

        return result;
    }

    private void ApplyLicense(License license, IDictionary<string, string> features)
    {
        // The active license is set before the validator receives the features.
        SetLicense(license);

        // A null map is replaced by an empty one, so the validator always receives a dictionary.
        licenseValidator.yggfigumon(features ?? new Dictionary<string, string>());
    }

    private void SetLicense(License license)
    {
        Log.Debug("[LICENSING] New License: " + (ActiveLicense == null ? ResourceStrings.Lookup(14015) : ActiveLicense.Customer?.Name ?? "<EMPTY>") + " -> " + (license == null ? ResourceStrings.Lookup(14015) : license.Customer?.Name ?? "<EMPTY>"));
        ActiveLicense = license;
        if (license == null)
        {
            Log.Info("Server license reset");
        }
        else
        {
            Log.Info($"New license provided for user {Username}");
        }
    }

    private static IDictionary<string, string> GetCustomFeatures(License license)
    {
        // Boolean flags and empty values are dropped: {"Tier":"Gold","Beta":"true","Note":""}
        // yields {"Tier":"Gold"}.
        return (license.ProductFeatures?.GetAll() ?? new Dictionary<string, string>())
            .Where(x => !string.IsNullOrEmpty(x.Value) && !bool.TryParse(x.Value, out _))
            .ToDictionary(x => x.Key, x => x.Value);
    }

    private static License LoadLicense(string username, string licenseText, string publicKey)
    {
        // Null or empty text throws before License.Load is reached.
        var license = !string.IsNullOrEmpty(licenseText) ? License.Load(licenseText) : throw new ArgumentNullException(nameof(licenseText), ResourceStrings.Lookup(13898));
        tsqtrryuzb(username, license, publicKey);
        return license;
    }
}
