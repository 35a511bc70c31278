using GarnoZa.Core.Engine;
using GarnoZa.Core.Generation;
using GarnoZa.Core.Models;

namespace GarnoZa.Tests;

public sealed class RecipeGeneratorTests
{
    /// <summary>
    /// A null id yields an event with no element snapshot, like the window-open and key-press
    /// events.
    /// </summary>
    private static RecordedEvent Event(int seq, string kind, string? id, string? value = null, string process = "ShakenSample",
        bool password = false, string? controlType = null) => new()
    {
        Seq = seq, Kind = kind, Value = value, ProcessName = process, WindowTitle = "車輌情報登録",
        Element = id is null ? null : new ElementSnapshot
        {
            AutomationId = id, ControlType = controlType, IsPassword = password, WindowTitle = "車輌情報登録", ProcessName = process,
        },
    };

    [Fact]
    public void A_recorded_session_becomes_a_parameterized_recipe()
    {
        var session = new RecordedSession { TargetProcess = "ShakenSample" };
        // Events are out of sequence on purpose: the expected steps follow Seq, not list order.
        // Repeated edits collapse to the last value, while clicks, TAB and the notepad event
        // produce no step.
        session.Events.AddRange(
        [
            Event(9, RecordedEventKinds.Invoked, "btnSave", controlType: "Button"),
            Event(1, RecordedEventKinds.WindowOpened, null),
            Event(2, RecordedEventKinds.ValueChanged, "txtRegNo", "大"),
            Event(3, RecordedEventKinds.ValueChanged, "txtRegNo", "大阪300"),
            Event(4, RecordedEventKinds.MouseClick, "txtRegNo"),
            Event(5, RecordedEventKinds.ValueChanged, "txtRegNo", "大阪300の1234"),
            Event(6, RecordedEventKinds.ValueChanged, "txtPass", "secret", password: true),
            Event(7, RecordedEventKinds.KeyPress, null, "TAB"),
            Event(8, RecordedEventKinds.Selected, "cmbCarName", "トヨタ"),
            Event(10, RecordedEventKinds.TextChanged, "lblStatus", "登録完了: 大阪300の1234（ID R0001）"),
            Event(11, RecordedEventKinds.ValueChanged, "Edit1", "memo", process: "notepad"),
        ]);
        // The regNo hint equals the final recorded text, so that value becomes ${regNo}. TOYOTA
        // maps through CAR_MAKER to the selected トヨタ, which gives ${maker}.
        var request = new GenerationRequest
        {
            RecipeId = "REC_1", ProcessName = "ShakenSample",
            ParameterHints = { ["regNo"] = "大阪300の1234", ["maker"] = "TOYOTA" },
            MappingHints = { ["maker"] = "CAR_MAKER" },
            Mappings = { ["CAR_MAKER"] = new() { ["TOYOTA"] = "トヨタ" } },
        };

        var result = new RuleBasedRecipeGenerator().Generate(session, request);
        var recipe = result.Recipe;

        Assert.Empty(result.Warnings);
        Assert.Equal(
        [
            "WAIT_WINDOW {title=車輌情報登録}",
            "SET_TEXT {automationId=txtRegNo} ${regNo}",
            "SET_TEXT {automationId=txtPass} ${txtPass}",
            "SELECT {automationId=cmbCarName} ${maker} CAR_MAKER",
            "CLICK {automationId=btnSave, controlType=Button}",
            "WAIT_FOR",
        ], recipe.Steps.Select(s => string.Join(" ", new[] { s.Action, s.Target?.ToString(), s.Value, s.Mapping }.Where(p => p is not null))));
        var success = recipe.Success!.Condition!;
        // The final WAIT_FOR step shares the recipe's success condition object rather than holding
        // a copy.
        Assert.Same(success, recipe.Steps[^1].Condition);
        Assert.Equal(("lblStatus", "登録完了"), (success.Target!.AutomationId, success.TextContains));
        // Hinted parameters come first in hint order, and the password field's parameter, named
        // after its automation id, follows.
        Assert.Equal(["regNo", "maker", "txtPass"], recipe.Parameters.Where(p => p.Required).Select(p => p.Name));
        Assert.DoesNotContain(RecipeValidator.Validate(recipe), i => i.Severity == "ERROR");
    }
}
