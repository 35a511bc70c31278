using GarnoZa.Core.Models;

namespace GarnoZa.Core.Mapping;

/// <summary>
/// mapping 命中結果：實際值、命中的 mapping table 與匹配到的 key。
/// </summary>
public sealed record MappingHit(string Value, MappingTable Table, string MatchedKey);

/// <summary>依 GLOBAL &lt; CUSTOMER &lt; APPLICATION &lt; RECIPE 解析 mapping table。</summary>
public sealed class MappingResolver
{
    // index 越前面優先權越高（先命中者直接回傳）
    private static readonly MappingScope[] Precedence =
    [
        MappingScope.RECIPE, MappingScope.APPLICATION, MappingScope.CUSTOMER, MappingScope.GLOBAL
    ];

    private readonly IMappingRepository _repo;
    public MappingResolver(IMappingRepository repo) => _repo = repo;

    /// <summary>
    /// 命中回傳新值，沒命中回傳 null（呼叫端照輸入值用）。
    /// 先做精確比對（不改字面）；失敗才嘗試「唯一命中」的正規化比對，
    /// 命中時仍回傳匹配到的「原始 key」（mapping table 內的字面值）。
    /// </summary>
    public MappingHit Resolve(string mappingId, string sourceValue, MappingContext ctx)
    {
        var candidates = _repo.Find(mappingId, ctx);
        foreach (var scope in Precedence)
        {
            // Several tables of one scope are tried in repository order; the first hit wins.
            foreach (var t in candidates.Where(t => t.Scope == scope))
            {
                // Exact lookup uses the dictionary's own key comparer, so an exact hit always
                // beats a normalized match within the same table.
                if (t.Entries.TryGetValue(sourceValue, out var exact))
                    return new MappingHit(exact, t, sourceValue);

                var normHits = t.Entries.Keys.Where(k => ValueNormalizer.Equivalent(k, sourceValue)).ToList();
                // Two or more keys that normalize alike are ambiguous, so this table yields
                // nothing and a lower-priority table is tried.
                if (normHits.Count == 1)
                    return new MappingHit(t.Entries[normHits[0]], t, normHits[0]);
                // 命中多個正規化同義 key＝無法決定，繼續找下一個 table
            }
        }
        // Callers then fall back to the input value.
        return null;
    }

    /// <summary>將「工程師確認的源值 → 目標值」寫回正確 scope 的 mapping table。</summary>
    public MappingTable Approve(string mappingId, string sourceValue, string targetValue,
        MappingScope scope, MappingContext ctx, string approvedBy = null)
    {
        // The context field matching the scope is compared, so a GLOBAL table matches on Id and
        // scope alone; an APPLICATION or RECIPE table restricted to another customer is skipped.
        var existing = _repo.All().FirstOrDefault(t =>
            t.Id.Equals(mappingId, StringComparison.OrdinalIgnoreCase) && t.Scope == scope &&
            (scope != MappingScope.CUSTOMER || Same(t.CustomerId, ctx.CustomerId)) &&
            (scope != MappingScope.APPLICATION || Same(t.Application, ctx.Application)) &&
            (scope != MappingScope.RECIPE || Same(t.RecipeId, ctx.RecipeId)) &&
            (scope is not (MappingScope.APPLICATION or MappingScope.RECIPE) || t.CustomerId == null || Same(t.CustomerId, ctx.CustomerId)));

        // A new table stores only the context field of its own scope; the others stay null.
        var table = existing ?? new MappingTable
        {
            Id = mappingId, Scope = scope,
            CustomerId = scope == MappingScope.CUSTOMER ? ctx.CustomerId : null,
            Application = scope == MappingScope.APPLICATION ? ctx.Application : null,
            RecipeId = scope == MappingScope.RECIPE ? ctx.RecipeId : null,
        };

        // Overwrites any earlier target for the same source key.
        table.Entries[sourceValue] = targetValue;
        // A null approver keeps the previous one instead of clearing it.
        table.ApprovedBy = approvedBy ?? table.ApprovedBy;
        table.UpdatedAt = DateTimeOffset.UtcNow;
        _repo.Save(table);
        return table;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
