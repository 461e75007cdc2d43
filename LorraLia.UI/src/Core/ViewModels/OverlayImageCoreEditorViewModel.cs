/*
 * Edits an overlay image core by loading a chosen image file's path and bytes into it, or clearing
 * both. A subscription on the core's image bytes rebuilds the bitmap preview and announces the
 * change, so the preview follows the bytes whichever code sets them.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PoeShared.Scaffolding;
using ReactiveUI;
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

    public OverlayImageCoreEditorViewModel()
    {
        openImageFileSelectorCommand = CommandWrapper.Create(OpenImageFileSelector);
        resetImageCommand = CommandWrapper.Create(ResetImage);
        // The preview shows the picture the edited core holds.
        this.WhenAnyValue(x => x.Source.ImageData)
            .Subscribe(x =>
            {
                // Null or empty bytes give no preview rather than being passed to the decoder.
                imageFilePreviewSource = x == null || x.Length == 0 ? null : BitmapFrame.Create(new MemoryStream(x));
                // The change is raised by hand because the field is assigned directly.
                RaisePropertyChanged(nameof(ImageFilePreview));
            })
            .AddTo(Anchors);
    }

    /// <summary>
    /// The commands are readonly fields, so a binding always sees the same instances.
    /// </summary>
    public BitmapSource ImageFilePreview => imageFilePreviewSource;

    public CommandWrapper OpenImageFileSelectorCommand => openImageFileSelectorCommand;

    public CommandWrapper ResetImageCommand => resetImageCommand;

    private void OpenImageFileSelector()
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*" };
        // A cancelled or closed dialog returns false or null and leaves the core unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        Source.ImageFilePath = dialog.FileName;
        // Setting the bytes fires the preview subscription.
        Source.ImageData = File.ReadAllBytes(dialog.FileName);
    }

    private void ResetImage()
    {
        Source.ImageFilePath = null;
        Source.ImageData = null;
    }
}
