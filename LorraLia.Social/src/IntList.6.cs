using System;
using System.Runtime.CompilerServices;
/// A very fast, simple list that can store integers with minimal overhead.
internal sealed class IntList{private int[]items;private int count;public int Count =>count;[IndexerName("Item")]public int this[int index]=>items[index];public IntList(){items=new int[16];}
///<summary>Adds a value to the list. This list can contain duplicates.</summary>
public int Add(int value){if(count==items.Length){var grown=new int[count*2];Array.Copy((Array)items,0,(Array)grown,0,count);items=grown;}items[count]=value;return count++;}public int[]ToArray(){var dest=new int[count];Array.Copy((Array)items,0,(Array)dest,0,count);return dest;}}
