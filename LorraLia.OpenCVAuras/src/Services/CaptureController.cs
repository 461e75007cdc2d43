using System;
using PoeShared.Scaffolding;
using PoeShared.UI.Hotkeys;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using JetBrains.Annotations;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.OpenCVAuras.Services
{
    [UsedImplicitly]
    internal sealed class CaptureController : DisposableReactiveObject, ICaptureController
    {
        /// <summary>
        /// The request comes from the hotkey in OpenCvConfig.FreezePreviewHotkey, and listening to
        /// a hotkey is a Windows keyboard hook that no part of this build provides: nothing
        /// requests a freeze yet.
        /// </summary>
        public CaptureController()
        {
            FreezePreviewRequest = Observable.Never<Unit>();
        }

        public IObservable<Unit> FreezePreviewRequest { get; }
    }
}
