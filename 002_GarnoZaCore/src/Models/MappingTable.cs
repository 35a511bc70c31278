namespace GarnoZa.Core.Models;

/// <summary>
/// İç/external kod eşleme tablosunun bir kapsamı (res 5.1, 6.4) — global, müşteri,
/// uygulama veya tarif bazında.
/// </summary>
public sealed class MappingTable
{
    public string Id { get; set; } = "";

    public MappingScope Scope { get; set; }

    public string? CustomerId { get; set; }

    public string? Application { get; set; }

    public string? RecipeId { get; set; }

    public Dictionary<string, string> Entries { get; set; } = new(StringComparer.Ordinal);

    public string? Description { get; set; }

    public string? ApprovedBy { get; set; }

    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>Bu kapsamdaki tablonun işe uygulanabilmesi için tüm boyutların eşleşmesi gerekir.</summary>
    public bool AppliesTo(MappingContext ctx) => Scope switch
    {
        MappingScope.GLOBAL => true,
        MappingScope.CUSTOMER => Eq(CustomerId, ctx.CustomerId),
        MappingScope.APPLICATION => Eq(Application, ctx.Application) && (CustomerId is null || Eq(CustomerId, ctx.CustomerId)),
        MappingScope.RECIPE => Eq(RecipeId, ctx.RecipeId) && (CustomerId is null || Eq(CustomerId, ctx.CustomerId)),
        _ => false,
    };

    /// <summary>
    /// Case is ignored, so "Acme" and "ACME" match.
    /// </summary>
    private static bool Eq(string? a, string? b)
        => a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Produces a debug label such as "tbl@CUSTOMER(C1)". GLOBAL tables get no suffix.
    /// </summary>
    public override string ToString() => $"{Id}@{Scope}" + Scope switch
    {
        MappingScope.CUSTOMER => $"({CustomerId})",
        MappingScope.APPLICATION => $"({Application})",
        MappingScope.RECIPE => $"({RecipeId})",
        _ => "",
    };
}

/// <param name="CustomerId">CUSTOMER kapsamı için zorunlu; APPLICATION/RECIPE tablolarında
/// müşteri kısıtı varsa da karşılaştırılır.</param>
/// <param name="Application">Yalnızca APPLICATION kapsamı için; aksi halde boş.</param>
/// <param name="RecipeId">Yalnızca RECIPE kapsamı için; aksi halde boş.</param>
public sealed record MappingContext(string? CustomerId, string? Application, string? RecipeId);
