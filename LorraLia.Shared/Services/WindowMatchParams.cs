using PoeShared.Modularity;

namespace LorraLia.Shared.Services;

/// <summary>
/// Which window an aura part watches: a pattern for the window's class name and one for its title.
/// </summary>
public sealed class WindowMatchParams
{
    public StringMatch ClassName { get; set; }

    public StringMatch Title { get; set; }

    /// <summary>Back to empty patterns.</summary>
    public void Reset()
    {
        ClassName = new StringMatch();
        Title = new StringMatch();
    }
}
