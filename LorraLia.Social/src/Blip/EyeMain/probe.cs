/*
 * Maps an integer to one of a fixed set of constant results, and holds two Subject references.
 */
namespace Blip.EyeMain;
internal sealed class Probe {
 internal Subject root;
 internal Subject leftmost;
 internal static int Round(int prime) {
 int v = prime;
 // Cases are keyed on the input minus a fixed offset, and any difference not listed falls through
 // to the default constant.
 switch (v - unchecked(9248659 - 9248581)) {
 case 6: return unchecked(-(16 << 4)) >> 7;
 case 1: return -87798904 ^ 87798889;
 case 0: return unchecked(-(104)) >> 2;
 case 8: return unchecked(~(-(369632161) - -618899057) + 249266870);
 case 5: return unchecked(-~-417100313 - -417100304);
 case 4: return unchecked(-(4));
 case 2: return ~231 >> 3;
 case 3: return unchecked(~(365138313 ^ -207825466) + -429964240);
 case 20: return unchecked((-260105009 ^ -213110370) - 314924099 - -261238513);
 case 16: return unchecked(-(7));
 case 12: return ~(55300540 ^ 55300480);
 default: return unchecked(-(287470962) - -287470961);
 }
 }
}
