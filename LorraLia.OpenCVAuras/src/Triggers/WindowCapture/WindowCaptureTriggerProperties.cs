/*
 * Settings shared by every window capture trigger: the region, the window to match, the preview
 * switch, the frame rate and the capture source name. WindowCaptureTriggerBase writes them in
 * VisitSave and reads them in VisitLoad.
 */
using System;
using System.Drawing;
using Emgu;
using Emgu.CV;
using Emgu.CV.Structure;
using LorraLia.OpenCVAuras.Native;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using Newtonsoft.Json;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Bitmap = System.Drawing.Bitmap;
using PoeShared.Logging;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace LorraLia.OpenCVAuras.Triggers.WindowCapture
{
    internal class WindowCaptureTriggerProperties : AuraTriggerPropertiesBase, IWindowCaptureTriggerProperties
    {
        public Rectangle WindowRegion { get; set; }

        public WindowMatchParams WindowMatchParams { get; set; }

        public bool EnablePreview { get; set; }

        public double TargetFramesPerSecond { get; set; }

        /// <summary>
        /// The capture source is stored by name, and ResolveByName maps a name that is no longer
        /// known to the first known source.
        /// </summary>
        public string CaptureSourceName { get; set; }

        public override int Version { get; set; } 
    }
}
