using PoeShared.Modularity;

namespace LorraLia.Shared.Services;

/// <summary>
/// Which window an aura part watches: a pattern for the window's class name, a window expression
/// (a title, a process name or a window handle) and, when several windows match, which one (1 for
/// the first; 0 for all).
/// </summary>
public struct WindowMatchParams
{
    public WindowMatchParams()
    {
    }

    public WindowMatchParams(string title)
    {
        Title = title;
    }

    public StringMatch ClassName { get; set; }

    public string Title { get; set; }

    public int Index { get; set; }

    /// <summary>The match that a window expression stands for.</summary>
    public static WindowMatchParams FromExpression(string expression) => new(expression);

    /// <summary>Back to empty patterns.</summary>
    public void Reset()
    {
        ClassName = new StringMatch();
        Title = default;
        Index = default;
    }

    public override string ToString() => $"{Title}{(Index > 0 ? $" #{Index}" : string.Empty)}";
}
