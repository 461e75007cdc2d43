/*
 * Declares the view model of one aura: it combines many aura, naming, loading and closing
 * contracts and adds an initialized flag plus commands that load and unload the aura.
 */
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Models;
using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.ViewModels
{
    internal interface IEyeAuraViewModel : IAuraViewModel, IDisposableReactiveObject, IHasBounds, IHasAttachedWindow, IHasTimestamp, IAuraModelController, ICanSetName, IHasName, ICanBeLoaded, ICloseable, IAuraModel<OverlayAuraProperties>, IAuraModel, ICanSetContext
    {
        bool IsInitialized { get; }

        ICommand LoadAuraCommand { get; }

        ICommand UnloadAuraCommand { get; }
    }
}
