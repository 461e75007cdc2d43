/*
 * Base for aura core models, adding an abstract name, an abstract description and an overlay view
 * model to AuraModelBase. Only derived classes can assign Overlay.
 */
using System.Reactive.Linq;
using LorraLia.Controls.Services.Regions;
using LorraLia.OnTopReplica;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.Shared.ViewModels;
using LorraLia.UI.Core.ViewModels;
using log4net;
using PoeShared.Native;
using ReactiveUI;
using Unity;
using ComplexPositionProperties=LorraLia.Controls.Models.ComplexPositionProperties;

namespace LorraLia.UI.Core.Models
{
    internal abstract class AuraCoreModelBase<TProperies> : AuraModelBase<TProperies>, IAuraCore, IAuraModel
        where TProperies : class, IAuraCoreProperties, new()
    {
        private IAuraCoreViewModel overlay;

        public abstract string Name { get; }

        public abstract string Description { get; }

        

        public IAuraCoreViewModel Overlay
        {
            get => overlay;
            // The assignment goes through the base class's RaiseAndSetIfChanged helper instead of
            // writing the field directly.
            protected set => RaiseAndSetIfChanged(ref overlay, value);
        }
    }
}
