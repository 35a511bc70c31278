/*
 * Holds one row of the per-attempt execution log. Each row carries the job, worker, recipe and
 * attempt identity. Optional step fields, timing, capture path and free-form data can be added to
 * it.
 */
using System.Text.Json.Serialization;

namespace GarnoZa.Core.Models;

/// <summary>
/// <c>worker-logs/worker-execution.jsonl</c> satiri (her deneme icin: BASLADI / TAMAMLANDI).
/// </summary>
public sealed class ExecutionLogEntry
{
    /// <summary>Satır sırası (artan).</summary>
    public int Seq { get; set; }

    public DateTimeOffset Timestamp { get; set; }

    public string JobId { get; set; } = "";

    public string WorkerId { get; set; } = "";

    public string RecipeId { get; set; } = "";

    public string RecipeVersion { get; set; } = "";

    public int Attempt { get; set; }

    public int? StepIndex { get; set; }

    public string? Action { get; set; }

    public string? StepName { get; set; }

    public string? Target { get; set; }

    /// <summary>
    /// Defaults to INFO, so a row built without setting a level is written as INFO.
    /// </summary>
    public string Level { get; set; } = "INFO";

    public string Event { get; set; } = "";

    public string? Message { get; set; }

    public long? DurationMs { get; set; }

    public string? CapturePath { get; set; }

    /// <summary>
    /// Extra values keyed by name. Object values are serialized by their runtime type.
    /// </summary>
    public Dictionary<string, object>? Data { get; set; }
}
