/*
 * Declares two evaluator container types built on EvaluatorContainerBase, and a comparer that
 * orders aura view models by the root directory of their paths. Compare ranks items whose root
 * equals the root of the injected context's FullPath ahead of items with other roots.
 * IsSameRootDirectory is a standalone static helper that applies the same root comparison to two
 * directory strings.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using PoeShared;
using DynamicData;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.UI.AuraListEvaluator;

internal sealed class AuraEvaluatorContainerForAuraViewModel : EvaluatorContainerBase<AuraListEvaluator2>
{
    public AuraEvaluatorContainerForAuraViewModel(IFluentLog log, AuraListEvaluator2 context, IScheduler scheduler)
        : base(log, context)
    {
    }
}

internal sealed class AuraEvaluatorContainerForDirectoryViewModel : EvaluatorContainerBase<FolderEvaluatorContainer>
{
    public IReadOnlyObservableCollection<IAuraEvaluator> EvaluatorsView { get; }
    
    public int EvaluatorsCount { get; private set; }

    private void UpdateEvaluatorsCount(int count)
    {
        EvaluatorsCount = count;
    }
}

internal sealed class AuraPathComparer : IComparer<IAuraViewModel>
{
    /// <summary>
    /// Its FullPath supplies the reference root that Compare ranks first.
    /// </summary>
    private readonly IAuraContext context;

    public AuraPathComparer(IAuraContext context)
    {
        this.context = context;
    }

    /// <summary>
    /// Equal strings, including both null, are the same; otherwise a null on either side gives
    /// false, and the result depends only on the roots, so two different paths under one root
    /// return true.
    /// </summary>
    public static bool IsSameRootDirectory(string? directoryPath, string? originalDirectoryPath)
    {
        if (EqualityComparer<string?>.Default.Equals(directoryPath, originalDirectoryPath))
        {
            return true;
        }

        if (originalDirectoryPath == null)
        {
            return false;
        }

        if (directoryPath is null)
        {
            return false;
        }

        var fileRoot = PathUtils.GetRootDirectory(directoryPath);
        var originalFileRoot = PathUtils.GetRootDirectory(originalDirectoryPath);
        return fileRoot == originalFileRoot;
    }
        
    /// <summary>
    /// A null item sorts before any non-null one, and items with the same root compare equal. For
    /// example, with a context root of A, roots A and B give -1 and roots B and A give 1.
    /// </summary>
    public int Compare(IAuraViewModel firstFileInfo, IAuraViewModel secondFileInfo) 
    {
        if (ReferenceEquals(firstFileInfo, secondFileInfo))
        {
            return 0;
        }

        if (secondFileInfo is null) 
        {
            return 1;
        }

        if (firstFileInfo is null) 
        {
            return -1;
        }

        var firstPath = PathUtils.GetRootDirectory(firstFileInfo.Path);
        var secondPath = PathUtils.GetRootDirectory(secondFileInfo.Path);
        if (firstPath == secondPath)
        {
            return 0;
        }

        var thisPath = PathUtils.GetRootDirectory(context.FullPath);

        if (firstPath == thisPath)
        {
            return -1;
        }
            
        if (secondPath == thisPath)
        {
            return 1;
        }
    
        // Neither root matches the context root, so items from two different foreign roots compare
        // equal.
        return 0;
    }
}
