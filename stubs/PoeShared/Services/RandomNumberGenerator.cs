// Stand-in for the maker's PoeShared library (not served by any registry): random numbers from the
// shared System.Random.
using System;

namespace PoeShared.Services;

public sealed class RandomNumberGenerator : IRandomNumberGenerator
{
    public int Next(int minValue, int maxValue) => Random.Shared.Next(minValue, maxValue);
}
