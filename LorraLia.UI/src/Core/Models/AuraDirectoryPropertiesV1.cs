/*
 * Obsolete record storing a directory path with its expanded flag.
 */
using System;

namespace LorraLia.UI.Core.Models;

[Obsolete]
public sealed record AuraDirectoryPropertiesV1
{
    public string Path { get; set; }
    
    public bool IsExpanded { get; set; }
}
