namespace LorraLia.UI.Core.Services
{
    /// <summary>
    /// Hands out new ids for auras, folders and their parts; a hint, where given, does not change
    /// the id.
    /// </summary>
    internal interface IUniqueIdGenerator
    {
        string Next();

        string Next(string hint) => Next();
    }
}
