/*
 * Builds a comparison key so that source values differing only in Unicode compatibility forms,
 * dash variants, runs of whitespace or letter case compare equal. Equivalent and Matches both
 * compare these keys.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GarnoZa.Core.Mapping;

/// <summary>源值字串的正規化（比對用）。</summary>
public static partial class ValueNormalizer
{
    private static readonly Regex HyphensRegex = new(@"[-‐‑‒–—―−－]", RegexOptions.Compiled);

    private static readonly Regex SpacesRegex = new(@"\s+", RegexOptions.Compiled);

    private static Regex Hyphens() => HyphensRegex;

    private static Regex Spaces() => SpacesRegex;

    /// <summary>NFKC → 各式破折號（含全形－）統一為 "-" → 連續空白摺疊 → trim → 小寫。</summary>
    public static string Normalize(string value)
    {
        // Null and empty both give "", so Equivalent(null, "") is true.
        if (string.IsNullOrEmpty(value)) return "";
        // NFKC runs first, then every listed dash variant becomes an ASCII "-".
        var s = Hyphens().Replace(value.Normalize(NormalizationForm.FormKC), "-");
        s = Spaces().Replace(s, " ").Trim();
        return s.ToLower(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>正規化後相等＝語意同一值（例：'7 ± 0.1 (Std value)' ≈ '7±0.1 (Std Value)'）。</summary>
    public static bool Equivalent(string a, string b) => Normalize(a) == Normalize(b);

    /// <summary>在 options 中找出「正規化後等於 value」的選項（可能 0～N 個）。</summary>
    public static IReadOnlyList<string> Matches(string value, IEnumerable<string> options)
    {
        var norm = Normalize(value);
        // Returns every option whose key matches, in input order; the result may be empty or hold
        // several entries.
        return options.Where(o => Normalize(o) == norm).ToList();
    }
}
