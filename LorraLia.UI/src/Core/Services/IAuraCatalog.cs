/*
 * Adds id-keyed auras and the aura tree as nodes to the folder service; the aura cache is supplied
 * through SetAurasCache.
 */
using DynamicData;
using LorraLia.Shared;

namespace LorraLia.UI.Core.Services
{
    internal interface IAuraCatalog : IAuraFolderService
    {
        IObservableCache<IAuraViewModel, string> AurasById { get; }

        IObservableCache<Node<IAuraItemModel, string>, string> AuraTree { get; }

        void SetAurasCache(IObservableCache<IAuraViewModel, string> aurasCache);
    }
}
