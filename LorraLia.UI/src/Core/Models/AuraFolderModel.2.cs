/*
 * Wraps a folder's properties object as a bindable model and attaches a static property binder to
 * each instance when it is built. CreatedAt is the only property here with a setter, and it raises
 * a change notification only when the stored value actually changes.
 */
using System;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.Core.Models
{
    internal sealed class AuraFolderModel : AuraModelBase<AuraFolderProperties>, IAuraFolderModel
    {
        /// <summary>
        /// The binder is static, so its rules are set up once and shared by every instance; each
        /// instance only attaches to it.
        /// </summary>
        private static readonly PropertyBinder.Binder<AuraFolderModel> Binder = new();

        private readonly SharedContextService sharedContextService;
        private readonly AuraFolderService2 auraFolderService;

        private DateTime createdAt;

        public AuraFolderModel(
            AuraFolderProperties properties,
            SharedContextService sharedContextService,
            AuraFolderService2 auraFolderService)
        {
            this.sharedContextService = sharedContextService;
            this.auraFolderService = auraFolderService;
            
            Properties = properties;
            // Properties are assigned before the binder attaches, so the binder sees them from the
            // start; the attachment is added to Anchors, which ties its lifetime to this model.
            Binder.Attach(this).AddTo(Anchors);
        }

        public string Path { get; }
        
        [AuraProperty]
        public string FullPath { get; }

        public IAuraFolderModel ParentFolder { get; }

        [AuraProperty]
        public bool IsExpanded { get; }

        public int Depth { get; }
        
        [AuraProperty]
        public DateTime CreatedAt
        {
            get => createdAt;
            set
            {
                // DateTime.Equals compares ticks only and ignores Kind, so a local and a UTC value
                // with the same ticks count as equal and raise no notification.
                if (DateTime.Equals(createdAt, value))
                {
                    return;
                }

                createdAt = value;
                this.RaisePropertyChanged(nameof(CreatedAt));
            }
        }
        
        public string Name { get; }
        
        public bool IsSelected { get; }
        
        public AuraEditMode EditMode { get; }
        
        public AuraEditMode EffectiveEditMode { get; }
    }
}
