/*
 * Defines the mutable data model for recipes (parameters, mappings, step trees, success and
 * unexpected handling), element selectors and conditions, and recorded sessions of element events.
 * Properties carry defaults, so a document that omits them still yields non-null lists and default
 * strings. Selector's computed flags are marked ignored for both System.Text.Json and YamlDotNet,
 * so they never appear in serialized output. ElementSnapshot bridges the two halves by turning a
 * recorded element into a Selector.
 */
using System.Text.Json.Serialization;
using YamlDotNet.Serialization;

namespace GarnoZa.Core.Models;

public static class Actions
{
    public const string WaitWindow = "WAIT_WINDOW";
    public const string SetText = "SET_TEXT";
    public const string Click = "CLICK";
    public const string Select = "SELECT";
    public const string Check = "CHECK";
    public const string KeyPress = "KEY_PRESS";
    public const string Wait = "WAIT";
    public const string WaitFor = "WAIT_FOR";
    public const string ReadText = "READ_TEXT";
    public const string Capture = "CAPTURE";
    public const string Assert = "ASSERT";
    public const string Branch = "BRANCH";
    public const string AiAnalyze = "AI_ANALYZE";
    public const string HumanApproval = "HUMAN_APPROVAL";
    public const string Complete = "COMPLETE";
    public const string Fail = "FAIL";

    /// <summary>
    /// Uses the default case-sensitive comparer, so "click" is not a member; a new constant must
    /// also be added here.
    /// </summary>
    public static readonly ISet<string> All = new HashSet<string>
    {
        WaitWindow, SetText, Click, Select, Check, KeyPress, Wait, WaitFor,
        ReadText, Capture, Assert, Branch, AiAnalyze, HumanApproval, Complete, Fail,
    };
}

public sealed class Recipe
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Defaults apply when a recipe omits these keys: Version "0.1" and Driver "WINDOWS".
    /// </summary>
    public string Version { get; set; } = "0.1";
    public string? Description { get; set; }
    public string Driver { get; set; } = "WINDOWS";
    public ApplicationSpec? Application { get; set; }
    public List<ParameterSpec> Parameters { get; set; } = new();
    public Dictionary<string, Dictionary<string, string>> Mappings { get; set; } = new();
    public List<RecipeStep> Steps { get; set; } = new();
    public SuccessSpec? Success { get; set; }
    public UnexpectedSpec? Unexpected { get; set; }
}

public sealed class ApplicationSpec
{
    public string? Process { get; set; }
    public string? Launch { get; set; }
    public string? Url { get; set; }
}

public sealed class ParameterSpec
{
    public string Name { get; set; } = "";
    public bool Required { get; set; }
    public string? Description { get; set; }
    public string? Default { get; set; }
}

public sealed class RecipeStep
{
    public string Action { get; set; } = "";
    public string? Name { get; set; }
    public Selector? Target { get; set; }
    public string? Value { get; set; }
    public string? Mapping { get; set; }
    public Condition? Condition { get; set; }
    public int? TimeoutMs { get; set; }
    public string? SaveAs { get; set; }
    public bool Dangerous { get; set; }
    /// <summary>
    /// Then and Else hold nested steps, so a recipe's steps form a tree rather than a flat list.
    /// </summary>
    public List<RecipeStep>? Then { get; set; }
    public List<RecipeStep>? Else { get; set; }
    public string? Message { get; set; }

    /// <summary>
    /// Example: Action "CLICK" with Name "OK" gives "CLICK (OK)"; without a name only "CLICK".
    /// </summary>
    public override string ToString() => Name != null ? $"{Action} ({Name})" : Action;
}

public sealed class Selector
{
    public string? AutomationId { get; set; }
    public string? Name { get; set; }
    public string? ControlType { get; set; }
    public string? ClassName { get; set; }
    public int? Index { get; set; }
    public string? Title { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }

    [JsonIgnore]
    [YamlIgnore]
    public bool IsEmpty =>
        AutomationId == null && Name == null && ControlType == null && ClassName == null &&
        Index == null && Title == null && X == null && Y == null;

    [JsonIgnore]
    [YamlIgnore]
    public bool HasStructuralInfo => AutomationId != null || Name != null || ClassName != null || Title != null;

    public override string ToString()
    {
        var parts = new List<string>();
        if (AutomationId != null) parts.Add($"automationId={AutomationId}");
        if (Name != null) parts.Add($"name={Name}");
        if (ControlType != null) parts.Add($"controlType={ControlType}");
        if (ClassName != null) parts.Add($"className={ClassName}");
        if (Index != null) parts.Add($"index={Index}");
        if (Title != null) parts.Add($"title={Title}");
        // Coordinates print only when both are set; X=5, Y=9 gives "xy=(5,9)".
        if (X != null && Y != null) parts.Add($"xy=({X},{Y})");
        // Example: AutomationId "btnOk" and ControlType "Button" give "{automationId=btnOk,
        // controlType=Button}".
        return "{" + string.Join(", ", parts) + "}";
    }
}

public sealed class Condition
{
    public Selector? Target { get; set; }
    public string? TextContains { get; set; }
    public string? TextEquals { get; set; }
    public bool? Exists { get; set; }
    public string? WindowTitle { get; set; }

    public override string ToString()
    {
        var parts = new List<string>();
        // The target is rendered through Selector.ToString, so its braces nest inside this one.
        if (Target != null) parts.Add($"target={Target}");
        if (TextContains != null) parts.Add($"textContains={TextContains}");
        if (TextEquals != null) parts.Add($"textEquals={TextEquals}");
        if (Exists != null) parts.Add($"exists={Exists}");
        if (WindowTitle != null) parts.Add($"windowTitle={WindowTitle}");
        return "{" + string.Join(", ", parts) + "}";
    }
}

public sealed class SuccessSpec
{
    public Condition? Condition { get; set; }
}

public sealed class UnexpectedSpec
{
    /// <summary>
    /// Defaults to the same text as Actions.Fail.
    /// </summary>
    public string Action { get; set; } = "FAIL";
}

public sealed class ElementSnapshot
{
    public string? AutomationId { get; set; }
    public string? Name { get; set; }
    public string? ControlType { get; set; }
    public string? ClassName { get; set; }
    public string? ProcessName { get; set; }
    public string? WindowTitle { get; set; }
    public Rect? Bounds { get; set; }
    public bool IsPassword { get; set; }
    public bool IsReadOnly { get; set; }

    /// <summary>
    /// Falls back only when AutomationId is null, so an empty AutomationId yields an empty key;
    /// with null AutomationId, ControlType "Button", Name "OK" and ClassName null the key is
    /// "Button:OK:".
    /// </summary>
    public string Key => AutomationId ?? $"{ControlType}:{Name}:{ClassName}";

    public Selector ToSelector(bool includeCoordinates = false)
    {
        var s = new Selector { ControlType = ControlType };
        // Keeps at most one identifier, in priority AutomationId, then Name, then ClassName; empty
        // strings are skipped, unlike in Key.
        if (!string.IsNullOrEmpty(AutomationId)) s.AutomationId = AutomationId;
        else if (!string.IsNullOrEmpty(Name)) s.Name = Name;
        else if (!string.IsNullOrEmpty(ClassName)) s.ClassName = ClassName;
        if (includeCoordinates && Bounds is { } b)
        {
            // Integer division gives the center rounded down: X=10, Width=25 gives 10+12=22.
            s.X = b.X + b.Width / 2;
            s.Y = b.Y + b.Height / 2;
        }
        return s;
    }
}

public sealed record Rect(int X, int Y, int Width, int Height);

public sealed class RecordedEvent
{
    public int Seq { get; set; }
    public DateTimeOffset Timestamp { get; set; }
    public string Kind { get; set; } = "";
    public ElementSnapshot? Element { get; set; }
    public string? Value { get; set; }
    public string? PreviousValue { get; set; }
    public List<string>? Options { get; set; }
    public string? WindowTitle { get; set; }
    public string? ProcessName { get; set; }
    public string? ScreenshotPath { get; set; }

    public override string ToString() => $"#{Seq} {Kind} {Element?.Key} {Value}";
}

public sealed class RecordedSession
{
    /// <summary>
    /// Each new session gets a fresh GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string SessionId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public string RecorderName { get; set; } = "";
    public string? TargetProcess { get; set; }
    public string? Notes { get; set; }
    public List<RecordedEvent> Events { get; set; } = new();
}
