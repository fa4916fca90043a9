/*
 * Keeps up to eight recent playback entries, newest first, with each item id appearing once.
 * `Payload` exports them as anonymous objects.
 */
namespace WELVORO.Windows.Models;

internal sealed class RecentPlaybackHistory
{
    public void Record(string itemId, string title, string meaning, string phonetic = "")
    {
        // Recording the current newest item again changes nothing, even when its title or meaning
        // differs.
        if (_items.FirstOrDefault()?.ItemId == itemId) return;
        Remove(itemId);
        _items.Insert(0, new Entry(itemId, title, phonetic, meaning));
        // Each call inserts once, so dropping index 8 caps the list at eight.
        if (_items.Count > 8) _items.RemoveAt(8);
    }

    public void Clear() => _items.Clear();

    public void Remove(string itemId) => _items.RemoveAll(item => item.ItemId == itemId);

    public bool Contains(string itemId) => _items.Any(item => item.ItemId == itemId);

    public object Payload => new
    {
        revision = 2,
        entries = _items.Select(item => new { id = item.ItemId, title = item.Title, phonetic = item.Phonetic, meaning = item.Meaning }).ToArray(),
    };

    internal sealed record Entry(string ItemId, string Title, string Phonetic, string Meaning);
    private readonly List<Entry> _items = [];
}
