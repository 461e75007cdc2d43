using LorraLia.OnTopReplica;
using LorraLia.Shared;
using PoeShared.Native;

namespace LorraLia.Controls.Models;

/// <summary>
/// The position of an overlay: the saved position (Properties) and the bounds it gives.
/// </summary>
public interface IComplexPositionModel : IAuraModel<ComplexPositionProperties>, IHasAttachedWindow
{
    ReactiveRectangle Bounds { get; }

    ReactiveRectangle SourceBounds { get; }

    bool IsLinkedToSource { get; }
}
