/*
 * A node with a flag, a 16-bit label and left and right links.
 */
namespace Blip.EyeMain;
internal sealed class Subject {
 internal bool Side;
 internal ushort Label;
 internal Subject Left;
 internal Subject Right;
}
