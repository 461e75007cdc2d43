/*
 * Declares conversion of auras to and from JSON text: PackAurasToJson accepts any object, and
 * UnpackAurasFromJson returns an array of overlay aura properties.
 */
using System.Reactive.Disposables;
using DynamicData;
using LorraLia.UI.Core.Models;
using Newtonsoft.Json;
using PInvoke;
using PoeShared;
using PoeShared.Scaffolding;

namespace LorraLia.UI.MainWindow.Models
{
    internal interface IAuraClipboardModel
    {
        string PackAurasToJson(object tabs);
        
        OverlayAuraProperties[] UnpackAurasFromJson(string json);
    }
}
