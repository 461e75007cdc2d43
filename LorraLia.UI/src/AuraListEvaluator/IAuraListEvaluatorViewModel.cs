/*
 * Adds an IsOpen flag and a settable IAuraListStateEvaluator, exposed as ItemsSource, to the
 * tree-view adapter contract.
 */
using DynamicData;
using LorraLia.UI.AuraTree.Services;
using PoeShared.Scaffolding;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.ViewModels;

namespace LorraLia.UI.AuraListEvaluator
{
    internal interface IAuraListEvaluatorViewModel : IEyeTreeViewAdapter, IDisposableReactiveObject
    {
        bool IsOpen { get; set; }
        
        IAuraListStateEvaluator ItemsSource { get; set; }
    }
}
