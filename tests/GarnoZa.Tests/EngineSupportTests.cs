using System.Text.Json;
using GarnoZa.Core.Drivers;
using GarnoZa.Core.Engine;
using GarnoZa.Core.Models;
using GarnoZa.Core.Serialization;

namespace GarnoZa.Tests;

public sealed class EngineSupportTests : IDisposable
{
    /// <summary>
    /// Each test gets its own instance and so its own folder, which Dispose deletes.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "garnoza-engine-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Every record shares business key BK. Only the minute of StartedAt differs, so history order
    /// can be checked.
    /// </summary>
    private static ExecutionRecord Record(string job, ExecutionStatus? status, int minute) => new()
    {
        JobId = job, BusinessKey = "BK", Attempt = 1, ExecutionStatus = status,
        StartedAt = new DateTimeOffset(2026, 1, 1, 9, minute, 0, TimeSpan.Zero),
    };

    [Fact]
    public void The_json_file_store_keeps_the_newest_record_across_instances()
    {
        var path = Path.Combine(_dir, "records", "executions.jsonl");
        var first = new JsonFileIdempotencyStore(path);
        first.Begin(Record("job-2", null, 5));
        first.Begin(Record("job-1", null, 1));
        first.Complete(Record("job-1", ExecutionStatus.SUCCESS, 1));

        // A new instance on the same path must see what the first wrote, so the state lives in the
        // file.
        var second = new JsonFileIdempotencyStore(path);
        Assert.Equal("job-1", second.FindSuccess("BK")?.JobId);
        // History is ordered by start time (minute 1 before minute 5), not by the order Begin was
        // called.
        Assert.Equal(["job-1", "job-2"], second.History("BK").Select(r => r.JobId));

        // Completing as FAILED through the second instance replaces the success, and the first
        // instance must see that.
        second.Complete(Record("job-1", ExecutionStatus.FAILED, 1));
        Assert.Null(first.FindSuccess("BK"));
        Assert.Null(first.FindSuccess("OTHER"));
    }

    [Fact]
    public void The_composite_sink_writes_every_entry_to_each_sink_as_json_lines()
    {
        var path = Path.Combine(_dir, "logs", "worker-execution.jsonl");
        var memory = new InMemoryLogSink();
        using (var file = new JsonLinesLogSink(path))
        {
            var sink = new CompositeLogSink(memory, file);
            sink.Write(new ExecutionLogEntry { Seq = 1, JobId = "job-1", Event = "JOB_START" });
            sink.Write(new ExecutionLogEntry { Seq = 2, JobId = "job-1", Event = "STEP_OK", StepIndex = 0, DurationMs = 12 });
        }

        // The file is read only after the using block has disposed the sink.
        var lines = File.ReadAllLines(path);
        Assert.Equal(2, lines.Length);
        // Null properties are left out of the line: the first entry has no step index.
        Assert.DoesNotContain("stepIndex", lines[0]);
        var back = JsonSerializer.Deserialize<ExecutionLogEntry>(lines[1], JsonDefaults.Options)!;
        // Level comes back as INFO although it was never set.
        Assert.Equal((2, "STEP_OK", 0, 12L, "INFO"), (back.Seq, back.Event, back.StepIndex, back.DurationMs, back.Level));
        Assert.Equal(["JOB_START", "STEP_OK"], memory.Entries.Select(e => e.Event));
    }

    /// <summary>
    /// Only RETRY with confidence of at least 0.85 recovers automatically. Null or abort stops, and
    /// unknown actions need a human at any confidence. Action case is ignored.
    /// </summary>
    [Theory]
    [InlineData(null, 1.0, RecoveryDisposition.STOP)]
    [InlineData("abort", 1.0, RecoveryDisposition.STOP)]
    [InlineData("HUMAN", 1.0, RecoveryDisposition.HUMAN_APPROVAL_REQUIRED)]
    [InlineData("retry", 0.85, RecoveryDisposition.AUTO_RECOVERY_ALLOWED)]
    [InlineData("RETRY", 0.84, RecoveryDisposition.HUMAN_APPROVAL_REQUIRED)]
    [InlineData("REBOOT", 0.99, RecoveryDisposition.HUMAN_APPROVAL_REQUIRED)]
    public void The_recovery_policy_weighs_action_and_confidence(string? action, double confidence, RecoveryDisposition expected) =>
        Assert.Equal(expected, new DefaultRecoveryPolicy().Evaluate("ERROR_DIALOG", action, confidence));

    [Fact]
    public void The_allow_list_compares_bare_process_names()
    {
        // The folder and the .EXE extension are dropped, and the error message shows the bare
        // name.
        var list = ApplicationAllowList.Of("/opt/apps/ShakenSample.EXE");

        Assert.True(list.IsAllowed("shakensample"));
        // Surrounding spaces and case are ignored. A null name is refused rather than throwing.
        Assert.True(list.IsAllowed(" ShakenSample.exe"));
        Assert.False(list.IsAllowed(null!));
        Assert.Equal("Process 'notepad' is not in the application allow list [ShakenSample].",
            Assert.Throws<UiDriverException>(() => list.EnsureAllowed("notepad")).Message);
    }
}
