/*
 * Defines the serializable settings of an overlay aura: an archived flag and a loaded flag that
 * defaults to true. It also adds both values to the record's generated text form.
 */
using Newtonsoft.Json;
using System.Text;
using PoeShared;
using PoeShared.Modularity;

namespace LorraLia.UI.Core.Models;

public sealed record OverlayAuraProperties : AuraModelProperties
{
    /// <summary>
    /// Default is a single shared instance, so changing its settable properties affects every user
    /// of Default.
    /// </summary>
    public static readonly OverlayAuraProperties Default = new()
    {
        IsLoaded = true
    };

    public bool IsArchived { get; set; }

    /// <summary>
    /// Stored under the JSON key "IsEnabled", so existing config files keep loading into this
    /// property.
    /// </summary>
    [JsonProperty("IsEnabled")]
    public bool IsLoaded { get; set; } = true;

    protected override bool PrintMembers(StringBuilder builder)
    {
        // A separator is written only when the base record printed members, which avoids a leading
        // comma.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("IsArchived = ");
        builder.Append(this.IsArchived.ToString());
        builder.Append(", ");
        builder.Append("IsLoaded = ");
        builder.Append(this.IsLoaded.ToString());
        // Returning true tells the record ToString that members were written.
        return true;
    }
}
