using System.Reflection;
using GarnoZa.TestApp.Shaken;
using WinForms = System.Windows.Forms;

namespace GarnoZa.Tests;

/// <summary>The sample app's jobs, driven through its named controls on a shown form.</summary>
public sealed class ShakenFormTests : IDisposable
{
    private readonly ShakenForm _form = new();

    /// <summary>
    /// Each test gets a fresh form, so ID numbering starts at R0001 in every test.
    /// </summary>
    public ShakenFormTests() => _form.Show();

    public void Dispose() => _form.Dispose();

    /// <summary>
    /// Find searches nested controls. Single fails when a name is missing or appears twice.
    /// </summary>
    private T C<T>(string name) where T : WinForms.Control => (T)_form.Controls.Find(name, true).Single();

    private string Status => C<WinForms.Label>("lblStatus").Text;

    private WinForms.DataGridView Grid => C<WinForms.DataGridView>("dgvList");

    /// <summary>
    /// Only the number and car are set. txtId is left as it stands, so calling this again without a
    /// clear saves under the same ID.
    /// </summary>
    private void Register(string regNo, string car)
    {
        C<WinForms.TextBox>("txtRegNo").Text = regNo;
        C<WinForms.ComboBox>("cmbCarName").SelectedItem = car;
        C<WinForms.Button>("btnSave").PerformClick();
    }

    [Fact]
    public void Register_assigns_an_id_and_lists_the_vehicle()
    {
        Register("大阪300の1234", "トヨタ");

        Assert.Equal("登録完了: 大阪300の1234（ID R0001）", Status);
        Assert.Equal("R0001", C<WinForms.TextBox>("txtId").Text);
        var row = Assert.Single(Grid.Rows.Cast<WinForms.DataGridViewRow>());
        Assert.Equal(new object[] { "R0001", "大阪300の1234", "トヨタ" }, row.Cells.Cast<WinForms.DataGridViewCell>().Take(3).Select(c => c.Value));
    }

    [Fact]
    public void Register_refuses_a_missing_number_or_car_name_without_using_an_id()
    {
        // A refused save must not consume an ID: the first accepted save afterwards still gets
        // R0001.
        Register("", "トヨタ");
        Assert.Equal("入力エラー: 登録番号は必須です", Status);

        C<WinForms.TextBox>("txtRegNo").Text = "品川500あ1";
        C<WinForms.ComboBox>("cmbCarName").SelectedIndex = -1;
        C<WinForms.Button>("btnSave").PerformClick();
        Assert.Equal("入力エラー: 車名を選択してください", Status);
        Assert.Empty(Grid.Rows);

        Register("品川500あ1", "日産");
        Assert.Contains("ID R0001", Status);
    }

    [Fact]
    public void Saving_again_under_the_same_id_updates_the_row()
    {
        Register("大阪300の1234", "トヨタ");
        C<WinForms.TextBox>("txtModel").Text = "DAA-ZVW30";
        // txtId still holds R0001 here, so this save updates that row, and the model typed in
        // between is kept.
        Register("大阪300の9999", "ホンダ");

        Assert.Equal("更新しました: 大阪300の9999（ID R0001）", Status);
        var row = Assert.Single(Grid.Rows.Cast<WinForms.DataGridViewRow>());
        Assert.Equal("ホンダ", row.Cells["cCar"].Value);
        Assert.Equal("DAA-ZVW30", row.Cells["cModel"].Value);
    }

    [Fact]
    public void A_record_is_called_back_by_id_or_by_the_detail_button()
    {
        Register("大阪300の1234", "トヨタ");
        C<WinForms.Button>("btnClear").PerformClick();
        Register("神戸500さ7", "マツダ");
        C<WinForms.Button>("btnClear").PerformClick();

        // A lower-case ID finds the record, and the status reports it in upper case.
        C<WinForms.TextBox>("txtId").Text = "r0001";
        C<WinForms.Button>("btnSearch").PerformClick();
        Assert.Equal("ID R0001 を呼び出しました", Status);
        Assert.Equal("大阪300の1234", C<WinForms.TextBox>("txtRegNo").Text);
        Assert.Equal("トヨタ", C<WinForms.ComboBox>("cmbCarName").SelectedItem);

        // The 詳細 cell of the second row, as a click on it raises.
        typeof(WinForms.DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(Grid, [new WinForms.DataGridViewCellEventArgs(Grid.Columns["cDetail"].Index, 1)]);
        Assert.Equal("ID R0002 を呼び出しました", Status);
        Assert.Equal("神戸500さ7", C<WinForms.TextBox>("txtRegNo").Text);
        Assert.Equal("マツダ", C<WinForms.ComboBox>("cmbCarName").SelectedItem);
    }

    [Fact]
    public void An_automatic_id_skips_an_id_typed_in_earlier()
    {
        // The typed ID is stored exactly as typed. The next automatic ID then skips R0001, so a
        // case-insensitive match counts as taken.
        C<WinForms.TextBox>("txtId").Text = "r0001";
        Register("大阪300の1234", "トヨタ");
        C<WinForms.Button>("btnClear").PerformClick();
        Register("神戸500さ7", "マツダ");

        Assert.Equal("登録完了: 神戸500さ7（ID R0002）", Status);
        Assert.Equal(["r0001", "R0002"], Grid.Rows.Cast<WinForms.DataGridViewRow>().Select(r => r.Cells["cId"].Value));
    }

    [Fact]
    public void Search_reports_an_empty_or_unknown_id()
    {
        // txtId is still empty on a fresh form.
        C<WinForms.Button>("btnSearch").PerformClick();
        Assert.Equal("ID を入力してください", Status);

        C<WinForms.TextBox>("txtId").Text = "R0404";
        C<WinForms.Button>("btnSearch").PerformClick();
        Assert.Equal("ID R0404 は登録されていません", Status);
    }

    [Fact]
    public void Clear_empties_the_entry_and_the_car_name()
    {
        Register("大阪300の1234", "トヨタ");
        C<WinForms.Button>("btnClear").PerformClick();

        Assert.Equal("待機中", Status);
        Assert.Equal("", C<WinForms.TextBox>("txtId").Text);
        Assert.Equal("", C<WinForms.TextBox>("txtRegNo").Text);
        Assert.Equal(-1, C<WinForms.ComboBox>("cmbCarName").SelectedIndex);
        // Clear resets only the entry fields; the listed row remains.
        Assert.Single(Grid.Rows);
    }
}
