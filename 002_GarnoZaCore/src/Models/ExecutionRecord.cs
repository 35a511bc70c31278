namespace GarnoZa.Core.Models;

/// <summary>
/// Bu iş + deneme için tek satır (tekilleştirme). Gerçek bir işin parçası olan ve
/// <c>worker-executions/worker-executions-yyyyMMdd.jsonl</c> dosyasına yazılan kayıt;
/// <see cref="ExecutionLogEntry"/> ise her adımın ayrıntılı izi.
/// </summary>
public sealed class ExecutionRecord
{
    public string JobId { get; set; } = "";

    public string BusinessKey { get; set; } = "";

    public string WorkerId { get; set; } = "";

    public int Attempt { get; set; }

    public DateTimeOffset StartedAt { get; set; }

    /// <summary>
    /// Null while the attempt is still running; a row with a start time but no completion marks an
    /// unfinished attempt.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; set; }

    public string? ExternalResultId { get; set; }

    /// <summary>
    /// Null until the outcome is known.
    /// </summary>
    public ExecutionStatus? ExecutionStatus { get; set; }

    public string? FailureReason { get; set; }
}
