/*
 * Describes an error as a settable message plus settable text on how to resolve it.
 */
namespace LorraLia.Loader.Security
{
    public interface IErrorDetails
    {
        string Message { get; set; }

        string HowToResolve { get; set; }
    }
}
