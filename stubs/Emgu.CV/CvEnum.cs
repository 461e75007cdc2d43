// Stand-in for Emgu.CV (not served by any registry): the enum values that LorraLia.OpenCVAuras names, with
// OpenCV's numbers.
namespace Emgu.CV.CvEnum
{
    /// <summary>Element depth: only 8-bit unsigned and 32-bit float matrices are supported.</summary>
    public enum DepthType
    {
        Cv8U = 0,
        Cv32F = 5
    }

    /// <summary>Resize interpolation: bilinear is the only one.</summary>
    public enum Inter
    {
        Linear = 1
    }

    public enum TemplateMatchingType
    {
        CcoeffNormed = 5
    }

    public enum RetrType
    {
        List = 1
    }

    public enum ChainApproxMethod
    {
        ChainApproxSimple = 2
    }

    public enum FontFace
    {
        HersheyComplex = 3
    }
}
