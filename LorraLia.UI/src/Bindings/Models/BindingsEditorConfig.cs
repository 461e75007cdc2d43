/*
 * Versioned settings record with a single ShowBindings flag, starting at version 1.
 */
using System;
using PoeShared.Modularity;

namespace LorraLia.UI.Bindings.Models
{
    public sealed record BindingsEditorConfig : IPoeEyeConfigVersioned
    {
        public bool ShowBindings { get; init; }
        public int Version { get; set; } = 1;
    }
}
