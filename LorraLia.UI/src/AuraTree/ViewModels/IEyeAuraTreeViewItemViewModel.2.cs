/*
 * Declares a tree node that stands for a single aura: it has every member of the general tree node
 * plus the aura view model it holds as Value.
 */
using LorraLia.UI.Core.ViewModels;
using PoeShared;
using PoeShared.Scaffolding;
using PoeShared.UI;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.AuraTree.Services;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using Newtonsoft.Json;
using PoeShared.Scaffolding.WPF;
using ReactiveUI;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal interface IEyeAuraTreeViewItemViewModel : IEyeAuraDirTreeViewItemViewModel
    {
        IEyeAuraViewModel Value { get; }
    }
}
