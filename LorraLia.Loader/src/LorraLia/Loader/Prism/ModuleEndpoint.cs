/*
 * Holds a module endpoint's description plus its main, registration and profile URIs as settable
 * strings.
 */
using System;

namespace LorraLia.Loader.Prism
{
    public sealed record ModuleEndpoint
    {
        public string Description { get; set; }
        public string Uri { get; set; }
        public string RegistrationUri { get; set; }
        public string ProfileUri { get; set; }
    }
}
