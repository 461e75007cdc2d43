/*
 * Saved settings of an image search trigger: on top of the window capture settings, it holds the
 * template's path, the similarity threshold, and the template pixels with their mask.
 */
using System;
using LorraLia.OpenCVAuras.Triggers.WindowCapture;
using LorraLia.Shared;
using Newtonsoft.Json;
using PoeShared.Modularity;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using PoeShared.Logging;

namespace LorraLia.OpenCVAuras.Triggers.ImageSearch
{
    internal class ImageSearchTriggerProperties : WindowCaptureTriggerProperties
    {
        public string ImageFilePath { get; set; }

        [Obsolete("Will be removed soon")]
        public double MinThreshold { get; set; }
        
        public double SimilarityThreshold { get; set; }

        public byte[] ImageData { get; set; }

        public Size ImageSize { get; set; }

        public ImageSearchTriggerProperties()
        {
        }
    }
}
