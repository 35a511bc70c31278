/*
 * Drives a WinForms window that starts the sample target program and runs the embedded recipe
 * against it through RecipeEngine, streaming a colour-coded log. A run click disables the run and
 * launch buttons. If _app is not a live process, it starts the sample program and waits 1.5 s,
 * then runs RunEngine on a thread-pool thread. RunEngine parses RecipeYaml, builds a job from
 * SampleJob and executes it with a WindowsUiDriver. Engine log entries pass through the nested
 * UiLogSink, which drops or rephrases them, and every line funnels through Log, which hops back to
 * the UI thread.
 */
using System.Diagnostics;
using System.Drawing;
using GarnoZa.Core.Drivers;
using GarnoZa.Core.Engine;
using GarnoZa.Core.Models;
using GarnoZa.Core.Serialization;
using GarnoZa.Driver.Windows;

namespace GarnoZa.Demo;

/// <summary>
/// GarnoZa デモフォーム。
///  - 「サンプルアプリを起動」：合成レガシー（ShakenSample.exe）を起動
///  - 「GarnoZa で自動入力を実行」：冷凍済みレシピをそのまま実行し、実行ログを画面に表示
/// </summary>
internal sealed class DemoForm : Form
{
    private readonly Button _run;
    private readonly Button _launch;
    private readonly Button _recorder;
    private readonly RichTextBox _log;
    /// <summary>
    /// Process started by LaunchApp; it stays null until a launch returns a process, and HasExited
    /// is checked so a live instance is not started twice.
    /// </summary>
    private Process? _app;

    public DemoForm()
    {
        _run = new Button { Text = "▶ GarnoZa で自動入力を実行", Width = 300, Height = 44,
            Font = new Font("Yu Gothic UI", 11f, FontStyle.Bold) };
        _launch = new Button { Text = "サンプルアプリを起動", Width = 200, Height = 44,
            Font = new Font("Yu Gothic UI", 10f) };
        _recorder = new Button { Text = "レコーダー（記録）を起動", Width = 220, Height = 44,
            Font = new Font("Yu Gothic UI", 10f) };
        _log = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true,
            BackColor = Color.FromArgb(11, 31, 77), ForeColor = Color.White,
            Font = new Font("Consolas", 10f), BorderStyle = BorderStyle.None,
        };

        Text = "GarnoZa デモ ｜ 車検証入力の自動化";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(720, 540);
        Font = new Font("Yu Gothic UI", 10f);
        BackColor = Color.White;
        NativeMethods.TryEnablePerMonitorDpiAwareness();

        // ヘッダー
        var header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.FromArgb(11, 31, 77) };
        header.Controls.Add(new Label
        {
            Text = "GarnoZa デモ", ForeColor = Color.White,
            Font = new Font("Yu Gothic UI", 16f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 14),
        });
        header.Controls.Add(new Label
        {
            Text = "人の操作を覚えて、実行する。車検証サンプルアプリへ GarnoZa が自動で入力します。",
            ForeColor = Color.FromArgb(160, 185, 235), AutoSize = true, Location = new Point(22, 50),
            Font = new Font("Yu Gothic UI", 9.5f),
        });

        var controls = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(20, 14, 20, 8),
        };
        _run.BackColor = Color.FromArgb(29, 95, 255); _run.ForeColor = Color.White;
        _run.FlatStyle = FlatStyle.Flat; _run.FlatAppearance.BorderSize = 0;
        controls.Controls.Add(_run);
        controls.Controls.Add(_launch);
        _recorder.FlatStyle = FlatStyle.Flat;
        _recorder.FlatAppearance.BorderColor = Color.FromArgb(29, 95, 255);
        _recorder.ForeColor = Color.FromArgb(29, 95, 255);
        _recorder.BackColor = Color.White;
        controls.Controls.Add(_recorder);

        var logPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 4, 20, 20) };
        logPanel.Controls.Add(_log);

        // Docked controls are laid out from the last-added one back, so adding the Fill panel
        // first and the header last stacks header, then buttons, then log.
        Controls.Add(logPanel);
        Controls.Add(controls);
        Controls.Add(header);

        _launch.Click += (_, _) => LaunchApp();
        _recorder.Click += (_, _) => LaunchRecorder();
        _run.Click += async (_, _) => await RunDemoAsync();

        Log("準備完了。「サンプルアプリを起動」→「GarnoZa で自動入力を実行」の順に押してください。", Color.FromArgb(160, 185, 235));
        Log("（自動入力ボタンだけでもOK：未起動なら自動でサンプルアプリを起動します）", Color.Gray);
    }

    // ----------------------------------------------------------------- 起動
    private string SampleAppPath()
    {
        // Tries ShakenSample.exe, then an extensionless ShakenSample, next to this program; if
        // neither exists the .exe path is returned anyway, so LaunchApp's existence check logs it
        // as missing.
        var baseDir = AppContext.BaseDirectory;
        foreach (var name in new[] { "ShakenSample.exe", "ShakenSample" })
        {
            var candidate = Path.Combine(baseDir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return Path.Combine(baseDir, "ShakenSample.exe");
    }

    private void LaunchApp()
    {
        try
        {
            var running = _app;
            if (running is not null && !running.HasExited)
            {
                Log("サンプルアプリは既に起動しています。", Color.Gray);
                return;
            }
            var path = SampleAppPath();
            if (!File.Exists(path))
            {
                Log($"サンプルアプリが見つかりません: {path}", Color.Orange);
                return;
            }
            // Process.Start can return null, which leaves _app null so the next run tries to
            // launch again.
            _app = Process.Start(path);
            Log($"サンプルアプリを起動しました。", Color.FromArgb(120, 230, 160));
        }
        catch (Exception ex)
        {
            Log($"起動に失敗: {ex.Message}", Color.Orange);
        }
    }

    private void LaunchRecorder()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "GarnoZaRecorder.exe");
            if (!File.Exists(path))
            {
                Log("GarnoZaRecorder.exe が見つかりません。", Color.Orange);
                return;
            }
            // The recorder process is not kept, so every click starts another instance.
            Process.Start(path);
            Log("レコーダーを起動しました。対象アプリを操作すると読み取りが始まります。",
                Color.FromArgb(160, 185, 235));
        }
        catch (Exception ex)
        {
            Log($"レコーダー起動に失敗: {ex.Message}", Color.Orange);
        }
    }

    // ----------------------------------------------------------------- 実行
    private async Task RunDemoAsync()
    {
        // Both buttons stay off until the run finishes, preventing overlapping engine runs or
        // launches; the recorder button stays usable.
        _run.Enabled = false;
        _launch.Enabled = false;
        try
        {
            // 未起動なら起動してから実行（サンプルアプリのボタンを押す必要はない）
            if (_app is null || _app.HasExited)
            {
                // LaunchApp logs rather than throws on failure, so the run continues either way;
                // the recipe's first step then waits up to 15000 ms for the window.
                LaunchApp();
                await Task.Delay(1500); // 画面の表示を待つ
            }

            Log("\n=== GarnoZa 実行開始 ===", Color.FromArgb(127, 233, 255));

            // engine.Execute blocks, so it runs on the thread pool; Log calls made from there are
            // marshalled back through BeginInvoke.
            await Task.Run(RunEngine);
        }
        finally
        {
            _run.Enabled = true;
            _launch.Enabled = true;
        }
    }

    private void RunEngine()
    {
        // 1) 冷凍済みレシピをそのまま読み込む（変更しない＝冷凍の証跡）
        var recipe = RecipeSerializer.FromYaml(DemoAssets.RecipeYaml);

        // 2) ジョブ（値セット）を組む
        var payload = DemoAssets.SampleJob.ToDictionary(kv => kv.Key, kv => (object?)kv.Value);
        // The job ID comes from the clock (e.g. DEMO-143005), so two runs in the same second share
        // it. The business key takes the first 8 of a fresh Guid's 32 hex digits, e.g.
        // SHAKEN-3f9a0c1e, so it differs on each run.
        var job = Job.Create(
            jobId: $"DEMO-{DateTime.Now:HHmmss}",
            recipeId: recipe.Id,
            recipeVersion: recipe.Version,
            businessKey: $"SHAKEN-{Guid.NewGuid().ToString("N")[..8]}",
            payload: payload,
            "DEMO",
            null);

        // 3) 実行（実行ログをUIへ流す）
        var sink = new UiLogSink(this);
        // The allow list is built from the single target process name. With an 8 s default timeout
        // and 120 ms polling, a default-length wait checks about 66 times (8000 / 120).
        var engine = new RecipeEngine(
            new WindowsUiDriver(),
            new EngineOptions
            {
                WorkerId = "GarnoZaDemo",
                AllowList = ApplicationAllowList.Of(DemoAssets.TargetProcess),
                Log = sink,
                DefaultTimeout = TimeSpan.FromSeconds(8),
                PollInterval = TimeSpan.FromMilliseconds(120),
            });

        // Execute is synchronous; log entries reach UiLogSink while it runs, and the result
        // carries the final status and any failure reason.
        var result = engine.Execute(recipe, job);

        // SUCCESS is green, HUMAN_REQUIRED gold, and any other status orange.
        var color = result.Status == ExecutionStatus.SUCCESS ? Color.FromArgb(120, 230, 160)
                  : result.Status == ExecutionStatus.HUMAN_REQUIRED ? Color.Gold
                  : Color.Orange;
        Log($"\n=== 完了: {result.Status} ===", color);

        if (result.Status == ExecutionStatus.SUCCESS)
        {
            // Fixed text about the sample job's maker value; it is not read from the result.
            Log($"車名は入力コード \"TOYOTA\" を Mapping で「トヨタ」に変換して選択しました。もう一度押すと別IDで再実行します。",
                Color.FromArgb(160, 185, 235));
        }
        if (result.FailureReason is not null)
        {
            Log($"理由: {result.FailureReason}", Color.Orange);
        }
    }

    // ----------------------------------------------------------------- ログ
    private void Log(string text, Color? color = null)
    {
        // Also called from the worker thread: BeginInvoke queues the same call on the UI thread
        // and returns at once, keeping lines in posting order without blocking the engine.
        if (InvokeRequired) { BeginInvoke(() => Log(text, color)); return; }
        // Moving the selection to the end and setting its colour before AppendText makes the
        // appended text take that colour.
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = color ?? Color.White;
        _log.AppendText(text + "\n");
        _log.ScrollToCaret();
    }

    /// <summary>実行ログ（IExecutionLogSink）をデモ用に読みやすい日本語へ整形して画面に流す。</summary>
    private sealed class UiLogSink(DemoForm f) : IExecutionLogSink
    {
        /// <summary>
        /// Picks a colour from Level, then maps Event to a short line; a null line means the entry
        /// is not shown.
        /// </summary>
        public void Write(ExecutionLogEntry e)
        {
            var color = e.Level switch
            {
                "ERROR" => Color.Orange,
                "WARN" => Color.Gold,
                _ => Color.White,
            };
            // StepIndex is zero-based, so step 0 shows as "[1] "; entries without a step get no
            // prefix.
            var step = e.StepIndex is null ? "" : $"[{e.StepIndex + 1}] ";
            var name = e.StepName ?? "";
            // 技術ログ（stdout の key=value）を、人が読める作業中ログへ言い換える
            var line = e.Event switch
            {
                "STEP_OK" => $"  {step}{name} … OK",
                "VALUE_RESOLVED" => $"  {step}{name} … {e.Message}",
                "SUCCESS_VERIFIED" => "  登録完了を確認",
                "JOB_START" => "ジョブ開始",
                "JOB_END" => null, // 最後に自前で「完了」を出すため、ここでは捨てる
                _ when e.Level != "INFO" => $"  {step}{name} {e.Event}: {e.Message}",
                _ => null, // INFO の技術イベント（ACTION/WAIT…）は利用者には見せない
            };
            if (line is not null) f.Log(line, color);
        }
    }
}
