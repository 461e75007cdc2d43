/*
 * Names two ways to count linked auras, all of them or at least one, with a Description giving the
 * wording of each.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LorraLia.UI.Triggers.AuraIsActive
{
    /// <summary>
    /// Serialized as the strings "All" and "Any" taken from EnumMember, not as 0 and 1.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    internal enum TargetType
    {
        [Description("All linked auras")]
        [EnumMember(Value = "All")]
        All = 0,

        [Description("At least one linked aura")]
        [EnumMember(Value = "Any")]
        Any = 1,
    }
}
