/*
 * Wraps configuration metadata as aura properties, forwarding Version to it and exposing its
 * assembly name as ModuleName. The text form uses the fixed label UnknownModel and appends the
 * metadata fields.
 */
using System;
using System.Text;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using PoeShared.Modularity;

namespace LorraLia.UI.Core.Models
{
    internal sealed record AuraPropertiesWithMetadata : AuraPropertiesBase
    {
        public AuraPropertiesWithMetadata(PoeConfigMetadata<IAuraProperties> metadata)
        {
            Metadata = metadata;
        }
        
        public PoeConfigMetadata<IAuraProperties> Metadata { get; }

        public string ModuleName => Metadata.AssemblyName;
        
        public override int Version
        {
            // Writes through to the metadata; the getter maps a missing version to 0.
            set => Metadata.Version = value;
            get => Metadata.Version.GetValueOrDefault();
        }	

        /// <summary>
        /// Uses the usual record layout "Label { members }", giving for example "UnknownModel {
        /// ..., Metadata = ..., ModuleName = X }".
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("UnknownModel");
            builder.Append(" { ");
            // This override always returns true, so the space before the closing brace is always
            // added.
            if (PrintMembers(builder)) 
            {
                builder.Append(" ");
            }

            builder.Append("}");
            return builder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder) 
        {
            // A separator is added only if the base printed members, so the text never starts with
            // ", ".
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }

            builder.Append(nameof(Metadata));
            builder.Append(" = ");
            // The cast selects the object overload of Append, which writes the value's ToString
            // and nothing for null.
            builder.Append((object?) Metadata);
            builder.Append(", ");
            builder.Append(nameof(ModuleName));
            builder.Append(" = ");
            builder.Append((object?) ModuleName);
            return true;
        }
    }
}
