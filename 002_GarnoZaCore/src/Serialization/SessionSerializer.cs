/*
 * Converts recorded sessions to and from JSON text and files with the shared JsonDefaults options.
 * FromJson throws InvalidDataException when the JSON is null.
 */
using System.IO;
using System.Text.Json;
using GarnoZa.Core.Models;

namespace GarnoZa.Core.Serialization;

public static class SessionSerializer
{
    public static RecordedSession FromJson(string json)
        => JsonSerializer.Deserialize<RecordedSession>(json, JsonDefaults.Options)
           ?? throw new InvalidDataException("Empty session JSON.");

    public static string ToJson(RecordedSession s)
        => JsonSerializer.Serialize(s, JsonDefaults.Options);

    public static RecordedSession Load(string path) => FromJson(File.ReadAllText(path));

    public static void Save(RecordedSession s, string path)
    {
        // The parent folder is created before writing, and an existing file is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, ToJson(s));
    }
}
