/*
 * Holds the settings for a subscription that reads auras from a local folder: the folder path and
 * a version number, which a new instance sets to 1.
 */
namespace LorraLia.UI.Sync.Subscriptions;

public sealed record LocalFolderAuraSubscriptionConfig : AuraFolderSubscriptionConfig
{
    private string? folderPath;
    private int version;

    public string? FolderPath
    {
        get
        {
            return folderPath;
        }
        set
        {
            folderPath = value;
        }
    }

    /// <summary>
    /// Null and empty paths both count as invalid, so only a non-empty path makes the config
    /// usable.
    /// </summary>
    public override bool IsValid => !string.IsNullOrEmpty(FolderPath);

    public override int Version
    {
        get
        {
            return version;
        }
        set
        {
            version = value;
        }
    }

    public LocalFolderAuraSubscriptionConfig()
    {
        version = 1;
    }
}
