/*
 * Holds the engine's settings as init-only properties, so a configuration is fixed once its object
 * initializer finishes. Every property except the capture directory and the rerun flag has an
 * explicit default, mostly in-memory stores plus a default policy and handler, so callers set only
 * what they change.
 */
using GarnoZa.Core.Drivers;
using GarnoZa.Core.Mapping;

namespace GarnoZa.Core.Engine;

public sealed class EngineOptions
{
    /// <summary>
    /// Defaults to the host machine's name, so two workers on one machine share an id unless one is
    /// set.
    /// </summary>
    public string WorkerId { get; init; } = Environment.MachineName;
    public ApplicationAllowList AllowList { get; init; } = ApplicationAllowList.Of();
    public IActionPolicy Policy { get; init; } = new DefaultActionPolicy();
    public IIdempotencyStore IdempotencyStore { get; init; } = new InMemoryIdempotencyStore();
    public IUnexpectedStateHandler UnexpectedHandler { get; init; } = new EscalateToHumanHandler();
    /// <summary>
    /// Null unless set, since it has no default path.
    /// </summary>
    public string? CaptureDirectory { get; init; }
    /// <summary>Skip the idempotency re-confirm-then-skip path and always re-perform every action.</summary>
    public bool ForceRerun { get; init; }
    public IExecutionLogSink Log { get; init; } = new InMemoryLogSink();
    public IMappingRepository MappingRepository { get; init; } = new InMemoryMappingRepository(null);
    public IMappingCandidateProvider CandidateProvider { get; init; } = new NoMappingCandidateProvider();
    public ValueResolutionPolicy ValueResolution { get; init; } = new();
    public TimeSpan DefaultTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(100);
    /// <summary>Fail a step whose resolved element is not inside the mapping's stored scope window.</summary>
    public bool RequireScopeWindowActive { get; init; } = true;
}
