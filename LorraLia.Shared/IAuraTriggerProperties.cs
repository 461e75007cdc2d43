namespace LorraLia.Shared;

public interface IAuraTriggerProperties : IAuraProperties
{
}
