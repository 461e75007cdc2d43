/*
 * Declares an empty internal service with only a parameterless constructor.
 */
namespace LorraLia.UI.Core.Services
{
    internal sealed class PlaceholderService
    {
        public PlaceholderService()
        {
        }
    }
}
