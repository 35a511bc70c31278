using GarnoZa.Core.Models;

namespace GarnoZa.Core.Mapping;

/// <summary>
/// Boundary 1（候補の生成）。LLM は**ここだけ**にいてよい。返るのは候補であって理由記述（rationale）はない。
/// </summary>
public sealed record CandidateRequest(
    string Field,
    string? SourceValue,
    IReadOnlyList<string> Options,
    string? MappingId,
    MappingContext Context);

/// <summary>
/// Suggests mapping candidates for a request.
/// Produces mapping candidates for one field. Must return an empty list rather than null when it
/// has nothing; the "none" provider shows that case.
/// </summary>
public interface IMappingCandidateProvider
{
    string Name { get; }
    /// <summary>
    /// Candidates are suggestions only.
    /// </summary>
    IReadOnlyList<MappingCandidate> Suggest(CandidateRequest request);
}

/// <summary>候補を返さない。LLM 無し環境の既定。ハーネスはこれで成立しなければならない。</summary>
public sealed class NoMappingCandidateProvider : IMappingCandidateProvider
{
    public string Name => "none";
    public IReadOnlyList<MappingCandidate> Suggest(CandidateRequest request) => Array.Empty<MappingCandidate>();
}

/// <summary>テスト・USE_MOCK 用。差し替え可能であることが acceptance的に重要（LLM を呼ばずにハーネスを検証できる）。</summary>
public sealed class MockMappingCandidateProvider : IMappingCandidateProvider
{
    private readonly Func<CandidateRequest, IReadOnlyList<MappingCandidate>> _f;
    public MockMappingCandidateProvider(Func<CandidateRequest, IReadOnlyList<MappingCandidate>> f) => _f = f;
    public string Name => "mock";
    /// <summary>
    /// Calls is incremented before the delegate runs, so a call whose delegate throws is still
    /// counted.
    /// </summary>
    public IReadOnlyList<MappingCandidate> Suggest(CandidateRequest request) { Calls++; return _f(request); }
    public int Calls { get; private set; }
}
