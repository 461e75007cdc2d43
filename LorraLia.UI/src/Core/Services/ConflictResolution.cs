/*
 * Conflict choices: None, Cancel, and Ignore, Replace and Copy, each with an All variant.
 */
namespace LorraLia.UI.Core.Services
{
    public enum ConflictResolution
    {
        None,
        Cancel,
        Ignore,
        Replace,
        Copy,
        IgnoreAll,
        ReplaceAll,
        CopyAll
    }
}
