/*
 * Wraps a remote loader client and a sharing client behind private helpers that build request
 * objects, send them and unpack the replies. Blocking loader calls are moved onto the thread pool
 * with Task.Run so callers can await them, while sharing calls are awaited directly. Login sends a
 * hashed password with runtime, OS, machine and hardware details. Uploads serialize aura
 * properties and turn the returned id into a share link on the hub host, and downloads take the
 * last path segment of such a link to fetch and deserialize them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Modularity;
using LorraLia.Loader.Shared.Security;
using LorraLia.Loader.Shared.Services;
using LorraLia.Shared;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.UI;
using Prism;
using Unity;

namespace LorraLia.Loader.Services
{
    internal sealed class LoaderHubService : DisposableReactiveObject , nfommygelx
    {
        private static readonly IFluentLog Log = typeof(LoaderHubService).PrepareLogger();
        /// <summary>
        /// Falls back to a fixed string when the assembly holding hoaqcxreck reports no version.
        /// The value is sent as ClientVersion by the key request, login and download.
        /// </summary>
        private static readonly string LoaderVersion = typeof(LorraLia.Loader.Shared.Api.hoaqcxreck).Assembly.GetName().Version?.ToString() ?? nfommygemh.jaeudjrncl(10132);
        
        private readonly LorraLia.Loader.Shared.Services.hoaqcxrebq connectionMonitor;
        private readonly nfommygelw loaderClient;
        private readonly nfommygely hardwareIdProvider;
        private readonly IConfigSerializer configSerializer;
        private readonly LorraLia.Loader.Shared.Security.hoaqcxrebu passwordHasher;
        private readonly LorraLia.Loader.Shared.Api.hoaqcxreck sharingClient;
        private readonly string hubAddress;
        public string HubAddress => hubAddress;

        /// <summary>
        /// Not cached: each read asks the connection monitor for its current state.
        /// </summary>
        public LorraLia.Loader.Shared.Api.ConnectionState ConnectionState => connectionMonitor.State;
        private void ExecuteRemoteCall()
        {
            loaderClient.wvcwtowtcf();
        }

        private LorraLia.Loader.Api.hoaqcxrebi RequestAssemblyKeys()
        {
            var request = new LorraLia.Loader.Api.hoaqcxrebh()
            {
                ClientVersion = LoaderVersion,
            };
            return loaderClient.wvcwtowtce(request);
        }

        private async Task ExecuteRemoteCallAsync()
        {
            Log.Info(nfommygemh.jaeudjrncl(10156));
            // The loader client call is synchronous, so it runs on the thread pool to keep the
            // caller's thread free.
            await Task.Run(() => ExecuteRemoteCall());
        }

        private async Task<System.Collections.Generic.IDictionary<string, string>> GetAssemblyKeysAsync()
        {
            var result = await Task.Run(() => RequestAssemblyKeys());
            // When AssemblyKeyByName is null the result is null too, and the line below turns that
            // into an empty dictionary, so callers never receive null.
            var assembliesByKey = result.AssemblyKeyByName?.ToDictionary(x => x.Key, x => x.Value);
            return assembliesByKey ?? new System.Collections.Generic.Dictionary<string, string>();
        }

        private async Task<LorraLia.Loader.Security.aexrmliemb> LoginAsync(string user, string password)
        {
            return await Task.Run(() =>
            {
                var request = new LorraLia.Loader.Api.hoaqcxrebe
                {
                    User = user,
                    PasswordHash = passwordHasher.oyykeemyel(password),
                };
                request.EnvironmentInfo = new LorraLia.Loader.Api.hoaqcxrebf()
                {
                    FrameworkVersion = Environment.Version.ToString(),
                    OsVersion = Environment.OSVersion.ToString(),
                    MachineName = Environment.MachineName,
                    HardwareId = hardwareIdProvider.Id,
                    ClientVersion = LoaderVersion
                };
                Log.Debug($"Logging with meta: {request.EnvironmentInfo}");
                return loaderClient.wvcwtowtcg(request);
            });
        }

        private async Task<Uri> UploadAurasAsync(LorraLia.Shared.IAuraProperties[] aurasForUpload, string sessionId)
        {
            Log.Debug($"Preparing upload request with {aurasForUpload.Length} auras for session {HubAddress}");
            var request = new LorraLia.Loader.Shared.Api.hoaqcxrech
            {
                Content = configSerializer.Serialize(aurasForUpload),
                Username = sessionId,
                ClientVersion = LorraLia.Loader.Shared.Api.hoaqcxreck.jfqmbjvpxp
            };
            var result = await sharingClient.oeubonhbah(request);
            Log.Debug("Received responese: " + result.DumpToTextRaw());
            // Without an Id no share link can be built, so the upload ends with an exception
            // naming the hub address.
            if (string.IsNullOrEmpty(result.Id))
            {
                throw new ApplicationException("Could not found assigned id in response. HubAddress: " + HubAddress);
            }
            var baseUri = new Uri(HubAddress);
            return new Uri($"{baseUri.Scheme}://{baseUri.Host}/share/{result.Id}");
        }

        private async Task<LorraLia.Shared.IAuraProperties[]> DownloadAurasAsync(Uri uri)
        {
            var request = new LorraLia.Loader.Shared.Api.hoaqcxrecj()
            {
                SessionId = nfommygemh.jaeudjrncl(9735) + uri.AbsolutePath.Split(nfommygemh.jaeudjrncl(9736).PrepareCharArray()).Last(),
                ClientVersion = LoaderVersion,
            };
            var result = await sharingClient.oeballlaga(request);
            // Deserialization also runs on the thread pool, so the awaiting caller's thread is not
            // blocked by it.
            var auras = await Task.Run(() => configSerializer.Deserialize<LorraLia.Shared.IAuraProperties[]>(result.Content));
            return auras;
        }
    }
}
