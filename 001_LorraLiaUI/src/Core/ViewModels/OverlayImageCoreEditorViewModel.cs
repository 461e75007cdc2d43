using System.Windows.Media.Imaging;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.UI.Core.ViewModels;

internal sealed class OverlayImageCoreEditorViewModel : AuraPropertiesEditorBase<OverlayImageAuraCore>
{
    /// <summary>
    /// The preview has no public setter. Only this class replaces it.
    /// </summary>
    private BitmapSource imageFilePreviewSource;
    private readonly CommandWrapper openImageFileSelectorCommand;
    private readonly CommandWrapper resetImageCommand;

    /// <summary>
    /// The commands are readonly fields, so a binding always sees the same instances.
    /// </summary>
    public BitmapSource ImageFilePreview => imageFilePreviewSource;

    public CommandWrapper OpenImageFileSelectorCommand => openImageFileSelectorCommand;

    public CommandWrapper ResetImageCommand => resetImageCommand;
}
