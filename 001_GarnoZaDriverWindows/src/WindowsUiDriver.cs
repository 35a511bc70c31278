/*
 * Drives Windows desktop applications through UI Automation: it attaches to or launches an
 * allow-listed process, finds windows and controls by selector, and enters text, clicks, selects,
 * checks, presses keys, reads values, captures images and dumps element trees. AttachApplication
 * is meant to run first, because it stores the allow-list and the FlaUI application that
 * FindWindow and TryFindElement search; while no application is attached, window search falls back
 * to desktop children filtered by the allow-list. Found elements are wrapped in WindowsUiElement
 * and unwrapped again by El, so most actions work on the same live element instead of searching
 * again. Property reads and searches go through SafeGet and SafeList, which turn exceptions into
 * default values or empty lists, while action failures surface as UiDriverException. One
 * UIA3Automation instance is shared by all calls and released in Dispose.
 */
using System.Diagnostics;
using System.IO;
using GarnoZa.Core.Drivers;
using GarnoZa.Core.Models;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Capturing;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;
using FlaUI.Core.Input;
using FlaUI.Core.WindowsAPI;
using FlaUI.UIA3;

namespace GarnoZa.Driver.Windows;

/// <summary>
/// Reference driver: FlaUI + UIA3. Element references hold a live
/// <see cref="AutomationElement"/> — no re-snapshot or re-search per action.
/// Action order is fallback, not preference: invoke → toggle → selection → click.
/// </summary>
public sealed class WindowsUiDriver : IUiDriver, IDisposable
{
    /// <summary>
    /// The single automation instance used for every search, hit-test and handle lookup; Dispose
    /// releases it, so the driver should not be used after that.
    /// </summary>
    private readonly UIA3Automation _automation = new();
    /// <summary>
    /// Replaced by the list passed to AttachApplication; FindWindow's desktop fallback filters
    /// windows through whatever list is stored here.
    /// </summary>
    private ApplicationAllowList _allowList = ApplicationAllowList.Of(Array.Empty<string>());
    /// <summary>
    /// Set by AttachApplication, either by attaching or by launching; while null, FindWindow
    /// searches the desktop and TryFindElement has no main window to use as a root.
    /// </summary>
    private FlaUI.Core.Application? _app;
    /// <summary>
    /// Executable name without directory or .exe, as produced by Normalize.
    /// </summary>
    private string? _processName;

    /// <summary>
    /// Delay between window lookups in WaitWindow: a window that appears 200 ms in is seen on the
    /// lookup at about 300 ms.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(150);

    public string DriverName => "windows-uia3";

    /// <summary>
    /// Rejects a missing application or process, and a process the allow-list refuses, before it
    /// touches any running process; then it attaches to a running instance or launches a new one.
    /// </summary>
    public void AttachApplication(ApplicationSpec app, ApplicationAllowList allowList)
    {
        _allowList = allowList;
        var process = app?.Process ?? throw new UiDriverException("recipe has no application.process.");
        allowList.EnsureAllowed(process);
        // E.g. a spec of C:\Apps\Editor.EXE becomes Editor, the form Process.GetProcessesByName
        // expects.
        _processName = Normalize(process);

        // Prefers an instance that has a main window, since background instances of the same
        // executable may have none; reading MainWindowHandle can throw, for example for a process
        // that has exited, so such a process just doesn't qualify. If none qualifies, the first
        // process of a fresh lookup is taken.
        var running = Process.GetProcessesByName(_processName)
                             .FirstOrDefault(p =>
                             {
                                 try { return p.MainWindowHandle != IntPtr.Zero; }
                                 catch { return false; }
                             })
                      ?? Process.GetProcessesByName(_processName).FirstOrDefault();
        if (running is not null)
        {
            _app = FlaUI.Core.Application.Attach(running);
            return;
        }
        if (string.IsNullOrWhiteSpace(app.Launch))
            throw new UiDriverException(
                $"process '{process}' is not running and no launch command is configured.");

        var launch = app.Launch!.Trim();
        // the launched program counts as the app too: a recipe may launch a document
        // that opens in another program
        allowList.EnsureAllowed(Path.GetFileNameWithoutExtension(launch.Trim('"')));
        // Launch errors are wrapped so callers only see UiDriverException, with the original kept
        // as the inner exception.
        try { _app = FlaUI.Core.Application.Launch(launch); }
        catch (Exception e) { throw new UiDriverException($"failed to launch '{launch}': {e.Message}", e); }
        // Waits up to 30 seconds for the launched process to get a main window handle before
        // returning.
        _app.WaitWhileMainHandleIsMissing(TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Calls FindWindow first and checks the clock afterwards, so a zero timeout still makes one
    /// attempt; the timeout message includes the foreground window title to show what was in front
    /// instead.
    /// </summary>
    public IUiElement WaitWindow(Selector selector, TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            var win = FindWindow(selector);
            if (win is not null) return new WindowsUiElement(win);
            if (sw.Elapsed >= timeout)
                throw new TimeoutException(
                    $"window {selector} did not appear within {timeout.TotalMilliseconds}ms. " +
                    $"foreground='{NativeMethods.ForegroundWindowTitle()}'");
            Thread.Sleep(PollInterval);
        }
    }

    /// <summary>Top-level windows and one level of modal ones — dialogs are owned
    /// windows on some frameworks.</summary>
    private AutomationElement? FindWindow(Selector selector)
    {
        IEnumerable<AutomationElement> all;
        if (_app is not null)
        {
            // Modal windows are appended after all top-level windows, so a top-level window wins
            // over a modal one that matches the same selector.
            var tops = SafeList(() => _app.GetAllTopLevelWindows(_automation));
            all = tops.Concat(tops.SelectMany(t => SafeList(() => t.AsWindow().ModalWindows)));
        }
        else
        {
            // Without an application, only direct desktop children of type Window count, and only
            // those whose process passes the allow-list; an unreadable process id becomes its
            // default value before the name lookup.
            all = SafeList(() => _automation.GetDesktop().FindAllChildren(cf => cf.ByControlType(ControlType.Window)))
                  .Where(w => _allowList.IsAllowed(UiaSnapshot.ProcessName(SafeGet(() => w.Properties.ProcessId.ValueOrDefault))));
        }
        return all.FirstOrDefault(w => MatchesWindow(w, selector));
    }

    /// <summary>
    /// Every criterion that is set must hold: Title is a case-sensitive substring of the accessible
    /// name, Name must equal it, and ClassName and AutomationId must match exactly. E.g. Title
    /// "Save" matches "Save As", but Name "Save" does not. A selector with none of these four never
    /// matches, so an empty selector cannot pick up an arbitrary window.
    /// </summary>
    private static bool MatchesWindow(AutomationElement w, Selector s)
    {
        var title = SafeGet(() => w.Properties.Name.ValueOrDefault) ?? "";   // accessible NAME only, never Value
        if (s.Title is not null && !title.Contains(s.Title, StringComparison.Ordinal)) return false;
        if (s.Name is not null && title != s.Name) return false;
        if (s.ClassName is not null && SafeGet(() => w.Properties.ClassName.ValueOrDefault) != s.ClassName) return false;
        if (s.AutomationId is not null && SafeGet(() => w.Properties.AutomationId.ValueOrDefault) != s.AutomationId) return false;
        return s.Title is not null || s.Name is not null || s.ClassName is not null || s.AutomationId is not null;
    }

    /// <summary>
    /// Returns null instead of throwing when nothing matches. The order is: title-only window
    /// lookup, then a structural search under the scope or main window, then a screen-point
    /// hit-test.
    /// </summary>
    public IUiElement? TryFindElement(Selector selector, IUiElement? scope)
    {
        // a WINDOW ref should be cheap to get again by title; don't rebuild a conjunctive
        // condition (each property enquiry is a costly cross-process UIA/COM round-trip)
        if (selector.Title is not null && selector.AutomationId is null && selector.Name is null)
        {
            var win = FindWindow(selector);
            return win is null ? null : new WindowsUiElement(win);
        }
        // Without a scope, the main window is looked up with a one-second wait; when no
        // application is attached or the lookup fails, the result is null.
        var root = (scope as WindowsUiElement)?.Element
                   ?? SafeGet(() => _app?.GetMainWindow(_automation, TimeSpan.FromSeconds(1)));
        if (root is null) return null;

        AutomationElement? found = FindStructural(root, selector);
        // coordinates are a last resort, and only a hard hit-test — ElementFromPoint
        // returns the nearest ANCESTOR when the point is empty.
        if (found is null && selector.X is { } x && selector.Y is { } y)
        {
            // When ControlType is given, a hit that is a different type is discarded; the
            // comparison uses the enum name case-insensitively, so "button" matches Button.
            found = SafeGet(() => _automation.FromPoint(new System.Drawing.Point(x, y)));
            if (found is not null && selector.ControlType is not null &&
                !string.Equals(SafeGet(() => found.Properties.ControlType.ValueOrDefault.ToString()),
                               selector.ControlType, StringComparison.OrdinalIgnoreCase))
                found = null;
        }
        return found is null ? null : new WindowsUiElement(found);
    }

    /// <summary>
    /// Returns null when none of AutomationId, Name, ClassName or ControlType is set; otherwise it
    /// returns the Index-th descendant of root (default 0) matching all set properties, or null
    /// when Index is past the last match or negative.
    /// </summary>
    private static AutomationElement? FindStructural(AutomationElement root, Selector s)
    {
        if (s.AutomationId is null && s.Name is null && s.ClassName is null && s.ControlType is null)
            return null;

        ConditionBase Build(ConditionFactory cf)
        {
            var parts = new List<ConditionBase>();
            if (s.AutomationId is not null) parts.Add(cf.ByAutomationId(s.AutomationId));
            if (s.Name is not null) parts.Add(cf.ByName(s.Name));
            if (s.ClassName is not null) parts.Add(cf.ByClassName(s.ClassName));
            // A ControlType text that TryParseControlType rejects is left out of the condition
            // instead of failing the search.
            if (s.ControlType is not null && UiaSnapshot.TryParseControlType(s.ControlType, out var ct))
                parts.Add(cf.ByControlType(ct));
            var cond = parts[0];
            foreach (var p in parts.Skip(1)) cond = cond.And(p);
            return cond;
        }

        var list = SafeList(() => root.FindAllDescendants(Build));
        // Retries with the id alone only when both id and type were given; e.g. AutomationId "ok"
        // with ControlType "Button" on a control exposed as a Hyperlink still finds it. Name and
        // ClassName are dropped from the retry as well.
        if (list.Count == 0 && s.AutomationId is not null && s.ControlType is not null)
        {
            // type mismatch — the id alone may still be unambiguous inside this window
            list = SafeList(() => root.FindAllDescendants(cf => cf.ByAutomationId(s.AutomationId!)));
        }
        return list.ElementAtOrDefault(s.Index ?? 0);
    }

    // ---- actions ----------------------------------------------------------------

    public void SetText(IUiElement element, string text)
    {
        // A writable ValuePattern sets the text directly; otherwise Ctrl+A followed by typing
        // replaces the content, which relies on Ctrl+A selecting everything in that control.
        var el = El(element);
        try
        {
            if (el.Patterns.Value.IsSupported && !el.Patterns.Value.Pattern.IsReadOnly.ValueOrDefault)
            {
                el.Focus();
                el.Patterns.Value.Pattern.SetValue(text);
            }
            else
            {
                // no writable ValuePattern: clear-and-type through the keyboard, at the
                // INPUT layer (not per-surface synthesis).
                el.Focus();
                Keyboard.TypeSimultaneously(VirtualKeyShort.CONTROL, VirtualKeyShort.KEY_A);
                Keyboard.Type(text);
            }
            // Lets the target process handle the input before the read-back, otherwise the check
            // could see the old content.
            Wait.UntilInputIsProcessed();

            // read back through the pattern (ReadText falls back to Name for non-Value
            // controls, which would make a successful harness verify fail spuriously)
            var actual = SafeGet(() => el.Patterns.Value.IsSupported
                ? el.Patterns.Value.Pattern.Value.ValueOrDefault : null);
            // Only a readable value that differs throws; no check happens when the value cannot be
            // read or when the element reports IsPassword.
            if (actual is not null && actual != text &&
                !SafeGet(() => el.Properties.IsPassword.ValueOrDefault))
                throw new UiDriverException($"SET_TEXT verification failed on {element}: expected '{text}' but element shows '{actual}'.");
        }
        catch (UiDriverException) { throw; }
        catch (Exception e) { throw new UiDriverException($"SET_TEXT failed on {element}: {e.Message}", e); }
    }

    public void Click(IUiElement element)
    {
        // The mouse-free click is the last resort; any failure, including one from El, is wrapped
        // as UiDriverException.
        var el = El(element);
        try
        {
            if (el.Patterns.Invoke.IsSupported) el.Patterns.Invoke.Pattern.Invoke();
            else if (el.Patterns.Toggle.IsSupported) el.Patterns.Toggle.Pattern.Toggle();
            else if (el.Patterns.SelectionItem.IsSupported) el.Patterns.SelectionItem.Pattern.Select();
            else el.Click(moveMouse: false);
            // Waits for input processing so that a following read sees the effect of the click.
            Wait.UntilInputIsProcessed();
        }
        catch (Exception e) { throw new UiDriverException($"CLICK failed on {element}: {e.Message}", e); }
    }

    /// <summary>
    /// For a ComboBox, the popup is opened, items are read from the popup list found on the
    /// desktop, and the popup is closed again only if this call opened it; for other elements,
    /// every ListItem descendant is read. Items with empty text are dropped, and a combo that won't
    /// expand yields an empty list.
    /// </summary>
    public IReadOnlyList<string> GetOptions(IUiElement element)
    {
        var el = El(element);
        try
        {
            if (el.ControlType == ControlType.ComboBox)
            {
                // combobox items are NOT children of the combobox; they live in a
                // popup list
                var opts = new List<string>();
                if (ComboExpand(el, out var wasExpanded))
                {
                    var list = FindComboPopupList(el);
                    opts = list is null ? new List<string>() :
                        SafeList(() => list.FindAllChildren(cf => cf.ByControlType(ControlType.ListItem)))
                            .Select(ItemText).Where(n => n.Length > 0).ToList();
                }
                // A combo that was already open on entry stays open, leaving the control as it was
                // found.
                if (!wasExpanded) ComboCollapse(el);
                return opts;
            }
            return SafeList(() => el.FindAllDescendants(cf => cf.ByControlType(ControlType.ListItem)))
                   .Select(ItemText).Where(n => n.Length > 0).ToList();
        }
        catch (Exception e) { throw new UiDriverException($"GET_OPTIONS failed on {element}: {e.Message}", e); }
    }

    /// <summary>Expands the ComboBox and returns whether it is expanded afterwards;
    /// <paramref name="wasExpanded"/> tells whether it already was on entry.
    /// WinForms/Avalonia apply Expand() asynchronously, so the state is read again
    /// after a short wait.</summary>
    private static bool ComboExpand(AutomationElement combo, out bool wasExpanded)
    {
        // A combo without ExpandCollapse reads as not expanded here; the Expand call below then
        // throws and the method returns false.
        wasExpanded = SafeGet(() => combo.Patterns.ExpandCollapse.Pattern.ExpandCollapseState.ValueOrDefault)
                      == ExpandCollapseState.Expanded;
        if (wasExpanded) return true;
        try
        {
            combo.Patterns.ExpandCollapse.Pattern.Expand();
            Wait.UntilInputIsProcessed();
            Thread.Sleep(120);   // let the asynchronous popup open
            return SafeGet(() => combo.Patterns.ExpandCollapse.Pattern.ExpandCollapseState.ValueOrDefault)
                   == ExpandCollapseState.Expanded;
        }
        catch { return false; }
    }

    private static void ComboCollapse(AutomationElement combo)
    {
        // Collapse errors are ignored, e.g. a combo that lacks ExpandCollapse.
        try { combo.Patterns.ExpandCollapse.Pattern.Collapse(); } catch { }
    }

    /// <summary>The open drop-down list. Stale popup lists stay in the desktop tree
    /// with zero children: only lists that actually have items count, preferring the
    /// one named like the combo, then a ComboLBox-class list.</summary>
    private AutomationElement? FindComboPopupList(AutomationElement combo)
    {
        var comboName = SafeGet(() => combo.Properties.Name.ValueOrDefault);
        // Searches the whole desktop because the popup is not under the combo, and each List
        // element's children are queried as well, so this costs one round-trip per list.
        var lists = SafeList(() => _automation.GetDesktop()
                .FindAllDescendants(cf => cf.ByControlType(ControlType.List)))
            .Where(l => SafeList(() => l.FindAllChildren(cf => cf.ByControlType(ControlType.ListItem))).Count > 0)
            .ToList();
        if (lists.Count == 0) return null;
        // E.g. a combo named "Font" picks a populated list named "Font" over other open lists;
        // failing that, a ComboLBox-class list; otherwise null, even when other populated lists
        // exist.
        if (!string.IsNullOrEmpty(comboName))
        {
            var byName = lists.FirstOrDefault(l => SafeGet(() => l.Properties.Name.ValueOrDefault) == comboName);
            if (byName is not null) return byName;
        }
        return lists.FirstOrDefault(l =>
            (SafeGet(() => l.Properties.ClassName.ValueOrDefault) ?? "").Contains("ComboLBox", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>An item's text: its name, else its ValuePattern value, else its
    /// combobox item text.</summary>
    private static string ItemText(AutomationElement item)
    {
        // Callers drop the "" returned when all three sources fail.
        var name = SafeGet(() => item.Properties.Name.ValueOrDefault);
        if (!string.IsNullOrEmpty(name)) return name!;
        var value = SafeGet(() => item.Patterns.Value.IsSupported ? item.Patterns.Value.Pattern.Value.ValueOrDefault : null);
        if (!string.IsNullOrEmpty(value)) return value!;
        return SafeGet(() => (item as ComboBoxItem)?.Text) ?? "";
    }

    /// <summary>
    /// Matching is exact and case-sensitive against the item text.
    /// </summary>
    public void Select(IUiElement element, string value)
    {
        var el = El(element);
        try
        {
            if (el.ControlType == ControlType.ComboBox)
            {
                // The expand result is not checked; when no populated popup list is found, item
                // stays null and the not-found error is raised.
                ComboExpand(el, out _);
                var list = FindComboPopupList(el);
                var item = list is null ? null : SafeList(() => list.FindAllChildren(cf => cf.ByControlType(ControlType.ListItem)))
                           .FirstOrDefault(x => ItemText(x) == value);
                // Collapses before throwing so a failed selection doesn't leave the popup open.
                if (item is null)
                {
                    ComboCollapse(el);
                    throw new UiDriverException($"option '{value}' not found in {element}.");
                }
                // Same fallback idea as Click: select, then invoke, then a mouse-free click.
                if (item.Patterns.SelectionItem.IsSupported) item.Patterns.SelectionItem.Pattern.Select();
                else if (item.Patterns.Invoke.IsSupported) item.Patterns.Invoke.Pattern.Invoke();
                else item.Click(moveMouse: false);
                Wait.UntilInputIsProcessed();
                // the popup normally closes on select; collapse explicitly anyway
                ComboCollapse(el);
            }
            else
            {
                // Outside a combo only the Name of the first matching ListItem descendant counts,
                // unlike the ItemText matching used for combos.
                var item = el.FindFirstDescendant(cf => cf.ByName(value).And(cf.ByControlType(ControlType.ListItem)))
                           ?? throw new UiDriverException($"item '{value}' not found under {element}.");
                if (item.Patterns.SelectionItem.IsSupported) item.Patterns.SelectionItem.Pattern.Select();
                else item.Click(moveMouse: false);
                Wait.UntilInputIsProcessed();
            }
        }
        catch (UiDriverException) { throw; }
        catch (Exception e) { throw new UiDriverException($"SELECT '{value}' failed on {element}: {e.Message}", e); }
    }

    /// <summary>
    /// Toggles only when the state differs, so repeated calls with the same value have no further
    /// effect. An Indeterminate state counts as unchecked, so Check(false) leaves such a box as it
    /// is.
    /// </summary>
    public void Check(IUiElement element, bool isChecked)
    {
        var el = El(element);
        try
        {
            if (!el.Patterns.Toggle.IsSupported)
                throw new UiDriverException($"{element} does not support Toggle.");
            var current = el.Patterns.Toggle.Pattern.ToggleState.ValueOrDefault == ToggleState.On;
            if (current != isChecked) el.Patterns.Toggle.Pattern.Toggle();
        }
        catch (UiDriverException) { throw; }
        catch (Exception e) { throw new UiDriverException($"CHECK failed on {element}: {e.Message}", e); }
    }

    /// <summary>
    /// Keys like "Ctrl+Shift+S" are split on '+', trimmed and blanks dropped, giving CONTROL,
    /// SHIFT, KEY_S pressed together; a single key is pressed alone. A literal plus cannot be
    /// named, since '+' is the separator.
    /// </summary>
    public void KeyPress(string keys, IUiElement? focus)
    {
        try
        {
            (focus as WindowsUiElement)?.Element.Focus();
            var parsed = keys.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                             .Select(ParseKey).ToArray();
            if (parsed.Length == 1) Keyboard.Press(parsed[0]);
            else Keyboard.TypeSimultaneously(parsed);
            Wait.UntilInputIsProcessed();
        }
        catch (Exception e) { throw new UiDriverException($"KEY_PRESS '{keys}' failed: {e.Message}", e); }
    }

    /// <summary>Control-word vocabulary (ENTER, ESCAPE, TAB, arrows, F-keys...) and
    /// single characters resolve to KEY_&lt;CHAR&gt;.</summary>
    internal static VirtualKeyShort ParseKey(string k)
    {
        // Upper-casing makes all names case-insensitive, e.g. "esc" and "Esc" both give ESCAPE.
        var u = k.ToUpperInvariant();
        if (u is "ENTER" or "RETURN") return VirtualKeyShort.RETURN;
        if (u == "TAB") return VirtualKeyShort.TAB;
        if (u is "ESCAPE" or "ESC") return VirtualKeyShort.ESCAPE;
        if (u == "SPACE") return VirtualKeyShort.SPACE;
        if (u == "BACKSPACE") return VirtualKeyShort.BACK;
        if (u is "DELETE" or "DEL") return VirtualKeyShort.DELETE;
        if (u is "HOME") return VirtualKeyShort.HOME;
        if (u is "END") return VirtualKeyShort.END;
        if (u is "UP") return VirtualKeyShort.UP;
        if (u is "DOWN") return VirtualKeyShort.DOWN;
        if (u is "LEFT") return VirtualKeyShort.LEFT;
        if (u is "RIGHT") return VirtualKeyShort.RIGHT;
        if (u is "SHIFT") return VirtualKeyShort.SHIFT;
        if (u is "CTRL" or "CONTROL") return VirtualKeyShort.CONTROL;
        if (u is "ALT") return VirtualKeyShort.ALT;
        // Single letters and digits map to KEY_ names, e.g. "s" gives KEY_S and "7" gives KEY_7.
        if (u.Length == 1 && char.IsAsciiLetter(u[0])) return Enum.Parse<VirtualKeyShort>("KEY_" + u);
        if (u.Length == 1 && char.IsAsciiDigit(u[0])) return Enum.Parse<VirtualKeyShort>("KEY_" + u);
        // E.g. "F5" gives F5; a number with no enum member, such as "F99", makes Enum.Parse throw,
        // which KeyPress wraps.
        if (u.StartsWith('F') && int.TryParse(u[1..], out _)) return Enum.Parse<VirtualKeyShort>(u);
        // Any other member name is accepted, and so is a numeric string, e.g. "13" parses as key
        // code 13.
        if (Enum.TryParse<VirtualKeyShort>(u, out var vk)) return vk;
        throw new UiDriverException($"unknown key '{k}'");
    }

    /// <summary>
    /// Checks in order: a checkbox's toggle state as "true" or "false", a ValuePattern value, the
    /// full TextPattern document, a combo's selection, and finally the accessible Name.
    /// </summary>
    public string ReadText(IUiElement element)
    {
        var el = El(element);
        try
        {
            if (el.Patterns.Toggle.IsSupported && el.ControlType == ControlType.CheckBox)
                return el.Patterns.Toggle.Pattern.ToggleState.ValueOrDefault == ToggleState.On ? "true" : "false";
            if (el.Patterns.Value.IsSupported)
                return el.Patterns.Value.Pattern.Value.ValueOrDefault ?? "";
            if (el.Patterns.Text.IsSupported)
                return el.Patterns.Text.Pattern.DocumentRange.GetText(-1) ?? "";
            if (el.ControlType == ControlType.ComboBox)
            {
                // prefer the selected item's text, then the value, then the name
                var selected = SafeGet(() => el.AsComboBox().SelectedItem);
                if (selected is not null)
                {
                    var selectedText = ItemText(selected);
                    if (selectedText.Length > 0) return selectedText;
                }
                if (el.Patterns.Value.IsSupported) return el.Patterns.Value.Pattern.Value.ValueOrDefault ?? "";
                return el.Properties.Name.ValueOrDefault ?? "";
            }
            return el.Properties.Name.ValueOrDefault ?? "";
        }
        catch (Exception e) { throw new UiDriverException($"READ_TEXT failed on {element}: {e.Message}", e); }
    }

    public string? GetActiveWindowTitle()
    {
        // Null when there is no foreground window title.
        var native = NativeMethods.ForegroundWindowTitle();
        return string.IsNullOrEmpty(native) ? null : native;
    }

    /// <summary>Element and region captures take the target element when there is
    /// one; window and automatic captures take the foreground window; everything
    /// else falls back to the full screen. The outcome records the mode used.</summary>
    public CaptureResult Capture(CaptureMode mode, IUiElement? target, string outputPath)
    {
        try
        {
            // Creates the output directory first so writing to a new folder does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
            CaptureImage image;
            switch (mode)
            {
                case CaptureMode.FULL_DESKTOP:
                    image = FlaUI.Core.Capturing.Capture.Screen();
                    break;
                case CaptureMode.TARGET_WINDOW:
                case CaptureMode.TARGET_REGION:
                    image = target is WindowsUiElement wel
                        ? FlaUI.Core.Capturing.Capture.Element(wel.Element)
                        : FlaUI.Core.Capturing.Capture.Screen();
                    break;
                case CaptureMode.ACTIVE_WINDOW:
                case CaptureMode.DIALOG:
                    image = CaptureForeground();
                    break;
                default:
                    image = FlaUI.Core.Capturing.Capture.Screen();
                    break;
            }
            // The image holds a bitmap, so it is disposed once written.
            using (image) image.ToFile(outputPath);
            // The reported mode is the requested one.
            return new CaptureResult(true, outputPath, mode.ToString());
        }
        catch (Exception e)
        {
            // Any failure, whether creating the directory, capturing or writing, becomes a failed
            // result carrying the message instead of an exception, unlike the action methods.
            return new CaptureResult(false, null, e.Message);
        }
    }

    /// <summary>The foreground app's top window when there is one, else the whole screen.</summary>
    private CaptureImage CaptureForeground()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        // A zero handle means no foreground window; that case and a failed handle lookup both lead
        // to a full-screen capture.
        var el = hwnd == IntPtr.Zero ? null : SafeGet(() => _automation.FromHandle(hwnd));
        return el is not null ? FlaUI.Core.Capturing.Capture.Element(el) : FlaUI.Core.Capturing.Capture.Screen();
    }

    /// <summary>
    /// Throws when the window is not found; otherwise walks depth-first, writing each element
    /// before its children, indented two spaces per level, with its snapshot properties and which
    /// of four patterns it supports.
    /// </summary>
    public IEnumerable<string> DumpTree(Selector window, int maxDepth = 8)
    {
        var win = FindWindow(window) ?? throw new UiDriverException($"window {window} not found.");
        var lines = new List<string>();
        void Walk(AutomationElement e, int depth)
        {
            // The window is depth 0, so the default of 8 yields nine levels and maxDepth 0 lists
            // only the window.
            if (depth > maxDepth) return;
            var snap = UiaSnapshot.Take(e, _automation);
            var pats = new List<string>();
            if (SafeGet(() => e.Patterns.Value.IsSupported)) pats.Add("Value");
            if (SafeGet(() => e.Patterns.Invoke.IsSupported)) pats.Add("Invoke");
            if (SafeGet(() => e.Patterns.Toggle.IsSupported)) pats.Add("Toggle");
            if (SafeGet(() => e.Patterns.SelectionItem.IsSupported)) pats.Add("SelectionItem");
            lines.Add($"{new string(' ', depth * 2)}{snap.ControlType} automationId={snap.AutomationId} name={snap.Name} class={snap.ClassName} bounds={snap.Bounds} patterns=[{string.Join(",", pats)}]");
            // A child list that cannot be read ends that branch instead of failing the dump.
            foreach (var c in SafeList(() => e.FindAllChildren())) Walk(c, depth + 1);
        }
        Walk(win, 0);
        return lines;
    }

    /// <summary>
    /// Rejects elements that are not WindowsUiElement instances, so actions cannot run on another
    /// driver's elements.
    /// </summary>
    private static AutomationElement El(IUiElement e) =>
        (e as WindowsUiElement)?.Element
        ?? throw new UiDriverException("element does not belong to the Windows driver.");

    /// <summary>
    /// Keeps only the last path segment and strips a trailing .exe in any case, e.g. tool.EXE gives
    /// tool, while tool stays unchanged.
    /// </summary>
    private static string Normalize(string p)
    {
        var n = Path.GetFileName(p);
        return n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n;
    }

    /// <summary>
    /// Swallows every exception and returns default: null for references, false for bool, so an
    /// IsSupported read that fails counts as unsupported.
    /// </summary>
    private static T? SafeGet<T>(Func<T?> f) { try { return f(); } catch { return default; } }
    /// <summary>
    /// A null array or any exception yields an empty list, so searches never throw from here.
    /// </summary>
    private static IReadOnlyList<AutomationElement> SafeList(Func<AutomationElement[]> f)
    { try { return f() ?? Array.Empty<AutomationElement>(); } catch { return Array.Empty<AutomationElement>(); } }

    /// <summary>
    /// Releases the shared automation instance; the attached application is not closed.
    /// </summary>
    public void Dispose() => _automation.Dispose();
}
