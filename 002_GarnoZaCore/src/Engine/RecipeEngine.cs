using System.Diagnostics;
using GarnoZa.Core.Drivers;
using GarnoZa.Core.Mapping;
using GarnoZa.Core.Models;

namespace GarnoZa.Core.Engine;

/// <summary>
/// Runs one job through a recipe on an <see cref="IUiDriver"/>: duplicate check, validation,
/// policy per step, value resolution, unexpected-state handling and the execution log.
/// </summary>
public sealed class RecipeEngine
{
    private readonly IUiDriver _driver;
    private readonly EngineOptions _options;

    public RecipeEngine(IUiDriver driver, EngineOptions options)
    {
        _driver = driver;
        _options = options;
    }

    /// <summary>Never throws for a run that goes wrong; the outcome is in the result.</summary>
    public ExecutionResult Execute(Recipe recipe, Job job) => new Run(this, recipe, job).Execute();

    /// <summary>Ends the run with a status; thrown from anywhere inside the steps.</summary>
    private sealed class StopException(ExecutionStatus status, string logEvent, string reason) : Exception(reason)
    {
        public ExecutionStatus Status { get; } = status;
        public string Event { get; } = logEvent;
    }

    /// <summary>A window, element or condition that did not come in time, or a failed ASSERT.</summary>
    private sealed class UnexpectedStateException(string message) : Exception(message);

    /// <summary>State of one execution.</summary>
    private sealed class Run
    {
        private readonly IUiDriver _driver;
        private readonly EngineOptions _o;
        private readonly Recipe _recipe;
        private readonly Job _job;
        private readonly ExecutionResult _result;
        private readonly Dictionary<string, string> _vars;
        private readonly MappingContext _ctx;
        private readonly MappingResolver _mappings;
        private readonly SelectValueResolver _selects;
        private IUiElement? _scope;
        private RecipeStep? _step;
        private int? _stepIndex;
        private int _nextIndex;
        private int _seq;

        public Run(RecipeEngine engine, Recipe recipe, Job job)
        {
            _driver = engine._driver;
            _o = engine._options;
            _recipe = recipe;
            _job = job;
            _vars = job.PayloadAsStrings();
            _result = new ExecutionResult
            {
                JobId = job.JobId, BusinessKey = job.BusinessKey, WorkerId = _o.WorkerId,
                Attempt = job.Attempt, StartedAt = DateTimeOffset.Now,
            };
            foreach (var p in recipe.Parameters)
                if (!_vars.ContainsKey(p.Name) && p.Default is not null)
                    _vars[p.Name] = p.Default;

            // The recipe's own tables come first, as RECIPE-scope tables of this recipe.
            var repo = new CompositeMappingRepository(
                new InMemoryMappingRepository(recipe.Mappings.Select(kv => new MappingTable
                {
                    Id = kv.Key, Scope = MappingScope.RECIPE, RecipeId = recipe.Id,
                    Entries = new Dictionary<string, string>(kv.Value, StringComparer.Ordinal),
                })),
                _o.MappingRepository);
            _ctx = new MappingContext(job.CustomerId, recipe.Application?.Process, recipe.Id);
            _mappings = new MappingResolver(repo);
            _selects = new SelectValueResolver(repo, _o.CandidateProvider, _o.ValueResolution);
        }

        public ExecutionResult Execute()
        {
            Log("INFO", "JOB_START", $"{_recipe.Id} v{_recipe.Version} business key {_job.BusinessKey}");
            var begun = false;
            try
            {
                if (!_o.ForceRerun && _o.IdempotencyStore.FindSuccess(_job.BusinessKey) is { } done)
                    throw new StopException(ExecutionStatus.SKIPPED_DUPLICATE, "SKIPPED_DUPLICATE",
                        $"business key already succeeded in job {done.JobId} (attempt {done.Attempt}).");

                var issues = RecipeValidator.Validate(_recipe).ToList();
                RecipeValidator.ValidatePayload(_recipe, _job, issues);
                var errors = issues.Where(i => i.Severity == "ERROR").ToList();
                if (errors.Count > 0)
                    throw new StopException(ExecutionStatus.FAILED, "VALIDATION_FAILED",
                        "validation failed: " + string.Join("; ", errors));

                _o.IdempotencyStore.Begin(Record(null));
                begun = true;
                _job.Status = JobStatus.RUNNING;

                Guarded(() => _driver.AttachApplication(_recipe.Application!, _o.AllowList));
                RunSteps(_recipe.Steps);
                _step = null;
                _stepIndex = null;

                if (_recipe.Success?.Condition is { } success)
                {
                    if (!Guarded(() => Holds(success)))
                        throw new StopException(ExecutionStatus.FAILED, "SUCCESS_NOT_VERIFIED",
                            $"success condition {success} does not hold.");
                    Log("INFO", "SUCCESS_VERIFIED", success.ToString());
                }
                _result.Status = ExecutionStatus.SUCCESS;
            }
            catch (StopException stop)
            {
                _result.Status = stop.Status;
                _result.FailureReason = stop.Message;
                _result.FailedStep = _step?.ToString();
                Log(LevelOf(stop.Status), stop.Event, stop.Message, _step, _stepIndex);
            }

            _result.CompletedAt = DateTimeOffset.Now;
            if (begun) _o.IdempotencyStore.Complete(Record(_result.Status));
            _job.Status = _result.ToJobStatus();
            Log(LevelOf(_result.Status), "JOB_END",
                $"{_result.Status} after {_result.StepsExecuted} steps");
            return _result;
        }

        private static string LevelOf(ExecutionStatus status) => status switch
        {
            ExecutionStatus.FAILED => "ERROR",
            ExecutionStatus.HUMAN_REQUIRED => "WARN",
            _ => "INFO",
        };

        private ExecutionRecord Record(ExecutionStatus? status) => new()
        {
            JobId = _job.JobId, BusinessKey = _job.BusinessKey, WorkerId = _o.WorkerId, Attempt = _job.Attempt,
            StartedAt = _result.StartedAt, CompletedAt = status is null ? null : _result.CompletedAt,
            ExecutionStatus = status, FailureReason = _result.FailureReason,
        };

        /// <summary>Runs steps in order; false when a COMPLETE step ended the recipe.</summary>
        private bool RunSteps(List<RecipeStep> steps)
        {
            foreach (var step in steps)
            {
                var index = _nextIndex++;
                _step = step;
                _stepIndex = index;
                switch (_o.Policy.Evaluate(step, _job))
                {
                    case PolicyDecision.HUMAN_APPROVAL_REQUIRED:
                        throw new StopException(ExecutionStatus.HUMAN_REQUIRED, "APPROVAL_REQUIRED",
                            $"step {step} needs human approval.");
                    case PolicyDecision.DENY:
                        throw new StopException(ExecutionStatus.FAILED, "POLICY_DENIED", $"step {step} is denied by policy.");
                }

                var sw = Stopwatch.StartNew();
                var goOn = Guarded(() => RunStep(step));
                _step = step;
                _stepIndex = index;
                Log("INFO", "STEP_OK", null, step, index, sw.ElapsedMilliseconds);
                _result.StepsExecuted++;
                if (!goOn) return false;
            }
            return true;
        }

        private bool RunStep(RecipeStep step)
        {
            switch (step.Action)
            {
                case Actions.WaitWindow:
                    _scope = _driver.WaitWindow(step.Target!, Timeout(step));
                    break;
                case Actions.SetText:
                {
                    var value = Resolve(step.Value);
                    if (step.Mapping is not null && _mappings.Resolve(step.Mapping, value, _ctx) is { } hit)
                        value = hit.Value;
                    _driver.SetText(Find(step.Target!, Timeout(step)), value);
                    break;
                }
                case Actions.Click:
                    _driver.Click(Find(step.Target!, Timeout(step)));
                    break;
                case Actions.Select:
                    SelectValue(step);
                    break;
                case Actions.Check:
                    _driver.Check(Find(step.Target!, Timeout(step)),
                        Resolve(step.Value).ToLowerInvariant() is "true" or "1" or "on");
                    break;
                case Actions.KeyPress:
                    _driver.KeyPress(Resolve(step.Value), step.Target is null ? null : Find(step.Target, Timeout(step)));
                    break;
                case Actions.Wait:
                    Thread.Sleep(step.TimeoutMs ?? 0);
                    break;
                case Actions.WaitFor:
                {
                    var sw = Stopwatch.StartNew();
                    while (!Holds(step.Condition!))
                    {
                        if (sw.Elapsed >= Timeout(step))
                            throw new UnexpectedStateException(
                                $"condition {step.Condition} not met within {Timeout(step).TotalMilliseconds}ms.");
                        Thread.Sleep(_o.PollInterval);
                    }
                    break;
                }
                case Actions.ReadText:
                {
                    var text = _driver.ReadText(Find(step.Target!, Timeout(step)));
                    _vars[step.SaveAs!] = text;
                    _result.Variables[step.SaveAs!] = text;
                    break;
                }
                case Actions.Capture:
                    if (_o.CaptureDirectory is null)
                    {
                        Log("INFO", "CAPTURE_SKIPPED", "no capture directory is set.", step, _stepIndex);
                        break;
                    }
                    var mode = Enum.TryParse<CaptureMode>(Resolve(step.Value), true, out var m) ? m : CaptureMode.ACTIVE_WINDOW;
                    var shot = _driver.Capture(mode, step.Target is null ? null : Find(step.Target, Timeout(step)),
                        CapturePath($"step{_stepIndex}"));
                    Log(shot.Supported ? "INFO" : "WARN", "CAPTURED", shot.Message, step, _stepIndex, capture: shot.Path);
                    break;
                case Actions.Assert:
                    if (!Holds(step.Condition!))
                        throw new UnexpectedStateException($"assertion {step.Condition} does not hold.");
                    break;
                case Actions.Branch:
                {
                    var branch = Holds(step.Condition!) ? step.Then : step.Else;
                    if (branch is not null && !RunSteps(branch)) return false;
                    break;
                }
                case Actions.AiAnalyze:
                    throw Unexpected(Resolve(step.Message ?? step.ToString()), UnexpectedActions.AiAnalyze);
                case Actions.Complete:
                    return false;
                case Actions.Fail:
                    throw new StopException(ExecutionStatus.FAILED, "FAIL_STEP", Resolve(step.Message ?? $"step {step} failed the job."));
            }
            return true;
        }

        private void SelectValue(RecipeStep step)
        {
            var element = Find(step.Target!, Timeout(step));
            var options = _driver.GetOptions(element);
            var source = Resolve(step.Value);
            var field = VariableResolver.ReferencedVariables(step.Value).FirstOrDefault();
            var res = _selects.Resolve(source, options, step.Mapping, _ctx, field);
            if (!res.Resolved)
            {
                _result.PendingMappings.Add(new PendingMapping
                {
                    Field = field, Type = res.Reason ?? "UNKNOWN_VALUE", SourceValue = source,
                    Target = step.Target?.ToString(), AvailableOptions = options.ToList(),
                    Candidates = res.Candidates.ToList(), StepIndex = _stepIndex, MappingId = step.Mapping,
                });
                throw new StopException(ExecutionStatus.HUMAN_REQUIRED, "VALUE_UNRESOLVED",
                    $"value '{source}' for {step} is not resolved ({res.Describe()}).");
            }
            _driver.Select(element, res.Value!);
            Log("INFO", "VALUE_RESOLVED", res.Describe(), step, _stepIndex);
        }

        /// <summary>Every part given must hold; text parts read the target, else the active window title.</summary>
        private bool Holds(Condition c)
        {
            if (c.WindowTitle is not null &&
                !(_driver.GetActiveWindowTitle() ?? "").Contains(Resolve(c.WindowTitle)))
                return false;
            var element = c.Target is null ? null : TryFind(c.Target);
            if (c.Target is not null && (c.Exists == false ? element is not null : element is null))
                return false;
            if ((c.TextContains is null && c.TextEquals is null) || c.Exists == false) return true;
            var text = element is null ? _driver.GetActiveWindowTitle() ?? "" : _driver.ReadText(element);
            return (c.TextContains is null || text.Contains(Resolve(c.TextContains))) &&
                   (c.TextEquals is null || text == Resolve(c.TextEquals));
        }

        private IUiElement? TryFind(Selector target) =>
            _driver.TryFindElement(target, _scope) ??
            (_scope is not null && !_o.RequireScopeWindowActive ? _driver.TryFindElement(target, null) : null);

        private IUiElement Find(Selector target, TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                if (TryFind(target) is { } element) return element;
                if (sw.Elapsed >= timeout)
                    throw new UnexpectedStateException($"element {target} not found within {timeout.TotalMilliseconds}ms.");
                Thread.Sleep(_o.PollInterval);
            }
        }

        private TimeSpan Timeout(RecipeStep step) =>
            step.TimeoutMs is { } ms ? TimeSpan.FromMilliseconds(ms) : _o.DefaultTimeout;

        private string Resolve(string? template)
        {
            try { return VariableResolver.Resolve(template, _vars); }
            catch (UnresolvedVariableException e)
            {
                throw new StopException(ExecutionStatus.FAILED, "VARIABLE_UNDEFINED", e.Message);
            }
        }

        /// <summary>Runs UI work; a driver failure or unexpected state becomes the recipe's unexpected action.</summary>
        private T Guarded<T>(Func<T> work)
        {
            try { return work(); }
            catch (StopException) { throw; }
            catch (Exception e) { throw Unexpected(e.Message, _recipe.Unexpected?.Action ?? UnexpectedActions.Fail); }
        }

        private void Guarded(Action work) => Guarded(() => { work(); return true; });

        private StopException Unexpected(string message, string action)
        {
            if (_o.CaptureDirectory is not null)
            {
                var shot = _driver.Capture(CaptureMode.ACTIVE_WINDOW, null, CapturePath("unexpected"));
                if (shot.Supported) _result.CapturePath = shot.Path;
            }
            Log("WARN", "UNEXPECTED", message, _step, _stepIndex, capture: _result.CapturePath);
            switch (action)
            {
                case UnexpectedActions.AiAnalyze:
                    var decision = _o.UnexpectedHandler.Handle(new UnexpectedContext
                    {
                        StepIndex = _stepIndex ?? -1, Step = _step, Job = _job, Recipe = _recipe,
                        ActiveWindowTitle = _driver.GetActiveWindowTitle(), CapturePath = _result.CapturePath,
                        Message = message,
                    });
                    return new StopException(decision.Kind == UnexpectedDecisionKind.FAIL
                        ? ExecutionStatus.FAILED : ExecutionStatus.HUMAN_REQUIRED, "AI_ANALYZED", decision.Message);
                case UnexpectedActions.HumanApproval:
                    return new StopException(ExecutionStatus.HUMAN_REQUIRED, "HUMAN_REQUIRED", message);
                default:
                    return new StopException(ExecutionStatus.FAILED, "STEP_FAILED", message);
            }
        }

        private string CapturePath(string what) =>
            Path.Combine(_o.CaptureDirectory!, $"{_job.JobId}_{_job.Attempt}_{what}_{DateTime.Now:HHmmssfff}.png");

        private void Log(string level, string ev, string? message, RecipeStep? step = null, int? index = null,
            long? durationMs = null, string? capture = null) =>
            _o.Log.Write(new ExecutionLogEntry
            {
                Seq = ++_seq, Timestamp = DateTimeOffset.Now, JobId = _job.JobId, WorkerId = _o.WorkerId,
                RecipeId = _recipe.Id, RecipeVersion = _recipe.Version, Attempt = _job.Attempt,
                StepIndex = index, Action = step?.Action, StepName = step?.Name, Target = step?.Target?.ToString(),
                Level = level, Event = ev, Message = message, DurationMs = durationMs, CapturePath = capture,
            });
    }
}
