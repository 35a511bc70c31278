using System.Runtime.InteropServices;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.Core.Identifiers;
using FlaUI.Core.WindowsAPI;
using FlaUI.UIA3;
using GarnoZa.Core.Drivers;
using GarnoZa.Core.Models;

namespace GarnoZa.Driver.Windows;

/// <summary>
/// Records what a person does, from UIA3 events on the desktop and low-level keyboard and mouse
/// hooks. Start must run on a thread with a message loop (the hooks need it).
/// </summary>
public sealed class WindowsOperationRecorder : IOperationRecorder
{
    private readonly UIA3Automation _automation = new();
    private readonly Dictionary<string, string?> _lastValues = new();
    private readonly object _lock = new();
    private RecordingOptions _options = new();
    private ApplicationAllowList _include = ApplicationAllowList.Of(), _exclude = ApplicationAllowList.Of();
    private RecordedSession _session = new();
    private IntPtr _keyboardHook, _mouseHook;
    // The delegates are kept in fields so the collector does not free them while the hooks live.
    private NativeMethods.HookProc? _keyboardProc, _mouseProc;
    private int _seq;

    public string RecorderName => "windows-uia3";

    public bool IsRecording { get; private set; }

    public event Action<RecordedEvent>? Observed;

    public void Start(RecordingOptions options)
    {
        if (IsRecording) Stop();
        _options = options;
        _include = new ApplicationAllowList(options.ProcessFilter);
        _exclude = new ApplicationAllowList(options.ExcludeProcessFilter);
        _session = new RecordedSession
        {
            StartedAt = DateTimeOffset.Now, RecorderName = RecorderName,
            TargetProcess = options.ProcessFilter.Count == 1 ? options.ProcessFilter[0] : null,
        };
        _seq = 0;
        _lastValues.Clear();

        var desktop = _automation.GetDesktop();
        var events = _automation.EventLibrary;
        var props = _automation.PropertyLibrary;
        desktop.RegisterAutomationEvent(events.Window.WindowOpenedEvent, TreeScope.Subtree,
            (el, _) => Emit(RecordedEventKinds.WindowOpened, el));
        _automation.RegisterFocusChangedEvent(el => Emit(RecordedEventKinds.Focus, el));
        desktop.RegisterPropertyChangedEvent(TreeScope.Subtree, OnPropertyChanged,
            props.Value.Value, props.Toggle.ToggleState, props.Element.Name);
        desktop.RegisterAutomationEvent(events.Invoke.InvokedEvent, TreeScope.Subtree,
            (el, _) => Emit(RecordedEventKinds.Invoked, el));
        desktop.RegisterAutomationEvent(events.SelectionItem.ElementSelectedEvent, TreeScope.Subtree,
            (el, _) => OnSelected(el));

        var module = NativeMethods.GetModuleHandle(null);
        if (options.RecordKeyPresses)
            _keyboardHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _keyboardProc = OnKeyboard, module, 0);
        if (options.RecordMouseClicks)
            _mouseHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _mouseProc = OnMouse, module, 0);
        IsRecording = true;
    }

    public RecordedSession Stop()
    {
        if (_keyboardHook != IntPtr.Zero) NativeMethods.UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != IntPtr.Zero) NativeMethods.UnhookWindowsHookEx(_mouseHook);
        _keyboardHook = _mouseHook = IntPtr.Zero;
        if (IsRecording) _automation.UnregisterAllEvents();
        IsRecording = false;
        _session.EndedAt = DateTimeOffset.Now;
        return _session;
    }

    public void Dispose()
    {
        if (IsRecording) Stop();
        _automation.Dispose();
    }

    private void OnPropertyChanged(AutomationElement el, PropertyId property, object value)
    {
        var props = _automation.PropertyLibrary;
        if (property == props.Value.Value)
            Emit(RecordedEventKinds.ValueChanged, el, value?.ToString());
        else if (property == props.Toggle.ToggleState)
            Emit(RecordedEventKinds.Toggled, el, Convert.ToInt32(value) == (int)ToggleState.On ? "On" : "Off");
        else if (el.Properties.ControlType.ValueOrDefault == ControlType.Text)
            Emit(RecordedEventKinds.TextChanged, el, value?.ToString());
    }

    /// <summary>A selected item is recorded on its combo box (else its list) with the item texts.</summary>
    private void OnSelected(AutomationElement item)
    {
        var walker = _automation.TreeWalkerFactory.GetControlViewWalker();
        AutomationElement? owner = null;
        var parent = walker.GetParent(item);
        for (var depth = 0; parent is not null && depth < 3; depth++, parent = walker.GetParent(parent))
        {
            var type = parent.Properties.ControlType.ValueOrDefault;
            if (type == ControlType.ComboBox) { owner = parent; break; }
            if (type == ControlType.List) owner ??= parent;
        }
        owner ??= item;
        var options = owner.FindAllDescendants(cf => cf.ByControlType(ControlType.ListItem))
            .Select(i => i.Properties.Name.ValueOrDefault ?? "").Where(n => n.Length > 0).ToList();
        Emit(RecordedEventKinds.Selected, owner, item.Properties.Name.ValueOrDefault, options);
    }

    private IntPtr OnKeyboard(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && (wParam.ToInt32() == NativeMethods.WM_KEYDOWN || wParam.ToInt32() == NativeMethods.WM_SYSKEYDOWN))
        {
            var name = KeyName(Marshal.ReadInt32(lParam), Down(0x11), Down(0x12), Down(0x10));
            // UI Automation is not called inside the hook, which must return quickly.
            if (name is not null)
                Task.Run(() => Emit(RecordedEventKinds.KeyPress, _automation.FocusedElement(), name));
        }
        return NativeMethods.CallNextHookEx(_keyboardHook, code, wParam, lParam);
    }

    private IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && wParam.ToInt32() == NativeMethods.WM_LBUTTONDOWN)
        {
            var point = new System.Drawing.Point(Marshal.ReadInt32(lParam), Marshal.ReadInt32(lParam, 4));
            Task.Run(() => Emit(RecordedEventKinds.MouseClick, _automation.FromPoint(point)));
        }
        return NativeMethods.CallNextHookEx(_mouseHook, code, wParam, lParam);
    }

    private static bool Down(int virtualKey) => (NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    /// <summary>
    /// Names a key as WindowsUiDriver.ParseKey reads it ("ENTER", "F5", "Ctrl+S"); null for a lone
    /// modifier and for plain typing, which VALUE_CHANGED records.
    /// </summary>
    internal static string? KeyName(int vk, bool ctrl, bool alt, bool shift)
    {
        if (vk is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or (>= 0xA0 and <= 0xA5)) return null;
        var character = vk is 0x20 or (>= 0x30 and <= 0x5A) or (>= 0x60 and <= 0x6F) or (>= 0xBA and <= 0xE2);
        if (character && !ctrl && !alt) return null;
        var key = vk switch
        {
            0x0D => "ENTER",
            0x1B => "ESC",
            0x08 => "BACKSPACE",
            0x20 => "SPACE",
            (>= 0x30 and <= 0x39) or (>= 0x41 and <= 0x5A) => ((char)vk).ToString(),
            _ => ((VirtualKeyShort)vk).ToString(),
        };
        return (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "") + key;
    }

    private void Emit(string kind, AutomationElement? el, string? value = null, List<string>? options = null)
    {
        // Events arrive on UI Automation and pool threads; a failure in one must not end recording.
        try
        {
            if (el is null) return;
            var snapshot = UiaSnapshot.Take(el, _automation);
            var process = snapshot.ProcessName;
            if ((_options.ProcessFilter.Count > 0 && !_include.IsAllowed(process!)) || _exclude.IsAllowed(process!)) return;
            var e = new RecordedEvent
            {
                Timestamp = DateTimeOffset.Now, Kind = kind, Element = snapshot, Value = value, Options = options,
                WindowTitle = snapshot.WindowTitle, ProcessName = process,
            };
            lock (_lock)
            {
                if (!IsRecording) return;
                e.Seq = ++_seq;
                if (kind == RecordedEventKinds.ValueChanged)
                {
                    _lastValues.TryGetValue(snapshot.Key, out var previous);
                    e.PreviousValue = previous;
                    _lastValues[snapshot.Key] = value;
                }
                if (_options.ScreenshotDirectory is { } dir &&
                    kind is RecordedEventKinds.WindowOpened or RecordedEventKinds.Invoked or RecordedEventKinds.MouseClick)
                {
                    var path = Path.Combine(dir, $"{_session.SessionId}_{e.Seq:D4}_{kind}.png");
                    Directory.CreateDirectory(dir);
                    FlaUI.Core.Capturing.Capture.Element(UiaSnapshot.TopLevelWindow(el, _automation) ?? el).ToFile(path);
                    e.ScreenshotPath = path;
                }
                _session.Events.Add(e);
            }
            Observed?.Invoke(e);
        }
        catch { }
    }
}
