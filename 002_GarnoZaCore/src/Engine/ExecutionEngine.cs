using GarnoZa.Core.Models;

namespace GarnoZa.Core.Engine;

/// <summary>Execution policy evaluation for each step.</summary>
public interface IActionPolicy
{
    PolicyDecision Evaluate(RecipeStep step, Job job);
}

public enum PolicyDecision { ALLOW, HUMAN_APPROVAL_REQUIRED, DENY }

/// <summary>Idempotency verification for executions. Re-execution is determined from business key and previous status.</summary>
public interface IIdempotencyStore
{
    /// <summary>
    /// Returns null when the key has no successful run; a hit lets the engine skip the job as a
    /// duplicate.
    /// </summary>
    ExecutionRecord? FindSuccess(string businessKey);
    IReadOnlyList<ExecutionRecord> History(string businessKey);
    /// <summary>
    /// Begin and Complete bracket one run of a business key.
    /// </summary>
    void Begin(ExecutionRecord record);
    void Complete(ExecutionRecord record);
}

/// <summary>Execution log output (stdout, file, etc.).</summary>
public interface IExecutionLogSink
{
    void Write(ExecutionLogEntry entry);
}

/// <summary>Classifies what to do when an unexpected state occurs.</summary>
public interface IRecoveryPolicy
{
    /// <summary>
    /// Confidence is weighed with the classification to choose automatic recovery, approval or
    /// stop.
    /// </summary>
    RecoveryDisposition Evaluate(string classification, string suggestedAction, double confidence);
}

public enum RecoveryDisposition { AUTO_RECOVERY_ALLOWED, HUMAN_APPROVAL_REQUIRED, STOP }

/// <summary>How a value was resolved.</summary>
public enum ResolutionMethod { MAPPING, EXACT, NORMALIZED }

/// <summary>Result of an unexpected-state handling loop (retry, human-approval-wait, stop).</summary>
public interface IUnexpectedStateHandler
{
    UnexpectedDecision Handle(UnexpectedContext context);
}

/// <summary>
/// Only failure or handing over to a person.
/// </summary>
public enum UnexpectedDecisionKind { FAIL, HUMAN_REQUIRED }
