/*
 * Holds settings for a social feed: how many messages to fetch, an invite link and an author name,
 * tagged with a config version number.
 */
using PoeShared.Modularity;

namespace LorraLia.Social.Prism;

public sealed class SocialDiscordConfig : IPoeEyeConfigVersioned
{
    public int MessagesToFetch { get; set; } = 10;
    
    public string InviteLink { get; set; } = @"https://discord.gg/dRzB2q9p";
    
    public string AuthorName { get; set; } = @"Nemesis";

    public int Version { get; set; } = 3;
}
