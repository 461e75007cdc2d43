/*
 * A versioned settings record holding the chosen hub, its connection details, the username, the
 * locale and two secrets. A new instance takes the first of WellKnownHubs as DataSource and copies
 * that entry's description and URI into HubConnection.
 */
namespace LorraLia.Loader.Prism;

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Security;
using Newtonsoft.Json;
using PoeShared.Converters;
using PoeShared.Modularity;

public sealed record PlusLoaderConfig : IPoeEyeConfigVersioned
{
private ModuleDescriptor dataSource;
public ModuleDescriptor DataSource
{
    get => dataSource;
    set => dataSource = value;
}
/// <summary>
/// The hub that EyeHubService and EyeHubClient talk to; it starts as the first well-known hub,
/// with no gRPC port until one is set.
/// </summary>
public HubConnectionInfo HubConnection { get; set; }
private string username;
public string Username
{
    get => username;
    set => username = value;
}
private CultureInfo locale;
public CultureInfo Locale
{
    get => locale;
    set => locale = value;
}
private SecureString password;
/// <summary>
/// The password and the local licence are SecureString values, so both go through SafeDataConverter
/// when serialized to JSON.
/// </summary>
[JsonConverter(typeof(SafeDataConverter))]
public SecureString Password
{
    get => password;
    set => password = value;
}
private SecureString localLicense;
[JsonConverter(typeof(SafeDataConverter))]
public SecureString LocalLicense
{
    get => localLicense;
    set => localLicense = value;
}
/// <summary>
/// A new instance reports version 7; deserialization replaces this with the stored value when one
/// is present.
/// </summary>
private int _version = 7;

public int Version
{
    get => _version;
    set => _version = value;
}

        /// <summary>
        /// JsonIgnore keeps this list out of saved settings. As a field initializer it is filled
        /// before the constructor body reads it.
        /// </summary>
        [JsonIgnore]
        public readonly ModuleDescriptor[] WellKnownHubs = new ModuleDescriptor[] {
            new ModuleDescriptor {
                Uri = "https://app.licensing-hub.example/hub", 
                Description = "LorraLia+ main licensing server", 
                RegistrationUri = "https://portal.licensing-hub.example/Identity/Account/Register",
                ProfileUri = "https://portal.licensing-hub.example/Identity/Account/Manage"
            }
        };
    public PlusLoaderConfig()
    {
        DataSource = WellKnownHubs.First();
        // Only Description and Uri are copied, not RegistrationUri or ProfileUri, and
        // HubConnection is a new object, so later changes to DataSource leave it as it is.
        HubConnection = new HubConnectionInfo { Description = DataSource.Description, Uri = DataSource.Uri };
    }
}
