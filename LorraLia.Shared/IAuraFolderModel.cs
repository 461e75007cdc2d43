namespace LorraLia.Shared;

public interface IAuraFolderModel : IAuraModel<AuraFolderProperties>, IAuraItemModel
{
    string Name { get; }

    string Path { get; }

    new string FullPath { get; set; }

    IAuraFolderModel ParentFolder { get; }

    bool IsExpanded { get; set; }

    System.DateTime CreatedAt { get; }

    int Depth { get; }

    bool IsSelected { get; set; }

    bool IsLocked { get; }

    AuraEditMode EditMode { get; set; }

    AuraEditMode EffectiveEditMode { get; }
}
