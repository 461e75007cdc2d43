/*
 * Keeps the active licence and a cache of assembly encryption keys by assembly name, both fed from
 * configuration and the hub. Any change to the stored user name, password or local licence reruns
 * Authenticate: a local licence is loaded and validated against the configured public key,
 * otherwise the credentials go to the hub service, whose licence is validated the same way and
 * whose module keys are merged. HandleLicense publishes ActiveLicense, which drives Username, and
 * adds keys taken from licence product features. Keys are only added for names not yet cached, so
 * this class never replaces or removes a cached key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security;
using System.Threading.Tasks;
using DynamicData;
using log4net;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using ReactiveUI;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using LorraLia.Loader.Shared.Scaffolding;
using Standard.Licensing;
using Standard.Licensing.Validation;
using Unity;

namespace LorraLia.Loader.Hub
{
    internal sealed class LicensingService : DisposableReactiveObject, ILicensingService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LicensingService));

        private readonly IEyeHubService eyeHubService;
        private readonly IConfigProvider<EyeSecurityConfig> securityConfigProvider;
        /// <summary>
        /// Filled only through HandleModulesUpdate, which adds names not already present; a later
        /// change of the licence to null leaves earlier keys in place.
        /// </summary>
        private readonly SourceCache<AssemblyEncryptionInfo, string> assemblyKeyByName = new SourceCache<AssemblyEncryptionInfo, string>(x => x.AssemblyName);
        private readonly ObservableAsPropertyHelper<string> usernameSource;

        /// <summary>
        /// Backing field of ActiveLicense; setting it through RaiseAndSetIfChanged raises the
        /// change that recomputes Username.
        /// </summary>
        private License activeLicense;

        public LicensingService(
            IEyeHubService eyeHubService,
            IConfigProvider<EyeSecurityConfig> securityConfigProvider,
            IConfigProvider<PlusLoaderConfig> configProvider)
        {
            this.eyeHubService = eyeHubService;
            this.securityConfigProvider = securityConfigProvider;

            // The licence holder's name wins; without a licence the configured user name is shown.
            usernameSource = this.WhenAnyValue(x => x.ActiveLicense)
                .CombineLatest(configProvider.ListenTo(x => x.Username), (license, username) => license?.Customer?.Name ?? username)
                .ToProperty(this, x => x.Username)
                .AddTo(Anchors);

            // Each change of the stored credentials or local licence signs in again; a newer change
            // drops the sign-in still running.
            Observable.CombineLatest(
                    configProvider.ListenTo(x => x.Username),
                    configProvider.ListenTo(x => x.Password),
                    configProvider.ListenTo(x => x.LocalLicense),
                    (_, _, _) => configProvider.ActualConfig)
                .Select(config => Observable.FromAsync(() => Authenticate(config)))
                .Switch()
                .Subscribe()
                .AddTo(Anchors);
        }

        /// <summary>
        /// A stored local licence is used as it is; otherwise the stored credentials sign in to the
        /// hub. Any failure leaves no licence in effect.
        /// </summary>
        private async Task Authenticate(PlusLoaderConfig config)
        {
            if (config.LocalLicense != null)
            {
                // A stored local licence takes precedence over credentials: if it fails to load or
                // validate, the licence is cleared and no hub sign-in is tried.
                HandleLicense(TryToLoadLicense(config.LocalLicense.ToUnsecuredString(), out var localLicense) ? localLicense : null);
                return;
            }

            // An empty user name or a missing password clears the licence without contacting the
            // hub.
            if (string.IsNullOrEmpty(config.Username) || config.Password == null)
            {
                HandleLicense(null);
                return;
            }

            try
            {
                var (license, keys) = await PerformLogin(config);
                HandleResponse(config, license, keys);
            }
            catch (Exception)
            {
                // Failures from the hub call, licence validation or key merging all end here: the
                // licence is cleared, while keys cached earlier stay.
                HandleLicense(null);
            }
        }

        public IObservableCache<AssemblyEncryptionInfo, string> AssemblyKeyByName => assemblyKeyByName;

        public License LoadLicense(string licenseText)
        {
            // Passes a null user name to the user-name check and validates against the public key
            // from the security config.
            return LoadLicense(default, licenseText, securityConfigProvider.ActualConfig.PublicKey);
        }
        
        /// <summary>
        /// Turns any load or validation exception into a false result with a null licence, after
        /// logging a warning.
        /// </summary>
        private bool TryToLoadLicense(string licenseText, out License result)
        {
            try
            {
                Log.Debug("Trying to load license");
                result = LoadLicense(licenseText);
                return true;
            }
            catch(Exception ex)
            {
                Log.Warn("Failed to load license", ex);
                result = default;
                return false;
            }
        }

        public string Username => usernameSource.Value;
        public License ActiveLicense
        {
            get => activeLicense;
            private set => RaiseAndSetIfChanged(ref activeLicense, value);
        }

        private async Task<(License license, IDictionary<string, string> assemblyKeyByName)> PerformLogin(PlusLoaderConfig config)
        {
            try
            {
                Log.Debug($"Reconnecting to {config.HubConnection} as {config.Username}");
                var response = await eyeHubService.PerformLogin(config.Username, config.Password.ToUnsecuredString());
                Log.Debug($"Authentication response received, modules: {response.AssemblyKeyByName?.Keys.DumpToTextRaw()}");
                // The hub's licence text goes through the same expiry, user-name and signature
                // checks, here with the signed-in user name; a rejected licence throws, is logged
                // below and rethrown to Authenticate.
                var license = LoadLicense(config.Username, response.License, securityConfigProvider.ActualConfig.PublicKey);
                return (license, response.AssemblyKeyByName);
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to reconnect to {config.HubConnection} as {config.Username}", ex);
                throw;
            }
        }
        
        private void HandleResponse(PlusLoaderConfig config, License license, IDictionary<string, string> assemblyKeyByName)
        {
            // The licence is handled first, so for a module named both in the licence features and
            // in the hub response, the licence's key is cached: features A=k1 and hub A=k2 leave
            // A=k1.
            HandleLicense(license);
                            
            // A null or empty module map adds nothing.
            if (assemblyKeyByName?.Any() == true)
            {
                Log.Debug($"User {config.Username} is authenticated to user following modules: {assemblyKeyByName.Keys.DumpToTextRaw()}");
                HandleModulesUpdate(assemblyKeyByName);
            }
            else
            {
                Log.Debug($"Authentication response does not contain any modules");
            }
        }
        
        private void HandleLicense(License license)
        {
            // Reads the field before assignment, so the message shows the old and the new customer
            // names.
            Log.Debug($"Handling license change, {(activeLicense != null ? activeLicense.Customer?.Name ?? "Anonymous License" : "null")} => {(license != null ? license.Customer?.Name ?? "Anonymous License" : "null")}");
            ActiveLicense = license;
            
            // A null licence still replaces the previous one, so sign-out or a failure clears
            // ActiveLicense.
            if (license == null)
            {
                Log.Info("User is not authenticated");
                return;
            }
            
            Log.Info($"Authenticated as {Username}");

            var additionalModules = ExtractModuleKeys(license);
            if (additionalModules.Any())
            {
                Log.Debug($"License authenticates following modules: {additionalModules.Keys.DumpToTextRaw()}");
                HandleModulesUpdate(additionalModules);
            }
            else
            {
                Log.Debug("License does not contain authenticated modules");
            }
        }

        private void HandleModulesUpdate(IDictionary<string, string> additionalModules)
        {
            // Only names not yet cached are kept; with A cached and the map holding A and B, only
            // B is added and A's existing key is untouched.
            var keys = additionalModules
                .Where(x => !assemblyKeyByName.Lookup(x.Key).HasValue)
                .Select(x => new AssemblyEncryptionInfo
                {
                    EncryptionKey = x.Value,
                    AssemblyName = x.Key,
                })
                .ToArray();
            Log.Debug($"Adding keys for modules: {keys.Select(x => x.AssemblyName).DumpToTextRaw()} (all available modules: {additionalModules.Keys.DumpToTextRaw()}), current modules: {assemblyKeyByName.Keys.DumpToTextRaw()}");
            keys.ForEach(x => assemblyKeyByName.AddOrUpdate(x));
        }

        private static IDictionary<string, string> ExtractModuleKeys(License license)
        {
            // Product features double as module keys: a missing feature set counts as empty, and
            // features with empty values or values that parse as a boolean, such as true, are
            // treated as flags and skipped.
            var productFeatures = license.ProductFeatures?.GetAll() ?? new Dictionary<string, string>();
            var moduleKeys = productFeatures
                .Where(x => !string.IsNullOrEmpty(x.Value) && !bool.TryParse(x.Value, out _))
                .ToDictionary(x => x.Key, x => x.Value);
            return moduleKeys;
        }
        
        private static License LoadLicense(string username, string licenseText, string publicKey)
        {
            // Empty or null text raises ArgumentNullException before any parsing; callers treat it
            // like any other load failure.
            var license = string.IsNullOrEmpty(licenseText) ?
                throw new ArgumentNullException(nameof(licenseText), $"License text must be set")
                : License.Load(licenseText);
           
            Log.Debug($"Validating license using public key {publicKey}");
            // Chains expiry, user-name and signature checks; the resulting failures are
            // materialised once so they can be counted and logged.
            var failures = license
                .Validate()
                .ExpirationDate()
                .And()
                .LicenseUsername(license, username)
                .And()
                .Signature(publicKey)
                .AssertValidLicense()
                .ToArray();
            // Any failure at all rejects the licence with a FormatException carrying the failure
            // list.
            var isValid = failures.Length == 0;
            Log.Debug($"Checked license information for user {username} (license customer {license.Customer.DumpToTextRaw()}, isValid: {isValid}\nValidations: {failures.DumpToTextRaw()}");
            if (isValid)
            {
                return license;
            }
            
            Log.Warn($"Failed to validate license for user {username}, validation failures: {failures.DumpToTextRaw()}");
            throw new FormatException($"License is not valid: {failures.DumpToTextRaw()}");
        }
    }
}
