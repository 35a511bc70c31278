using System.Net;
using System.Net.Sockets;
using System.Reflection;
using GarnoZa.Recorder;
using WinForms = System.Windows.Forms;

namespace GarnoZa.Tests;

/// <summary>
/// The sign-in dialog, run modally as the recorder runs it. Mono reads the profile folder once
/// per process, so the real ~/GarnoZa/login.json is used and put back afterwards.
/// </summary>
public sealed class LoginFormTests : IDisposable
{
    private static readonly string SavedLogin =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "GarnoZa", "login.json");

    private readonly string? _before = File.Exists(SavedLogin) ? File.ReadAllText(SavedLogin) : null;
    private readonly bool _folderBefore = Directory.Exists(Path.GetDirectoryName(SavedLogin));
    private readonly List<string> _messageBoxes = new();
    private readonly WinForms.Timer _dismiss = new() { Interval = 100 };

    public LoginFormTests()
    {
        // Message boxes are modal; a person would press OK on each, the timer closes them.
        _dismiss.Tick += (_, _) =>
        {
            foreach (var box in WinForms.Application.OpenForms.Cast<WinForms.Form>().Where(f => f is not LoginForm).ToList())
            {
                _messageBoxes.Add(box.Text);
                box.Close();
            }
        };
        _dismiss.Start();
    }

    public void Dispose()
    {
        _dismiss.Dispose();
        if (_before is null) File.Delete(SavedLogin);
        else File.WriteAllText(SavedLogin, _before);
        if (!_folderBefore) Directory.Delete(Path.GetDirectoryName(SavedLogin)!);
    }

    private static IEnumerable<WinForms.Control> All(WinForms.Control parent) =>
        parent.Controls.Cast<WinForms.Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static WinForms.Button Button(LoginForm form, string text) =>
        All(form).OfType<WinForms.Button>().Single(b => b.Text == text);

    [Fact]
    public void A_manual_sign_in_needs_a_port_id_and_is_remembered_for_the_next_start()
    {
        // Start from no saved sign-in; Dispose puts back what the file held.
        if (_before is not null) File.Delete(SavedLogin);
        using var login = new LoginForm();
        login.Shown += (_, _) =>
        {
            // The user opens the manual entry panel, first presses its button with no port ID, then types both values.
            var toggle = All(login).OfType<WinForms.LinkLabel>().Single();
            typeof(WinForms.LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(toggle, [new WinForms.LinkLabelLinkClickedEventArgs(toggle.Links[0])]);
            Button(login, "この内容でログイン").PerformClick();
            Assert.True(login.Visible);
            var boxes = All(login).OfType<WinForms.TextBox>().ToList();
            boxes[0].Text = " PORT-0001 ";
            boxes[1].Text = "tok-123";
            Button(login, "この内容でログイン").PerformClick();
        };

        Assert.Equal(WinForms.DialogResult.OK, login.ShowDialog());
        Assert.Equal(["GarnoZa"], _messageBoxes);
        Assert.Equal(("PORT-0001", "tok-123"), (login.PortId, login.Token));
        Assert.Equal("{\"portId\":\"PORT-0001\",\"token\":\"tok-123\"}", File.ReadAllText(SavedLogin));

        using var next = new LoginForm();
        next.Shown += (_, _) => next.Close();
        next.ShowDialog();
        Assert.Equal(("PORT-0001", "tok-123"), (next.PortId, next.Token));
    }

    [Fact]
    public void The_browser_sign_in_takes_the_loopback_callback_with_the_matching_state()
    {
        using var login = new LoginForm();
        Task<string[]>? callbacks = null;
        login.Shown += (_, _) =>
        {
            Button(login, "ブラウザでログイン").PerformClick();
            // What the sign-in page is given: the loopback port and the state of this attempt.
            T Field<T>(string name) => (T)typeof(LoginForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(login)!;
            var port = ((IPEndPoint)Field<TcpListener>("_listener").LocalEndpoint).Port;
            var state = Uri.EscapeDataString(Field<string>("_state"));
            callbacks = Task.Run(() => new[] { "state=other", $"state={state}" }.Select(q =>
            {
                using var web = new WebClient { Encoding = System.Text.Encoding.UTF8 };
                return web.DownloadString($"http://127.0.0.1:{port}/cb?pid=PORT-0002&token=tok%20456&{q}");
            }).ToArray());
        };

        Assert.Equal(WinForms.DialogResult.OK, login.ShowDialog());
        var pages = callbacks!.Result;
        Assert.Contains("受け取れませんでした", pages[0]);
        Assert.Contains("ログインが完了しました", pages[1]);
        Assert.Equal(("PORT-0002", "tok 456"), (login.PortId, login.Token));
        Assert.Contains("PORT-0002", File.ReadAllText(SavedLogin));
    }
}
