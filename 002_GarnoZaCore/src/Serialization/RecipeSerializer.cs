/*
 * Reads and writes recipes as YAML or JSON. A path ending in .json in any case uses the shared
 * JSON options, and every other path is treated as YAML. The YAML reader and writer both use
 * camelCase names, so the two formats share property names.
 */
using System.IO;
using System.Text.Json;
using GarnoZa.Core.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace GarnoZa.Core.Serialization;

public static class RecipeSerializer
{
    /// <summary>
    /// Unknown YAML keys are skipped instead of throwing, so extra fields in a file do not stop
    /// loading.
    /// </summary>
    private static readonly IDeserializer YamlReader = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    /// <summary>
    /// With aliases off, repeated objects are written out in full. Nulls, default values and empty
    /// collections are omitted, so fields equal to their defaults vanish from saved YAML.
    /// </summary>
    private static readonly ISerializer YamlWriter = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .DisableAliases()
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull | DefaultValuesHandling.OmitDefaults | DefaultValuesHandling.OmitEmptyCollections)
        .Build();

    public static Recipe FromYaml(string yaml)
        => YamlReader.Deserialize<Recipe>(yaml) ?? throw new InvalidDataException("Empty recipe YAML.");

    public static string ToYaml(Recipe recipe)
        => YamlWriter.Serialize(recipe);

    public static Recipe FromJson(string json)
        => JsonSerializer.Deserialize<Recipe>(json, JsonDefaults.Options)
           ?? throw new InvalidDataException("Empty recipe JSON.");

    public static string ToJson(Recipe recipe)
        => JsonSerializer.Serialize(recipe, JsonDefaults.Options);

    public static Recipe Load(string path)
    {
        var text = File.ReadAllText(path);
        // For example, recipe.JSON loads as JSON, while recipe.yml or a name with no extension
        // loads as YAML.
        return IsJson(path) ? FromJson(text) : FromYaml(text);
    }

    public static void Save(Recipe recipe, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, IsJson(path) ? ToJson(recipe) : ToYaml(recipe));
    }

    private static bool IsJson(string path)
        => path.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
}
