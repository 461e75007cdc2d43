/*
 * Detects auras whose Id contains "NewAura" and rejects any collection that holds one, logging the
 * whole collection as a table first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using LorraLia.Shared;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.UI;

namespace LorraLia.UI.Scaffolding
{
    internal static class AuraPropertyExtensions
    {
        public static void ThrowIfContainsMarkedAuras(this IEnumerable<IAuraProperties> auras)
        {
            // The sequence may be enumerated twice, once to check and again to build the table
            // dump.
            if (ContainsMarkedAuras(auras))
            {
                Log.Warn("[Eye] Collision detected in AuraListEvaluator.AuraIdProvider:" + auras.DumpToTable());
                throw new ArgumentException("");
            }
        }

        public static bool ContainsMarkedAuras(this IEnumerable<IAuraProperties> auras)
        {
            // Any stops at the first marked aura; an empty sequence yields false.
            return auras.Any(IsMarkedAura);
        }

        public static bool IsMarkedAura(this IAuraProperties aura)
        {
            // The match is ordinal and case-sensitive: "MyNewAura2" is marked, "newaura" is not,
            // and a null Id never is.
            return aura.Id != null && aura.Id.Contains("NewAura");
        }

        private static readonly IFluentLog Log = typeof(AuraPropertyExtensions).PrepareLogger();
    }
}
