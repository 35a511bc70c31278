using GarnoZa.Core.Models;

namespace GarnoZa.Core.Drivers;

/// <summary>User-operation recognition and capture. Backends may only implement what they can really observe.</summary>
public interface IOperationRecorder : IDisposable
{
    /// <summary>
    /// Identifies the backend.
    /// </summary>
    string RecorderName { get; }

    /// <summary>Start backend accessibility / UI-event subscription.</summary>
    void Start(RecordingOptions options);

    /// <summary>Stop and return a recording snapshot.</summary>
    RecordedSession Stop();

    /// <summary>
    /// True between Start and Stop.
    /// </summary>
    bool IsRecording { get; }

    /// <summary>Notifies UI of newly recognised events while recording.</summary>
    event Action<RecordedEvent>? Observed;
}
