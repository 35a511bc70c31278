using GarnoZa.Core.Engine;
using GarnoZa.Core.Models;

namespace GarnoZa.Tests;

public sealed class RecipeValidatorTests
{
    private static Selector Id(string id) => new() { AutomationId = id };

    [Fact]
    public void Validate_reports_every_finding_in_one_pass()
    {
        // Each step is built to trip exactly one rule. steps[6] stays silent because 'later' was
        // saved inside the BRANCH before it, while steps[4] uses it too early.
        var recipe = new Recipe
        {
            Id = "bad-id", Version = "", Parameters = [new ParameterSpec { Name = "regNo" }],
            Unexpected = new UnexpectedSpec { Action = "RETRY" },
            Steps =
            [
                new RecipeStep { Action = Actions.Click },
                new RecipeStep { Action = Actions.SetText, Target = new Selector { X = 1, Y = 2 }, Value = "${regNo}" },
                new RecipeStep { Action = "click" },
                new RecipeStep { Action = Actions.ReadText, Target = Id("a") },
                new RecipeStep { Action = Actions.Select, Target = Id("b"), Value = "${later}", Mapping = "car" },
                new RecipeStep { Action = Actions.Branch, Then = [new RecipeStep { Action = Actions.ReadText, Target = Id("a"), SaveAs = "later" }] },
                new RecipeStep { Action = Actions.SetText, Target = Id("c"), Value = "${later}" },
                new RecipeStep { Action = Actions.Wait, TimeoutMs = -1 },
            ],
        };

        // Findings come in a fixed order: recipe fields, then steps by index, then unexpected,
        // then success. An empty version counts as missing.
        Assert.Equal(
        [
            "ERROR id: id must match ^[A-Z0-9_]+$.",
            "ERROR version: version is required.",
            "ERROR application.process: WINDOWS recipes must declare application.process (allow list check).",
            "ERROR steps[0]: CLICK requires target.",
            "WARN steps[1]: target has only coordinates; prefer automationId/name.",
            "ERROR steps[2]: unknown action 'click'.",
            "ERROR steps[3]: READ_TEXT requires saveAs.",
            "ERROR steps[4]: mapping id 'car' must match ^[A-Z0-9_]+$.",
            "WARN steps[4]: variable '${later}' is not declared in parameters.",
            "ERROR steps[5]: BRANCH requires condition.",
            "ERROR steps[7]: WAIT requires timeoutMs.",
            "ERROR unexpected.action: unknown unexpected action 'RETRY'.",
            "WARN success.condition: no success condition; completion cannot be verified beyond the last step.",
        ], RecipeValidator.Validate(recipe).Select(i => i.ToString()));
    }

    [Fact]
    public void ValidatePayload_requires_required_parameters_without_a_default()
    {
        // A required parameter with a default, and an optional one, are not reported when absent.
        var recipe = new Recipe
        {
            Parameters =
            [
                new ParameterSpec { Name = "regNo", Required = true },
                new ParameterSpec { Name = "maker", Required = true, Default = "TOYOTA" },
                new ParameterSpec { Name = "note" },
            ],
        };
        var issues = new List<ValidationIssue>();

        // The payload is empty, so only regNo, which is required and has no default, can fail.
        RecipeValidator.ValidatePayload(recipe, Job.Create("j", "R", "1", "BK", new Dictionary<string, object?>()), issues);

        Assert.Equal("ERROR payload.regNo: required parameter missing from job payload.", Assert.Single(issues).ToString());
    }

    [Fact]
    public void VariableResolver_replaces_placeholders_and_reports_missing_ones()
    {
        // Names may contain dots and hyphens, but "${2x}" is left as literal text rather than
        // treated as a placeholder.
        var vars = new Dictionary<string, string> { ["a"] = "1", ["order.id-2"] = "2" };

        Assert.Equal("1-2/${2x}", VariableResolver.Resolve("${a}-${order.id-2}/${2x}", vars));
        // A null template resolves to an empty string, not null.
        Assert.Equal("", VariableResolver.Resolve(null, vars));
        Assert.Equal("b", Assert.Throws<UnresolvedVariableException>(() => VariableResolver.Resolve("${a}${b}", vars)).VariableName);
        // Referenced names are distinct and keep their order of first appearance.
        Assert.Equal(["b", "a"], VariableResolver.ReferencedVariables("${b}${a}${b}"));
    }
}
