/*
 * Defines the request and result types for recipe generation, plus a delegate-driven generator for
 * tests. A caller fills a GenerationRequest, passes it with a RecordedSession to an
 * IRecipeGenerator's Generate, and gets back a GenerationResult holding the Recipe and any
 * warnings.
 */
using GarnoZa.Core.Mapping;
using GarnoZa.Core.Models;

namespace GarnoZa.Core.Generation;

/// <summary>生成參數。</summary>
public sealed class GenerationRequest
{
    /// <summary>中文需求描述（主要輸入）。</summary>
    public string Description { get; set; }

    /// <summary>產出的 Recipe 名稱。</summary>
    public string ProcessName { get; set; }

    /// <summary>
    /// Unlike the dictionaries below, this has no initializer, so it stays null unless the caller
    /// sets it.
    /// </summary>
    public IMappingRepository MappingRepository { get; set; }

    public string SuccessTextHint { get; set; }

    public string TaskDescription { get; set; }

    /// <summary>產出的 RecipeId。</summary>
    public string RecipeId { get; set; } = "";

    /// <summary>
    /// Left at "0.1" when the caller does not set it.
    /// </summary>
    public string Version { get; set; } = "0.1";

    /// <summary>Driver 類別，預設 WINDOWS。</summary>
    public string Driver { get; set; } = "WINDOWS";

    /// <summary>
    /// 固定輸入的顯示名稱提示。例：{"Position_X":"Position X","Position_Y":"Position Y"}。
    /// </summary>
    public Dictionary<string, string> ParameterHints { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// 產生 mapping table 時指定的別名（例："Std value"）。
    /// </summary>
    public Dictionary<string, string> MappingHints { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// map 型輸入的匹配規則（mapId → 該 mapping table 的 entries，語意同 <see cref="MappingTable.Entries"/>）。
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Mappings { get; set; } = new();

    /// <summary>是否從錄製中的控制名稱推斷需要輸入的欄位。</summary>
    public bool InferFieldsFromControlNames { get; set; } = true;

    /// <summary>未預期視窗處置；預設 FAIL。</summary>
    public string UnexpectedAction { get; set; } = "FAIL";
}

/// <summary>
/// Both members start as fresh empty instances, so a result built with only Recipe set still has a
/// usable, empty Warnings list.
/// </summary>
public sealed class GenerationResult
{
    public Recipe Recipe { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>測試用 mock：回傳固定 recipe（不呼叫任何 LLM）。</summary>
public sealed class MockRecipeGenerator : IRecipeGenerator
{
    /// <summary>
    /// Every Generate call is forwarded here, with the session and request passed through
    /// unchanged.
    /// </summary>
    private readonly Func<RecordedSession, GenerationRequest, GenerationResult> _factory;
    public MockRecipeGenerator(Func<RecordedSession, GenerationRequest, GenerationResult> factory) => _factory = factory;
    /// <summary>
    /// This delegate ignores both arguments and wraps the given recipe in a new result with an
    /// empty Warnings list on every call.
    /// </summary>
    public MockRecipeGenerator(Recipe fixedRecipe) : this((_, _) => new GenerationResult { Recipe = fixedRecipe }) { }

    public string Name => "mock";
    public GenerationResult Generate(RecordedSession session, GenerationRequest request) => _factory(session, request);
}
