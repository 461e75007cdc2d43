/*
 * Main window settings saved with Newtonsoft.Json: bounds, list width, tray and topmost behaviour,
 * tree filter options and aura sort rules.
 */
using System;
using System.Windows;
using LorraLia.UI.AuraTree.Services;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PoeShared.Converters;
using PoeShared.Modularity;

namespace LorraLia.UI.Prism.Modularity;

public sealed record LorraLiaMainWindowConfig : IPoeEyeConfigVersioned
{
    public Rect MainWindowBounds { get; set; }
    
    public double ListWidth { get; set; }
    
    public bool StartMinimized { get; set; }
    
    public bool MinimizeToTray { get; set; }

    public bool Topmost { get; set; }

    /// <summary>
    /// Archive display and pausing auras while the window is active both default to on, so a config
    /// file without these keys starts with them enabled.
    /// </summary>
    public bool ShowArchive { get; set; } = true;

    public string? TreeFilter { get; set; }

    public bool TreeFilterMatchCase { get; set; }

    public bool TreeFilterIsRegex { get; set; }
    
    public bool PauseAurasWhenWindowIsActive { get; set; } = true;
    
    public AuraSortType[] AuraSortRules { get; set; }

    /// <summary>
    /// The window state is written as its enum name rather than as a number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public WindowState WindowState { get; set; }
    
    public int Version { get; set; } = 1;
}
