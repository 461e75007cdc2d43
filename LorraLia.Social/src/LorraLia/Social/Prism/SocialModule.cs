using LorraLia.Shared.Services;
using LorraLia.Social.Services;
using LorraLia.Social.ViewModels;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace LorraLia.Social.Prism;

public sealed class SocialModule : DisposableReactiveObject, IDynamicModule
{
    private static readonly IFluentLog Log = typeof(SocialModule).PrepareLogger();

    private readonly IUnityContainer container;

    public SocialModule(IUnityContainer container)
    {
        Guard.ArgumentNotNull(container, nameof(container));

        this.container = container;
    }
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
        // Resolved here rather than in the constructor because the main window's registrator must
        // exist by initialization time.
        var registrator = container.Resolve<IMainWindowBlocksRegistrator>();
        
        // Both the view model and its title-bar registration are tied to Anchors, so disposing the
        // module removes the widget and tears down its subscriptions.
        var viewModel = container.Resolve<DiscordIntegrationViewModel>()
            .AddTo(Anchors);
        registrator.AddTitleBarItem(viewModel)
            .AddTo(Anchors);
    }
}
