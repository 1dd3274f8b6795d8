/*
 * Persists credit-usage completions to a JSON file before they are sent to a server. Pending lists
 * them per server and owner, and Acknowledge or RemoveAccount deletes them. Every
 * read-modify-write holds a lock shared by all instances with the same full path. Writes go to a
 * uniquely named temporary file that is flushed and then moved over the journal. Enqueue is
 * idempotent per server, owner and reservation, and OwnerId takes the owner from the token's sub
 * claim.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Mibevan.Core.Services;

public sealed record PendingCreditCompletion(
    Guid Id,
    string Server,
    string OwnerId,
    string ReservationId,
    long ConsumedMilliseconds,
    bool Cancelled);

/// <summary>サーバへ送信する前の利用時間完了要求を同一パスで直列に保存する。</summary>
public sealed class CreditCompletionJournal
{
    /// <summary>
    /// Static, so separate instances using the same path share one lock; the constructor normalises
    /// the path so that different spellings of it map to the same key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.Ordinal);
    private readonly string path;
    public static CreditCompletionJournal Shared { get; } = new CreditCompletionJournal(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mibevan",
        "pending-credit-completions.json"));
    public CreditCompletionJournal(string path) => this.path = Path.GetFullPath(path);
    private object Gate => Gates.GetOrAdd(path, _ => new object());

    /// <summary>
    /// Decodes only the payload segment of a three-part JWT-style token and reads its sub claim.
    /// </summary>
    public static string OwnerId(string accessToken)
    {
        var parts = accessToken.Split('.');
        if (parts.Length != 3) throw new InvalidDataException("利用時間の送信元アカウントを確認できません。");
        // Converts base64url to standard base64 and pads the text to a multiple of 4: a length of
        // 10 pads to 12.
        var encoded = parts[1].Replace('-', '+').Replace('_', '/');
        using var document = JsonDocument.Parse(Convert.FromBase64String(encoded
            .PadRight((encoded.Length + 3) / 4 * 4, '=')));
        var owner = document.RootElement.GetProperty("sub").GetString();
        if (string.IsNullOrWhiteSpace(owner)) throw new InvalidDataException("利用時間の送信元アカウントを確認できません。");
        return owner;
    }

    /// <summary>(server, account, reservation) ごとに一回だけ、ディスク保存後に返す。</summary>
    public PendingCreditCompletion Enqueue(string server, string ownerId, string reservationId,
        long consumedMilliseconds, bool cancelled)
    {
        if (consumedMilliseconds < 0) throw new ArgumentOutOfRangeException(nameof(consumedMilliseconds));
        lock (Gate)
        {
            var entries = Read();
            var existing = entries.Find(x => x.Server == server && x.OwnerId == ownerId &&
                x.ReservationId == reservationId);
            // A repeat with identical values returns the stored entry and its Id; differing values
            // throw instead of overwriting it.
            if (existing is not null)
            {
                if (existing.ConsumedMilliseconds != consumedMilliseconds || existing.Cancelled != cancelled)
                    throw new InvalidDataException("保存済みの利用時間と確定内容が一致しません。");
                return existing;
            }
            var entry = new PendingCreditCompletion(Guid.NewGuid(), server, ownerId, reservationId,
                consumedMilliseconds, cancelled);
            entries.Add(entry);
            Write(entries);
            return entry;
        }
    }

    public IReadOnlyList<PendingCreditCompletion> Pending(string server, string ownerId)
    {
        lock (Gate) return Read().Where(x => x.Server == server && x.OwnerId == ownerId).ToArray();
    }
    public void RemoveAccount(string server, string ownerId)
    {
        lock (Gate)
        {
            var entries = Read();
            if (entries.RemoveAll(x => x.Server == server && x.OwnerId == ownerId) > 0) Write(entries);
        }
    }
    public void Acknowledge(Guid id)
    {
        lock (Gate)
        {
            var entries = Read();
            if (entries.RemoveAll(x => x.Id == id) > 0) Write(entries);
        }
    }
    private List<PendingCreditCompletion> Read()
    {
        // A missing file means there are no pending entries, while a file holding JSON null
        // throws.
        if (!File.Exists(path)) return [];
        return JsonSerializer.Deserialize<List<PendingCreditCompletion>>(File.ReadAllBytes(path))
            ?? throw new InvalidDataException("未送信の利用時間を読み取れません。");
    }
    private void Write(List<PendingCreditCompletion> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew and the GUID name keep concurrent writers off each other's temporary file,
            // and Flush(true) pushes the data to disk before the move.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, entries);
                stream.Flush(true);
            }
            // The overwriting move replaces the journal with the complete new content.
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // The file is still present only if the move did not happen, for example after a
            // serialisation or I/O failure.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
