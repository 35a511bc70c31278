/*
 * Two interchangeable stores of execution attempt records, searched by business key for an earlier
 * success or for the full history. The in-memory store keeps one list under a lock and, on
 * Complete, replaces the attempt's record in place, matching on JobId and Attempt. The file store
 * appends every Begin and Complete as one JSON line and rebuilds the latest state on each read, so
 * a later line for the same JobId and Attempt overrides an earlier one.
 */
using System.Text.Json;
using GarnoZa.Core.Models;
using GarnoZa.Core.Serialization;

namespace GarnoZa.Core.Engine;

public sealed class InMemoryIdempotencyStore : IIdempotencyStore
{
    private readonly List<ExecutionRecord> _records = new();
    private readonly object _lock = new();

    public ExecutionRecord? FindSuccess(string businessKey)
    {
        lock (_lock)
        {
            // Returns the first successful record in insertion order, or null when the key never
            // succeeded.
            return _records.FirstOrDefault(r =>
                r.BusinessKey == businessKey && r.ExecutionStatus == ExecutionStatus.SUCCESS);
        }
    }

    public IReadOnlyList<ExecutionRecord> History(string businessKey)
    {
        // The matches are copied under the lock, so callers iterate a snapshot in insertion order.
        lock (_lock) { return _records.Where(r => r.BusinessKey == businessKey).ToList(); }
    }

    public void Begin(ExecutionRecord record)
    {
        lock (_lock) { _records.Add(record); }
    }

    public void Complete(ExecutionRecord record)
    {
        lock (_lock)
        {
            // A Complete with no matching Begin still adds the record instead of being dropped.
            var idx = _records.FindIndex(r => r.JobId == record.JobId && r.Attempt == record.Attempt);
            if (idx >= 0)
                _records[idx] = record;
            else
                _records.Add(record);
        }
    }
}

/// <summary>
/// Durable record store: an append-only JSON Lines file. Each Begin/Complete call
/// appends the latest state of an attempt; the newest record for (JobId, Attempt)
/// wins. Survives process restarts.
/// </summary>
public sealed class JsonFileIdempotencyStore : IIdempotencyStore
{
    private readonly string _path;
    private readonly object _lock = new();

    public JsonFileIdempotencyStore(string path)
    {
        _path = path;
        // GetFullPath resolves a bare file name against the current directory, so GetDirectoryName
        // returns a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    }

    public ExecutionRecord? FindSuccess(string businessKey)
    {
        return ReadAll().Values.FirstOrDefault(r =>
            r.BusinessKey == businessKey && r.ExecutionStatus == ExecutionStatus.SUCCESS);
    }

    public IReadOnlyList<ExecutionRecord> History(string businessKey)
    {
        // Unlike the in-memory store, this history is sorted by StartedAt.
        return ReadAll().Values.Where(r => r.BusinessKey == businessKey)
            .OrderBy(r => r.StartedAt).ToList();
    }

    public void Begin(ExecutionRecord record) => Append(record);

    public void Complete(ExecutionRecord record) => Append(record);

    private void Append(ExecutionRecord record)
    {
        lock (_lock)
        {
            // Begin and Complete both land here, so an attempt normally leaves two lines and the
            // second supersedes the first.
            File.AppendAllText(_path,
                JsonSerializer.Serialize(record, JsonDefaults.Compact) + Environment.NewLine);
        }
    }

    private Dictionary<string, ExecutionRecord> ReadAll()
    {
        var latest = new Dictionary<string, ExecutionRecord>();
        lock (_lock)
        {
            if (!File.Exists(_path))
                return latest;

            // Lines are read in file order, so the last line for a key wins. For example, JobId
            // "j1" with attempt 2 gives the key "j1#2".
            foreach (var line in File.ReadLines(_path))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var rec = JsonSerializer.Deserialize<ExecutionRecord>(line, JsonDefaults.Options);
                if (rec is not null)
                    latest[$"{rec.JobId}#{rec.Attempt}"] = rec;
            }
        }

        return latest;
    }
}
