/*
 * Settable settings: a message fetch count, an invite link, an author name, and the Version that
 * IHasVersion requires.
 */
using Newtonsoft.Json;
using PoeShared.Modularity;

namespace LorraLia.Social.Prism
{
    internal sealed class SocialDiscordConfig : IPoeEyeConfigVersioned, IPoeEyeConfig, IHasVersion
    {
        public int MessagesToFetch { get; set; }

        public string InviteLink { get; set; }

        public string AuthorName { get; set; }

        public int Version { get; set; }
    }
}
