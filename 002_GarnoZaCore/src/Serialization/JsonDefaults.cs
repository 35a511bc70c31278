/*
 * Holds the serializer settings shared by every reader and writer. Names are camelCase and matched
 * case-insensitively on read, nulls are left out on write, enums are written as strings, and
 * non-ASCII text is not escaped.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarnoZa.Core.Serialization;

/// <summary>Worker, Admin ve Manager aynı şemayı kullansın diye tek JSON ayarları (res 5.1, 12.1).</summary>
public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Copies every setting from Options and only turns off indentation, giving single-line output.
    /// </summary>
    public static readonly JsonSerializerOptions Compact = new(Options) { WriteIndented = false };
}
