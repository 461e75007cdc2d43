/*
 * A Prism module entry point whose two lifecycle hooks both have empty bodies, so loading it adds
 * no registrations and runs no startup work.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LorraLia.Common;
using LorraLia.Defaults;
using LorraLia.Shared.ViewModels;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Services;
using PoeShared.UI;
using LorraLia.Social.Prism;
using LorraLia.Social.Services;
using LorraLia.Social.ViewModels;
using Prism.Ioc;
using Prism.Modularity;
using ReactiveUI;

namespace LorraLia.Social.Prism
{
    public sealed class SocialModule : DisposableReactiveObject, IDynamicModule, IModule, IDisposable
    {
        /// <summary>
        /// Prism calls this before any module's OnInitialized, so container registrations belong
        /// here.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }

        /// <summary>
        /// Runs once the container is built, so resolving from containerProvider is possible at
        /// this point.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
