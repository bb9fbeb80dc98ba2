using System.Collections.ObjectModel;

namespace ValleNor.Launcher.Helpers;

public static class CollectionExtensions
{
    /// <summary>Replaces the contents in place, so bound lists keep their collection.</summary>
    public static void ReplaceAll<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        var list = items.ToList();
        collection.Clear();
        foreach (var item in list)
        {
            collection.Add(item);
        }
    }
}
