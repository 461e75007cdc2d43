/*
 * Stores integers in an append-only array that doubles when full, and returns each value's index
 * when it is added.
 */
namespace Blip.EyeMain;
internal sealed class Review {
 private int[] items;
 private int count;
 public int Count => count;
 public int this[int index] => items[index];
 public Review() {
 items = new int[16];
 }
 public int Add(int step) {
 if (count == items.Length) {
   int[] larger = new int[count * 2];
   System.Array.Copy(items, 0, larger, 0, count);
   items = larger;
 }
 items[count] = step;
 // Returns the new item's index before count advances.
 return count++;
 }
 public int[] ToArray() {
 int[] bag = new int[count];
 System.Array.Copy(items, 0, bag, 0, count);
 return bag;
 }
}
