/*
 * Shared vocabulary for recipes, recordings and jobs: string constant sets name driver kinds,
 * recognised user-operation kinds and unexpected-state actions, while enums fix job states,
 * execution outcomes and mapping-table scopes.
 */
namespace GarnoZa.Core.Models;

/// <summary>Recipe backend driver kind.</summary>
public static class DriverKinds
{
    public const string Windows = "WINDOWS";
    public const string Web = "WEB";
}

/// <summary>Kinds of recognised user operations.</summary>
public static class RecordedEventKinds
{
    /// <summary>
    /// These kinds are plain strings, not an enum, so a field holding them accepts any text; only
    /// these constants are defined.
    /// </summary>
    public const string WindowOpened = "WINDOW_OPENED";
    public const string WindowActivated = "WINDOW_ACTIVATED";
    public const string WindowClosed = "WINDOW_CLOSED";
    public const string Focus = "FOCUS";
    public const string ValueChanged = "VALUE_CHANGED";
    public const string TextChanged = "TEXT_CHANGED";
    public const string Invoked = "INVOKED";
    public const string Toggled = "TOGGLED";
    public const string Selected = "SELECTED";
    public const string KeyPress = "KEY_PRESS";
    public const string MouseClick = "MOUSE_CLICK";
}

/// <summary>Behaviour on unexpected state detection.</summary>
public static class UnexpectedActions
{
    public const string Fail = "FAIL";
    public const string AiAnalyze = "AI_ANALYZE";
    public const string HumanApproval = "HUMAN_APPROVAL";
}

/// <summary>Job states.</summary>
public enum JobStatus
{
    /// <summary>
    /// Numeric values follow declaration order, QUEUED being 0, so reordering changes any stored
    /// integer.
    /// </summary>
    QUEUED,
    LEASED,
    RUNNING,
    SUCCESS,
    RETRY,
    HUMAN_REQUIRED,
    FAILED,
}

/// <summary>
/// Unlike JobStatus, it has no queue states and adds SKIPPED_DUPLICATE.
/// </summary>
public enum ExecutionStatus { SUCCESS, FAILED, HUMAN_REQUIRED, SKIPPED_DUPLICATE }

/// <summary>Mapping table scope.</summary>
public enum MappingScope { GLOBAL, CUSTOMER, APPLICATION, RECIPE }
