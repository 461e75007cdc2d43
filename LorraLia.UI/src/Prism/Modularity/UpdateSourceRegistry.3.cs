/*
 * Holds a single shared array of update sources, each pairing a URI with a description.
 */
using System;
using System.Linq;
using PoeShared.Squirrel.Updater;

namespace LorraLia.UI.Prism.Modularity
{
    internal static class UpdateSourceRegistry
    {
        /// <summary>
        /// Readonly only stops the field being reassigned; array slots and each entry's settable
        /// properties can still be changed by callers.
        /// </summary>
        public static readonly UpdateSourceInfo[] UpdateSources = new[]
        {
            new UpdateSourceInfo {Uri = @"https://overbyte.eu/stuff/snapshot/", Description = "Overbyte"},
            new UpdateSourceInfo {Uri = @"https://www.youtube.com/watch?v=oHg5SJYRHA0", Description = "Update from undefined path"},
        };
    }
}
