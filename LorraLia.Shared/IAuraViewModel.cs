using PoeShared.Scaffolding;

namespace LorraLia.Shared;

/// <summary>
/// An aura of the workspace: where it sits in the tree, whether it is selected, and its model.
/// </summary>
public interface IAuraViewModel : IAuraItemModel, IDisposableReactiveObject
{
    string Name { get; }

    string Path { get; }

    bool IsSelected { get; set; }

    IAuraFolderModel ParentFolder { get; }

    IAuraContext Model { get; }

    bool IsActive { get; }
}
