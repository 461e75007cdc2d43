namespace LorraLia.Shared;

public interface IAuraTrigger : IAuraModel
{
    string TriggerName { get; }

    bool IsActive { get; }
}
