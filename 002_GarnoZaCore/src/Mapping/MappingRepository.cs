/*
 * Stores and looks up mapping tables through one interface with three backends: an in-memory
 * dictionary, a layered composite, and a directory of YAML or JSON files. Every Find matches the
 * table id case-insensitively and then keeps only tables whose AppliesTo accepts the context. The
 * in-memory store keys tables by MappingTableKey, and the file store derives a file name from id,
 * scope and scope keys, so saving a table with an existing key replaces the earlier one. The
 * composite reads from every inner repository in constructor order and writes only to the first.
 */
using GarnoZa.Core.Models;
using GarnoZa.Core.Serialization;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace GarnoZa.Core.Mapping;

/// <summary>
/// Abstraction for storing and looking up mapping tables.
/// テーブルの保存・取得。**Boundary 3 を担うのはこれではなく JSON Schema 検証**（ここは型付きで読むだけ）。
/// </summary>
public interface IMappingRepository
{
    IReadOnlyList<MappingTable> Find(string mappingId, MappingContext ctx);
    IReadOnlyList<MappingTable> All();
    void Save(MappingTable table);
}

public static class MappingTableKey
{
    /// <summary>
    /// Null fields become empty text and the whole key is upper-cased, so ids differing only in
    /// case collide; for example Id "colors", Scope CUSTOMER, CustomerId "c1" gives
    /// "COLORS|CUSTOMER|C1||".
    /// </summary>
    public static string Of(MappingTable t) =>
        $"{t.Id}|{t.Scope}|{t.CustomerId}|{t.Application}|{t.RecipeId}".ToUpperInvariant();
}

/// <summary>組み込み用のインメモリ実装（code 同梱の組み込み標準テーブル用）。</summary>
public sealed class InMemoryMappingRepository : IMappingRepository
{
    private readonly Dictionary<string, MappingTable> _tables = new();
    /// <summary>
    /// Every read and write of _tables takes this lock.
    /// </summary>
    private readonly object _lock = new();
    public InMemoryMappingRepository(IEnumerable<MappingTable>? tables = null)
    {
        // Routing through Save means duplicate keys in the input keep only the last table.
        foreach (var t in tables ?? Array.Empty<MappingTable>()) Save(t);
    }
    public IReadOnlyList<MappingTable> Find(string mappingId, MappingContext ctx)
    { lock (_lock) return _tables.Values.Where(t => t.Id.Equals(mappingId, StringComparison.OrdinalIgnoreCase) && t.AppliesTo(ctx)).ToList(); }
    public IReadOnlyList<MappingTable> All() { lock (_lock) return _tables.Values.ToList(); }
    public void Save(MappingTable table) { lock (_lock) _tables[MappingTableKey.Of(table)] = table; }
}

/// <summary>組み込み標準 → カスタマー上書き、の重ね合わせ。</summary>
public sealed class CompositeMappingRepository : IMappingRepository
{
    private readonly IMappingRepository[] _repos;
    public CompositeMappingRepository(params IMappingRepository[] repos) => _repos = repos;
    public IReadOnlyList<MappingTable> Find(string mappingId, MappingContext ctx) =>
        _repos.SelectMany(r => r.Find(mappingId, ctx)).ToList();
    public IReadOnlyList<MappingTable> All() => _repos.SelectMany(r => r.All()).ToList();
    /// <summary>
    /// Requires at least one repository; with none, indexing _repos[0] throws.
    /// </summary>
    public void Save(MappingTable table) => _repos[0].Save(table);
}

/// <summary>
/// ファイルシステム（YAML）実装＝教師データ: テーブルをファイルに永続化する Boundary 3 の保存先。
/// add-mapping skill（GarnoZa.Author）が誤マッチを反映してここに書く。Git 管理下に置く想定。
/// </summary>
public sealed class FileMappingRepository : IMappingRepository
{
    /// <summary>
    /// Unknown YAML properties are skipped rather than failing the load.
    /// </summary>
    private static readonly IDeserializer Reader = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();
    /// <summary>
    /// Null properties are left out and aliases are disabled, so repeated objects are written out
    /// in full.
    /// </summary>
    private static readonly ISerializer Writer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull).DisableAliases().Build();

    public string Directory { get; }

    public FileMappingRepository(string directory)
    {
        Directory = directory;
        System.IO.Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Reads and parses every file on each call; nothing is cached.
    /// </summary>
    public IReadOnlyList<MappingTable> Find(string mappingId, MappingContext ctx) =>
        All().Where(t => t.Id.Equals(mappingId, StringComparison.OrdinalIgnoreCase) && t.AppliesTo(ctx)).ToList();

    public IReadOnlyList<MappingTable> All()
    {
        var list = new List<MappingTable>();
        // Only the top directory is scanned, and files with other extensions are ignored.
        foreach (var f in System.IO.Directory.EnumerateFiles(Directory).Where(f =>
                     f.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase) ||
                     f.EndsWith(".yml", StringComparison.OrdinalIgnoreCase) ||
                     f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            var t = Load(f);
            if (t != null) list.Add(t);
        }
        return list;
    }

    public static MappingTable? Load(string path)
    {
        var text = File.ReadAllText(path);
        MappingTable? t;
        if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            t = System.Text.Json.JsonSerializer.Deserialize<MappingTable>(text, JsonDefaults.Options);
        else
            t = Reader.Deserialize<MappingTable>(text);
        // An empty document or one with a blank id yields null, which All then skips.
        if (t == null || string.IsNullOrWhiteSpace(t.Id)) return null;
        // Rebuilds Entries with ordinal comparison, so entry keys match case-sensitively whatever
        // the deserializer produced.
        t.Entries = new Dictionary<string, string>(t.Entries, StringComparer.Ordinal);
        return t;
    }

    public void Save(MappingTable table)
    {
        // Mutates the caller's table, stamping the current time only when UpdatedAt is absent.
        table.UpdatedAt = table.UpdatedAt ?? DateTimeOffset.UtcNow;
        // Always writes YAML at PathFor, so saving a table loaded from a .json file creates a
        // separate .yaml file.
        File.WriteAllText(PathFor(table), Writer.Serialize(table));
    }

    /// <summary>scope ごとにファイルを分け、顧客側・運用側で管理場所を分離できるようにする（方針 16）。</summary>
    public string PathFor(MappingTable t)
    {
        // Only these three scopes add a key to the file name. Any other scope, or a null key,
        // produces "Id.Scope.yaml". An APPLICATION or RECIPE table restricted to a customer also
        // adds the customer, so it does not share a file with the unrestricted table.
        var scopeKey = t.Scope switch
        {
            MappingScope.CUSTOMER => t.CustomerId,
            MappingScope.APPLICATION => t.Application,
            MappingScope.RECIPE => t.RecipeId,
            _ => null,
        };
        // Example: Id "colors", Scope CUSTOMER, CustomerId "c/1" gives "colors.CUSTOMER.c_1".
        var name = scopeKey == null ? $"{t.Id}.{t.Scope}" : $"{t.Id}.{t.Scope}.{Sanitize(scopeKey)}";
        // Example: Scope APPLICATION, Application "app1", CustomerId "c1" gives
        // "colors.APPLICATION.app1.c1.yaml".
        if (t.Scope is MappingScope.APPLICATION or MappingScope.RECIPE && t.CustomerId != null) name += "." + Sanitize(t.CustomerId);
        return Path.Combine(Directory, name + ".yaml");
    }

    /// <summary>
    /// Each character invalid in a file name becomes '_', so distinct keys such as "a/b" and "a:b"
    /// can map to the same file.
    /// </summary>
    private static string Sanitize(string s) => new string(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
}
