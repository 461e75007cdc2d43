/*
 * Represents an action whose implementation could not be loaded, keeping the raw properties it was
 * given. Execution and cancellation calls return without doing anything, and IsBusy is always
 * false. Error names the properties' type, so properties of type FooProperties report "Action
 * FooProperties is not available"; with no properties, Error is null.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using PoeShared.Bindings;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PropertyTools;

namespace LorraLia.UI.AuraEditor.ViewModels
{
    internal sealed class ProxyAuraActionViewModel : ProxyAuraViewModel, IAuraAction
    {
        public ProxyAuraActionViewModel()
        {
            ActionDescription = "Action that could not be loaded";
        }

        public string ActionDescription { get; }

        public string ActionName { get; set; }

        public string Error => ProxyProperties == null ? null : $"Action {ProxyProperties.GetType().Name} is not available";

        public bool IsBusy => false;

        public void Cancel()
        {
        }

        public new void Execute()
        {
        }

        public void Execute(CancellationToken parentToken)
        {
        }

        protected override void LoadProperties(IAuraProperties source)
        {
            // Overrides the base version, which throws, so loading just keeps the source.
            ProxyProperties = source;
        }
    }
}
