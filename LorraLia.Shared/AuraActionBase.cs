using ReactiveUI;

namespace LorraLia.Shared;

/// <summary>
/// Base of actions: Execute runs ExecuteInternal; Privileges shows what the running work holds.
/// </summary>
public abstract class AuraActionBase<TProperties> : AuraModelBase<TProperties>, IAuraAction
    where TProperties : class, IAuraProperties, new()
{
    private OwnedPrivilege privileges;

    public abstract string ActionName { get; }

    public abstract string ActionDescription { get; }

    public AuraActionSource Source { get; } = new AuraActionSource();

    public OwnedPrivilege Privileges
    {
        get => privileges;
        private set => this.RaiseAndSetIfChanged(ref privileges, value);
    }

    public void Execute()
    {
        Log.Debug(() => $"Executing action {this}");
        ExecuteInternal();
    }

    protected abstract void ExecuteInternal();

    protected void AddPrivilege(OwnedPrivilege privilege)
    {
        Privileges |= privilege;
    }

    protected void RemovePrivilege(OwnedPrivilege privilege)
    {
        Privileges &= ~privilege;
    }
}
