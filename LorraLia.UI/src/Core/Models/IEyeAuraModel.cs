/*
 * Declares the model of one aura, joining naming, bounds, an attached window and aura properties,
 * and adding read-only initialized, ready and active flags.
 */
using System.Windows;
using System.Windows.Forms;
using LorraLia.Shared;
using PoeShared.Native;
using PoeShared.Scaffolding;
using System.Windows.Media;
using Microsoft.Win32.SafeHandles;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;
using Color = System.Windows.Media.Color;
using PoeShared.UI;

namespace LorraLia.UI.Core.Models
{
    public interface IEyeAuraModel: IAuraContext, ICanSetName, IHasName, IHasBounds, IHasAttachedWindow, IAuraModel<AuraModelProperties>
    {
        bool IsInitialized { get; }

        /// <summary>
        /// The new keyword hides an inherited FullPath of the same name and adds a setter here.
        /// </summary>
        new string FullPath { get; set; }

        bool IsReady { get; }

        bool IsActive { get; }

        /// <summary>
        /// The context the aura's parts see: the aura itself.
        /// </summary>
        IEyeAuraModel Context => this;
    }
}
