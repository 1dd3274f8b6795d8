/*
 * Writes the newest JSON snapshot to one path in the background, coalescing rapid publishes so
 * that only the latest pending bytes are written. Publish serialises on the caller's thread and
 * starts a worker if none is running, and the worker drains pending until it is empty. Disable
 * bumps a generation counter and deletes the file, so a write already in flight is discarded
 * rather than restoring the file.
 */
using System.Text.Json;

namespace Mibevan.Core.Services;

/// <summary>単一のMCPスナップショットを原子的に公開する。最新世代のみ非同期保存する。</summary>
public sealed class McpSnapshotPublisher
{
    private readonly string path;
    private readonly JsonSerializerOptions options;
    private readonly object gate = new();
    private byte[]? pending;
    private Task worker = Task.CompletedTask;
    private bool running, enabled;
    /// <summary>
    /// Incremented by Disable; the worker moves its temporary file into place only if this value is
    /// unchanged.
    /// </summary>
    private long generation;

    public McpSnapshotPublisher(string path, JsonSerializerOptions options)
    {
        this.path = path;
        this.options = options;
    }
    public void Publish(object snapshot)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(snapshot, options);
        lock (gate)
        {
            // Publishing again re-enables writing after Disable.
            enabled = true;
            pending = json;
            if (running) return;
            running = true;
            worker = Task.Run(WritePending);
        }
    }
    public void Disable()
    {
        lock (gate)
        {
            enabled = false;
            generation++;
            pending = null;
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    public Task FlushAsync()
    {
        // Returns the current worker task; a Publish made after this call may start a new worker
        // that this task does not cover.
        lock (gate) return worker;
    }
    private void WritePending()
    {
        while (true)
        {
            byte[] json; long observedGeneration;
            lock (gate)
            {
                if (pending is null) { running = false; return; }
                json = pending; pending = null; observedGeneration = generation;
            }
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, json);
                // Under the lock, the move is skipped if publishing is disabled, a Disable
                // happened meanwhile, or a newer snapshot is pending, which the next loop writes.
                lock (gate)
                    if (enabled && generation == observedGeneration && pending is null)
                        File.Move(temporary, path, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally
            {
                // Removes the temporary file when the move was skipped or failed; after a
                // successful move it no longer exists.
                try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
