using GarnoZa.Core.Models;

namespace GarnoZa.Core.Generation;

/// <summary>Abstraction for generating recipes from recorded actions.</summary>
public interface IRecipeGenerator
{
    /// <summary>
    /// Identifies the generator implementation.
    /// </summary>
    string Name { get; }

    /// <param name="session">Recorded actions</param>
    /// <param name="request">Generation request</param>
    GenerationResult Generate(RecordedSession session, GenerationRequest request);
}
