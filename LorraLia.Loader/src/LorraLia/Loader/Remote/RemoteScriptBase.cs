/*
 * Gives remote scripts a settable latest loader response; the setter only stores the value and
 * raises no change notification.
 */
using PoeShared.Scaffolding;
using LoaderResponse = LorraLia.Loader.Api.LoaderResponse;

namespace LorraLia.Loader.Remote
{
	public abstract class RemoteScriptBase : DisposableReactiveObject, IRemoteLoaderClient
	{
		private LoaderResponse latestResponse;

		public LoaderResponse LatestResponse { get => latestResponse; set => latestResponse = value; }
	}
}
