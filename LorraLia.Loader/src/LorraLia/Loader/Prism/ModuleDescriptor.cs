/*
 * Holds a module's description and three URIs: its main location, its registration address and its
 * profile address.
 */
namespace LorraLia.Loader.Prism
{
    public sealed record ModuleDescriptor
    {
        public string Description { get; set; }

        public string Uri { get; set; }

        public string RegistrationUri { get; set; }

        public string ProfileUri { get; set; }
    }
}
