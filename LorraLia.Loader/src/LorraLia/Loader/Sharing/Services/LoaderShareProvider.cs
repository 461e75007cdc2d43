/*
 * Adapts a PropertyTransferService to the IShareProvider interface. Uploads are tagged with the
 * stored username, and download URIs are passed straight through. Both methods return the
 * service's task without awaiting it.
 */
using System;
using System.Threading.Tasks;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Api;
using LorraLia.Shared;
using LorraLia.Shared.Sharing.Services;

namespace LorraLia.Loader.Sharing.Services
{
    internal sealed class LoaderShareProvider : IShareProvider
    {
        private readonly PropertyTransferService propertyTransferService;
        private readonly ApiCredentials credentials;
        /// <summary>
        /// Looked up once per instance at construction, so Name returns the same string on every
        /// call.
        /// </summary>
        private readonly string name = ResourceStrings.LookupText(32461);

        public LoaderShareProvider(PropertyTransferService propertyTransferService, ApiCredentials credentials)
        {
            this.propertyTransferService = propertyTransferService;
            this.credentials = credentials;
        }

        public string Name => name;

        public Task<Uri> UploadProperties(IAuraProperties[] properties)
        {
            // The username comes from the credentials supplied at construction. The returned Uri
            // is whatever the service's task produces.
            return propertyTransferService.xvubswwyrc(credentials.Username, properties);
        }

        public Task<IAuraProperties[]> DownloadProperties(Uri uri)
        {
            return propertyTransferService.xvubswwyrd(uri);
        }
    }
}
