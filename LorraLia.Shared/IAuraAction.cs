namespace LorraLia.Shared;

public interface IAuraAction : IAuraModel
{
    string ActionName { get; }

    void Execute();
}
