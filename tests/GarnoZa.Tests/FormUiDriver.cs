using GarnoZa.Core.Drivers;
using GarnoZa.Core.Models;
using WinForms = System.Windows.Forms;

// Forms share Mono's single X11 driver, so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarnoZa.Tests;

/// <summary>
/// Test driver over a shown WinForms form: windows by title, elements are the form's controls
/// found by Name (the automation id), and actions go to the controls directly.
/// </summary>
internal sealed class FormUiDriver(WinForms.Form form) : IUiDriver
{
    /// <summary>
    /// Counted so tests can check that skipped or invalid jobs never attached.
    /// </summary>
    public int Attaches { get; private set; }

    public string DriverName => "winforms-test";

    public void AttachApplication(ApplicationSpec app, ApplicationAllowList allowList)
    {
        Attaches++;
        // Counted before the allow-list check, so a rejected attach is still counted.
        allowList.EnsureAllowed(app.Process!);
    }

    /// <summary>
    /// The timeout is ignored because the form is already shown: the title either matches now or
    /// never does. A null title never matches.
    /// </summary>
    public IUiElement WaitWindow(Selector selector, TimeSpan timeout) =>
        selector.Title is not null && form.Text.Contains(selector.Title)
            ? new Element(form) : throw new UiDriverException($"window {selector} did not appear.");

    /// <summary>
    /// Searches all descendants of the scope, or of the form when no scope is given. Returns null
    /// instead of throwing when nothing matches, and takes only the first match.
    /// </summary>
    public IUiElement? TryFindElement(Selector selector, IUiElement? scope) =>
        ((scope as Element)?.Control ?? form).Controls.Find(selector.AutomationId ?? "", true)
        .Select(c => new Element(c)).FirstOrDefault();

    public void SetText(IUiElement element, string text) => C(element).Text = text;

    /// <summary>
    /// The casts throw when a target points at the wrong kind of control.
    /// </summary>
    public void Click(IUiElement element) => ((WinForms.Button)C(element)).PerformClick();

    public IReadOnlyList<string> GetOptions(IUiElement element) =>
        ((WinForms.ComboBox)C(element)).Items.Cast<object>().Select(o => o.ToString()!).ToList();

    public void Select(IUiElement element, string value) => ((WinForms.ComboBox)C(element)).SelectedItem = value;

    public void Check(IUiElement element, bool isChecked) => ((WinForms.CheckBox)C(element)).Checked = isChecked;

    /// <summary>
    /// Keys are not sent. This is a no-op so recipes that press keys still run.
    /// </summary>
    public void KeyPress(string keys, IUiElement? focus) { }

    public string ReadText(IUiElement element) => C(element).Text;

    public string GetActiveWindowTitle() => form.Text;

    /// <summary>
    /// Capture always reports failure with a reason instead of throwing.
    /// </summary>
    public CaptureResult Capture(CaptureMode mode, IUiElement? target, string? outputPath) =>
        new(false, null, "the test driver does not capture.");

    public void Dispose() { }

    private static WinForms.Control C(IUiElement element) => ((Element)element).Control;

    private sealed class Element(WinForms.Control control) : IUiElement
    {
        public WinForms.Control Control => control;
        public string AutomationId => control.Name;
        /// <summary>
        /// Falls back to the control's text when it has no accessible name.
        /// </summary>
        public string Name => control.AccessibleName ?? control.Text;
        public string ControlType => control.GetType().Name;
        public string ClassName => control.GetType().FullName!;
    }
}
