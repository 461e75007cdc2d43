using System;
using System.Reactive.Linq;
using System.Windows;
using LorraLia.Shared;
using PropertyBinder;
using PoeShared.Native;
using PoeShared.Scaffolding;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;

namespace LorraLia.UI.Core.Models
{
    /// <summary>
    /// Groups overlay items in a tree; most state here is read-only from outside: Name, Path and
    /// Depth follow FullPath, ParentFolder and EffectiveEditMode the folder above.
    /// </summary>
    internal sealed class AuraFolderModel : AuraModelBase<AuraFolderProperties>, IAuraFolderModel
    {
        /// <summary>
        /// One binder shared by every instance, so any bindings declared on it apply to all
        /// folders.
        /// </summary>
        static readonly Binder<AuraFolderModel> Binder = new();

        static AuraFolderModel()
        {
            // Name, Path and Depth follow FullPath; "a/b/c" gives Name "c", Path "a/b" and Depth 3.
            Binder.Bind(x => System.IO.Path.GetFileName(x.FullPath ?? string.Empty)).To((x, v) => x.RaiseAndSetIfChanged(ref x.name, v, nameof(Name)));
            Binder.Bind(x => System.IO.Path.GetDirectoryName(x.FullPath ?? string.Empty) ?? string.Empty).To((x, v) => x.RaiseAndSetIfChanged(ref x.path, v, nameof(Path)));
            Binder.Bind(x => PathUtils.GetDepth(x.FullPath)).To((x, v) => x.RaiseAndSetIfChanged(ref x.depth, v, nameof(Depth)));
            // The parent is the folder at Path, as an aura's; the effective mode is the stricter of the
            // folder's own and its parent's effective mode, so a lock reaches the folder's auras and every
            // folder below it.
            Binder.Bind(x => x.folderService.GetFolderByName(x.Path)).To((x, v) => x.RaiseAndSetIfChanged(ref x.parentFolder, v, nameof(ParentFolder)));
            // As an aura's, the path follows the parent's, so a renamed or moved folder takes the folders below it along.
            Binder.BindIf(x => x.ParentFolder != null, x => System.IO.Path.Combine(x.ParentFolder.FullPath, x.Name)).To(x => x.FullPath);
            Binder.Bind(x => x.ParentFolder != null && x.ParentFolder.EffectiveEditMode > x.EditMode ? x.ParentFolder.EffectiveEditMode : x.EditMode).To(x => x.EffectiveEditMode);
        }

        private readonly IEyeAuraWorkspace workspace;
        private readonly IAuraFolderService folderService;

        private string path;
        private string fullPath;
        private IAuraFolderModel parentFolder;

        private bool isExpanded;
        private int depth;
        private DateTime createdAt;
        private string name;
        private bool isSelected;
        private bool disableEditMode;
        private AuraEditMode editMode;
        private AuraEditMode effectiveEditMode;

        public AuraFolderModel(AuraFolderProperties properties, IEyeAuraWorkspace workspace, IAuraFolderService folderService)
        {
            this.workspace = workspace;
            this.folderService = folderService;
            Properties = properties;
            // Attached after Properties is set so bindings see the properties; adding to Anchors
            // ties the subscription to this model's disposal.
            Binder.Attach(this).AddTo(Anchors);
        }

        public string Path => path;

        [AuraProperty]
        public string FullPath
        {
            get => fullPath;
            set => RaiseAndSetIfChanged(ref fullPath, value);
        }

        public IAuraFolderModel ParentFolder => parentFolder;

        [AuraProperty]
        public bool IsExpanded
        {
            get => isExpanded;
            set => RaiseAndSetIfChanged(ref isExpanded, value);
        }

        public int Depth => depth;

        [AuraProperty]
        public DateTime CreatedAt => createdAt;

        public string Name => name;

        public bool IsSelected
        {
            get => isSelected;
            set => RaiseAndSetIfChanged(ref isSelected, value);
        }

        /// <summary>
        /// A folder is locked when its own or its effective edit mode is anything but the default.
        /// </summary>
        public bool IsLocked => EffectiveEditMode != default || EditMode != default;

        public bool DisableEditMode => disableEditMode;

        public AuraEditMode EditMode
        {
            get => editMode;
            set => RaiseAndSetIfChanged(ref editMode, value);
        }

        protected override void VisitLoad(AuraFolderProperties source)
        {
            FullPath = source?.FullPath;
            createdAt = source?.CreatedAt ?? default;
        }

        protected override void VisitSave(AuraFolderProperties source)
        {
            source.FullPath = FullPath;
            source.CreatedAt = CreatedAt;
        }

        /// <summary>
        /// Only this class can change it, and setting the same value raises no notification.
        /// </summary>
        public AuraEditMode EffectiveEditMode
        {
            get => effectiveEditMode;
            private set => RaiseAndSetIfChanged(ref effectiveEditMode, value);
        }
    }
}
