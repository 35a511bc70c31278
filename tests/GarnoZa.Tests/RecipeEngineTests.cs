using GarnoZa.Core.Drivers;
using GarnoZa.Core.Engine;
using GarnoZa.Core.Models;
using GarnoZa.Core.Serialization;
using GarnoZa.Demo;
using GarnoZa.TestApp.Shaken;
using WinForms = System.Windows.Forms;

namespace GarnoZa.Tests;

/// <summary>RecipeEngine on the sample app's form, through the test driver.</summary>
public sealed class RecipeEngineTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh form that is shown, so controls start from their initial state.
    /// </summary>
    private readonly ShakenForm _form = new();
    private readonly FormUiDriver _driver;
    private readonly InMemoryLogSink _log = new();

    public RecipeEngineTests()
    {
        _form.Show();
        _driver = new FormUiDriver(_form);
    }

    public void Dispose() => _form.Dispose();

    /// <summary>
    /// Searches nested controls. Single throws if the name is missing or repeated.
    /// </summary>
    private T C<T>(string name) where T : WinForms.Control => (T)_form.Controls.Find(name, true).Single();

    private ExecutionResult Run(Recipe recipe, Job job, EngineOptions? options = null) =>
        new RecipeEngine(_driver, options ?? Options()).Execute(recipe, job);

    /// <summary>
    /// Short default timeout and polling interval keep the failing waits quick.
    /// </summary>
    private EngineOptions Options(IActionPolicy? policy = null, IIdempotencyStore? store = null, bool forceRerun = false,
        IUnexpectedStateHandler? handler = null) => new()
    {
        WorkerId = "test-worker", AllowList = ApplicationAllowList.Of("ShakenSample"), Log = _log,
        Policy = policy ?? new DefaultActionPolicy(), IdempotencyStore = store ?? new InMemoryIdempotencyStore(),
        ForceRerun = forceRerun, UnexpectedHandler = handler ?? new EscalateToHumanHandler(),
        DefaultTimeout = TimeSpan.FromMilliseconds(200), PollInterval = TimeSpan.FromMilliseconds(20),
    };

    private static Job NewJob(string key = "KEY-1", params (string Key, string Value)[] payload) =>
        Job.Create("job-1", "T", "0.1", key, payload.ToDictionary(p => p.Key, p => (object?)p.Value));

    /// <summary>A small recipe on the sample app: steps and success condition in YAML flow style.</summary>
    private static Recipe Recipe(string steps, string extra = "") => RecipeSerializer.FromYaml($"""
        id: T
        application: {"{"} process: ShakenSample {"}"}
        parameters: [ {"{"} name: regNo {"}"}, {"{"} name: maker {"}"} ]
        mappings: {"{"} CAR_MAKER: {"{"} TOYOTA: トヨタ {"}"} {"}"}
        steps:
          - {"{"} action: WAIT_WINDOW, target: {"{"} title: 車輌情報登録 {"}"} {"}"}
        {steps}
        {extra}
        """);

    /// <summary>
    /// Ends with a newline so text appended after it begins on its own line.
    /// </summary>
    private const string Register = """
          - { action: SET_TEXT, name: 登録番号, target: { automationId: txtRegNo }, value: "${regNo}" }
          - { action: SELECT, name: 車名, target: { automationId: cmbCarName }, value: "${maker}", mapping: CAR_MAKER }
          - { action: CLICK, name: 登録, target: { automationId: btnSave } }

        """;

    private Job RegisterJob(string maker = "TOYOTA", string key = "KEY-1") =>
        NewJob(key, ("regNo", "大阪300の1234"), ("maker", maker));

    [Fact]
    public void The_demo_recipe_registers_the_sample_job()
    {
        var recipe = RecipeSerializer.FromYaml(DemoAssets.RecipeYaml);
        var job = Job.Create("DEMO-1", recipe.Id, recipe.Version, "SHAKEN-1",
            DemoAssets.SampleJob.ToDictionary(kv => kv.Key, kv => (object?)kv.Value), "DEMO", null);
        var store = new InMemoryIdempotencyStore();

        var result = Run(recipe, job, Options(store: store));

        Assert.Equal(ExecutionStatus.SUCCESS, result.Status);
        Assert.Null(result.FailureReason);
        Assert.Equal(recipe.Steps.Count, result.StepsExecuted);
        Assert.StartsWith("登録完了: 大阪300の1234", C<WinForms.Label>("lblStatus").Text);
        Assert.Equal("トヨタ", C<WinForms.ComboBox>("cmbCarName").SelectedItem);
        Assert.Equal("ガソリン", C<WinForms.ComboBox>("cmbFuel").SelectedItem);
        Assert.Equal("ZVW30-1234567", C<WinForms.TextBox>("txtChassisNo").Text);
        Assert.Equal(JobStatus.SUCCESS, job.Status);
        Assert.Equal(ExecutionStatus.SUCCESS, store.FindSuccess("SHAKEN-1")?.ExecutionStatus);

        var events = _log.Entries.Select(e => e.Event).ToList();
        Assert.Equal("JOB_START", events[0]);
        Assert.Equal("JOB_END", events[^1]);
        Assert.Equal(recipe.Steps.Count, events.Count(e => e == "STEP_OK"));
        Assert.Contains("SUCCESS_VERIFIED", events);
        Assert.DoesNotContain(_log.Entries, e => e.Level != "INFO");
        // Seq runs from 1 up with no gaps across the whole job.
        Assert.Equal(Enumerable.Range(1, events.Count), _log.Entries.Select(e => e.Seq));
        var maker = _log.Entries.First(e => e.Event == "VALUE_RESOLVED");
        // The recipe's own mappings resolve at RECIPE scope, tagged with the recipe id.
        Assert.Equal("MAPPING -> 'トヨタ' via CAR_MAKER@RECIPE(SHAKEN_REGISTER)", maker.Message);
        Assert.Equal((4, "SELECT"), (maker.StepIndex, maker.Action));
        Assert.All(_log.Entries, e => Assert.Equal(("DEMO-1", "test-worker", "SHAKEN_REGISTER"), (e.JobId, e.WorkerId, e.RecipeId)));
    }

    [Fact]
    public void A_business_key_that_succeeded_is_skipped_unless_forced()
    {
        var recipe = Recipe(Register);
        var store = new InMemoryIdempotencyStore();
        Assert.Equal(ExecutionStatus.SUCCESS, Run(recipe, RegisterJob(), Options(store: store)).Status);

        var again = Run(recipe, RegisterJob(), Options(store: store));
        Assert.Equal(ExecutionStatus.SKIPPED_DUPLICATE, again.Status);
        Assert.Equal(0, again.StepsExecuted);
        // The skipped run never attached, so only the first run counts.
        Assert.Equal(1, _driver.Attaches);

        // Forcing runs the job again. The app reports an update for the existing number, and the
        // store keeps both records.
        var forced = Run(recipe, RegisterJob(), Options(store: store, forceRerun: true));
        Assert.Equal(ExecutionStatus.SUCCESS, forced.Status);
        Assert.StartsWith("更新しました", C<WinForms.Label>("lblStatus").Text);
        Assert.Equal(2, store.History("KEY-1").Count);
    }

    [Fact]
    public void Steps_needing_approval_stop_for_a_human_unless_pre_approved()
    {
        var recipe = Recipe("""
              - { action: HUMAN_APPROVAL, name: 確認 }
              - { action: CLICK, name: 登録, target: { automationId: btnSave }, dangerous: true }
            """);

        var stopped = Run(recipe, NewJob());
        Assert.Equal(ExecutionStatus.HUMAN_REQUIRED, stopped.Status);
        // The run stops at the first approval step. FailedStep is the action followed by the step
        // name.
        Assert.Equal("HUMAN_APPROVAL (確認)", stopped.FailedStep);
        Assert.Equal("WARN", _log.Entries.Single(e => e.Event == "APPROVAL_REQUIRED").Level);

        // Removes the approval step and adds a second, unnamed dangerous click. Dangerous clicks
        // alone still need approval.
        recipe.Steps.RemoveAt(1);
        recipe.Steps.Add(RecipeSerializer.FromYaml("steps: [ { action: CLICK, target: { automationId: btnSave }, dangerous: true } ]").Steps[0]);
        Assert.Equal(ExecutionStatus.HUMAN_REQUIRED, Run(recipe, NewJob("KEY-2")).Status);

        var approved = Run(recipe, NewJob("KEY-3"), Options(policy: new DefaultActionPolicy { HumanPreApproved = true }));
        Assert.Equal(ExecutionStatus.SUCCESS, approved.Status);
        // Pre-approved clicks run on an empty form, which shows its validation error. The job
        // still succeeds with no success condition given.
        Assert.Equal("入力エラー: 登録番号は必須です", C<WinForms.Label>("lblStatus").Text);
    }

    [Fact]
    public void An_unknown_select_value_becomes_a_pending_mapping()
    {
        var result = Run(Recipe(Register), RegisterJob("FERRARI"));

        Assert.Equal(ExecutionStatus.HUMAN_REQUIRED, result.Status);
        var pending = Assert.Single(result.PendingMappings);
        // Step indexes count from zero and include the wait: 0 wait, 1 text, 2 select.
        Assert.Equal(("maker", "UNKNOWN_VALUE", "FERRARI", "CAR_MAKER", 2),
            (pending.Field, pending.Type, pending.SourceValue, pending.MappingId, pending.StepIndex));
        Assert.Contains("トヨタ", pending.AvailableOptions);
        Assert.Equal("{automationId=cmbCarName}", pending.Target);
        // The save click after the select never ran, so the label keeps its initial text.
        Assert.Equal("待機中", C<WinForms.Label>("lblStatus").Text);
    }

    [Fact]
    public void Invalid_recipes_payloads_and_variables_fail_the_job()
    {
        var noProcess = Recipe(Register);
        noProcess.Application = null;
        var invalid = Run(noProcess, RegisterJob());
        Assert.Equal(ExecutionStatus.FAILED, invalid.Status);
        Assert.Contains("application.process", invalid.FailureReason);

        var required = Recipe(Register);
        required.Parameters[0].Required = true;
        Assert.Contains("payload.regNo", Run(required, NewJob("KEY-2", ("maker", "TOYOTA"))).FailureReason);
        // Both validation failures happen before attaching.
        Assert.Equal(0, _driver.Attaches);

        // regNo is optional here, so the job fails only when the SET_TEXT step substitutes
        // ${regNo}.
        var undefined = Run(Recipe(Register), NewJob("KEY-3", ("maker", "TOYOTA")));
        Assert.Equal(ExecutionStatus.FAILED, undefined.Status);
        Assert.Equal("SET_TEXT (登録番号)", undefined.FailedStep);
        Assert.Contains("${regNo}", undefined.FailureReason);
        Assert.Equal("VARIABLE_UNDEFINED", _log.Entries.Last(e => e.Level == "ERROR" && e.Event != "JOB_END").Event);
    }

    [Theory]
    [InlineData("FAIL", ExecutionStatus.FAILED, "element {automationId=btnMissing} not found")]
    [InlineData("AI_ANALYZE", ExecutionStatus.HUMAN_REQUIRED, "AI analysis is not available")]
    [InlineData("HUMAN_APPROVAL", ExecutionStatus.HUMAN_REQUIRED, "element {automationId=btnMissing} not found")]
    public void A_missing_element_follows_the_unexpected_action(string action, ExecutionStatus status, string reason)
    {
        // timeoutMs 50 overrides the 200 ms default.
        var recipe = Recipe("  - { action: CLICK, target: { automationId: btnMissing }, timeoutMs: 50 }",
            $"unexpected: {"{"} action: {action} {"}"}");

        var result = Run(recipe, NewJob());

        Assert.Equal(status, result.Status);
        Assert.Contains(reason, result.FailureReason);
        // Only the wait completed. The failing click is not counted.
        Assert.Equal(1, result.StepsExecuted);
        Assert.Contains(_log.Entries, e => e.Event == "UNEXPECTED" && e.Action == "CLICK");
    }

    [Fact]
    public void A_handler_that_decides_to_fail_fails_the_job()
    {
        var recipe = Recipe("  - { action: AI_ANALYZE, message: 'dialog ${regNo}' }", "unexpected: { action: AI_ANALYZE }");
        UnexpectedContext? seen = null;
        var handler = new DecidingHandler(c => { seen = c; return new(UnexpectedDecisionKind.FAIL, "ERROR_DIALOG", 0.9, "closed by AI"); });

        var result = Run(recipe, RegisterJob(), Options(handler: handler));

        Assert.Equal((ExecutionStatus.FAILED, "closed by AI"), (result.Status, result.FailureReason));
        // The handler sees the message with ${regNo} filled in and the zero-based index of the
        // step.
        Assert.Equal(("dialog 大阪300の1234", 1), (seen!.Message, seen.StepIndex));
        Assert.Contains("車輌情報登録", seen.ActiveWindowTitle);
    }

    private sealed class DecidingHandler(Func<UnexpectedContext, UnexpectedDecision> decide) : IUnexpectedStateHandler
    {
        public UnexpectedDecision Handle(UnexpectedContext context) => decide(context);
    }

    [Fact]
    public void Read_text_feeds_later_steps_and_branches()
    {
        var recipe = Recipe(Register + """
              - { action: READ_TEXT, target: { automationId: txtId }, saveAs: id }
              - action: BRANCH
                condition: { target: { automationId: lblStatus }, textContains: "ID ${id}" }
                then:
                  - { action: SET_TEXT, target: { automationId: txtNote }, value: "saved ${id}" }
                  - { action: COMPLETE }
                else:
                  - { action: FAIL, message: not saved }
              - { action: FAIL, message: after complete }
            """, "success: { condition: { target: { automationId: lblStatus }, textContains: 登録完了 } }");

        var result = Run(recipe, RegisterJob());

        Assert.Equal(ExecutionStatus.SUCCESS, result.Status);
        Assert.Equal("R0001", result.Variables["id"]);
        Assert.Equal("saved R0001", C<WinForms.TextBox>("txtNote").Text);
        // 8 = wait, three Register steps, READ_TEXT, BRANCH and the two then-steps. COMPLETE ends
        // the job before the last FAIL.
        Assert.Equal(8, result.StepsExecuted);
    }

    [Fact]
    public void An_unmet_success_condition_or_wait_fails_the_job()
    {
        // The first save shows 登録完了, not the update text required here.
        var unmet = Run(Recipe(Register, "success: { condition: { target: { automationId: lblStatus }, textContains: 更新しました } }"),
            RegisterJob());
        Assert.Equal(ExecutionStatus.FAILED, unmet.Status);
        Assert.Contains("SUCCESS_NOT_VERIFIED", _log.Entries.Select(e => e.Event));

        var waited = Run(Recipe(Register + "  - { action: WAIT_FOR, condition: { windowTitle: 別画面 }, timeoutMs: 60 }"),
            RegisterJob(key: "KEY-2"));
        Assert.Equal(ExecutionStatus.FAILED, waited.Status);
        // The step's own 60 ms timeout appears in the reason.
        Assert.Contains("not met within 60ms", waited.FailureReason);
    }
}
