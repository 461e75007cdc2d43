/*
 * Declares the hub service contract: address and connection state, credential login returning an
 * authentication response, uploading a user's property array, which yields a URI, and downloading
 * properties by URI.
 */
using System;
using System.Threading.Tasks;
using Grpc.Core;
using PoeShared.Scaffolding;
using LorraLia.Loader.Shared.Api;
using LorraLia.Shared;

namespace LorraLia.Loader.Hub
{
    internal interface IEyeHubService : IDisposableReactiveObject
    {
        string HubAddress { get; }
        
        ChannelState ConnectionState { get; }
        
        Task<AuthenticationResponse> PerformLogin(string username, string password);
        
        Task<Uri> UploadProperties(string username, IAuraProperties[] data);
        
        Task<IAuraProperties[]> DownloadProperties(Uri uri);
    }
}
