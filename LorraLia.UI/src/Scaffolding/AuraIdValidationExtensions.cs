/*
 * Extension methods that reject a collection of auras if any aura's Id contains the text
 * DuplicateId_.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorraLia.Shared;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Scaffolding;

internal static class AuraIdValidationExtensions
{
    private static readonly IFluentLog log = typeof(AuraIdValidationExtensions).PrepareLogger();

    public static void ValidateAuraIds(this IEnumerable<IAuraProperties> auras)
    {
        if (auras.HasAuraWithMatchingId())
        {
            // The whole collection is logged as a table before throwing, so the matching entries
            // can be found.
            log.Warn($"List of duplicated auras:\n{auras.DumpToTable()}");
            throw new ArgumentException("List of auras contains duplicated identifiers");
        }
    }

    public static bool HasAuraWithMatchingId(this IEnumerable<IAuraProperties> auras)
    {
        return auras.Any(x => x.IsIdMatch());
    }

    public static bool IsIdMatch(this IAuraProperties aura)
    {
        // A null Id never matches, so auras without an identifier pass validation.
        return aura.Id != null 
               && aura.Id.Contains("DuplicateId_");
    }
}
