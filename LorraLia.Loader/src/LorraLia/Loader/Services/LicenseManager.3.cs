/*
 * Holds the active license and the user's network credentials as reactive properties.
 * RaiseAndSetIfChanged notifies subscribers only when a value actually changes. License text is
 * parsed and then passed, with the configured public key, to rkdgvpeuvi. A license is applied
 * together with its feature map. The nested context classes carry the owner, the config provider
 * and a scheduler into small instance methods that resolve the username, store credentials,
 * resolve a license from credentials and apply the result. DelegateCache holds credential helpers
 * that log credentials, build them from config and pair them with that config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Reactive;
using System.Reactive.Concurrency;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Security;
using PoeShared;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using PoeShared.Logging;
using ReactiveUI;

namespace LorraLia.Loader.Services
{
    internal sealed partial class LicenseManager : DisposableReactiveObject, ILicenseManager, ILicenseApi
    {
        private static readonly IFluentLog Log = typeof(LicenseManager).PrepareLogger();

        private readonly ILoaderHubService loaderHubService;

        private readonly LicenseClient licenseClient;

        private readonly IConfigProvider<EyeSecurityConfig> securityConfigProvider;

        private readonly ObservableAsPropertyHelper<string> username;

        private License activeLicense;

        private NetworkCredential credentials;

        public NetworkCredential Credentials
        {
            get => credentials;
            set
            {
                RaiseAndSetIfChanged(ref credentials, value);
            }
        }

        public License LoadLicense(string licenseText)
        {
            // Parses with a null context and whatever public key the security config holds at call
            // time. Null or empty text throws ArgumentNullException inside ParseLicense.
            return ParseLicense(null, licenseText, securityConfigProvider.ActualConfig.PublicKey);
        }

        public string Username => username.Value;

        public License ActiveLicense
        {
            get => activeLicense;
            private set
            {
                RaiseAndSetIfChanged(ref activeLicense, value);
            }
        }

        private void ApplyLicense(PlusLoaderConfig config, License license, IDictionary<string, string> features)
        {
            // The active license is set first and only then are the features passed to
            // licenseClient. A null feature map becomes an empty dictionary, so vlxuyjcgfw is
            // never given null.
            UpdateActiveLicense(license);
            licenseClient.vlxuyjcgfw(features ?? new Dictionary<string, string>());
        }

        private void UpdateActiveLicense(License license)
        {
            IFluentLog log = Log;
            string prefix = "[RawLicense] Updating license, current: ";
            // The debug message tells "no license" ("<No License>") apart from a license whose
            // customer has no name ("<NONE>").
            string currentName = activeLicense != null ? activeLicense?.Customer?.Name ?? "<NONE>" : "<No License>";
            string separator = ", new: ";
            string newName = license != null ? license?.Customer?.Name ?? "<NONE>" : "<No License>";
            var message = prefix + currentName + separator + newName;
            log.Debug(message);
            ActiveLicense = license;

            if (license == null)
            {
                Log.Info("[RawLicense] No active license, apply Public Key");
            }
            else
            {
                Log.Info($"[RawLicense] Key updated, username: {Username}");
            }
        }

        private static IDictionary<string, string> GetEnabledFeatures(License license)
        {
            // Keeps only the entries whose value parses as a boolean: {A:"true", B:"yes", C:""}
            // yields {A:"true"}. A null ProductFeatures gives an empty dictionary. The license
            // itself must be non-null.
            return (license.ProductFeatures?.ymmdkefqcu() ?? new Dictionary<string, string>()).Where(x => !string.IsNullOrEmpty(x.Value) && bool.TryParse(x.Value, out _)).ToDictionary(static x => x.Key, static x => x.Value);
        }

        private static License ParseLicense(string context, string licenseText, string publicKey)
        {
            // Null or empty text throws before any parsing happens. Otherwise the parsed license
            // goes with context and publicKey to rkdgvpeuvi and is returned after that call
            // completes.
            var license = !string.IsNullOrEmpty(licenseText) ? License.pojpaecbjb(licenseText) : throw new ArgumentNullException(nameof(licenseText), "License text is not specified");
            rkdgvpeuvi(context, license, publicKey);
            return license;
        }

        private sealed class LicenseUpdateContext
        {
            public LicenseManager Owner;

            public IConfigProvider<PlusLoaderConfig> ConfigProvider;

            public IScheduler Scheduler;

            public LicenseUpdateContext()
            {
            }

            internal string ResolveUsername(Unit unit)
            {
                // Uses the active license's customer name and falls back to the configured
                // Username when there is no license or the name is null. The Unit argument is
                // ignored.
                return (Owner.activeLicense == null ? null : Owner.activeLicense?.Customer?.Name) ?? ConfigProvider.ActualConfig.Username;
            }

            internal void SetCredentials(NetworkCredential credentials)
            {
                Owner.Credentials = credentials;
            }

            internal void ApplyLicenseTuple((License, IDictionary<string, string>) licenseAndFeatures)
            {
                // Item1 is the license and Item2 its feature map. The config is read at the moment
                // of the call, not when this context was built.
                Owner.ApplyLicense(ConfigProvider.ActualConfig, licenseAndFeatures.Item1, licenseAndFeatures.Item2);
            }
        }

        private sealed class LicenseResolutionContext
        {
            public CredentialPair<NetworkCredential, PlusLoaderConfig> Pair;

            public LicenseUpdateContext Context;

            public LicenseResolutionContext()
            {
            }

            internal (License license, IDictionary<string, string> features) ResolveLicense()
            {
                // Only the credentials half of Pair is passed to the owner; the config half is not
                // used here.
                return Context.Owner.rkdgvpeuve(Pair.credentials);
            }
        }

        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new();

            public static Action<NetworkCredential> LogCredentialsAction;

            public static Func<PlusLoaderConfig, NetworkCredential> CreateCredentialsFunc;

            public static Func<NetworkCredential, PlusLoaderConfig, CredentialPair<NetworkCredential, PlusLoaderConfig>> CreatePairFunc;

            internal void LogCredentials(NetworkCredential credentials)
            {
                IFluentLog log = Log;
                // The password itself never reaches the log, only whether it is empty or set.
                string message = credentials != null
                    ? string.Concat("[Credentials] Updated, username: ", credentials.UserName, ", password: ", string.IsNullOrEmpty(credentials.Password) ? "<empty>" : "<set>", string.Empty)
                    : "[Credentials] Not set";
                log.Debug(message);
            }

            internal NetworkCredential CreateCredentials(PlusLoaderConfig config)
            {
                // Turns the config's stored password into a plain string, because
                // NetworkCredential is built here from strings.
                return new NetworkCredential(config.Username, config.Password.ToUnsecuredString());
            }

            internal CredentialPair<NetworkCredential, PlusLoaderConfig> CreatePair(NetworkCredential credentials, PlusLoaderConfig config)
            {
                return new CredentialPair<NetworkCredential, PlusLoaderConfig>(credentials, config);
            }
        }
    }
}
