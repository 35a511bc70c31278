using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarnoZa.Core.Models;

/// <summary>
/// Bir müşteri verisini sisteme sokan bağımsız çalışma birimi (res 1.2, 4.2).
/// Kaynak paketteki <c>recipeId</c> / seçim kuralı yerini <see cref="TaskType"/> + <see cref="CustomerId"/>
/// alır; geri kalan alanlar aynıdır (<c>config/multi-customer-design.md</c> A bölümü).
/// </summary>
public sealed class Job
{
    /// <summary>Sistemin ürettiği sabit tanımlayıcı (uygulama/pencere başlığı değil). Örn. <c>job-0001</c>.</summary>
    public string JobId { get; set; } = "";

    public string CustomerId { get; set; } = "";

    /// <summary>
    /// Tarif seçim anahtarı (res 4.2). Kaynak paketteki <c>recipeId</c>'nin yerini alır:
    /// kuyruk okuyucu, tarifi ve müşterinin kendi effective tarif dosyasını (res 5.2)
    /// bu alandan çözer.
    /// </summary>
    public string TaskType { get; set; } = "";

    public string RecipeId { get; set; } = "";

    public string RecipeVersion { get; set; } = "";

    /// <summary>İş anahtarı (<c>CUSTOMERID|TASKTYPE|CUSTOMERREFERENCE|PAGECODE</c>). Bkz. <see cref="BusinessKeys"/>.</summary>
    public string BusinessKey { get; set; } = "";

    /// <summary>
    /// Starts at 1, so the first run is attempt 1, not 0.
    /// </summary>
    public int Attempt { get; set; } = 1;

    public Dictionary<string, JsonElement> Payload { get; set; } = new();

    public JobStatus? Status { get; set; }

    /// <summary>
    /// Ordinal keys, so payload field names are matched with exact case.
    /// </summary>
    public Dictionary<string, string> PayloadAsStrings()
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, v) in Payload)
            d[k] = JsonValueToString(v);
        return d;
    }

    /// <summary>
    /// Whole numbers print without a decimal point and other numbers round-trip with "R", both
    /// culture-invariant. For example 42 gives "42" and 0.1 gives "0.1". Null and undefined give an
    /// empty string, and objects and arrays keep their raw JSON text.
    /// </summary>
    public static string JsonValueToString(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Number => v.TryGetInt64(out var l) ? l.ToString(System.Globalization.CultureInfo.InvariantCulture)
                             : v.GetDouble().ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        _ => v.GetRawText(),
    };

    public static Job Create(
        string jobId,
        string recipeId,
        string recipeVersion,
        string businessKey,
        IReadOnlyDictionary<string, object?> payload,
        string customerId = "LOCAL",
        string? taskType = null)
    {
        // Serializing the payload and reading it back turns arbitrary CLR values into JsonElement.
        // A payload that deserializes to null falls back to an empty dictionary.
        var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
            JsonSerializer.Serialize(payload)) ?? new Dictionary<string, JsonElement>();
        return new Job
        {
            JobId = jobId,
            CustomerId = customerId,
            TaskType = taskType ?? recipeId,
            RecipeId = recipeId,
            RecipeVersion = recipeVersion,
            BusinessKey = businessKey,
            Payload = dict,
        };
    }
}
