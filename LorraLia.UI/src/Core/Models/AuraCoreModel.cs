/*
 * Abstract base for core models built over a DTO type. It adds an abstract name and description,
 * and an overlay view model that only derived classes can set, with change notification raised
 * through RaiseAndSetIfChanged.
 */
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.Shared.ViewModels;
using static LorraLia.Shared.PropertyIndexHelpers;

namespace LorraLia.UI.Core.Models
{
    internal abstract class AuraCoreModel<TDto> : AuraModelBase<TDto>, IAuraCore
        where TDto : class, IAuraCoreProperties, new()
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
