namespace LorraLia.Shared;

public interface IAuraModel<TProperties> : IAuraModel
{
    new TProperties Properties { get; set; }
}
