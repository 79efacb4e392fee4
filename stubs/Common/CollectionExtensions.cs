// Stand-in for the maker's library Talrenia.Common: only the members this project calls.
namespace Talrenia.Common.Collections;

public static class CollectionExtensions
{
    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }
}
