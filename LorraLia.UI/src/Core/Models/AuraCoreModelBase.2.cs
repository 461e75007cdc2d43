/*
 * Abstract base for core aura models: subclasses supply a fixed Name and Description and may set
 * Overlay, whose setter raises a change notification only when the value differs.
 */
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.ViewModels;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Models
{
    internal abstract class AuraCoreModelBase<TProperties> : AuraModelBase<TProperties>, IAuraCore where TProperties : class, IAuraCoreProperties, new()
    {
        private IAuraCoreViewModel overlay;

        public abstract string Name { get; }

        public abstract string Description { get; }
        
        public IAuraCoreViewModel Overlay
        {
            get => overlay;
            protected set => RaiseAndSetIfChanged(ref overlay, value);
        }
    }
}
