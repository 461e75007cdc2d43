/*
 * Signs in to a hub, receives a licence and assembly keys, validates the licence and publishes it
 * as ActiveLicense together with a display name. Assigning Credentials drives the flow: the
 * subscription in the constructor runs LoginAsync for the new value and passes the result through
 * ApplyLicense, which sets the licence and hands the keys to the key store. Without credentials
 * the hub is only connected and asked for keys, so the licence becomes null. Validation is a
 * shared static step that checks expiry, holder and signature against the configured public key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading.Tasks;
using LorraLia.Loader.Security;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using ReactiveUI;
using Standard.Licensing;
using Standard.Licensing.Validation;
using LorraLia.Loader.Shared.Scaffolding;

namespace LorraLia.Loader.Services;

internal sealed partial class LicenseService : DisposableReactiveObject, IHubCredentials, ILoaderApi
{
	private static readonly PoeShared.Logging.IFluentLog Log = typeof(LicenseService).PrepareLogger();

	/// <summary>
	/// Pause between sign-in attempts, passed to RetryWithDelay in the constructor.
	/// </summary>
	private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

	private readonly IHubConnection hubConnection;

	private readonly IAssemblyKeyStore assemblyKeyStore;

	private readonly IConfigProvider<EyeSecurityConfig> configProvider;

	/// <summary>
	/// Backs Username, recomputed whenever ActiveLicense or Credentials changes.
	/// </summary>
	private readonly ObservableAsPropertyHelper<string> usernameHelper;

	private NetworkCredential credentials;

	private License activeLicense;

	public LicenseService(
		IHubConnection hubConnection,
		IAssemblyKeyStore assemblyKeyStore,
		IConfigProvider<EyeSecurityConfig> configProvider,
		IConfigProvider<LorraLia.Loader.Prism.PlusLoaderConfig> plusConfigProvider)
	{
		this.hubConnection = hubConnection;
		this.assemblyKeyStore = assemblyKeyStore;
		this.configProvider = configProvider;

		// The licence holder's name wins; without a licence the signed-in name is shown.
		usernameHelper = this.WhenAnyValue(x => x.ActiveLicense, x => x.Credentials, (license, user) => license?.Customer?.Name ?? user?.UserName)
			.ToProperty(this, x => x.Username)
			.AddTo(Anchors);

		// Each change of credentials signs in again; a failed sign-in is retried after RetryDelay and
		// leaves the licence as it was.
		this.WhenAnyValue(x => x.Credentials)
			.Select(x => Observable.FromAsync(() => LoginAsync(x)).RetryWithDelay(RetryDelay))
			.Switch()
			.Subscribe(x => ApplyLicense(x.Item1, x.Item2))
			.AddTo(Anchors);

		// Saved credentials are used only when the username is non-empty and a password exists.
		// WhenAnyValue has already emitted the initial null, so a connect-only attempt starts
		// first; setting Credentials here makes Switch drop that attempt's result in favour of the
		// new sign-in.
		var config = plusConfigProvider.ActualConfig;
		if (!string.IsNullOrEmpty(config.Username) && config.Password != null)
		{
			Credentials = new NetworkCredential(config.Username, config.Password.ToUnsecuredString());
		}
	}

	public NetworkCredential Credentials
	{
		get => credentials;
		// Notifies only when the value changes, so assigning the same credential object again
		// starts no new sign-in.
		set => RaiseAndSetIfChanged(ref credentials, value);
	}

	/// <summary>
	/// Parses and validates a key with no username. It throws ArgumentNullException for an empty
	/// key and FormatException when validation fails.
	/// </summary>
	public License LoadLicense(string licenseKey)
	{
		return LoadAndValidateLicense(null, licenseKey, configProvider.ActualConfig.PublicKey);
	}

	public string Username => usernameHelper.Value;

	public License ActiveLicense
	{
		get => activeLicense;
		private set => RaiseAndSetIfChanged(ref activeLicense, value);
	}

	/// <summary>
	/// Turns any exception from LoadLicense into false with a null licence, after logging a
	/// warning.
	/// </summary>
	private bool TryLoadLicense(string licenseKey, out License? license)
	{
		try
		{
			Log.Debug(() => StringResources.GetString(40095));
			license = LoadLicense(licenseKey);
			return true;
		}
		catch (Exception ex)
		{
			Log.Warn(StringResources.GetString(39636), ex);
			license = null;
			return false;
		}
	}

	/// <summary>
	/// With credentials, the hub activates a licence that must pass ValidateLicense for that
	/// username; a null licence from the hub is returned as null instead of failing. Any exception,
	/// a refused licence included, is logged and rethrown, so the attempt fails and the licence and
	/// keys are not applied.
	/// </summary>
	private async Task<(License, IDictionary<string, string>)> LoginAsync(NetworkCredential credentials)
	{
		try
		{
			License? license = null;
			if (credentials != null)
			{
				Log.Debug(() => StringResources.GetString(40126) + credentials.UserName);
				license = await hubConnection.ActivateLicense(credentials.UserName, credentials.Password);
				if (license == null)
				{
					Log.Debug(StringResources.GetString(40212));
				}
				else
				{
					ValidateLicense(credentials?.UserName, license, configProvider.ActualConfig.PublicKey);
				}
			}
			else
			{
				Log.Debug(StringResources.GetString(40254));
				hubConnection.ConnectAsync().Wait();
			}

			Log.Debug(StringResources.GetString(40394));
			// Keys are fetched in both branches, so a visitor without credentials still gets them.
			var assemblyKeys = await hubConnection.GetAssemblyKeys();
			return (license, assemblyKeys);
		}
		catch (Exception ex)
		{
			Log.Error(StringResources.GetString(40437), ex);
			throw;
		}
	}

	private void ApplyLicense(License license, IDictionary<string, string> assemblyKeys)
	{
		SetLicense(license);
		// A null key set becomes an empty dictionary, so the store always receives one.
		IDictionary<string, string> keys = assemblyKeys ?? new Dictionary<string, string>();
		assemblyKeyStore.LoadAssemblyKeys(keys);
	}

	private void SetLicense(License? license)
	{
		// A licence without a customer name and a missing licence each log their own placeholder
		// text.
		var previousName = ActiveLicense != null
			? ActiveLicense.Customer?.Name ?? StringResources.GetString(39581)
			: StringResources.GetString(39567);
		var nextName = license != null
			? license.Customer?.Name ?? StringResources.GetString(39581)
			: StringResources.GetString(39567);
		Log.Debug(StringResources.GetString(39667) + previousName + StringResources.GetString(39556) + nextName);
		ActiveLicense = license;
		if (license != null)
		{
			Log.Info(StringResources.GetString(39587) + Username);
		}
		else
		{
			Log.Info(StringResources.GetString(39609));
		}
	}

	/// <summary>
	/// Keeps only features whose value is non-empty and does not parse as a boolean. For example,
	/// {a:"true", b:"", c:"5"} gives {c:"5"}. No features gives an empty dictionary.
	/// </summary>
	private static IDictionary<string, string> ExtractFeatureValues(License license)
	{
		IDictionary<string, string> features = ((license.ProductFeatures != null) ? license.ProductFeatures.GetAll() : null);
		return ((features != null && features.Any()) ? from kvp in features
			where !string.IsNullOrEmpty(kvp.Value) && !bool.TryParse(kvp.Value, out var _)
			select kvp : null)?.ToDictionary((KeyValuePair<string, string> kvp) => kvp.Key, (KeyValuePair<string, string> kvp) => kvp.Value) ?? new Dictionary<string, string>();
	}

	/// <summary>
	/// Checks expiry, licence holder and signature; a licence that fails any of them is refused
	/// with FormatException.
	/// </summary>
	private static void ValidateLicense(string? username, License license, string publicKey)
	{
		// AssertValidLicense yields one entry per failed check, so an empty array means the
		// licence passed.
		var failures = license.Validate()
			.ExpirationDate()
			.And()
			.LicenseUsername(license, username)
			.And()
			.Signature(publicKey)
			.AssertValidLicense()
			.ToArray();
		if (failures.Any())
		{
			throw new FormatException($"License is not valid: {failures.DumpToTextRaw()}");
		}
	}

	private static License LoadAndValidateLicense(string? username, string? licenseKey, string publicKey)
	{
		// Empty keys are rejected before License.Load sees them.
		if (string.IsNullOrEmpty(licenseKey))
		{
			throw new ArgumentNullException(StringResources.GetString(39918), StringResources.GetString(39834));
		}
		License license = License.Load(licenseKey);
		ValidateLicense(username, license, publicKey);
		return license;
	}
}
