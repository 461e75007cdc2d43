/*
 * Appendable int list whose backing array doubles when full; ToArray copies only the used
 * elements.
 */
using System;
/// <summary>
/// Add returns the new element's index; the seventeenth Add grows the array from 16 slots to 32.
/// </summary>
internal sealed class IntList{int[]Qual;int BondTime;public int Count{get{return BondTime;}}public int this[int Hole]{get{return Qual[Hole];}}public IntList(){Qual=new int[16];}public int Add(int Wit){if(BondTime==Qual.Length){int[]VT=new int[BondTime*2];System.Array.Copy(Qual,VT,BondTime);Qual=VT;}Qual[BondTime]=Wit;return BondTime++;}public int[]ToArray(){int[]VT=new int[BondTime];System.Array.Copy(Qual,VT,BondTime);return VT;}}
