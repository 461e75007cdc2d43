namespace LorraLia.Shared;

public interface IAuraFolderModel : IAuraModel<AuraFolderProperties>
{
    string Name { get; }

    string Path { get; }

    string FullPath { get; }

    AuraEditMode EditMode { get; }

    AuraEditMode EffectiveEditMode { get; }
}
