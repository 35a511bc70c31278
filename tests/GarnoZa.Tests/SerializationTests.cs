using GarnoZa.Core.Models;
using GarnoZa.Core.Serialization;
using GarnoZa.Demo;

namespace GarnoZa.Tests;

public sealed class SerializationTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder and Dispose removes
    /// it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "garnoza-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void Recipes_are_saved_and_loaded_as_yaml_or_json_by_extension()
    {
        var recipe = RecipeSerializer.FromYaml(DemoAssets.RecipeYaml);
        var yaml = Path.Combine(_dir, "yaml", "recipe.yml");
        // The upper-case extension still selects JSON. Neither subfolder exists yet, so Save has
        // to create it.
        var json = Path.Combine(_dir, "json", "recipe.JSON");
        RecipeSerializer.Save(recipe, yaml);
        RecipeSerializer.Save(recipe, json);

        // The YAML output starts with the id key.
        Assert.StartsWith("id: SHAKEN_REGISTER", File.ReadAllText(yaml));
        Assert.StartsWith("{", File.ReadAllText(json));
        foreach (var back in new[] { RecipeSerializer.Load(yaml), RecipeSerializer.Load(json) })
        {
            Assert.Equal(recipe.Steps.Count, back.Steps.Count);
            Assert.Equal("トヨタ", back.Mappings["CAR_MAKER"]["TOYOTA"]);
            Assert.Equal(("cmbCarName", "ComboBox", "CAR_MAKER"),
                (back.Steps[4].Target!.AutomationId, back.Steps[4].Target!.ControlType, back.Steps[4].Mapping));
            Assert.Equal(15000, back.Steps[0].TimeoutMs);
            Assert.Equal("登録完了", back.Success!.Condition!.TextContains);
            Assert.True(back.Parameters[0].Required);
        }
    }

    [Fact]
    public void Jobs_and_sessions_round_trip_as_json()
    {
        var job = Job.Create("job-1", "R", "1", "BK", new Dictionary<string, object?>
            { ["n"] = 42, ["f"] = 0.1, ["s"] = "x", ["b"] = true, ["z"] = null });
        job.Status = JobStatus.RETRY;
        var jobPath = Path.Combine(_dir, "job.json");
        JobSerializer.Save(job, jobPath);

        // The status is written by enum name, not by number.
        Assert.Contains("\"status\": \"RETRY\"", File.ReadAllText(jobPath));
        var loaded = JobSerializer.Load(jobPath);
        // Payload values come back as text: the number unchanged, the bool in lower case, and null
        // as empty.
        Assert.Equal(new Dictionary<string, string> { ["n"] = "42", ["f"] = "0.1", ["s"] = "x", ["b"] = "true", ["z"] = "" },
            loaded.PayloadAsStrings());
        // A freshly created job starts at attempt 1.
        Assert.Equal(("job-1", "BK", 1, JobStatus.RETRY), (loaded.JobId, loaded.BusinessKey, loaded.Attempt, loaded.Status));

        var session = new RecordedSession { RecorderName = "windows-uia3", TargetProcess = "ShakenSample" };
        session.Events.Add(new RecordedEvent
        {
            Seq = 1, Kind = RecordedEventKinds.Selected, Value = "トヨタ", Options = ["トヨタ", "日産"],
            Element = new ElementSnapshot { AutomationId = "cmbCarName", Bounds = new Rect(10, 20, 101, 50) },
        });
        var sessionPath = Path.Combine(_dir, "sessions", "s.json");
        SessionSerializer.Save(session, sessionPath);
        var back = SessionSerializer.Load(sessionPath);

        Assert.Equal((session.SessionId, "ShakenSample"), (back.SessionId, back.TargetProcess));
        var e = Assert.Single(back.Events);
        Assert.Equal(("#1 SELECTED cmbCarName トヨタ", new Rect(10, 20, 101, 50)), (e.ToString(), e.Element!.Bounds));
        Assert.Equal(["トヨタ", "日産"], e.Options!);
        // A JSON literal null is rejected instead of loading as a null session.
        Assert.Throws<InvalidDataException>(() => SessionSerializer.FromJson("null"));
    }
}
