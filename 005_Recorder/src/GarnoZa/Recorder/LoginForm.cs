/*
 * Shows a modal dialog that collects a port ID and a token, either from a browser round trip or by
 * manual entry. The browser button starts a loopback TCP listener on a free port and opens the
 * login page with that port and a random state value. It then waits for a request to /cb that
 * carries pid, token and the matching state. A valid callback fills the two text boxes and closes
 * the dialog with OK. Saved values are loaded into the boxes when the form loads, and written back
 * when it closes with OK.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using WinForms = System.Windows.Forms;

namespace GarnoZa.Recorder;

internal sealed class LoginForm : WinForms.Form
{
    // ブラウザでログインするページの場所
    private const string LoginBaseUrl = "https://account.login-service.example/recorder-login";
    private static readonly System.Drawing.Color Navy = System.Drawing.Color.FromArgb(11, 31, 77);

    /// <summary>
    /// These boxes hold the result for both paths: manual typing and the browser callback both set
    /// them, and PortId and Token read them back trimmed.
    /// </summary>
    private readonly WinForms.TextBox _pid = new() { Width = 300 };
    private readonly WinForms.TextBox _tok = new() { Width = 300, UseSystemPasswordChar = true };
    private readonly WinForms.Label _hint = new() { AutoSize = false, Width = 372, Height = 20, ForeColor = System.Drawing.Color.FromArgb(90, 107, 140), Font = new System.Drawing.Font("Yu Gothic UI", 9f) };
    private readonly WinForms.LinkLabel _manualToggle = new() { AutoSize = true, Text = "うまくいかない場合：トークンを手入力する", Font = new System.Drawing.Font("Yu Gothic UI", 9f) };
    /// <summary>
    /// Hidden at first; the link toggles it, and it is forced visible when the browser cannot be
    /// opened.
    /// </summary>
    private readonly WinForms.Panel _manual = new() { Width = 400, Height = 150, Visible = false };

    /// <summary>
    /// Set together by BeginBrowserLogin and cleared together by StopListener, so at most one
    /// listener is tracked at a time.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The random value sent in the login URL; a callback is accepted only if it returns this exact
    /// value.
    /// </summary>
    private string _state = "";

    /// <summary>
    /// Program reads these after ShowDialog returns OK to start the recorder.
    /// </summary>
    public string PortId => _pid.Text.Trim();
    public string Token => _tok.Text.Trim();

    public LoginForm()
    {
        Text = "GarnoZa レコーダー ｜ ログイン";
        StartPosition = WinForms.FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(430, 340);
        FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new System.Drawing.Font("Yu Gothic UI", 9.5f);
        BackColor = System.Drawing.Color.White;

        var head = new WinForms.Panel { Dock = WinForms.DockStyle.Top, Height = 74, BackColor = Navy };
        head.Controls.Add(new WinForms.Label { Text = "GarnoZa レコーダー", ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Yu Gothic UI", 14, System.Drawing.FontStyle.Bold), AutoSize = true, Location = new(18, 13) });
        head.Controls.Add(new WinForms.Label { Text = "PORT共通IDでログインしてください。記録と解析はこのIDに紐づきます。", ForeColor = System.Drawing.Color.FromArgb(160, 185, 235), AutoSize = true, Location = new(20, 46), Font = new System.Drawing.Font("Yu Gothic UI", 9f) });

        // かんたん操作：1クリックでブラウザに委ねる
        var btn = new WinForms.Button { Text = "ブラウザでログイン", Width = 382, Height = 48, Location = new(24, 92) };
        btn.FlatStyle = WinForms.FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.BackColor = System.Drawing.Color.FromArgb(29, 95, 255);
        btn.ForeColor = System.Drawing.Color.White;
        btn.Font = new System.Drawing.Font("Yu Gothic UI", 11, System.Drawing.FontStyle.Bold);
        btn.Click += (_, _) => BeginBrowserLogin();

        _hint.Location = new(26, 146);
        _hint.Text = "ボタンを押すと、ブラウザが開きます。ログイン後この画面に戻ります。";

        _manualToggle.Location = new(24, 172);
        _manualToggle.LinkClicked += (_, _) => _manual.Visible = !_manual.Visible;

        // 手入力（折りたたみ・保険）
        var lp = new WinForms.Label { Text = "ポートID", AutoSize = true, Location = new(0, 4), Font = new System.Drawing.Font("Yu Gothic UI", 9.5f, System.Drawing.FontStyle.Bold), ForeColor = Navy };
        _pid.Location = new(2, 26);
        var lt = new WinForms.Label { Text = "トークン", AutoSize = true, Location = new(0, 58), Font = new System.Drawing.Font("Yu Gothic UI", 9.5f, System.Drawing.FontStyle.Bold), ForeColor = Navy };
        _tok.Location = new(2, 80);
        var ok = new WinForms.Button { Text = "この内容でログイン", Width = 180, Height = 34, Location = new(2, 112), DialogResult = WinForms.DialogResult.OK };
        ok.FlatStyle = WinForms.FlatStyle.Flat;
        ok.BackColor = System.Drawing.Color.White;
        ok.ForeColor = Navy;
        _manual.Location = new(24, 196);
        _manual.Controls.AddRange(new WinForms.Control[] { lp, _pid, lt, _tok, ok });

        var cancel = new WinForms.Button { Text = "終了", Width = 100, Height = 34, Location = new(306, 196), DialogResult = WinForms.DialogResult.Cancel, Anchor = WinForms.AnchorStyles.Top | WinForms.AnchorStyles.Right };
        cancel.FlatStyle = WinForms.FlatStyle.Flat;
        cancel.BackColor = System.Drawing.Color.White;
        cancel.ForeColor = Navy;

        Controls.Add(btn);
        Controls.Add(_hint);
        Controls.Add(_manualToggle);
        Controls.Add(_manual);
        Controls.Add(cancel);
        Controls.Add(head);
        // Enter triggers the manual OK button, whose DialogResult closes the form through the
        // FormClosing check below.
        AcceptButton = ok;
        CancelButton = cancel;

        Load += (_, _) => LoadSaved();
        // Only OK closes are checked. An empty port ID cancels the close and returns before
        // StopListener, so a running listener stays active. The token is not checked. Cancel
        // closes skip saving but still stop the listener.
        FormClosing += (_, e) =>
        {
            if (DialogResult == WinForms.DialogResult.OK)
            {
                if (PortId.Length == 0)
                {
                    WinForms.MessageBox.Show("ポートIDが未設定です。ブラウザでログインするか、手入力してください。", "GarnoZa", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                    e.Cancel = true;
                    return;
                }
                SaveLogin();
            }
            StopListener();
        };
    }

    // ブラウザ→ログインページ→コールバックを待つ
    private void BeginBrowserLogin()
    {
        try
        {
            // Stops any earlier attempt first, so repeated clicks never leave an older listener or
            // state value alive.
            StopListener();
            // The 16 GUID bytes encode to 24 Base64 characters ending in "==". Trimming leaves 22
            // characters, and swapping + and / for - and _ makes them URL-safe.
            _state = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Port 0 lets the OS choose a free port, and binding to loopback keeps the listener
            // local to this machine.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            // The chosen port is only known after Start, so it is read from the endpoint here.
            var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _cts = new CancellationTokenSource();
            // Not awaited, so this click handler returns at once while connections are accepted in
            // the background.
            _ = AcceptLoopAsync(_listener, _cts.Token);
            var url = $"{LoginBaseUrl}?port={port}&state={Uri.EscapeDataString(_state)}";
            // UseShellExecute is required for a URL to open in the default browser instead of
            // being run as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            _hint.ForeColor = System.Drawing.Color.FromArgb(29, 95, 255);
            _hint.Text = "ブラウザでログイン中… 完了するとこの画面に戻ります。";
        }
        catch (Exception ex)
        {
            WinForms.MessageBox.Show("ブラウザを開けませんでした。手入力をお使いください。\n" + ex.Message, "GarnoZa", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
            _manual.Visible = true;
        }
    }

    /// <summary>
    /// The token is not passed to the accept call. StopListener's Stop makes the pending accept
    /// throw, and the catch then breaks the loop.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { break; }
            // Each connection is handled on its own. Any request that is not a valid callback
            // still gets an answer, the failure page.
            _ = HandleClientAsync(client, ct);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                using var stream = client.GetStream();
                var buf = new byte[8192];
                // Only this single read is parsed, so the request line must arrive within it. If
                // zero bytes arrive, the split yields one empty element and the request is
                // rejected.
                var n = await stream.ReadAsync(buf, 0, buf.Length, ct);
                var req = Encoding.ASCII.GetString(buf, 0, n);
                // A request line such as "GET /cb?pid=7&state=s&token=t HTTP/1.1" splits on spaces
                // into method, path and version, so first[1] is the path.
                var first = req.Split(new[] { '\r', '\n' })[0].Split(' ');
                string pid = "", token = "", st = "";
                bool hitCb = false;
                if (first.Length >= 2)
                {
                    var path = first[1];
                    hitCb = path.StartsWith("/cb");
                    var q = path.IndexOf('?');
                    if (q >= 0)
                    {
                        // Pairs without '=' are skipped, unknown keys are ignored, and a repeated
                        // key keeps its last value. For example, "token=a%2Bb" gives "a+b",
                        // because UnescapeDataString does not turn '+' into a space.
                        foreach (var kv in path.Substring(q + 1).Split('&'))
                        {
                            var e = kv.IndexOf('=');
                            if (e < 0) continue;
                            var key = kv.Substring(0, e);
                            var val = Uri.UnescapeDataString(kv.Substring(e + 1));
                            if (key == "pid") pid = val;
                            else if (key == "token") token = val;
                            else if (key == "state") st = val;
                        }
                    }
                }

                // All four conditions must hold. A missing token or a stale state produces the
                // failure page and leaves the dialog open.
                var ok = hitCb && st == _state && pid.Length > 0 && token.Length > 0;
                var body0 = ok ? DonePage(true) : DonePage(false);
                var body = Encoding.UTF8.GetBytes(body0);
                // The status is 200 for both pages. Content-Length counts the UTF-8 bytes, not the
                // characters, because each Japanese character in the body takes three bytes.
                var head = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                var headBytes = Encoding.ASCII.GetBytes(head);
                await stream.WriteAsync(headBytes, 0, headBytes.Length, ct);
                await stream.WriteAsync(body, 0, body.Length, ct);
                await stream.FlushAsync(ct);

                // This continuation may run off the UI thread, so BeginInvoke marshals the
                // updates. Close then runs the OK path of FormClosing, which saves the values and
                // stops the listener.
                if (ok && !IsDisposed)
                {
                    BeginInvoke(new Action(() =>
                    {
                        _pid.Text = pid;
                        _tok.Text = token;
                        DialogResult = WinForms.DialogResult.OK;
                        Close();
                    }));
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds a self-contained page where only the colours, icon, title and message depend on ok.
    /// Its script tries to close the tab after 700 ms. It shows the manual-close hint after 1500
    /// ms, or 250 ms after the button is clicked.
    /// </summary>
    private static string DonePage(bool ok)
    {
        var bg = ok ? "#e8f7ef" : "#fdecea";
        var fg = ok ? "#0a8f52" : "#c0392b";
        // A success shows a check mark path, and a failure shows two crossing strokes that form an
        // X.
        var icon = ok ? "<path d='M20 6 9 17l-5-5'/>" : "<path d='M18 6 6 18'/><path d='M6 6l12 12'/>";
        var title = ok ? "ログインが完了しました" : "受け取れませんでした";
        var msg = ok ? "GarnoZa レコーダーに戻って、そのまま記録を始められます。<br>このタブは閉じて構いません。" : "レコーダーの画面から、もう一度お試しください。";
        return @"<!doctype html><html lang='ja'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>GarnoZa レコーダー</title>
<style>*{box-sizing:border-box}body{margin:0;min-height:100vh;display:grid;place-items:center;background:linear-gradient(160deg,#ffffff,#eef3ff);font-family:'Hiragino Sans','Hiragino Kaku Gothic ProN','Yu Gothic',Meiryo,system-ui,sans-serif;color:#0b1f4d}
.card{width:min(90vw,460px);background:#fff;border:1px solid #e5e9f2;border-radius:20px;box-shadow:0 30px 80px rgba(16,38,92,.18);padding:40px 32px;text-align:center}
.brand{display:flex;align-items:center;justify-content:center;gap:10px;margin-bottom:22px;font-weight:900;font-size:1.05rem}
.brand svg{width:28px;height:28px}
.ico{width:72px;height:72px;margin:0 auto 18px;border-radius:50%;background:" + bg + @";display:grid;place-items:center}
.ico svg{width:38px;height:38px}
h1{margin:0;font-size:1.5rem;font-weight:900}
p{margin:12px 0 0;color:#43506b;line-height:1.85}
.btn{margin-top:24px;min-height:50px;padding:12px 28px;border:0;border-radius:12px;background:#1d5fff;color:#fff;font-weight:800;font-size:1rem;cursor:pointer;box-shadow:0 10px 24px rgba(29,95,255,.3)}
.btn:hover{background:#154bd0}</style></head>
<body><div class='card'>
<div class='brand'><svg viewBox='0 0 32 32'><defs><linearGradient id='g' x1='5' y1='2' x2='27' y2='30' gradientUnits='userSpaceOnUse'><stop offset='0' stop-color='#4657F4'/><stop offset='.55' stop-color='#2877E8'/><stop offset='1' stop-color='#0B4BC8'/></linearGradient></defs><path d='M16 2 27 5.6V15.4C27 23 21.7 28.4 16 30 10.3 28.4 5 23 5 15.4V5.6Z' fill='url(#g)'/><text x='16' y='22.4' font-family='Arial' font-size='15' font-weight='800' fill='#fff' text-anchor='middle'>P</text></svg>GarnoZa レコーダー</div>
<div class='ico'><svg viewBox='0 0 24 24' fill='none' stroke='" + fg + @"' stroke-width='3' stroke-linecap='round' stroke-linejoin='round'>" + icon + @"</svg></div>
<h1>" + title + @"</h1>
<p>" + msg + @"</p>
<button class='btn' id='cb' onclick='tryClose()'>このタブを閉じる</button>
<p id='mn' style='margin-top:14px;color:#7683a0;font-size:.85rem;line-height:1.7;display:none'>自動で閉じられないブラウザでは <b>Ctrl+W</b>（Mac は Cmd+W）で閉じてください。<br>このまま閉じても問題ありません。レコーダーに戻って操作を続けられます。</p>
</div>
<script>
function sm(){var m=document.getElementById('mn');if(m)m.style.display='block';}
function tryClose(){try{window.open('','_self');window.close();}catch(e){}setTimeout(sm,250);}
setTimeout(function(){try{window.close();}catch(e){}},700);
setTimeout(sm,1500);
</script>
</body></html>";
    }

    /// <summary>
    /// Cancel and Stop are guarded separately so a failure in one still runs the other. Nulling
    /// both fields makes later calls do nothing.
    /// </summary>
    private void StopListener()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _cts = null;
    }

    // ---- 発行済みトークンの保存・復元（%USERPROFILE%\GarnoZa\login.json）----
    private static string CfgPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "GarnoZa", "login.json");

    /// <summary>
    /// A missing file, a JSON null or a parse error all leave the boxes blank, and null properties
    /// become empty strings.
    /// </summary>
    private void LoadSaved()
    {
        try
        {
            if (!File.Exists(CfgPath)) return;
            var c = JsonSerializer.Deserialize<Cfg>(File.ReadAllText(CfgPath));
            if (c == null) return;
            _pid.Text = c.portId ?? "";
            _tok.Text = c.token ?? "";
        }
        catch { /* 保存済みが無い・壊れている場合は空欄のまま */ }
    }

    /// <summary>
    /// CreateDirectory does nothing if the folder already exists. Write errors are swallowed so a
    /// failed save never blocks closing the dialog.
    /// </summary>
    private void SaveLogin()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath)!);
            File.WriteAllText(CfgPath, JsonSerializer.Serialize(new Cfg { portId = PortId, token = Token }));
        }
        catch { }
    }

    /// <summary>
    /// With the default serializer options the property names become the JSON keys "portId" and
    /// "token". Renaming them would make existing files load as blank.
    /// </summary>
    private sealed class Cfg
    {
        public string? portId { get; set; }
        public string? token { get; set; }
    }
}
