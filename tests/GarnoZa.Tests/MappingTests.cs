using GarnoZa.Core.Engine;
using GarnoZa.Core.Mapping;
using GarnoZa.Core.Models;

namespace GarnoZa.Tests;

public sealed class MappingTests
{
    /// <summary>
    /// Matches every table built by Table. The application is compared case-insensitively against
    /// "shakensample".
    /// </summary>
    private static readonly MappingContext Ctx = new("C1", "ShakenSample", "R1");

    /// <summary>
    /// Each scope fills only its own key field and leaves the others null.
    /// </summary>
    private static MappingTable Table(MappingScope scope, params (string Key, string Value)[] entries) => new()
    {
        Id = "CAR", Scope = scope, CustomerId = scope == MappingScope.CUSTOMER ? "C1" : null,
        Application = scope == MappingScope.APPLICATION ? "shakensample" : null,
        RecipeId = scope == MappingScope.RECIPE ? "R1" : null,
        Entries = entries.ToDictionary(e => e.Key, e => e.Value),
    };

    [Fact]
    public void The_narrowest_applicable_scope_wins()
    {
        var repo = new InMemoryMappingRepository(
        [
            Table(MappingScope.GLOBAL, ("A", "global")), Table(MappingScope.CUSTOMER, ("A", "customer")),
            Table(MappingScope.APPLICATION, ("A", "application")), Table(MappingScope.RECIPE, ("A", "recipe")),
        ]);
        var resolver = new MappingResolver(repo);

        // The mapping id is matched ignoring case. Precedence runs recipe, application, customer,
        // then global.
        Assert.Equal("recipe", resolver.Resolve("car", "A", Ctx)?.Value);
        // Changing only the recipe id drops the answer to the application table.
        Assert.Equal("application", resolver.Resolve("CAR", "A", Ctx with { RecipeId = "R2" })?.Value);
        // The customer id matches ignoring case. A null application or recipe skips those scopes.
        Assert.Equal("customer", resolver.Resolve("CAR", "A", new("c1", null, null))?.Value);
        Assert.Equal("global", resolver.Resolve("CAR", "A", new("C2", "Other", "R2"))?.Value);
        // A key found in no table gives null, not an error.
        Assert.Null(resolver.Resolve("CAR", "B", Ctx));
    }

    [Fact]
    public void Keys_match_after_normalization_unless_ambiguous()
    {
        var resolver = new MappingResolver(new InMemoryMappingRepository(
        [
            Table(MappingScope.CUSTOMER, ("A-1", "one"), ("A－1", "two")),
            Table(MappingScope.GLOBAL, ("ＴＯＹＯＴＡ  7±0.1", "トヨタ"), ("a-1", "global")),
        ]));

        // Normalization folds width and case and ignores extra whitespace. MatchedKey keeps the
        // table's own spelling.
        var hit = resolver.Resolve("CAR", " toyota 7±0.1", Ctx)!;
        Assert.Equal(("トヨタ", "ＴＯＹＯＴＡ  7±0.1"), (hit.Value, hit.MatchedKey));
        // Two customer keys normalize alike, so the global table answers.
        Assert.Equal("global", resolver.Resolve("CAR", "a‐1", Ctx)?.Value);
        // An exact key match is tried before normalization, so the ambiguity does not apply.
        Assert.Equal("two", resolver.Resolve("CAR", "A－1", Ctx)?.Value);
    }

    [Fact]
    public void Approved_values_are_written_to_the_scope_file_and_read_back()
    {
        var dir = Path.Combine(Path.GetTempPath(), "garnoza-map-" + Guid.NewGuid().ToString("N"));
        try
        {
            var resolver = new MappingResolver(new FileMappingRepository(dir));
            resolver.Approve("CAR_MAKER", "FERRARI", "フェラーリ", MappingScope.CUSTOMER, Ctx, "admin");
            resolver.Approve("CAR_MAKER", "LEXUS", "レクサス", MappingScope.CUSTOMER, Ctx);

            // Both approvals land in one file named after the id, the scope and the customer.
            Assert.Equal([Path.Combine(dir, "CAR_MAKER.CUSTOMER.C1.yaml")], Directory.GetFiles(dir));
            var reread = new MappingResolver(new FileMappingRepository(dir));
            var hit = reread.Resolve("CAR_MAKER", "LEXUS", Ctx)!;
            // The second approval names no approver. The table keeps "admin" and now holds two
            // entries.
            Assert.Equal(("レクサス", "admin", 2), (hit.Value, hit.Table.ApprovedBy, hit.Table.Entries.Count));
            // Another customer sees nothing from this customer's file.
            Assert.Null(reread.Resolve("CAR_MAKER", "FERRARI", Ctx with { CustomerId = "C2" }));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Approving_for_an_application_leaves_another_customers_table_of_it_alone()
    {
        var dir = Path.Combine(Path.GetTempPath(), "garnoza-map-" + Guid.NewGuid().ToString("N"));
        try
        {
            var repo = new FileMappingRepository(dir);
            var other = Table(MappingScope.APPLICATION, ("A", "other"));
            // This application table also names customer C2. Approving for C1 must not add to it.
            other.CustomerId = "C2";
            repo.Save(other);
            var resolver = new MappingResolver(repo);
            resolver.Approve("CAR", "B", "mine", MappingScope.APPLICATION, Ctx with { Application = "shakensample" });

            Assert.Equal("mine", resolver.Resolve("CAR", "B", Ctx)?.Value);
            // The C2 table still holds only its own entry.
            var others = resolver.Resolve("CAR", "A", Ctx with { CustomerId = "C2", RecipeId = "R2" })!;
            Assert.Equal(("other", "A"), (others.Value, Assert.Single(others.Table.Entries.Keys)));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Select_values_resolve_through_mapping_exact_normalized_and_candidates()
    {
        var repo = new InMemoryMappingRepository([Table(MappingScope.GLOBAL, ("TOYOTA", "トヨタ"), ("HONDA", "ホンダ"))]);
        string[] options = ["トヨタ", "日産", "Ｍａｚｄａ", "A-1", "A－1"];
        // Offers one value that is among the options and one that is not. Only the first should
        // survive.
        var provider = new MockMappingCandidateProvider(r =>
            [new MappingCandidate("日産", 0.7, r.Field), new MappingCandidate("BMW", 0.9)]);
        var resolver = new SelectValueResolver(repo, provider);
        string Describe(ValueResolution r) => r.Describe();

        // A mapping hit that is among the options wins and is reported with its table and scope.
        Assert.Equal("MAPPING -> 'トヨタ' via CAR@GLOBAL", Describe(resolver.Resolve("TOYOTA", options, "CAR", Ctx)));
        // HONDA maps to a value that is not among the options. That is reported rather than
        // falling back to matching.
        Assert.Equal("MAPPED_VALUE_NOT_IN_OPTIONS", Describe(resolver.Resolve("HONDA", options, "CAR", Ctx)));
        Assert.Equal("EXACT -> '日産'", Describe(resolver.Resolve("日産", options, "CAR", Ctx)));
        // Without a mapping id, a unique normalized match is accepted.
        Assert.Equal("NORMALIZED -> 'Ｍａｚｄａ'", Describe(resolver.Resolve("mazda", options, null, Ctx)));
        // Two options normalize like the input, so neither is chosen.
        var ambiguous = resolver.Resolve("a-1", options, null, Ctx);
        Assert.Equal(("AMBIGUOUS", 2), (ambiguous.Reason, ambiguous.Candidates.Count));
        // The provider has not been asked yet: it is consulted only when nothing else resolves.
        Assert.Equal(0, provider.Calls);

        var pending = resolver.Resolve("NISSAN", options, null, Ctx, "maker");
        Assert.Equal(("CANDIDATE_PENDING_APPROVAL", true), (pending.Reason, pending.AiConsulted));
        // The field name passed in is carried onto the candidate.
        Assert.Equal(new MappingCandidate("日産", 0.7, "maker"), Assert.Single(pending.Candidates));

        // With normalized matching off and no provider, mazda stays unknown.
        var strict = new SelectValueResolver(repo, null, new ValueResolutionPolicy { AllowNormalizedUniqueMatch = false });
        Assert.Equal("UNKNOWN_VALUE", Describe(strict.Resolve("mazda", options, null, Ctx)));
    }
}
