/*
 * Stored settings of the colour trigger: a target colour and a threshold compared against
 * similarity scores from 0 to 1. They are added to the shared window-capture settings and copied
 * by the trigger's VisitLoad and VisitSave.
 */
using System.Drawing;
using System.Windows.Media;
using LorraLia.OpenCVAuras.Triggers.WindowCapture;
using LorraLia.Shared;
using Emgu.CV;
using Emgu.CV.Structure;
using Image = Emgu.CV.Image<Emgu.CV.Structure.Bgr, byte>;
using Color = System.Windows.Media.Color;
using Rectangle = System.Drawing.Rectangle;

namespace LorraLia.OpenCVAuras.Triggers.ColorSearch
{
    internal class ColorSearchTriggerProperties : WindowCaptureTriggerProperties
    {
        public double ColorSimilarityThreshold { get; set; }

        public Color TargetColor { get; set; }

        public ColorSearchTriggerProperties()
        {
        }
    }
}
