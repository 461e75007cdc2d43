/*
 * Holds a provider's description and its main, registration and profile URIs.
 */
namespace LorraLia.Loader.Prism
{
    public sealed record ProviderInfo
    {
        public string Description { get; set; }
        public string Uri { get; set; }
        public string RegistrationUri { get; set; }
        public string ProfileUri { get; set; }
    }
}
