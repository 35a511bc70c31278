/*
 * Substitutes ${name} placeholders from a variable bag. Resolve throws on the first name it cannot
 * find, ReferencedVariables lists the names without resolving them, and ContainsPlaceholder only
 * tests for a match.
 */
using System.Text.RegularExpressions;

namespace GarnoZa.Core.Engine;

public sealed class UnresolvedVariableException : Exception
{
    public string VariableName { get; }

    public UnresolvedVariableException(string name)
        : base($"Variable '${{{name}}}' is not defined in the job payload or runtime variables.")
    {
        VariableName = name;
    }
}

/// <summary>Replaces <c>${name}</c> placeholders with values from a bag of variables.</summary>
public static partial class VariableResolver
{
    /// <summary>
    /// A name starts with a letter or underscore, then allows letters, digits, underscore, dot and
    /// hyphen. So "${a.b-c}" matches, while "${1x}" is not a placeholder and stays as literal text.
    /// </summary>
    private static readonly Regex PlaceholderRegex = new(@"\$\{([A-Za-z_][A-Za-z0-9_.\-]*)\}", RegexOptions.Compiled);

    private static Regex Placeholder() => PlaceholderRegex;

    public static string Resolve(string? template, IReadOnlyDictionary<string, string> variables)
    {
        // Null returns "" and empty returns empty, with no lookup.
        if (string.IsNullOrEmpty(template)) return template ?? "";
        return Placeholder().Replace(template, m =>
        {
            var name = m.Groups[1].Value;
            // The value is inserted as is and not scanned again, so placeholders inside a value
            // stay unexpanded.
            if (variables.TryGetValue(name, out var value)) return value;
            throw new UnresolvedVariableException(name);
        });
    }

    /// <summary>Lists variable names referenced by a template, without resolving them.</summary>
    public static IReadOnlyList<string> ReferencedVariables(string? template)
    {
        if (string.IsNullOrEmpty(template)) return Array.Empty<string>();
        // Repeated names are listed once, in the order they first appear.
        return Placeholder().Matches(template).Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
    }

    public static bool ContainsPlaceholder(string? template)
        => !string.IsNullOrEmpty(template) && Placeholder().IsMatch(template);
}
