using GarnoZa.Core.Models;

namespace GarnoZa.Core.Engine;

/// <summary>Fan-out sink: forwards every entry to all inner sinks.</summary>
public sealed class CompositeLogSink : IExecutionLogSink
{
    private readonly IExecutionLogSink[] _sinks;

    /// <summary>
    /// The array is kept as given. Sinks are called in order, and an exception from one sink stops
    /// the rest.
    /// </summary>
    public CompositeLogSink(params IExecutionLogSink[] sinks) => _sinks = sinks;

    public void Write(ExecutionLogEntry entry)
    {
        foreach (var s in _sinks)
            s.Write(entry);
    }
}
