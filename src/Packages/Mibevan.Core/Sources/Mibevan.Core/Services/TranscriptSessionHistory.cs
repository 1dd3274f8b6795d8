/*
 * Keeps a separate undo/redo stack of transcript edits for each session, holding at most 20
 * entries. Record serializes the items before and after an edit to JSON and keeps only the items
 * whose JSON changed. Restore moves the cursor back or forward. It first checks that the current
 * items still match the side being left, then swaps in the stored side.
 */
namespace Mibevan.Core.Services;

using System.Text.Json;
using Mibevan.Core.Models;
using Mibevan.Core.Serialization;

public sealed class TranscriptSessionHistory
{
    private sealed class History
    {
        public int Cursor { get; set; }
        public List<Change> Changes { get; } = [];
    }

    private sealed record Change(List<SavedItem> Before, List<SavedItem> After);
    private sealed record SavedItem(Guid Id, string Json);

    private readonly Dictionary<Guid, History> sessions = [];

    public static List<TranscriptItem> Snapshot(IEnumerable<TranscriptItem> items) =>
        SubtitleEditingService.Clone(items.ToList());

    public void Record(Guid sessionID, List<TranscriptItem> before, List<TranscriptItem> after)
    {
        var old = before.ToDictionary(item => item.Id, Json);
        var next = after.ToDictionary(item => item.Id, Json);
        // An id counts as changed when it was added, was removed, or its JSON differs.
        // GetValueOrDefault gives null for the missing side.
        var ids = old.Keys
            .Union(next.Keys)
            .Where(id => old.GetValueOrDefault(id) != next.GetValueOrDefault(id))
            .ToHashSet();
        if (ids.Count == 0) return;

        if (!sessions.TryGetValue(sessionID, out var history)) sessions[sessionID] = history = new History();
        // A new edit after an undo drops the redo entries beyond the cursor.
        history.Changes.RemoveRange(history.Cursor, history.Changes.Count - history.Cursor);
        history.Changes.Add(new Change(
            before.Where(item => ids.Contains(item.Id)).Select(item => new SavedItem(item.Id, old[item.Id])).ToList(),
            after.Where(item => ids.Contains(item.Id)).Select(item => new SavedItem(item.Id, next[item.Id])).ToList()));
        // When the stack exceeds 20 entries, the oldest is dropped, and the cursor is then set to
        // the new end.
        if (history.Changes.Count > 20) history.Changes.RemoveAt(0);
        history.Cursor = history.Changes.Count;
    }

    public (List<TranscriptItem> Items, Guid? FocusID)? Restore(
        Guid sessionID,
        List<TranscriptItem> current,
        bool redo = false)
    {
        // Undo needs an entry before the cursor and redo needs one at the cursor. An unknown
        // session also returns null.
        if (!sessions.TryGetValue(sessionID, out var history) || (redo ? history.Cursor >= history.Changes.Count : history.Cursor <= 0))
            return null;

        var change = history.Changes[redo ? history.Cursor : history.Cursor - 1];
        var expected = redo ? change.Before : change.After;
        var target = redo ? change.After : change.Before;
        var ids = change.Before.Select(item => item.Id).Union(change.After.Select(item => item.Id)).ToHashSet();
        var actual = current.Where(item => ids.Contains(item.Id)).ToDictionary(item => item.Id, Json);
        // If the affected items in current no longer match, for example because they were edited
        // outside this history, the whole session history is discarded.
        if (actual.Count != expected.Count || expected.Any(item => actual.GetValueOrDefault(item.Id) != item.Json))
        {
            sessions.Remove(sessionID);
            return null;
        }

        history.Cursor += redo ? 1 : -1;
        // Untouched items keep their order and restored items are appended after them, so the list
        // order can change.
        var restored = current.Where(item => !ids.Contains(item.Id))
            .Concat(target.Select(item => JsonSerializer.Deserialize<TranscriptItem>(item.Json, MibevanJson.Options)!))
            .ToList();
        // Focus goes to the first restored item. It is null when the target side is empty, as when
        // undoing an insertion.
        return (restored, target.FirstOrDefault()?.Id);
    }

    private static string Json(TranscriptItem item) => JsonSerializer.Serialize(item, MibevanJson.Options);
}
