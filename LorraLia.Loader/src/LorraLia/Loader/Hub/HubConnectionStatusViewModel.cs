/*
 * Mirrors a hub connection and the active licence into bindable read-only properties, and exposes
 * commands to log in, log out, load a licence file and open the profile or registration page. The
 * constructor subscribes to the connection's state and address and to the credentials' active
 * licence, turning each stream into a property through ToProperty. Every subscription and command
 * is added to Anchors, so all of them end when the view model is disposed. Login and Logout both
 * change the credentials container and save a changed clone of the config. Username starts from
 * the saved config and is reset from it whenever the login panel closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Net;
using System.Security;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Windows.Input;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Api;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using ReactiveUI;

namespace LorraLia.Loader.Hub
{
    internal sealed partial class HubConnectionStatusViewModel : DisposableReactiveObject
    {
        private static readonly IFluentLog Log = typeof(HubConnectionStatusViewModel).PrepareLogger();
        private readonly ObservableAsPropertyHelper<ConnectionState> connectionState;
        private readonly ObservableAsPropertyHelper<string> hubAddress;
        private readonly IConfigProvider<PlusLoaderConfig> configProvider;
        private readonly IHubCredentials credentialsContainer;
        private readonly IHubConnection hubStatusApi;
        private readonly ObservableAsPropertyHelper<string> licensedUser;
        private readonly ObservableAsPropertyHelper<DateTime?> expiresOn;
        private readonly ObservableAsPropertyHelper<string> licenseFeatures;
        private readonly ObservableAsPropertyHelper<string> licenseVersion;
        private readonly CommandWrapper logoutCommand;
        private readonly CommandWrapper loginCommand;
        private readonly CommandWrapper loadLocalLicenseCommand;
        private readonly CommandWrapper toggleLoginCommand;
        private readonly CommandWrapper registerCommand;
        private readonly CommandWrapper openProfileCommand;
        private string username;
        private SecureString password;
        private bool loginIsOpen;
        private string lastOpenedFile;

        public HubConnectionStatusViewModel(
            IConfigProvider<PlusLoaderConfig> configProvider,
            IHubCredentials credentialsContainer,
            IHubConnection hubStatusApi)
        {
            this.configProvider = configProvider;
            this.credentialsContainer = credentialsContainer;
            this.hubStatusApi = hubStatusApi;
            // Seeding from the saved config pre-fills the login form with the last user who logged
            // in.
            username = configProvider.ActualConfig.Username;

            connectionState = hubStatusApi.WhenAnyValue(x => x.ConnectionState).ToProperty(this, x => x.ConnectionState).AddTo(Anchors);
            hubAddress = hubStatusApi.WhenAnyValue(x => x.HubAddress).ToProperty(this, x => x.HubAddress).AddTo(Anchors);
            // One licence stream feeds the four licence properties below, and each maps a null
            // licence to null.
            var license = credentialsContainer.WhenAnyValue(x => x.ActiveLicense);
            // The null-conditional chain yields null when either the licence or its customer is
            // missing.
            licensedUser = license.Select(x => x?.Customer?.Name).ToProperty(this, x => x.LicensedUser).AddTo(Anchors);
            expiresOn = license.Select(x => x?.Expiration).ToProperty(this, x => x.ExpiresOn).AddTo(Anchors);
            // Only the flags are shown; the other feature values are module keys.
            licenseFeatures = license
                .Select(x => x?.ProductFeatures?.GetAll().Where(y => bool.TryParse(y.Value, out var isEnabled) && isEnabled).Select(y => y.Key))
                .Select(x => x == null ? null : string.Join(", ", x))
                .ToProperty(this, x => x.LicenseFeatures)
                .AddTo(Anchors);
            // Shows the name of the licence type, or null when no licence is active.
            licenseVersion = license.Select(x => x?.Type.ToString()).ToProperty(this, x => x.LicenseVersion).AddTo(Anchors);

            loginCommand = CommandWrapper.Create(Login).AddTo(Anchors);
            logoutCommand = CommandWrapper.Create(Logout).AddTo(Anchors);
            loadLocalLicenseCommand = CommandWrapper.Create(LoadLocalLicense).AddTo(Anchors);
            // The view passes a nullable bool, which HandleLoginIsOpenChanged treats as closed
            // when it is null.
            toggleLoginCommand = CommandWrapper.Create<bool?>(HandleLoginIsOpenChanged).AddTo(Anchors);
            registerCommand = CommandWrapper.Create(Register).AddTo(Anchors);
            openProfileCommand = CommandWrapper.Create(OpenProfile).AddTo(Anchors);
        }

        private static Task OpenUri(string uri)
        {
            // UseShellExecute hands the URI to the shell, which opens it with the default handler.
            // Task.Run keeps the Process.Start call off the calling thread.
            return Task.Run(() => Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }));
        }

        /// <summary>
        /// Forgets the signed-in user and the stored password, so no session is restored on the next
        /// start.
        /// </summary>
        private Task Logout()
        {
            // Clearing the credentials drops the active session right away; the config change
            // below only affects later starts.
            credentialsContainer.Credentials = null;
            // The edits go on a clone of the current config, and Save then stores that clone.
            var newConfig = configProvider.ActualConfig.CloneJson();
            // Only the password is removed. The username stays, so the login form is still
            // pre-filled next time.
            newConfig.Password = null;
            configProvider.Save(newConfig);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads a licence file, checks it and stores it as the local licence; a licence that fails
        /// the checks is not stored.
        /// </summary>
        private Task LoadLocalLicense()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { FileName = LastOpenedFile };
            // ShowDialog returns a nullable bool, so both a cancel (false) and null leave without
            // changing anything.
            if (dialog.ShowDialog() != true)
            {
                return Task.CompletedTask;
            }

            // The chosen path is remembered so the next dialog opens with this file preselected.
            LastOpenedFile = dialog.FileName;
            // If reading the file throws, nothing else changes, although LastOpenedFile has
            // already been updated.
            var licenseText = File.ReadAllText(dialog.FileName);
            credentialsContainer.LoadLicense(licenseText);
            var newConfig = configProvider.ActualConfig.CloneJson();
            // The licence text is kept in the config as a secured string.
            newConfig.LocalLicense = licenseText.ToSecuredString();
            configProvider.Save(newConfig);
            return Task.CompletedTask;
        }

        public ConnectionState ConnectionState => connectionState.Value;
        
        public string HubAddress => hubAddress.Value;

        public string LicensedUser => licensedUser.Value;

        public DateTime? ExpiresOn => expiresOn.Value;
        
        public string LicenseFeatures => licenseFeatures.Value;

        public string LicenseVersion => licenseVersion.Value;

        public ICommand LogoutCommand => logoutCommand;
        
        public ICommand LoginCommand => loginCommand;
        
        public ICommand LoadLocalLicenseCommand => loadLocalLicenseCommand;
        
        public ICommand ToggleLoginCommand => toggleLoginCommand;

        public ICommand RegisterCommand => registerCommand;

        public ICommand OpenProfileCommand => openProfileCommand;

        public string Username
        {
            get => username;
            set => RaiseAndSetIfChanged(ref username, value);
        }
        
        public SecureString Password
        {
            get => password;
            set => RaiseAndSetIfChanged(ref password, value);
        }
        
        public bool LoginIsOpen
        {
            get => loginIsOpen;
            set => RaiseAndSetIfChanged(ref loginIsOpen, value);
        }

        public string LastOpenedFile
        {
            get => lastOpenedFile;
            set => RaiseAndSetIfChanged(ref lastOpenedFile, value);
        }

        private void HandleLoginIsOpenChanged(bool? isOpen)
        {
            // A null value counts as closed.
            LoginIsOpen = isOpen.GetValueOrDefault();
            // On close, a typed but unsaved username is replaced by the saved one. For example,
            // saved "a" and typed "b" goes back to "a". If no username is saved, the typed value
            // stays.
            if (!LoginIsOpen && !string.IsNullOrEmpty(configProvider.ActualConfig.Username))
            {
                Username = configProvider.ActualConfig.Username;
            }
        }

        private async Task OpenProfile()
        {
            // The URI is read from the current config on each call, so a config change takes
            // effect without rebuilding the view model.
            var profileUri = configProvider.ActualConfig.DataSource.ProfileUri;
            Log.Debug(() => $"Started opening profile url {profileUri}");
            await OpenUri(profileUri);
        }

        private async Task Register()
        {
            var registrationUri = configProvider.ActualConfig.DataSource.RegistrationUri;
            Log.Debug(() => $"Opening registration url {registrationUri}");
            await OpenUri(registrationUri);
        }

        private async Task Login()
        {
            // A null or empty password is rejected before any state is touched.
            if (Password == null || Password.Length == 0)
            {
                throw new ArgumentException("Password must be set");
            }

            // Logging out first means a failed activation leaves no stored password and no
            // credentials behind.
            await Logout();

            // The password becomes a plain string only for this call.
            var license = await hubStatusApi.ActivateLicense(Username, Password.ToUnsecuredString());
            if (license == null)
            {
                throw new AuthenticationException($"Failed to activate license, username {Username}");
            }
            
            var newConfig = configProvider.ActualConfig.CloneJson();
            newConfig.Username = Username;
            // Copy gives the config its own SecureString, independent of the bound Password
            // instance.
            newConfig.Password = Password.Copy();
            // A successful hub login replaces any local licence, so the stored licence text is
            // dropped.
            newConfig.LocalLicense = null;
            credentialsContainer.Credentials = new NetworkCredential(Username, Password);
            configProvider.Save(newConfig);
            Log.Debug(() => $"Login finished, new config stored, username {Username}");
            // Closes the login panel and resyncs Username from the config that was just saved.
            HandleLoginIsOpenChanged(false);
        }
    }
}
