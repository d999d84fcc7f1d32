using System.Collections.ObjectModel;

namespace Agent.Utils;

public static class ObservableCollectionExtensions
{
    /// <summary>
    /// Replaces the items only when the new list differs by count or by the given comparison, so
    /// bound lists keep their selection when nothing changed.
    /// </summary>
    public static void SyncIfChanged<T>(this ObservableCollection<T> target, IReadOnlyList<T> source, Func<T, T, bool> isSame)
    {
        if (target.Count == source.Count && target.Zip(source).All(pair => isSame(pair.First, pair.Second)))
        {
            return;
        }

        target.SyncFrom(source);
    }

    public static void SyncFrom<T>(this ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }
}
