/*
 * Runtime pieces around step execution: a policy that decides whether a step may run without a
 * person's approval, plus three audit sinks that write each log entry to a list, to a JSON Lines
 * file opened in append mode, or to the console.
 */
using System.Text.Json;
using GarnoZa.Core.Models;
using GarnoZa.Core.Serialization;

namespace GarnoZa.Core.Engine;

/// <summary>
/// Pure decision policy.
/// </summary>
public sealed class DefaultActionPolicy : IActionPolicy
{
    /// <summary>Set by callers that have already obtained human approval.</summary>
    public bool HumanPreApproved { get; init; }

    public PolicyDecision Evaluate(RecipeStep step, Job job)
    {
        // The explicit approval action and any step flagged Dangerous are held back unless
        // HumanPreApproved is set; every other step is allowed.
        if (step.Action == "HUMAN_APPROVAL" || step.Dangerous)
            return HumanPreApproved ? PolicyDecision.ALLOW : PolicyDecision.HUMAN_APPROVAL_REQUIRED;

        return PolicyDecision.ALLOW;
    }
}

/// <summary>In-memory audit sink.</summary>
public sealed class InMemoryLogSink : IExecutionLogSink
{
    public List<ExecutionLogEntry> Entries { get; } = new();
    public void Write(ExecutionLogEntry entry) => Entries.Add(entry);
}

/// <summary>Append-only JSON Lines audit sink.</summary>
public sealed class JsonLinesLogSink : IExecutionLogSink, IDisposable
{
    private readonly StreamWriter _writer;

    public string Path { get; }

    public JsonLinesLogSink(string path)
    {
        Path = path;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        // AutoFlush pushes each line to the file as it is written. The writer stays open until
        // Dispose.
        _writer = new StreamWriter(path, append: true) { AutoFlush = true };
    }

    public void Write(ExecutionLogEntry entry) =>
        _writer.WriteLine(JsonSerializer.Serialize(entry, JsonDefaults.Compact));

    public void Dispose() => _writer.Dispose();
}

/// <summary>Human-readable console sink.</summary>
public sealed class ConsoleLogSink : IExecutionLogSink
{
    public void Write(ExecutionLogEntry e)
    {
        // StepIndex is shown one-based, so index 0 prints as "[1] ". Null parts are left out, and
        // Level and Event are left-aligned in widths of 5 and 16.
        var step = e.StepIndex is null ? "" : $"[{e.StepIndex + 1}] ";
        var action = e.Action is null ? "" : $"{e.Action} ";
        var stepName = e.StepName is null ? "" : $"({e.StepName}) ";
        var dur = e.DurationMs is null ? "" : $" {e.DurationMs}ms";
        Console.WriteLine(
            $"{e.Timestamp:HH:mm:ss.fff} {e.Level,-5} {e.Event,-16} {step}{action}{stepName}{e.Message}{dur}");
    }
}
