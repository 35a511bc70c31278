/// <summary>
/// デモの合成アプリとレシピ／ジョブのテキスト（YAML）。
/// 外部ファイルを持たず、人（人事・社員）でもそのまま読める形に保つ。
/// </summary>
namespace GarnoZa.Demo;

/// <summary>
/// Keeps the demo's recipe and its one job as constants. The raw string literal strips the closing
/// delimiter's indentation from every line, so the YAML starts at column zero. RecipeYaml declares
/// eleven parameters, of which regNo, maker and chassisNo are required. It has fourteen steps: wait
/// for the window, eleven field steps that each fill one parameter through its ${name} placeholder,
/// a save click, and a wait for 登録完了 in lblStatus. Only the maker step names the CAR_MAKER table,
/// so SampleJob's "TOYOTA" becomes トヨタ while fuel's ガソリン is selected as given. SampleJob supplies a
/// value for every one of the eleven parameter keys.
/// </summary>
internal static class DemoAssets
{
    /// <summary>
    /// Must equal application.process in RecipeYaml; DemoForm builds the engine's allow list from
    /// it.
    /// </summary>
    public const string TargetProcess = "ShakenSample";
    /// <summary>
    /// Matches the title that the recipe's WAIT_WINDOW step looks for.
    /// </summary>
    public const string WindowTitle = "車輌情報登録";

    /// <summary>冷凍された起動レシピ（分かりやすい日本語の証跡名）。</summary>
    public const string RecipeYaml = """

        id: SHAKEN_REGISTER
        version: "0.1"
        description: 車検証サンプルアプリへ車輌情報を1件登録する
        driver: WINDOWS
        application:
          process: ShakenSample
        parameters:
          - { name: regNo, required: true }
          - { name: regDate }
          - { name: firstReg }
          - { name: maker, required: true }
          - { name: model }
          - { name: chassisNo, required: true }
          - { name: engine }
          - { name: displacement }
          - { name: fuel }
          - { name: owner }
          - { name: expiry }
        mappings:
          CAR_MAKER:
            TOYOTA: トヨタ
            NISSAN: 日産
            HONDA: ホンダ
            MAZDA: マツダ
            SUBARU: スバル
            SUZUKI: スズキ
            DAIHATSU: ダイハツ
            MITSUBISHI: 三菱
        steps:
          - { action: WAIT_WINDOW, name: 車輌情報登録画面を待つ, target: { title: 車輌情報登録 }, timeoutMs: 15000 }
          - { action: SET_TEXT, name: 登録番号, target: { automationId: txtRegNo }, value: "${regNo}" }
          - { action: SET_TEXT, name: 登録年月日, target: { automationId: txtRegDate }, value: "${regDate}" }
          - { action: SET_TEXT, name: 初度登録年月, target: { automationId: txtFirstReg }, value: "${firstReg}" }
          - { action: SELECT, name: 車名（Mapping）, target: { automationId: cmbCarName, controlType: ComboBox }, value: "${maker}", mapping: CAR_MAKER }
          - { action: SET_TEXT, name: 型式, target: { automationId: txtModel }, value: "${model}" }
          - { action: SET_TEXT, name: 車台番号, target: { automationId: txtChassisNo }, value: "${chassisNo}" }
          - { action: SET_TEXT, name: 原動機の型式, target: { automationId: txtEngineModel }, value: "${engine}" }
          - { action: SET_TEXT, name: 総排気量, target: { automationId: txtDisplacement }, value: "${displacement}" }
          - { action: SELECT, name: 燃料の種類, target: { automationId: cmbFuel, controlType: ComboBox }, value: "${fuel}" }
          - { action: SET_TEXT, name: 所有者, target: { automationId: txtOwner }, value: "${owner}" }
          - { action: SET_TEXT, name: 有効期間の満了, target: { automationId: txtExpiry }, value: "${expiry}" }
          - { action: CLICK, name: 車輌保存, target: { automationId: btnSave, controlType: Button } }
          - { action: WAIT_FOR, name: 登録完了確認, condition: { target: { automationId: lblStatus }, textContains: 登録完了 }, timeoutMs: 5000 }
        success:
          condition: { target: { automationId: lblStatus }, textContains: 登録完了 }
        unexpected:
          action: FAIL

        """;

    /// <summary>サンプルジョブ（登録する1件分の値）。</summary>
    public static readonly (string Key, string Value)[] SampleJob =
    [
        ("regNo", "大阪300の1234"),
        ("regDate", "R.04年03月05日"),
        ("firstReg", "R.04年03月"),
        ("maker", "TOYOTA"),                 // ← 変換後 “トヨタ” が選ばれる（Mapping）
        ("model", "DAA-ZVW30"),
        ("chassisNo", "ZVW30-1234567"),
        ("engine", "2ZR-3JM"),
        ("displacement", "1.79"),
        ("fuel", "ガソリン"),
        ("owner", "株式会社サンプル商事"),
        ("expiry", "R.09年03月04日"),
    ];
}
