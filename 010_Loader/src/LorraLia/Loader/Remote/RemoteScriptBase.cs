using PoeShared.Scaffolding;
using LoaderResponse = LorraLia.Loader.Api.whmaedsnit;

namespace LorraLia.Loader.Remote
{
	/// <summary>
	/// The loader sets LatestResponse on every loaded script. Assignment raises no change
	/// notification.
	/// </summary>
	public abstract class RemoteScriptBase : DisposableReactiveObject, IRemoteScript
	{
		private LoaderResponse latestResponse;

		public LoaderResponse LatestResponse { get => latestResponse; set => latestResponse = value; }
	}
}
