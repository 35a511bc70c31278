/*
 * Summarizes one finished job attempt: its identity, final status, start and end times, how many
 * steps ran and where it failed. It also holds the captured output path, collected variables and
 * code mappings still awaiting a decision. ToJobStatus turns the execution status into a job
 * status.
 */
namespace GarnoZa.Core.Models;

/// <summary>
/// Müşteri doğrulaması için standart özet (yakalama yolu, adım, süre, tekrar gönder kararı).
/// </summary>
public sealed class ExecutionResult
{
    public string JobId { get; set; } = "";

    public string BusinessKey { get; set; } = "";

    public string WorkerId { get; set; } = "";

    public int Attempt { get; set; }

    public ExecutionStatus Status { get; set; }

    public DateTimeOffset StartedAt { get; set; }

    public DateTimeOffset CompletedAt { get; set; }

    public int StepsExecuted { get; set; }

    public string? FailureReason { get; set; }

    public string? FailedStep { get; set; }

    public string? CapturePath { get; set; }

    public Dictionary<string, string> Variables { get; set; } = new();

    public List<PendingMapping> PendingMappings { get; set; } = new();

    /// <summary>
    /// SKIPPED_DUPLICATE also maps to SUCCESS. Any status other than the three listed falls through
    /// to FAILED.
    /// </summary>
    public JobStatus ToJobStatus()
        => Status switch
        {
            ExecutionStatus.SUCCESS => JobStatus.SUCCESS,
            ExecutionStatus.SKIPPED_DUPLICATE => JobStatus.SUCCESS,
            ExecutionStatus.HUMAN_REQUIRED => JobStatus.HUMAN_REQUIRED,
            _ => JobStatus.FAILED,
        };
}
