/*
 * Shares aura property sets by passing uploads and downloads straight to the loader service. Each
 * upload is tagged with the username from the module info provider.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared;
using LorraLia.Loader.Shared.Api;
using LorraLia.Shared;
using LorraLia.Shared.Sharing.Services;
using Newtonsoft.Json;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Sharing.Services
{
    internal sealed class PropertiesShareProvider : IShareProvider
    {
        private readonly ILoaderService accountService;
        private readonly IModuleInfoProvider authenticationService;
        /// <summary>
        /// Fixed name returned by Name, the same for every instance.
        /// </summary>
        private readonly string name = "LorraLiaNetwork";

        public PropertiesShareProvider(
            ILoaderService accountService,
            IModuleInfoProvider authenticationService)
        {
            this.accountService = accountService;
            this.authenticationService = authenticationService;
        }

        public string Name => name;

        /// <summary>
        /// The username is read at call time, so uploads use whatever the provider reports then.
        /// </summary>
        public Task<Uri> UploadProperties(IAuraProperties[] properties)
        {
            return accountService.UploadProperties(authenticationService.Username, properties);
        }

        /// <summary>
        /// Passes the Uri through unchanged; nothing is checked or caught here.
        /// </summary>
        public Task<IAuraProperties[]> DownloadProperties(Uri uri)
        {
            return accountService.DownloadProperties(uri);
        }
    }
}
