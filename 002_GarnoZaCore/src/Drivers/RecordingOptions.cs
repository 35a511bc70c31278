/*
 * Settings for a recording session: process include and exclude lists, click and key capture flags
 * that default to on, and an optional screenshot directory.
 */
using GarnoZa.Core.Models;

namespace GarnoZa.Core.Drivers;

public sealed class RecordingOptions
{
    public List<string> ProcessFilter { get; set; } = new();
    public List<string> ExcludeProcessFilter { get; set; } = new();
    public bool RecordMouseClicks { get; set; } = true;
    public bool RecordKeyPresses { get; set; } = true;
    public string? ScreenshotDirectory { get; set; }
}
