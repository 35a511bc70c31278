using GarnoZa.Core.Models;

namespace GarnoZa.Core.Drivers;

/// <summary>Low-level UI automation. Applications are bound only through an allow list; no script is executed.</summary>
public interface IUiDriver : IDisposable
{
    string DriverName { get; }

    /// <summary>Launch and bind to the target application. Only allow-listed single-EXE apps.</summary>
    void AttachApplication(ApplicationSpec app, ApplicationAllowList allowList);

    /// <summary>Wait until a matching window appears (throws <see cref="UiDriverException"/> on timeout).</summary>
    IUiElement WaitWindow(Selector selector, TimeSpan timeout);

    /// <summary>Find an element by selector within an optional scope; null if absent.</summary>
    IUiElement? TryFindElement(Selector selector, IUiElement? scope);

    /// <summary>Set a text box's value.</summary>
    void SetText(IUiElement element, string text);

    /// <summary>Click a button/menuitem.</summary>
    void Click(IUiElement element);

    /// <summary>Return the options of a combobox.</summary>
    IReadOnlyList<string> GetOptions(IUiElement element);

    /// <summary>Select a value from a combobox.</summary>
    void Select(IUiElement element, string value);

    /// <summary>Set a checkbox's state.</summary>
    void Check(IUiElement element, bool isChecked);

    /// <summary>Send key presses to the given or currently focused element.</summary>
    void KeyPress(string keys, IUiElement? focus);

    /// <summary>
    /// Reads the element's current text content.
    /// </summary>
    string ReadText(IUiElement element);

    /// <summary>Title of the currently focused window (foreground/top-level).</summary>
    string GetActiveWindowTitle();

    /// <summary>Capture a screenshot per mode. Backends without native support report Supported=false with the reason.</summary>
    CaptureResult Capture(CaptureMode mode, IUiElement? target, string? outputPath);
}

/// <summary>Screenshot capture target.</summary>
public enum CaptureMode
{
    FULL_DESKTOP,
    ACTIVE_WINDOW,
    TARGET_WINDOW,
    TARGET_REGION,
    DIALOG,
}

/// <summary>
/// When Supported is false, Path may be null and Message carries the reason the backend cannot
/// capture.
/// </summary>
public sealed record CaptureResult(bool Supported, string? Path, string? Message);

/// <summary>Opaque handle to an element owned by a backend.</summary>
public interface IUiElement
{
    string AutomationId { get; }
    string Name { get; }
    string ControlType { get; }
    string ClassName { get; }
}

/// <summary>
/// Single exception type for driver failures, including allow-list rejections and window-wait
/// timeouts.
/// </summary>
public sealed class UiDriverException : Exception
{
    public UiDriverException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed class ApplicationAllowList
{
    private readonly HashSet<string> _processes;

    public ApplicationAllowList(IEnumerable<string> processNames)
    {
        // Entries are normalized and compared case-insensitively, so "C:\Apps\Calc.EXE",
        // "calc.exe" and "CALC" all collapse to the single entry "Calc".
        _processes = new HashSet<string>(processNames.Select(Normalize), StringComparer.OrdinalIgnoreCase);
    }

    public static ApplicationAllowList Of(params string[] processNames) => new(processNames);

    /// <summary>
    /// Exposes the live set; its contents are the normalized names, without directories or the
    /// ".exe" suffix.
    /// </summary>
    public IReadOnlyCollection<string> Processes => _processes;

    /// <summary>
    /// A null name is rejected before Normalize, which would otherwise fail calling Trim on null.
    /// </summary>
    public bool IsAllowed(string processName) =>
        processName is not null && _processes.Contains(Normalize(processName));

    /// <summary>
    /// Throws rather than returning false; the message lists the normalized allowed names, not the
    /// raw inputs.
    /// </summary>
    public void EnsureAllowed(string processName)
    {
        if (!IsAllowed(processName))
        {
            throw new UiDriverException(
                $"Process '{processName}' is not in the application allow list [{string.Join(", ", _processes)}].");
        }
    }

    /// <summary>
    /// Strips any directory and one trailing ".exe" (any case); "tool.exe.exe" becomes "tool.exe",
    /// and a name without the suffix is kept as is after trimming.
    /// </summary>
    private static string Normalize(string p)
    {
        var name = Path.GetFileName(p.Trim());
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
