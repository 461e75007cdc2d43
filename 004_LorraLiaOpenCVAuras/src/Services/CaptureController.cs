using System;
using LorraLia.Shared.Hotkeys;
using LorraLia.Shared.Scaffolding;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.UI;
using PoeShared.UI.Hotkeys;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData.Binding;
using LorraLia.OnTopReplica;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using JetBrains.Annotations;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.OpenCVAuras.Services
{
    [UsedImplicitly]
    internal sealed class CaptureController : DisposableReactiveObject, ICaptureController
    {
        public IObservable<Unit> FreezePreviewRequest { get; }
    }
}
