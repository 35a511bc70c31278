/*
 * Converts jobs to and from JSON text and files with the shared JsonDefaults options. FromJson
 * throws InvalidDataException when the JSON is null.
 */
using System.IO;
using System.Text.Json;
using GarnoZa.Core.Models;

namespace GarnoZa.Core.Serialization;

public static class JobSerializer
{
    public static Job FromJson(string json)
        => JsonSerializer.Deserialize<Job>(json, JsonDefaults.Options)
           ?? throw new InvalidDataException("Empty job JSON.");

    public static string ToJson(Job job)
        => JsonSerializer.Serialize(job, JsonDefaults.Options);

    public static Job Load(string path) => FromJson(File.ReadAllText(path));

    public static void Save(Job job, string path)
    {
        // The parent folder is created first, so saving to a new path works. An existing file is
        // overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, ToJson(job));
    }
}
