/*
 * Serialized record holding an id, a path, an expanded flag and a creation time, with schema
 * version 4.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using LorraLia.Shared;

namespace LorraLia.UI.Core.Models
{
    public sealed record AuraDirectoryProperties : AuraPropertiesBase, IHasTimestamp
    {
        [NotNull]
        public string Id { get; set; }

        [NotNull]
        public string Path { get; set; }

        public bool IsExpanded { get; set; }

        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Derived from Path and skipped by JSON; a null or empty Path gives false.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => !string.IsNullOrEmpty(Path);

        public override int Version { get; set; } = 4;
    }
}
