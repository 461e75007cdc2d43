/*
 * Base for remote scripts that exposes the Unity container, the token manager and the latest
 * account response to derived scripts, all read-only.
 */
using LorraLia.Loader.Api;
using LorraLia.Loader.Services;
using PoeShared.Scaffolding;
using Unity;

namespace LorraLia.Loader.Remote;

public abstract class RemoteScriptBase : DisposableReactiveObject, IRemoteScript
{
    private IUnityContainer container;
    private AuthTokenManager tokenManager;
    private AccountInfo response;
    
    public IUnityContainer Container => this.container;
    public AuthTokenManager SecurityTokenProvider => this.tokenManager;
    public AccountInfo Response => this.response;
}
