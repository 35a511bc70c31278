/*
 * Wraps a FlaUI automation element and copies its automation id, name, control type and class name
 * once at construction, so ToString works from these stored values.
 */
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Input;
using FlaUI.UIA3;
using GarnoZa.Core.Drivers;

namespace GarnoZa.Driver.Windows;

public sealed class WindowsUiElement : IUiElement
{
    public AutomationElement Element { get; }
    public WindowsUiElement(AutomationElement element)
    {
        Element = element;
        // Each read has its own guard, so one property that throws stays null while the others are
        // still captured.
        try { AutomationId = element.Properties.AutomationId.ValueOrDefault; } catch { }
        try { Name = element.Properties.Name.ValueOrDefault; } catch { }
        try { ControlType = element.Properties.ControlType.ValueOrDefault.ToString(); } catch { }
        try { ClassName = element.Properties.ClassName.ValueOrDefault; } catch { }
    }

    public string? AutomationId { get; }
    public string? Name { get; }
    public string? ControlType { get; }
    public string? ClassName { get; }

    public override string ToString() => $"{ControlType} automationId={AutomationId} name={Name}";
}
