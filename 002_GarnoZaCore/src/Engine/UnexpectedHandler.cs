using GarnoZa.Core.Models;

namespace GarnoZa.Core.Engine;

/// <summary>An unrecognized state detected on screen.</summary>
public sealed class UnexpectedContext
{
    public int StepIndex { get; init; }
    public RecipeStep? Step { get; init; }
    public Job Job { get; init; } = new();
    public Recipe Recipe { get; init; } = new();
    public string? ActiveWindowTitle { get; init; }
    public string? CapturePath { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>Result of handling an <see cref="UnexpectedContext"/>: a recovery instruction.</summary>
public sealed record UnexpectedDecision(
    UnexpectedDecisionKind Kind,
    string Classification,
    double Confidence,
    string Message)
{
    public string? SuggestedAction { get; init; }
    public string? Disposition { get; init; }
}

/// <summary>
/// The default policy: aborts on a missing or ABORT action, sends HUMAN to human approval, and
/// allows auto-recovery only for listed actions at or above the confidence floor. Everything
/// else requires human approval.
/// </summary>
public sealed class DefaultRecoveryPolicy : IRecoveryPolicy
{
    /// <summary>Actions the policy is willing to consider autonomously.</summary>
    public ISet<string> AutoRecoverableActions { get; init; }
        = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { RecoveryActions.Relogin, RecoveryActions.Retry, RecoveryActions.Wait };

    /// <summary>Minimum AI confidence required to even consider auto-recovery.</summary>
    public double AutoRecoveryConfidenceFloor { get; init; } = 0.85;

    public RecoveryDisposition Evaluate(string classification, string? suggestedAction, double confidence)
    {
        // A null or empty suggestion is treated like ABORT, so the absence of advice stops the run
        // instead of escalating.
        if (string.IsNullOrEmpty(suggestedAction) || suggestedAction.Equals(RecoveryActions.Abort,
                StringComparison.OrdinalIgnoreCase))
            return RecoveryDisposition.STOP;
        // HUMAN is checked before the auto list, so it escalates even if someone adds it to
        // AutoRecoverableActions.
        if (suggestedAction.Equals(RecoveryActions.Human, StringComparison.OrdinalIgnoreCase))
            return RecoveryDisposition.HUMAN_APPROVAL_REQUIRED;
        // Both conditions must hold: for example RETRY at 0.84 with the default 0.85 floor still
        // goes to a human. The floor is inclusive.
        if (AutoRecoverableActions.Contains(suggestedAction) && confidence >= AutoRecoveryConfidenceFloor)
            return RecoveryDisposition.AUTO_RECOVERY_ALLOWED;
        // Any unlisted action, including names outside RecoveryActions.All, ends here rather than
        // being rejected.
        return RecoveryDisposition.HUMAN_APPROVAL_REQUIRED;
    }
}

/// <summary>Recovery action names.</summary>
public static class RecoveryActions
{
    public const string Relogin = "RELOGIN";
    public const string Retry = "RETRY";
    public const string Wait = "WAIT";
    public const string Human = "HUMAN";
    public const string Abort = "ABORT";

    /// <summary>
    /// Case-insensitive, so "retry" and "RETRY" are the same action, consistent with the
    /// comparisons in the policy.
    /// </summary>
    public static readonly ISet<string> All = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { Relogin, Retry, Wait, Human, Abort };
}

/// <summary>
/// Handler that always escalates to a human operator.
/// </summary>
public sealed class EscalateToHumanHandler : IUnexpectedStateHandler
{
    /// <summary>
    /// Confidence 0.0 and classification UNKNOWN are fixed; the context's message is appended
    /// unchanged.
    /// </summary>
    public UnexpectedDecision Handle(UnexpectedContext context)
        => new(UnexpectedDecisionKind.HUMAN_REQUIRED, "UNKNOWN", 0.0,
            "AI analysis is not available in Phase 1. Escalating to a human operator: "
            + context.Message);
}
