/*
 * Writes any object to text and reads text back as aura properties.
 */
using LorraLia.UI.Core.Models;

namespace LorraLia.UI.MainWindow.Models;

internal interface IAuraSerializer
{
    string Serialize(object data);

    OverlayAuraProperties[] Deserialize(string content);
}
