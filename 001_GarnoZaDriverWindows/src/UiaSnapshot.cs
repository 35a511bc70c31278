using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using AEl = FlaUI.Core.AutomationElements.AutomationElement;
using FlaUI.Core;
using FlaUI.Core.Definitions;
using CorR = GarnoZa.Core.Models.ElementSnapshot;
using CoreRect = GarnoZa.Core.Models.Rect;

namespace GarnoZa.Driver.Windows;

/// <summary>
/// Snapshot AutomationElement -> GarnoZa ElementSnapshot.
/// Per-field try/catch + Optional -> null so one failing property doesn't
/// poison the whole snapshot.
/// </summary>
internal static class UiaSnapshot
{
    /// <summary>Cache pid -> ProcessName (avoid spawning Process per element read).</summary>
    private static readonly ConcurrentDictionary<int, string> ProcessNames = new();

    /// <summary>pid -> processname, cached. Null on dead process / no access.</summary>
    public static string? ProcessName(int pid)
    {
        // ProcessId.ValueOrDefault gives 0 when unreadable, so non-positive pids skip the process
        // lookup.
        if (pid <= 0) return null;
        var s = ProcessNames.GetOrAdd(pid, id =>
        {
            try
            {
                // The process is kept open so that its exit drops the entry before the pid can be
                // reused; one whose exit cannot be watched keeps its name for good.
                var p = Process.GetProcessById(id);
                var name = p.ProcessName;
                try { p.EnableRaisingEvents = true; p.Exited += (_, _) => { ProcessNames.TryRemove(id, out _); p.Dispose(); }; }
                catch { p.Dispose(); }
                return name;
            }
            catch { return ""; }
        });
        // A failed lookup is cached as an empty string, so a dead or inaccessible pid is never
        // retried and always yields null.
        return s?.Length > 0 ? s : null;
    }

    public static CorR Take(AEl el, AutomationBase automation)
    {
        var s = new CorR();
        try { s.AutomationId = Nullable(el.Properties.AutomationId.ValueOrDefault); } catch { }
        try { s.Name = Nullable(el.Properties.Name.ValueOrDefault); } catch { }
        try { s.ClassName = Nullable(el.Properties.ClassName.ValueOrDefault); } catch { }
        // Stored as the enum name, which TryParseControlType can turn back into a ControlType.
        try { s.ControlType = el.Properties.ControlType.ValueOrDefault.ToString(); } catch { }
        try { s.ProcessName = ProcessName(el.Properties.ProcessId.ValueOrDefault); } catch { }
        try { s.IsPassword = el.Properties.IsPassword.ValueOrDefault; } catch { }
        try
        {
            var r = el.Properties.BoundingRectangle.ValueOrDefault;
            // An empty rectangle, such as an offscreen or unreadable one, leaves Bounds untouched.
            if (!r.IsEmpty) s.Bounds = new CoreRect(r.X, r.Y, r.Width, r.Height);
        }
        catch { }
        // Reported as not read-only when the element has no Value pattern.
        try { s.IsReadOnly = el.Patterns.Value.IsSupported && el.Patterns.Value.Pattern.IsReadOnly.ValueOrDefault; }
        catch { }
        try { s.WindowTitle = TopLevelWindow(el, automation)?.Properties.Name.ValueOrDefault; }
        catch { }
        return s;
    }

    /// <summary>
    /// Walks up to the topmost ControlType=Window ancestor, stopping below the
    /// desktop root. Returns null if none is found.
    /// Bounded loop so we don't hang on weird hosts.
    /// </summary>
    public static AEl? TopLevelWindow(AEl el, AutomationBase automation)
    {
        var walker = automation.TreeWalkerFactory.GetControlViewWalker();
        AEl? cur = el;
        AEl? window = null;
        // At most 50 levels are examined; a deeper element returns whatever Window was found so
        // far.
        int safety = 50;
        while (cur != null && safety-- > 0)
        {
            ControlType ct;
            try { ct = cur.Properties.ControlType.ValueOrDefault; }
            catch { break; }
            // No break here: later matches overwrite earlier ones, so the outermost Window below
            // the root wins.
            if (ct == ControlType.Window) window = cur;
            AEl? parent;
            try { parent = walker.GetParent(cur); }
            catch { break; }
            if (parent == null) break;
            // Stop when the parent is the desktop root (it has no parent itself), so the root is
            // never examined as a window candidate.
            try { if (walker.GetParent(parent) == null) break; }
            catch { break; } // walker failed while climbing — error, not root.
            cur = parent;
        }
        return window;
    }

    /// <summary>Parse ControlType by string name (case-insensitive).
    /// Returns false if name is unknown.</summary>
    public static bool TryParseControlType(string name, out ControlType ct)
        => Enum.TryParse(name, ignoreCase: true, out ct);

    private static string? Nullable(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
