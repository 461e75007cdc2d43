using PoeShared.Logging;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.Shared;

/// <summary>
/// Base of the editors of aura parts; Source is the part being edited.
/// </summary>
public abstract class AuraPropertiesEditorBase<T> : DisposableReactiveObject, IAuraPropertiesEditor
{
    private T source;

    protected AuraPropertiesEditorBase()
    {
        Log = GetType().PrepareLogger();
    }

    protected IFluentLog Log { get; }

    public T Source
    {
        get => source;
        set => this.RaiseAndSetIfChanged(ref source, value);
    }

    object IAuraPropertiesEditor.Source
    {
        get => Source;
        set => Source = (T)value;
    }
}
