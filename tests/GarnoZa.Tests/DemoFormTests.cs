using System.Diagnostics;
using GarnoZa.Demo;
using WinForms = System.Windows.Forms;

namespace GarnoZa.Tests;

public sealed class DemoFormTests
{
    /// <summary>
    /// Walks the whole control tree depth first, so buttons and text boxes nested in panels are
    /// found too.
    /// </summary>
    private static IEnumerable<WinForms.Control> All(WinForms.Control parent) =>
        parent.Controls.Cast<WinForms.Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>The ids of the programs running an exe; under Mono they show as mono processes with the exe in their command line.</summary>
    private static HashSet<int> Running(string exe)
    {
        var ids = new HashSet<int>();
        // The test process itself is left out, so it is never counted or killed.
        foreach (var p in Process.GetProcesses().Where(p => p.Id != Process.GetCurrentProcess().Id))
        {
            // A process that exits between listing and reading makes the read throw an
            // IOException; it is skipped.
            try { if (File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(exe)) ids.Add(p.Id); }
            catch (IOException) { }
        }
        return ids;
    }

    /// <summary>Ends only the programs the demo started: those not running before the buttons were pressed.</summary>
    private static void KillStarted(string exe, HashSet<int> before)
    {
        foreach (var id in Running(exe).Except(before))
        {
            // A process that has already exited makes GetProcessById throw ArgumentException; it
            // is ignored.
            try { Process.GetProcessById(id).Kill(); }
            catch (ArgumentException) { }
        }
    }

    [Fact]
    public void The_launch_buttons_start_the_sample_app_once_and_the_recorder()
    {
        using var form = new DemoForm();
        form.Show();
        WinForms.Button Button(string text) => All(form).OfType<WinForms.Button>().Single(b => b.Text == text);
        // Taken before any click, so programs that were already running are never killed
        // afterwards.
        var samplesBefore = Running("ShakenSample.exe");
        var recordersBefore = Running("GarnoZaRecorder.exe");
        try
        {
            Button("サンプルアプリを起動").PerformClick();
            // The second click must report the app as already running rather than start another
            // copy.
            Button("サンプルアプリを起動").PerformClick();
            Button("レコーダー（記録）を起動").PerformClick();

            Assert.EndsWith("サンプルアプリを起動しました。\nサンプルアプリは既に起動しています。\n" +
                            "レコーダーを起動しました。対象アプリを操作すると読み取りが始まります。\n",
                All(form).OfType<WinForms.RichTextBox>().Single().Text);
        }
        finally
        {
            KillStarted("ShakenSample.exe", samplesBefore);
            KillStarted("GarnoZaRecorder.exe", recordersBefore);
        }
    }
}
