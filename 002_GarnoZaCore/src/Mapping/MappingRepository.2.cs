using GarnoZa.Core.Models;

namespace GarnoZa.Core.Mapping;

/// <summary>Abstraction for storing and looking up mapping tables.</summary>
public interface IMappingRepository
{
    /// <summary>
    /// May return several tables for one id, narrowed by the context.
    /// </summary>
    IReadOnlyList<MappingTable> Find(string mappingId, MappingContext ctx);
    IReadOnlyList<MappingTable> All();
    void Save(MappingTable table);
}

/// <summary>
/// Suggests mapping candidates for a request.
/// </summary>
public interface IMappingCandidateProvider
{
    string Name { get; }
    /// <summary>
    /// Candidates are suggestions only.
    /// </summary>
    IReadOnlyList<MappingCandidate> Suggest(CandidateRequest request);
}
