/*
 * Abstract holder pairing a log with an evaluator of type TSource. Both are set once by the
 * constructor and exposed read-only.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Sync.Merge;
using PoeShared.Scaffolding;
using ReactiveUI;
using PoeShared.Logging;
using PoeShared.UI;
using PoeShared.Wpf.Commands;

namespace LorraLia.UI.AuraListEvaluator;

/// <summary>
/// TSource is limited to AuraListEvaluatorBase types, so subclasses reach the evaluator through
/// Source without casting.
/// </summary>
internal abstract class EvaluatorContainerBase<TSource> : DisposableReactiveObject where TSource: AuraListEvaluatorBase
{
    protected EvaluatorContainerBase(IFluentLog Log, TSource Source)
    {
        this.Log = Log;
        this.Source = Source;
    }

    public IFluentLog Log { get; }
    public TSource Source { get; }
}
