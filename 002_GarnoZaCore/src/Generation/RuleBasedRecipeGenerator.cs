/*
 * Turns a recorded UI session into a replayable recipe. Events are filtered to the target process,
 * ordered by Seq and walked once by a small state machine. It inserts a window wait whenever the
 * window changes, merges a field's successive value changes into one text-entry step, drops focus
 * clicks and repeated clicks, and keeps the last text change after a click or Enter as the success
 * check. Recorded values are replaced with parameter references through Parameterize, which tries
 * exact hints, mapping lookups, substring replacement and, optionally, matching against control
 * names. Anything uncertain is reported as a warning in the result rather than failing.
 */
using System.Text.RegularExpressions;
using GarnoZa.Core.Engine;
using GarnoZa.Core.Mapping;
using GarnoZa.Core.Models;

namespace GarnoZa.Core.Generation;

public sealed class RuleBasedRecipeGenerator : IRecipeGenerator
{
    public string Name => "rule-based";

    public GenerationResult Generate(RecordedSession session, GenerationRequest request)
    {
        var result = new GenerationResult();
        // A ProcessName in the request overrides the session's recorded target; both may be null.
        var process = request.ProcessName ?? session.TargetProcess;

        // Each inner mapping dictionary is copied with an ordinal comparer, so later edits to the
        // recipe do not write back into the request's dictionaries.
        var recipe = new Recipe
        {
            Id = request.RecipeId,
            Version = request.Version,
            Description = request.Description,
            Driver = request.Driver,
            Application = new ApplicationSpec { Process = process },
            Mappings = request.Mappings.ToDictionary(
                kv => kv.Key, kv => new Dictionary<string, string>(kv.Value, StringComparer.Ordinal)),
            Unexpected = new UnexpectedSpec { Action = request.UnexpectedAction },
        };

        // One context with no customer is shared by every mapping lookup made during this
        // generation.
        var mappingCtx = new MappingContext(CustomerId: null, Application: process, RecipeId: request.RecipeId);
        // The request's inline mappings are also wrapped as recipe-scoped tables, so Parameterize
        // can resolve hints through them.
        var builtinMappings = new InMemoryMappingRepository(request.Mappings.Select(kv => new MappingTable
        {
            Id = kv.Key, Scope = MappingScope.RECIPE, RecipeId = request.RecipeId,
            Entries = new Dictionary<string, string>(kv.Value, StringComparer.Ordinal),
        }));
        // When the caller supplies a repository, it is combined with the inline tables, and the
        // inline tables are passed first.
        IMappingRepository repo = request.MappingRepository is null
            ? builtinMappings
            : new CompositeMappingRepository(builtinMappings, request.MappingRepository);
        var mappings = new MappingResolver(repo);

        if (string.IsNullOrWhiteSpace(process))
            result.Warnings.Add("target process is unknown; set application.process before use.");

        // A null or blank process keeps every event, and an event with no ProcessName is kept
        // whatever the target is.
        var events = session.Events
            .Where(e => string.IsNullOrWhiteSpace(process) || e.ProcessName is null ||
                        string.Equals(e.ProcessName, process, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Seq)
            .ToList();

        if (events.Count == 0)
            result.Warnings.Add("session contains no events for the target process.");

        // Steps are appended straight into the recipe's own list.
        var steps = recipe.Steps;
        // Holds the title of the last WAIT_WINDOW step, so further events in the same window add
        // no new wait.
        string? currentWindow = null;
        // A text entry is held back here until another event flushes it, so only the field's final
        // value becomes a step.
        RecipeStep? pendingSetText = null;
        string? pendingKey = null;
        string? pendingRaw = null;     // recorded (unparameterized) value of the pending edit
        ElementSnapshot? pendingEl = null;
        // Index of the last CLICK or Enter-style key step. While it is -1, TEXT_CHANGED events are
        // ignored as success candidates.
        int lastActionIndex = -1;
        // Together with lastClickTime, this detects a repeated click on the same element.
        string? lastClickKey = null;
        var lastClickTime = DateTimeOffset.MinValue;
        Condition? successCondition = null;
        // Collects the fields that some recorded value was turned into, and later decides which
        // hints get an unmatched warning.
        var usedParams = new HashSet<string>(StringComparer.Ordinal);


        // Parameterization happens only here, so the coalesced final value is what gets matched.
        // For example, "A", "AB" and "ABC" typed into one field give a single SET_TEXT holding
        // "ABC", or "${f}" when hint f is "ABC".
        void FlushPending()
        {
            if (pendingSetText is null) return;
            // pendingEl is always set together with pendingSetText, so it is not null here.
            pendingSetText.Value = Parameterize(pendingRaw, request, usedParams, pendingEl!, result, mappings, mappingCtx, out var mappingId);
            pendingSetText.Mapping = mappingId;
            steps.Add(pendingSetText);
            pendingSetText = null;
            pendingKey = null;
            pendingRaw = null;
            pendingEl = null;
        }

        // The pending edit is flushed before the wait is added, so it stays ahead of the window
        // change in step order.
        void EnsureWindow(string? title)
        {
            if (string.IsNullOrWhiteSpace(title) || title == currentWindow) return;
            FlushPending();
            steps.Add(new RecipeStep
            {
                Action = "WAIT_WINDOW",
                Name = $"「{title}」画面を待つ",
                Target = new Selector { Title = title },
                TimeoutMs = 10_000,
            });
            currentWindow = title;
        }

        foreach (var e in events)
        {
            var el = e.Element;
            switch (e.Kind)
            {
                // The event's own title is preferred; the element's window title is the fallback.
                case "WINDOW_OPENED" or "WINDOW_ACTIVATED":
                    EnsureWindow(e.WindowTitle ?? el?.WindowTitle);
                    break;

                // Events of the element-guarded kinds that arrive without an element match no case
                // and are ignored.
                case "VALUE_CHANGED" when el is not null:
                {
                    EnsureWindow(el.WindowTitle ?? e.WindowTitle);
                    var key = el.Key;
                    // This relies on element keys: a different field, or a window change (which
                    // flushes), starts a new pending step.
                    if (pendingSetText is not null && pendingKey == key)
                    {
                        // Coalesce progressive value changes into a single SET_TEXT.
                        pendingRaw = e.Value;
                        break;
                    }
                    FlushPending();
                    pendingSetText = new RecipeStep
                    {
                        Action = "SET_TEXT",
                        Name = Label("入力", el),
                        Target = SelectorFor(el, result),
                    };
                    pendingKey = key;
                    pendingRaw = e.Value;
                    pendingEl = el;
                    break;
                }

                // The when guard applies to both kinds, so an INVOKED event without an element is
                // also ignored.
                case "INVOKED" or "MOUSE_CLICK" when el is not null:
                {
                    // The click is skipped without flushing, so later value changes to the same
                    // field keep coalescing.
                    if (e.Kind == "MOUSE_CLICK" && pendingKey == el.Key) break; // part of typing into this field
                    EnsureWindow(el.WindowTitle ?? e.WindowTitle);
                    FlushPending();
                    // The flush above has already emitted any earlier field's edit before the
                    // focus click is discarded.
                    if (e.Kind == "MOUSE_CLICK" &&
                        el.ControlType is "Edit" or "Document")
                        break; // focus click on a text field — VALUE_CHANGED will follow
                    // Duration makes the gap direction-free. Clicks at .200 and .900 on one
                    // element are 0.7 s apart, so the second is dropped. A dropped click does not
                    // move lastClickTime, so the gap is measured from the last emitted click.
                    if (lastClickKey == el.Key && (e.Timestamp - lastClickTime).Duration() < TimeSpan.FromSeconds(1))
                        break;
                    steps.Add(new RecipeStep
                    {
                        Action = "CLICK",
                        Name = Label("押下", el),
                        Target = SelectorFor(el, result, allowCoordinates: true),
                    });
                    lastActionIndex = steps.Count - 1;
                    lastClickKey = el.Key;
                    lastClickTime = e.Timestamp;
                    // A success text seen before this click no longer counts; only text changing
                    // after the latest action is used.
                    successCondition = null; // a fresh action: re-observe the outcome
                    break;
                }

                case "TOGGLED" when el is not null:
                    EnsureWindow(el.WindowTitle ?? e.WindowTitle);
                    FlushPending();
                    steps.Add(new RecipeStep
                    {
                        Action = "CHECK",
                        Name = Label("チェック", el),
                        Target = SelectorFor(el, result),
                        Value = IsOn(e.Value) ? "true" : "false",
                    });
                    break;

                // Unlike text entry, a selection is parameterized immediately because it is never
                // coalesced.
                case "SELECTED" when el is not null:
                {
                    EnsureWindow(el.WindowTitle ?? e.WindowTitle);
                    FlushPending();
                    var value = Parameterize(e.Value, request, usedParams, el, result, mappings, mappingCtx, out var mappingId);
                    var step = new RecipeStep
                    {
                        Action = "SELECT",
                        Name = Label("選択", el),
                        Target = SelectorFor(el, result),
                        Value = value,
                        Mapping = mappingId,
                    };
                    // When Parameterize found no mapping, the first variable referenced in the
                    // value may still name a mapping direction through MappingHints.
                    if (mappingId is null)
                    {
                        var varName = VariableResolver.ReferencedVariables(value).FirstOrDefault();
                        if (varName is not null && request.MappingHints.TryGetValue(varName, out var mapHint))
                            step.Mapping = mapHint;
                    }

                    // An unknown selection only adds a warning; the step is still emitted with the
                    // recorded value.
                    if (e.Options is { Count: > 0 } opts && e.Value is not null && !opts.Contains(e.Value))
                        result.Warnings.Add($"recorded selection '{e.Value}' is not among the recorded options of {el.Key}.");
                    steps.Add(step);
                    break;
                }

                case "KEY_PRESS":
                    // Flushing comes before the Tab check, so even a dropped Tab ends the current
                    // field's edit.
                    FlushPending();
                    if (string.Equals(e.Value, "TAB", StringComparison.OrdinalIgnoreCase) ||
                        string.IsNullOrWhiteSpace(e.Value))
                        break; // focus-move artefact; replay controls its own navigation
                    steps.Add(new RecipeStep
                    {
                        Action = "KEY_PRESS",
                        Name = $"キー {e.Value}",
                        Value = e.Value,
                        Target = el is null ? null : SelectorFor(el, result),
                    });
                    // A key value ending in ENTER or RETURN counts as an apply action, just like a
                    // click, for success detection.
                    if (e.Value is not null &&
                        (e.Value.EndsWith("ENTER", StringComparison.OrdinalIgnoreCase) ||
                         e.Value.EndsWith("RETURN", StringComparison.OrdinalIgnoreCase)))
                    {
                        lastActionIndex = steps.Count - 1;
                        successCondition = null;
                    }
                    break;

                case "TEXT_CHANGED":
                    // Confirmation message shown by the apply action — candidate success text.
                    if (el is not null && lastActionIndex >= 0 && !string.IsNullOrWhiteSpace(e.Value))
                    {
                        var text = e.Value!;
                        var hint = request.SuccessTextHint;
                        // When the hint occurs in the text, the hint alone is the check. Otherwise
                        // DeParameterize strips parameter values from the observed text.
                        var candidate = hint is not null && text.Contains(hint, StringComparison.Ordinal)
                            ? hint
                            : DeParameterize(text, request);
                        successCondition = new Condition
                        {
                            Target = SelectorFor(el, result),
                            TextContains = candidate,
                        };
                    }
                    break;
            }
        }

        // This emits an edit still pending when the session ends.
        FlushPending();

        // The observed condition is used twice: as a final WAIT_FOR step and as the recipe's
        // success condition.
        if (successCondition is not null)
        {
            steps.Add(new RecipeStep
            {
                Action = "WAIT_FOR",
                Name = "完了表示を待つ",
                Condition = successCondition,
                TimeoutMs = 5_000,
            });
            recipe.Success = new SuccessSpec { Condition = successCondition };
        }
        else if (request.SuccessTextHint is not null)
        {
            // Without an observed text change, the hint is checked against the last waited-for
            // window title.
            recipe.Success = new SuccessSpec
            {
                Condition = new Condition { WindowTitle = currentWindow, TextContains = request.SuccessTextHint },
            };
            result.Warnings.Add("no label change was observed after the last click; success condition falls back to the active window text.");
        }
        else
        {
            result.Warnings.Add("no success condition could be inferred; add success.condition manually.");
        }

        // Every hint becomes a required parameter. This includes password names that Parameterize
        // added with an empty hint; they are in usedParams, so they raise no warning.
        foreach (var (field, hint) in request.ParameterHints)
        {
            recipe.Parameters.Add(new ParameterSpec { Name = field, Required = true });
            if (!usedParams.Contains(field))
                result.Warnings.Add($"parameter hint '{field}' did not match any recorded value.");
        }

        if (steps.Count == 0)
            result.Warnings.Add("no steps were generated.");

        result.Recipe = recipe;
        return result;
    }

    /// <summary>
    /// Coordinates are added only where allowCoordinates is set (clicks) and bounds exist. The
    /// fragility warning is added either way when the element has no structural identifiers.
    /// </summary>
    private static Selector SelectorFor(ElementSnapshot el, GenerationResult result, bool allowCoordinates = false)
    {
        var selector = el.ToSelector();
        if (!selector.HasStructuralInfo)
        {
            if (allowCoordinates && el.Bounds is not null)
                selector = el.ToSelector(includeCoordinates: true);
            result.Warnings.Add($"element without AutomationId/Name/ClassName ({el.ControlType}); replay may be fragile.");
        }

        return selector;
    }

    /// <summary>
    /// Replaces a recorded literal with a parameter reference. Hinted fields whose
    /// recorded value equals the hint are exact matches; other hinted values may still
    /// appear inside a longer text (concatenated text) and are replaced in place.
    /// </summary>
    private static string? Parameterize(
        string? value, GenerationRequest req, HashSet<string> used, ElementSnapshot el,
        GenerationResult result, MappingResolver mappings, MappingContext ctx, out string? mappingId)
    {
        // The order of attempts is: password, exact hint match, mapping translation, substring
        // replacement, inference from the control name, and finally a literal with a warning.
        mappingId = null;
        if (el.IsPassword)
        {
            // The recorded password value is never kept. The parameter is named after the
            // AutomationId, or "password" when none exists, and is registered as an empty hint so
            // it later becomes a recipe parameter.
            var name = string.IsNullOrEmpty(el.AutomationId) ? "password" : el.AutomationId;
            used.Add(name);
            if (!req.ParameterHints.ContainsKey(name))
                req.ParameterHints[name] = "";
            return "${" + name + "}";
        }

        if (value is null) return null;

        foreach (var (field, hintVal) in req.ParameterHints)
        {
            // Empty hints never match. With hint orderId = "A123", a recorded "A123" becomes
            // "${orderId}".
            if (hintVal.Length > 0 && value == hintVal)
            {
                used.Add(field);
                return "${" + field + "}";
            }
        }
        foreach (var (field, hintVal) in req.ParameterHints)
        {
            // The hint value is translated through its mapping direction and compared with what
            // was recorded. If region = "North" resolves to "N01" and "N01" was recorded, the
            // result is "${region}" and mappingId carries the direction.
            if (hintVal.Length == 0 || !req.MappingHints.TryGetValue(field, out var directionId)) continue;
            var hit = mappings.Resolve(directionId, hintVal, ctx);
            if (hit is not null && (hit.Value == value ||
                                    ValueNormalizer.Equivalent(hit.Value, value)))
            {
                used.Add(field);
                mappingId = directionId;
                return "${" + field + "}";
            }
        }

        var text = value;
        // Longest hints are replaced first, so a hint containing a shorter one wins. With a = "AB"
        // and b = "A", "AB-A" becomes "${a}-A" and then "${a}-${b}".
        foreach (var (field, hintVal) in req.ParameterHints.OrderByDescending(h => h.Value.Length))
        {
            if (hintVal.Length == 0 || !text.Contains(hintVal, StringComparison.Ordinal)) continue;
            used.Add(field);
            text = text.Replace(hintVal, "${" + field + "}");
        }

        // A partly parameterized text is returned without a warning.
        if (text != value)
        {
            return text;
        }

        // No hint matched the recorded value. Optionally fall back to inferring the
        // field from the control's own name (e.g. a textbox "txtOrderId" holding an
        // order number maps to the "orderId" field) — best-effort, and recorded as a
        // warning so a human confirms it before the recipe is approved.
        if (req.InferFieldsFromControlNames && req.ParameterHints.Count > 0)
        {
            // Candidate names come only from the hint keys, so inference needs at least one hint.
            var inferred = InferField(el, req.ParameterHints.Keys);
            if (inferred is not null)
            {
                used.Add(inferred);
                // The inferred field also inherits its mapping direction, when one is hinted.
                if (req.MappingHints.TryGetValue(inferred, out var direction))
                    mappingId = direction;
                result.Warnings.Add(
                    $"'{el.Key}': recorded value '{value}' did not match any hint; mapped to ${{{inferred}}} from the control name. Confirm before approving.");
                return "${" + inferred + "}";
            }
        }

        // No attempt changed the value, so text still equals the recorded literal here.
        result.Warnings.Add(
            $"'{el.Key}': value '{value}' is hard-coded in the recipe (no parameter hint matched).");
        return text;
    }

    /// <summary>
    /// The prefix is stripped only when followed by an uppercase letter, digit or underscore, or at
    /// the end; (?-i:) turns case-insensitivity off inside the lookahead. "cmbRegion" becomes
    /// "Region", while "numbers" is kept.
    /// </summary>
    private static readonly Regex ControlPrefix = new(
        @"^(txt|cmb|cbo|chk|lst|ddl|rdo|edt|num|dt|sel)(?=(?-i:[A-Z0-9_])|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Only one trailing suffix is removed, in any case: "OrderIdTextBox" becomes "OrderId".
    /// </summary>
    private static readonly Regex ControlSuffix = new(
        @"(TextBox|ComboBox|Combo|CheckBox|Edit|Input|Field|List|DropDown|Select)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Finds a field whose name matches the control's own AutomationId/Name once common
    /// control prefixes/suffixes (txt/cmb/chk before a capital, digit or "_", …TextBox/…ComboBox,
    /// …) are stripped and separators are normalised away. Returns null when neither identifier resolves.
    /// Case- and separator-insensitive, so "txtOrderId", "OrderId" and "Order_Id" all
    /// collapse to "orderid".
    /// </summary>
    internal static string? InferField(ElementSnapshot el, IEnumerable<string> fields)
    {
        // The stripped AutomationId is tried before Name, and Name is used without stripping.
        var identifiers = new List<string>();
        if (!string.IsNullOrEmpty(el.AutomationId))
            identifiers.Add(ControlSuffix.Replace(ControlPrefix.Replace(el.AutomationId, ""), ""));
        if (!string.IsNullOrEmpty(el.Name)) identifiers.Add(el.Name!);

        foreach (var identifier in identifiers)
        {
            var key = Norm(identifier);
            // An identifier that normalizes to nothing is skipped. For example, "txt" alone is
            // stripped to "".
            if (key.Length == 0) continue;
            // The first field in enumeration order whose normalized form matches is returned.
            var hit = fields.FirstOrDefault(f => Norm(f) == key);
            if (hit is not null) return hit;
        }

        return null;
    }

    /// <summary>
    /// Keeps letters and digits only, so "Order_Id" becomes "orderid"; non-Latin letters also count
    /// as letters.
    /// </summary>
    internal static string Norm(string s) =>
        new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Inverse of prefixing a confirmation message: "受注 正常終了しました" → "正常終了しました"
    /// when the field value was "受注". Used to recover the text a step's success-message
    /// hint should look for.
    /// </summary>
    private static string DeParameterize(string text, GenerationRequest req)
    {
        // Longest values are tried first. A value found past the start cuts the text there and
        // returns the trimmed prefix, so "Saved: A123" with hint "A123" gives "Saved". A value at
        // the very start is removed, and the search continues with the remainder.
        foreach (var (_, value) in req.ParameterHints.OrderByDescending(h => h.Value.Length))
        {
            if (value.Length == 0) continue;
            var idx = text.IndexOf(value, StringComparison.Ordinal);
            if (idx > 0)
                return text[..idx].TrimEnd(' ', ':', '：', '-', '/');
            if (idx == 0)
                text = text[value.Length..].TrimStart(' ', ':', '：', '-', '/');
        }

        return text;
    }

    /// <summary>
    /// Accepts "true" or "On" in any case, or "1"; null and anything else count as off.
    /// </summary>
    private static bool IsOn(string? v) =>
        v is not null && (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1" ||
                          v.Equals("On", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The label uses Name, then AutomationId, then ControlType, then a fixed placeholder, followed
    /// by a space and the verb.
    /// </summary>
    private static string Label(string verb, ElementSnapshot el) =>
        $"{el.Name ?? el.AutomationId ?? el.ControlType ?? "要素"} {verb}";
}
