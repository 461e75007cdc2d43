/*
 * Aura editor view models wrap an aura's properties object. Setting Properties raises a change
 * notification, passes the value to the base model and starts a new repository watch, so
 * IsResolvable reports whether a model type is known for the current value. AuraViewModel also
 * rebuilds a display name and description each time properties are loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using PoeShared;
using PoeShared.Scaffolding;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using ReactiveUI;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.Shared.ViewModels;
using LorraLia.UI.Core.Models;

namespace LorraLia.UI.AuraEditor.ViewModels;

internal sealed class AuraViewModel : AuraEditorItemViewModel, IAuraModel
{
    private string name = "N/C";
    private string description = string.Empty;
    private readonly IAuraCoreViewModel overlay = new AuraOverlayViewModel();

    public AuraViewModel(IAuraRepository auraRepository) : base(auraRepository)
    {
    }
    
    public string Name => name;

    public string Description => description;

    public IAuraCoreViewModel Overlay => overlay;

    protected override void LoadProperties(IAuraProperties model)
    {
        // The base call runs first, so Properties already holds the model before the name and
        // description below are built from it.
        base.LoadProperties(model);
        switch (model)
        {
            case ProxyAuraProperties proxyModel:
                // Module and type names are cut to their last dot-separated segment, and the type
                // also loses any "AuraProperties" text. For example, module "A.B.Timer" and type
                // "X.TimerAuraProperties" both give "Timer".
                name = $"Aura: {GetExtension(proxyModel.ModuleName)} ({GetExtension(proxyModel.Metadata.TypeName).Replace("AuraProperties", string.Empty, StringComparison.OrdinalIgnoreCase)}";
                description = $"{proxyModel.ModuleName} Module";
                break;
            default:
                description = $"{model.GetType().Name} Properties";
                name = $"Aura: {model.GetType().Name}";
                break;
        }
    }

    /// <summary>
    /// Writes made through IAuraModel pass through the change-checking setter.
    /// </summary>
    IAuraProperties IAuraModel.Properties
    {
        get => Properties;
        set => Properties = value;
    }
}

internal sealed class AuraOverlayViewModel : DisposableReactiveObject, IAuraCoreViewModel
{
    public bool IsInitialized { get; }
    public IAuraModelController AuraModelController { get; }
}

internal abstract class AuraEditorItemViewModel : AuraModelBase
{
    private readonly ObservableAsPropertyHelper<bool> isResolvable;
    private IAuraProperties properties;

    protected AuraEditorItemViewModel(IAuraRepository auraRepository)
    {
        // Switch drops the watch for the previous value, and a null value maps to false.
        // DistinctUntilChanged raises IsResolvable only when the answer flips, and the
        // subscription ends when Anchors is disposed.
        isResolvable = this
            .WhenAnyValue(x => x.Properties)
            .Select(x => x != null ? auraRepository.WatchModelType(x).Select(type => type != null) : Observable.Return(false))
            .Switch()
            .DistinctUntilChanged()
            .ToProperty(this, x => x.IsResolvable)
            .AddTo(Anchors);
    }
    
    public IAuraProperties Properties
    {
        get => properties;
        set
        {
            // Skipping an equal value avoids a redundant notification and a new repository watch.
            if (Equals(properties, value))
            {
                return;
            }
            properties = value;
            RaisePropertyChanged();
            // Keeps the base model's Properties in step with this field.
            base.Properties = properties;
        }
    }

    public bool IsResolvable => isResolvable.Value;

    protected override void LoadProperties(IAuraProperties model)
    {
        Properties = model;
    }

    protected override IAuraProperties SaveProperties()
    {
        // Returns the stored instance itself, not a copy.
        return properties;
    }

    protected static string GetExtension(string name)
    {
        // Returns the text after the last dot, or the whole name when it has no dot. A null name
        // throws here.
        return name.Contains(".") 
            ? Path.GetExtension(name).TrimStart('.') 
            : name;
    }

    public override string ToString()
    {
        // Shows "N/C" when Id is empty or Properties is null.
        return $"AuraModelProxy: {(string.IsNullOrEmpty(Id) ? "N/C" : Id)} (Properties: {(Properties == null ? "N/C" : Properties)}";
    }
}
