/*
 * Shares aura properties by passing uploads and downloads straight to the injected loader service,
 * tagging each upload with the credential store's current username.
 */
using System;
using System.Threading.Tasks;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Api;

namespace LorraLia.Loader.Sharing.Services
{
    internal sealed class PropertiesShareProvider : LorraLia.Shared.Sharing.Services.IShareProvider
    {
        private readonly ILoaderService loaderProvider;
        private readonly CredentialStore credentialStore;
        /// <summary>
        /// Fixed at construction, so Name always reports "Loader".
        /// </summary>
        private readonly string name = "Loader";

        public PropertiesShareProvider(ILoaderService loaderProvider, CredentialStore credentialStore)
        {
            this.loaderProvider = loaderProvider;
            this.credentialStore = credentialStore;
        }

        public string Name => name;

        public Task<Uri> UploadProperties(LorraLia.Shared.IAuraProperties[] auraProperties)
        {
            // Username is read on every call, so a change to the stored credentials affects the
            // next upload.
            return loaderProvider.UploadProperties(credentialStore.Username, auraProperties);
        }

        public Task<LorraLia.Shared.IAuraProperties[]> DownloadProperties(Uri downloadUri)
        {
            return loaderProvider.DownloadProperties(downloadUri);
        }
    }
}
