using System.Diagnostics;
using GarnoZa.Core.Drivers;
using GarnoZa.Core.Generation;
using GarnoZa.Core.Serialization;
using GarnoZa.Driver.Windows;
using WinForms = System.Windows.Forms;

namespace GarnoZa.Recorder;

/// <summary>
/// 記録画面。表示と同時に対象アプリの操作の読み取りを始め、停止でセッションとレシピを保存する。
/// </summary>
internal sealed class RecorderForm : WinForms.Form
{
    private static readonly System.Drawing.Color Navy = System.Drawing.Color.FromArgb(11, 31, 77);

    private readonly string _portId;
    private readonly WinForms.TextBox _target = new() { Width = 220, Text = "ShakenSample" };
    private readonly WinForms.ListBox _events = new() { Dock = WinForms.DockStyle.Fill, Font = new System.Drawing.Font("Consolas", 9.5f), HorizontalScrollbar = true };
    private readonly WinForms.Label _status = new() { Dock = WinForms.DockStyle.Bottom, Height = 26, Padding = new WinForms.Padding(16, 4, 16, 0), ForeColor = Navy };
    private WindowsOperationRecorder? _recorder;

    public RecorderForm(string portId, string token)
    {
        // Recordings are tied to the port ID; nothing here uses the token.
        _portId = portId;
        Text = "GarnoZa レコーダー";
        StartPosition = WinForms.FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(720, 520);
        Font = new System.Drawing.Font("Yu Gothic UI", 9.5f);
        BackColor = System.Drawing.Color.White;

        var head = new WinForms.Panel { Dock = WinForms.DockStyle.Top, Height = 74, BackColor = Navy };
        head.Controls.Add(new WinForms.Label { Text = "GarnoZa レコーダー", ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Yu Gothic UI", 14, System.Drawing.FontStyle.Bold), AutoSize = true, Location = new(18, 13) });
        head.Controls.Add(new WinForms.Label { Text = $"ポートID: {portId}", ForeColor = System.Drawing.Color.FromArgb(160, 185, 235), AutoSize = true, Location = new(20, 46), Font = new System.Drawing.Font("Yu Gothic UI", 9f) });

        var bar = new WinForms.FlowLayoutPanel { Dock = WinForms.DockStyle.Top, Height = 48, Padding = new WinForms.Padding(16, 10, 16, 4) };
        var start = new WinForms.Button { Text = "記録開始", Width = 110, Height = 30, FlatStyle = WinForms.FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(29, 95, 255), ForeColor = System.Drawing.Color.White };
        var stop = new WinForms.Button { Text = "記録停止", Width = 110, Height = 30, FlatStyle = WinForms.FlatStyle.Flat, BackColor = System.Drawing.Color.White, ForeColor = Navy };
        bar.Controls.AddRange(new WinForms.Control[]
        {
            new WinForms.Label { Text = "対象アプリ", AutoSize = true, Margin = new WinForms.Padding(0, 7, 6, 0), ForeColor = Navy, Font = new System.Drawing.Font("Yu Gothic UI", 9.5f, System.Drawing.FontStyle.Bold) },
            _target, start, stop,
        });
        var list = new WinForms.Panel { Dock = WinForms.DockStyle.Fill, Padding = new WinForms.Padding(16, 4, 16, 4) };
        list.Controls.Add(_events);

        Controls.Add(list);
        Controls.Add(_status);
        Controls.Add(bar);
        Controls.Add(head);

        start.Click += (_, _) => StartRecording();
        stop.Click += (_, _) => StopRecording();
        Shown += (_, _) => StartRecording();
        FormClosed += (_, _) => _recorder?.Dispose();
    }

    private string Target => _target.Text.Trim();

    private void StartRecording()
    {
        try
        {
            _recorder?.Dispose();
            _recorder = null;
            _recorder = new WindowsOperationRecorder();
            _recorder.Observed += e => BeginInvoke(new Action(() => _events.Items.Add(e.ToString())));
            var options = new RecordingOptions { ExcludeProcessFilter = { Process.GetCurrentProcess().ProcessName } };
            if (Target.Length > 0) options.ProcessFilter.Add(Target);
            _events.Items.Clear();
            _recorder.Start(options);
            SetStatus($"記録中… {(Target.Length > 0 ? Target : "すべてのアプリ")} を操作してください。");
        }
        catch (Exception ex)
        {
            SetStatus("記録を開始できませんでした: " + ex.Message, true);
        }
    }

    private void StopRecording()
    {
        if (_recorder is not { IsRecording: true })
        {
            SetStatus("記録していません。「記録開始」を押してください。", true);
            return;
        }
        try
        {
            var session = _recorder.Stop();
            session.Notes = _portId;
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "GarnoZa");
            var sessionPath = Path.Combine(root, "sessions", session.SessionId + ".json");
            SessionSerializer.Save(session, sessionPath);
            var generated = new RuleBasedRecipeGenerator().Generate(session, new GenerationRequest
            {
                RecipeId = $"REC_{DateTime.Now:yyyyMMdd_HHmmss}",
                ProcessName = Target.Length > 0 ? Target : null!,
            });
            var recipePath = Path.Combine(root, "recipes", generated.Recipe.Id + ".yaml");
            RecipeSerializer.Save(generated.Recipe, recipePath);
            _events.Items.Add($"セッション: {sessionPath}");
            _events.Items.Add($"レシピ: {recipePath}");
            foreach (var warning in generated.Warnings) _events.Items.Add($"警告: {warning}");
            SetStatus($"記録を停止し、{session.Events.Count} 件の操作を保存しました。");
        }
        catch (Exception ex)
        {
            SetStatus("保存に失敗しました: " + ex.Message, true);
        }
    }

    private void SetStatus(string text, bool error = false)
    {
        _status.Text = text;
        _status.ForeColor = error ? System.Drawing.Color.Firebrick : Navy;
    }
}
