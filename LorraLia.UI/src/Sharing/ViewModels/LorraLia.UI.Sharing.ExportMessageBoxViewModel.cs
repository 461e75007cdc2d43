/*
 * Runs an export dialog for an aura tree config. It shows a preview, shares the config through a
 * share provider registry and stores the returned address in ContentUri. It also finds auras that
 * the exported auras link through their triggers and cores, where those auras exist in the
 * workspace but are not in the export. A subscription on Content recomputes that missing list, and
 * FindLinkedAurasCommand merges it into Content.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Loader.Shared.Api;
using LorraLia.Shared;
using LorraLia.Shared.Sharing.Services;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Sharing.Services;
using PoeShared.Dialogs.Services;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using PropertyBinder;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.Sharing.ViewModels;

internal sealed class ExportMessageBoxViewModel : DisposableReactiveObject, IMessageBoxViewModel<AuraTreeConfig>, INotifyPropertyChanged
{
    static readonly IFluentLog Log = typeof(ExportMessageBoxViewModel).PrepareLogger();
    static readonly Binder<ExportMessageBoxViewModel> Binder = new();

    private readonly LoaderApi api;
    private readonly IAuraTreeConfigSerializer configSerializer;
    private readonly ShareProviderRegistry sharingService;
    private readonly IEqualityComparer<OverlayAuraProperties> linkedAurasComparer;
    private readonly SharedResourceLatch resourceLatch;
    private readonly IEyeAuraWorkspace workspace;

    private string? contentUri;
    private bool closeOnClickAway = true;

    public ExportMessageBoxViewModel(AuraPreviewViewModel2 auraPreview, LoaderApi api, IAuraTreeConfigSerializer configSerializer, ShareProviderRegistry sharingService, IEyeAuraWorkspace workspace, IMessageBoxService messageBoxService)
    {
        AuraPreview = auraPreview;
        this.api = api;
        this.configSerializer = configSerializer;
        this.sharingService = sharingService;
        this.workspace = workspace;
        // The close controller ignores the result it is given and only asks the message box
        // service to close the dialog.
        CloseController = new ParameterizedCloseController<IMessageBoxService, AuraTreeConfig>(messageBoxService, _ => messageBoxService.CloseDialog());
        // Auras count as the same when their Id matches. The merge and the search both use this
        // comparer for Distinct.
        linkedAurasComparer = new LambdaComparer<OverlayAuraProperties>(IsSameAura);
        resourceLatch = new SharedResourceLatch().AddTo(Anchors);
        CloseCommand = CommandWrapper.Create(() => CloseController?.Close(Content));
        // Sends every item of Content to the registry and stores the string form of the returned
        // result. The ContentUri setter raises a change notification.
        ShareCommand = CommandWrapper.Create(async () => ContentUri = (await sharingService.Update(new ShareInfo { Content = Content.AllItems.ToArray() })).ToString());
        FindLinkedAurasCommand = CommandWrapper.Create(SyncLinkedAuras);
        // Runs for every Content value, including the first one. A null Content yields a null
        // missing list, which HasMissingLinkedAuras treats as empty.
        this.WhenAnyValue(x => x.Content).Subscribe(x => MissingLinkedAuras = FindMissingLinkedAuras(x)).AddTo(Anchors);
    }

    public AuraPreviewViewModel2 AuraPreview { get; }
    public CommandWrapper CloseCommand { get; }
    public CommandWrapper ShareCommand { get; }
    public CommandWrapper FindLinkedAurasCommand { get; }
    public string? ContentUri
    {
        get => contentUri;
        set => RaiseAndSetIfChanged(ref contentUri, value);
    }

    public AuraTreeConfig Content { get; set; } = null!;

    public OverlayAuraProperties[]? MissingLinkedAuras { get; private set; }
    public bool HasMissingLinkedAuras => MissingLinkedAuras.EmptyIfNull().Any();
    public string? StatusText { get; }
    public bool IsInUpdateMode { get; }
    public bool IsBusy { get; }
    public bool IsAuthenticated { get; }
    public bool CloseOnClickAway
    {
        get => closeOnClickAway;
        private set => RaiseAndSetIfChanged(ref closeOnClickAway, value);
    }
    public ICloseController<AuraTreeConfig>? CloseController { get; }
    
    void SyncLinkedAuras()
    {
        // The latch stays rented until the method returns, because the handle is disposed at the
        // end of the using scope.
        using var disposableHandle = resourceLatch.Rent();

        var missing = MissingLinkedAuras.EmptyIfNull();
        // Builds a new config with the existing auras first, so Distinct keeps the exported copy
        // if the same Id appears again. For example, Auras [A, B] with missing [C] gives [A, B,
        // C].
        Content = Content with
        {
            Auras = Content.Auras
                .Concat(missing)
                .Distinct(linkedAurasComparer)
                .ToArray()
        };
    }

    /// <summary>
    /// The auras of the workspace that the exported auras link through their triggers and cores, and
    /// that the export does not hold.
    /// </summary>
    private OverlayAuraProperties[]? FindMissingLinkedAuras(AuraTreeConfig? content)
    {
        // Trace: aura A has a trigger linking B and C, and B is already exported. C is found in
        // the workspace, so the result is [C]. Ids not found in the workspace are dropped, and
        // trigger or core values without linked ids add nothing.
        return content?.Auras
            .SelectMany(x => x.TriggerProperties.EmptyIfNull().Concat(x.CoresProperties.EmptyIfNull()))
            .Select(x => x?.Value)
            .OfType<IHasLinkedAuraIds>()
            .SelectMany(x => x.LinkedAuraIds.EmptyIfNull())
            .Where(id => content.Auras.All(x => x.Id != id))
            .Select(id => workspace.TabListById.Lookup(id))
            .Where(x => x.HasValue)
            .Select(x => x.Value.Properties)
            .Distinct(linkedAurasComparer)
            .ToArray();
    }

    private AuraTreeConfig CloneConfig(object source)
    {
        // Serializing and then deserializing produces a separate config object built from the
        // text, not a reference to source.
        return configSerializer.DeserializeFromText(configSerializer.Serialize(source));
    }

    private static AuraTreeConfig EmptyIfNull(AuraTreeConfig? config)
    {
        // A null config becomes AuraTreeConfig.Empty.
        return config ?? AuraTreeConfig.Empty;
    }

    private static bool IsSameAura(OverlayAuraProperties first, OverlayAuraProperties second)
    {
        return first.Id == second.Id;
    }
}
