// Stand-in for the maker's PoeShared library (not served by any registry): two values are equal
// when they are of one type and their JSON forms are equal.
using Newtonsoft.Json.Linq;

namespace PoeShared.Services;

public sealed record ComparisonResult(bool AreEqual);

public sealed class ComparisonService : IComparisonService
{
    public ComparisonResult Compare(object first, object second)
    {
        if (first == null || second == null)
        {
            return new ComparisonResult(first == second);
        }

        return new ComparisonResult(first.GetType() == second.GetType() && JToken.DeepEquals(JToken.FromObject(first), JToken.FromObject(second)));
    }
}
