// Stand-in for the maker's PoeShared library (not served by any registry): random numbers, so
// that callers can be given another source.
namespace PoeShared.Services;

public interface IRandomNumberGenerator
{
    int Next(int minValue, int maxValue);
}
