namespace LorraLia.Shared;

/// <summary>
/// An item whose edit mode follows its folders.
/// </summary>
public interface IHasEffectiveEditMode
{
    AuraEditMode EffectiveEditMode { get; }
}
