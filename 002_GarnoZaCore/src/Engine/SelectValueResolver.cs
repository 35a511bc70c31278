using GarnoZa.Core.Mapping;
using GarnoZa.Core.Models;

namespace GarnoZa.Core.Engine;

/// <summary>Outcome of resolving a source value against a control's options.</summary>
public sealed class ValueResolution
{
    public bool Resolved { get; init; }
    public string? Value { get; init; }
    public ResolutionMethod? Method { get; init; }
    public MappingHit? Mapping { get; init; }
    public string? Reason { get; init; }
    public IReadOnlyList<MappingCandidate> Candidates { get; init; } = Array.Empty<MappingCandidate>();
    public bool AiConsulted { get; init; }

    /// <summary>
    /// A resolved result shows method and value, e.g. "EXACT -&gt; 'Tokyo'"; an unresolved one
    /// shows its reason code.
    /// </summary>
    public string Describe() => Resolved
        ? $"{Method} -> '{Value}'" + (Mapping is null ? "" : $" via {Mapping.Table}")
        : Reason ?? "unresolved";
}

/// <summary>
/// Tunes how aggressively the engine may resolve values without human approval.
/// </summary>
public sealed class ValueResolutionPolicy
{
    /// <summary>
    /// When <c>false</c>, only an exact option match or a mapping hit that is itself in the options
    /// may resolve a value; a unique normalized match is then not accepted. Enabled by default.
    /// </summary>
    public bool AllowNormalizedUniqueMatch { get; init; } = true;
}

/// <summary>
/// Resolves a source value to a value that is *present in the control's options*.
///
/// Resolution order:
///   mapping master → exact match → normalized match → candidate provider (AI) → reject.
/// </summary>
public sealed class SelectValueResolver
{
    private readonly MappingResolver _mappings;
    private readonly IMappingCandidateProvider _candidates;
    private readonly ValueResolutionPolicy _policy;

    public SelectValueResolver(IMappingRepository repo, IMappingCandidateProvider? candidates = null,
        ValueResolutionPolicy? policy = null)
    {
        _mappings = new MappingResolver(repo);
        // Without a provider the fallback returns suggestions via the no-op type, so stage 4
        // normally ends in UNKNOWN_VALUE.
        _candidates = candidates ?? new NoMappingCandidateProvider();
        _policy = policy ?? new ValueResolutionPolicy();
    }

    public ValueResolution Resolve(string sourceValue, IReadOnlyList<string> options,
        string? mappingId, MappingContext ctx, string? field = null)
    {
        // 1. Mapping master.
        if (!string.IsNullOrWhiteSpace(mappingId))
        {
            // A mapping hit settles the outcome: if its value cannot be placed, the source value
            // itself is never tried against the options.
            var hit = _mappings.Resolve(mappingId, sourceValue, ctx);
            if (hit is not null)
            {
                if (options.Contains(hit.Value, StringComparer.Ordinal))
                    return new ValueResolution { Resolved = true, Value = hit.Value,
                        Method = ResolutionMethod.MAPPING, Mapping = hit };

                // The screen may list a slightly different surface form of the mapped value.
                var byNorm = ValueNormalizer.Matches(hit.Value, options);
                // More than one normalized match for the mapped value is not treated as ambiguous
                // here; it falls to MAPPED_VALUE_NOT_IN_OPTIONS.
                if (byNorm.Count == 1 && _policy.AllowNormalizedUniqueMatch)
                    return new ValueResolution { Resolved = true, Value = byNorm[0],
                        Method = ResolutionMethod.MAPPING, Mapping = hit };

                return new ValueResolution { Resolved = false, Reason = "MAPPED_VALUE_NOT_IN_OPTIONS",
                    Mapping = hit };
            }
        }

        // 2. Exact match.
        if (options.Contains(sourceValue, StringComparer.Ordinal))
            return new ValueResolution { Resolved = true, Value = sourceValue, Method = ResolutionMethod.EXACT };

        // 3. Normalized match — only when it is unambiguous.
        var normalized = ValueNormalizer.Matches(sourceValue, options);
        // With the policy off, a single normalized match neither resolves nor counts as ambiguous,
        // so the value goes on to the candidate provider.
        if (normalized.Count == 1 && _policy.AllowNormalizedUniqueMatch)
            return new ValueResolution { Resolved = true, Value = normalized[0],
                Method = ResolutionMethod.NORMALIZED };
        // Ambiguous matches are returned as fixed 0.5-confidence candidates and the provider is
        // not consulted.
        if (normalized.Count > 1)
            return new ValueResolution
            {
                Resolved = false,
                Reason = "AMBIGUOUS",
                Candidates = normalized.Select(o => new MappingCandidate(o, 0.5, "normalized match")).ToList()
            };

        // 4. Candidate provider. Candidates never bypass the options check.
        var candidates = _candidates.Suggest(new CandidateRequest(field, sourceValue, options, mappingId, ctx))
            .Where(c => options.Contains(c.Value, StringComparer.Ordinal)).ToList();
        // Provider suggestions never resolve a value by themselves; they always come back as
        // pending approval.
        if (candidates.Count > 0)
            return new ValueResolution { Resolved = false, Reason = "CANDIDATE_PENDING_APPROVAL",
                Candidates = candidates, AiConsulted = true };

        // AiConsulted is true whenever stage 4 ran, even when the provider returned nothing.
        return new ValueResolution { Resolved = false, Reason = "UNKNOWN_VALUE", AiConsulted = true };
    }
}
