using System.Drawing;
using PoeShared.Scaffolding;

namespace LorraLia.OnTopReplica;

/// <summary>
/// The product's own code (no file of the first commit holds it): a rectangle on the screen whose
/// changes are observed; Bounds, Location and Size are one value seen three ways.
/// </summary>
public sealed class ReactiveRectangle : DisposableReactiveObject
{
    private Rectangle bounds;

    public Rectangle Bounds
    {
        get => bounds;
        set
        {
            if (bounds == value)
            {
                return;
            }

            bounds = value;
            RaisePropertyChanged(nameof(Bounds));
            RaisePropertyChanged(nameof(Location));
            RaisePropertyChanged(nameof(Size));
        }
    }

    public Point Location
    {
        get => bounds.Location;
        set => Bounds = new Rectangle(value, bounds.Size);
    }

    public Size Size
    {
        get => bounds.Size;
        set => Bounds = new Rectangle(bounds.Location, value);
    }

    public void SetValue(Rectangle value) => Bounds = value;

    public void Reset() => Bounds = Rectangle.Empty;
}
