/*
 * Extension checks over aura property lists: EnsureNotEmpty rejects a sequence when HasAny finds
 * any item that HasNonEmptyId accepts. It throws ArgumentException after logging the sequence as a
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorraLia.Shared;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Scaffolding
{
    internal static class AuraPropertiesExtensions
    {
        private static readonly IFluentLog Log = typeof(AuraPropertiesExtensions).PrepareLogger();
        
        public static void EnsureNotEmpty(this IEnumerable<IAuraProperties> source)
        {
            // An empty sequence, or one where no Id holds the ten-space run, returns without
            // throwing.
            if (source.HasAny())
            {
                Log.Warn("List of auras to share has invalid ID:\n" + source.DumpToTable($"{nameof(AuraPropertiesExtensions)}.{nameof(EnsureNotEmpty)}"));
                throw new ArgumentException("List of auras has items with invalid ID");
            }
        }

        public static bool HasAny(this IEnumerable<IAuraProperties> source)
        {
            return source.Any(x => x.HasNonEmptyId());
        }

        public static bool HasNonEmptyId(this IAuraProperties source)
        {
            // True only when Id contains ten consecutive spaces anywhere. For example, "a"
            // followed by ten spaces and then "b" matches, while nine spaces do not. A null Id
            // gives false.
            return (source.Id != null && source.Id.Contains(string.Empty.PadRight(10, ' ')));
        }
    }
}
