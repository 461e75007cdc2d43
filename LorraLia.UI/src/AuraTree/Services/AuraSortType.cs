using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LorraLia.UI.AuraTree.Services
{
    /// <summary>
    /// StringEnumConverter writes these values as names, so renaming a member changes the stored
    /// JSON.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AuraSortType
    {
        /// <summary>
        /// EnumMember values match the member names, which keeps the stored text unchanged if a
        /// member is renamed.
        /// </summary>
        [EnumMember(Value = "ByItemTypeAsc")]
        ByItemTypeAsc,
        [EnumMember(Value = "ByItemTypeDesc")]
        ByItemTypeDesc,
        [EnumMember(Value = "ByDateAsc")]
        ByDateAsc,
        [EnumMember(Value = "ByDateDesc")]
        ByDateDesc,
        [EnumMember(Value = "ByNameAsc")]
        ByNameAsc,
        [EnumMember(Value = "ByNameDesc")]
        ByNameDesc
    }
}
