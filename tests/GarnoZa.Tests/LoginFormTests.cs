using System.Reflection;
using GarnoZa.Recorder;
using WinForms = System.Windows.Forms;

namespace GarnoZa.Tests;

public sealed class LoginFormTests
{
    private static IEnumerable<WinForms.Control> All(WinForms.Control parent) =>
        parent.Controls.Cast<WinForms.Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void A_manual_sign_in_is_remembered_for_the_next_start()
    {
        // Mono reads the profile folder once per process, so the real login.json is used and put back.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "GarnoZa", "login.json");
        var before = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            using var login = new LoginForm();
            login.Shown += (_, _) =>
            {
                // The user opens the manual entry panel, types both values and presses its button.
                var toggle = All(login).OfType<WinForms.LinkLabel>().Single();
                typeof(WinForms.LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(toggle, [new WinForms.LinkLabelLinkClickedEventArgs(toggle.Links[0])]);
                var boxes = All(login).OfType<WinForms.TextBox>().ToList();
                boxes[0].Text = " PORT-0001 ";
                boxes[1].Text = "tok-123";
                All(login).OfType<WinForms.Button>().Single(b => b.Text == "この内容でログイン").PerformClick();
            };

            Assert.Equal(WinForms.DialogResult.OK, login.ShowDialog());
            Assert.Equal(("PORT-0001", "tok-123"), (login.PortId, login.Token));
            Assert.Equal("{\"portId\":\"PORT-0001\",\"token\":\"tok-123\"}", File.ReadAllText(path));

            using var next = new LoginForm();
            next.Shown += (_, _) => next.Close();
            next.ShowDialog();
            Assert.Equal(("PORT-0001", "tok-123"), (next.PortId, next.Token));
        }
        finally
        {
            if (before is null) File.Delete(path);
            else File.WriteAllText(path, before);
        }
    }
}
