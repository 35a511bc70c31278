/*
 * Checks a recipe definition and a job payload, reporting each problem as an ERROR or WARN issue
 * instead of throwing. Validate checks the recipe-level fields first. It then has ValidateSteps
 * walk the step tree recursively, adding to one shared issue list and one shared set of runtime
 * variable names. Because that set fills in walk order, a READ_TEXT saveAs name counts as known
 * only for the steps visited after it. ValidatePayload is called on its own and appends to a list
 * the caller supplies.
 */
using GarnoZa.Core.Models;

namespace GarnoZa.Core.Engine;

/// <summary>A validation finding with a severity, a location and a message.</summary>
public sealed record ValidationIssue(string Severity, string Path, string Message)
{
    /// <summary>
    /// Renders as severity, path and message, for example "ERROR steps[2]: KEY_PRESS requires
    /// value.".
    /// </summary>
    public override string ToString() => $"{Severity} {Path}: {Message}";
}

/// <summary>
/// Validates both recipe definitions and job payloads.
/// </summary>
public static class RecipeValidator
{
    public static IReadOnlyList<ValidationIssue> Validate(Recipe recipe)
    {
        var issues = new List<ValidationIssue>();

        // A blank id gets the "required" error only. Otherwise every character must be an ASCII
        // uppercase letter, digit or underscore, so "LOGIN_1" passes and "Login" fails.
        if (string.IsNullOrWhiteSpace(recipe.Id))
            issues.Add(new ValidationIssue("ERROR", "id", "id is required."));
        else if (!recipe.Id.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '_'))
            issues.Add(new ValidationIssue("ERROR", "id", "id must match ^[A-Z0-9_]+$."));

        if (string.IsNullOrWhiteSpace(recipe.Version))
            issues.Add(new ValidationIssue("ERROR", "version", "version is required."));

        // The comparison is ordinal and case-sensitive, so "web" is rejected.
        if (recipe.Driver != "WINDOWS" && recipe.Driver != "WEB")
            issues.Add(new ValidationIssue("ERROR", "driver", $"driver must be WINDOWS or WEB (was '{recipe.Driver}')."));

        // Only WINDOWS recipes need a process name. An unknown driver gets the driver error and no
        // process check.
        if (recipe.Driver == "WINDOWS")
        {
            if (string.IsNullOrWhiteSpace(recipe.Application?.Process))
                issues.Add(new ValidationIssue("ERROR", "application.process",
                    "WINDOWS recipes must declare application.process (allow list check)."));
        }

        // An empty list is flagged, and the step walk below then has nothing to visit.
        if (recipe.Steps.Count == 0)
            issues.Add(new ValidationIssue("ERROR", "steps", "at least one step is required."));

        // The parameter names are compared ordinally. The runtime set starts empty and grows as
        // READ_TEXT steps with saveAs are passed during the walk.
        var declared = recipe.Parameters.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        var runtimeVars = new HashSet<string>(StringComparer.Ordinal);
        ValidateSteps(recipe.Steps, "steps", issues, declared, runtimeVars);

        // A null Action also fails the pattern, and the message then shows empty quotes.
        if (recipe.Unexpected is { } un &&
            un.Action is not ("FAIL" or "AI_ANALYZE" or "HUMAN_APPROVAL"))
            issues.Add(new ValidationIssue("ERROR", "unexpected.action", $"unknown unexpected action '{un.Action}'."));

        // Both a missing Success and a Success without a Condition give this warning.
        if (recipe.Success?.Condition is null)
            issues.Add(new ValidationIssue("WARN", "success.condition",
                "no success condition; completion cannot be verified beyond the last step."));

        return issues;
    }

    /// <summary>
    /// Paths nest as the walk descends, for example "steps[3].then[0]".
    /// </summary>
    private static void ValidateSteps(List<RecipeStep> steps, string path,
        List<ValidationIssue> issues, HashSet<string> declared, HashSet<string> runtimeVars)
    {
        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            var sp = $"{path}[{i}]";

            // An unknown action skips every later check for that step. That includes its variable
            // references, its saveAs registration and its then/else branches.
            if (!Actions.All.Contains(step.Action))
            {
                issues.Add(new ValidationIssue("ERROR", sp, $"unknown action '{step.Action}'."));
                continue;
            }

            switch (step.Action)
            {
                case "WAIT_WINDOW":
                    // The target counts as missing when it is null or reports IsEmpty.
                    if (step.Target is null || step.Target.IsEmpty)
                        issues.Add(new ValidationIssue("ERROR", sp, "WAIT_WINDOW requires target."));
                    break;
                // These five actions need a target. A target with only coordinates is accepted
                // with a warning.
                case "SET_TEXT" or "CLICK" or "CHECK" or "SELECT" or "READ_TEXT":
                    if (step.Target is null || step.Target.IsEmpty)
                        issues.Add(new ValidationIssue("ERROR", sp, $"{step.Action} requires target."));
                    else if (!step.Target.HasStructuralInfo)
                        issues.Add(new ValidationIssue("WARN", sp,
                            "target has only coordinates; prefer automationId/name."));

                    // Only null fails here, so an empty string is accepted as a value.
                    if (step.Action is "SET_TEXT" or "SELECT" or "CHECK" && step.Value is null)
                        issues.Add(new ValidationIssue("ERROR", sp, $"{step.Action} requires value."));
                    if (step.Action == "READ_TEXT" && string.IsNullOrWhiteSpace(step.SaveAs))
                        issues.Add(new ValidationIssue("ERROR", sp, "READ_TEXT requires saveAs."));
                    break;
                case "KEY_PRESS":
                    // KEY_PRESS rejects empty and whitespace-only values as well as null.
                    if (string.IsNullOrWhiteSpace(step.Value))
                        issues.Add(new ValidationIssue("ERROR", sp, "KEY_PRESS requires value."));
                    break;
                case "WAIT":
                    // Null and negative values fail, while zero passes.
                    if (step.TimeoutMs is null or < 0)
                        issues.Add(new ValidationIssue("ERROR", sp, "WAIT requires timeoutMs."));
                    break;
                case "WAIT_FOR" or "ASSERT" or "BRANCH":
                    if (step.Condition is null)
                        issues.Add(new ValidationIssue("ERROR", sp, $"{step.Action} requires condition."));
                    break;
            }

            // A mapping on any other action gets a warning, not an error.
            if (step.Mapping is not null && step.Action is not ("SELECT" or "SET_TEXT"))
                issues.Add(new ValidationIssue("WARN", sp,
                    $"mapping '{step.Mapping}' is only used by SELECT / SET_TEXT."));
            // This uses the same character rule as the recipe id.
            if (step.Mapping is not null && !string.IsNullOrWhiteSpace(step.Mapping) &&
                !step.Mapping.All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch) || ch == '_'))
                issues.Add(new ValidationIssue("ERROR", sp,
                    $"mapping id '{step.Mapping}' must match ^[A-Z0-9_]+$."));

            // Only placeholders in Value are checked. A name that is neither declared nor read
            // earlier in the walk gets a warning only.
            foreach (var variable in VariableResolver.ReferencedVariables(step.Value))
            {
                if (!declared.Contains(variable) && !runtimeVars.Contains(variable))
                    issues.Add(new ValidationIssue("WARN", sp,
                        $"variable '${{{variable}}}' is not declared in parameters."));
            }
            // The name is added after this step's own variable check, so a READ_TEXT cannot count
            // its own saveAs. It is added before the branches are walked, so both then and else
            // and all later siblings see it.
            if (step.Action == "READ_TEXT" && step.SaveAs is not null)
                runtimeVars.Add(step.SaveAs);

            // The then branch is walked before the else branch, so names saved in then count as
            // known inside else.
            if (step.Then is not null) ValidateSteps(step.Then, $"{sp}.then", issues, declared, runtimeVars);
            if (step.Else is not null) ValidateSteps(step.Else, $"{sp}.else", issues, declared, runtimeVars);
        }
    }

    /// <summary>Validates a job payload against a recipe's declared parameters.</summary>
    public static void ValidatePayload(Recipe recipe, Job job, List<ValidationIssue> issues)
    {
        // Optional parameters are skipped. A required one passes if its key is in the payload,
        // whatever its value, or if it has a default.
        foreach (var param in recipe.Parameters.Where(p => p.Required))
        {
            if (!job.Payload.ContainsKey(param.Name) && param.Default is null)
                issues.Add(new ValidationIssue("ERROR", $"payload.{param.Name}",
                    "required parameter missing from job payload."));
        }
    }
}
