namespace GarnoZa.Core.Models;

/// <summary>
/// Güvenle eşleşmeyen bir kod için worker/admin'in doldurduğu kayıt (res 6.4, 6.5).
/// Recipe otomatik oluşturulmaz; admin tablosu yayınlanınca kullanılır.
/// </summary>
public sealed class PendingMapping
{
    public string? Field { get; set; }

    /// <summary>
    /// Defaults to UNKNOWN_VALUE when the writer sets no type.
    /// </summary>
    public string Type { get; set; } = "UNKNOWN_VALUE";

    public string SourceValue { get; set; } = "";

    /// <summary>
    /// Eşlemenin uygulanacağı hedef (ör. bir açılır liste adımının hedefi).
    /// </summary>
    public string? Target { get; set; }

    public List<string> AvailableOptions { get; set; } = [];

    public List<MappingCandidate> Candidates { get; set; } = [];

    /// <summary>Hangi workflow adımının bu eşlemeyi gerektirdiği.</summary>
    public int? StepIndex { get; set; }

    /// <summary>
    /// Null until an admin table that covers this value exists.
    /// </summary>
    public string? MappingId { get; set; }
}

/// <summary>
/// The scale of Confidence is not enforced here.
/// </summary>
public sealed record MappingCandidate(string Value, double Confidence, string? Reason = null);
