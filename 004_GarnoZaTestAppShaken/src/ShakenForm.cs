/*
 * Builds one WinForms window for entering vehicle inspection certificate data and keeps the saved
 * records only in its own list grid, where each row carries the full record object in its Tag. The
 * constructor lays out an ID bar, a scrolling input page, status and button bars and the grid,
 * then wires the buttons. Save checks two required fields, picks or assigns an ID, copies every
 * input into a new record, and either appends a grid row or overwrites the row with the same ID.
 * Search and the grid's detail button both find a record and copy it back into the inputs.
 */
namespace GarnoZa.TestApp.Shaken;

/// <summary>
/// 車輌情報登録画面。「くるま」車検証管理 Ver5.0 の「車輌情報登録」を、
/// 純WinFormsの水平方向マルチフォーム（エクセル風の grid）で再現した UIA テスト用フォーム。
///
/// 画面構成（車検証の記載区分に従う）:
///   - ID 呼出しバー（ID 入力 + 検索）
///   - 入力フォーム（ページ縦スクロール。各バンド内を水平マルチフォーム化）
///     １．登録番号／登録年月日(交付)／初度登録年月／種別／用途／自事区分／車体の形状
///     ２．車名／愛称名／乗車定員／最大積載量／車輌重量／車輌総重量
///     ３．車台番号／長さ／幅／高さ／前前軸重／前後軸重／後前軸重／後後軸重
///     ４．型式／原動機の型式／総排気量／燃料の種類／型式指定番号／類別区分番号
///     ５．所有者の氏名又は名称／住所　６．使用者の氏名又は名称／住所　７．使用の本拠の位置　８．有効期間の満了する日／備考
///   - ボタン（登録 / クリア）、登録一覧（DataGridView + 詳細ボタン）
/// 入力コントロールに Name と AccessibleName を付与し UIA から操作できるようにしている。
/// </summary>
internal sealed class ShakenForm : Form {
    /// <summary>
    /// Also used as the status text colour for normal messages, so headings and non-error status
    /// share one tone.
    /// </summary>
    static readonly Color HdrBg = Color.FromArgb(74, 92, 151);   // バンドの見出し背景
    static readonly Color HdrFg = Color.White;
    static readonly Color FormBg = Color.FromArgb(214, 223, 240);

    // ---------------- 入力部品 ----------------
    // 登録一覧（1レコード = 1件の車検証情報。ストア／UI 非依存）
    sealed class Rec {
        /// <summary>
        /// Every field starts as an empty string, so a record never holds null. The grid row Tag is
        /// the only place a record lives, and FindRow and Load read it back from there.
        /// </summary>
        public string Id = "", RegNo = "", RegDate = "", FirstReg = "", CarName = "", Model = "",
            ChassisNo = "", Engine = "", Displacement = "", Fuel = "", Owner = "", Expiry = "",
            Type = "", Use = "", OwnUse = "", Body = "", Nickname = "", Capacity = "", MaxLoad = "",
            Weight = "", Gross = "", Length = "", Width = "", Height = "", Axle1 = "", Axle2 = "",
            Axle3 = "", Axle4 = "", TypeDesig = "", Category = "", OwnerAddr = "", User = "",
            UserAddr = "", Base = "", Note = "";
    }

    /// <summary>
    /// Counter behind automatic IDs. It starts at 0, so the first automatic ID is R0001. Only
    /// Save's ID loop increments it, and Clear does not reset it.
    /// </summary>
    int _autoId;

    /// <summary>
    /// Each box docks to Fill so it stretches to its table cell. BuildIdBar undoes this for the ID
    /// box, which sits in a flow panel instead. The optional text becomes the starting value shown
    /// on a new form.
    /// </summary>
    static TextBox In(string name, string acc, string text = "") =>
        new() { Name = name, AccessibleName = acc, Text = text, Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0), Font = new Font("Yu Gothic UI", 9.5f) };

    static ComboBox Cb(string name, string acc, params string[] items) {
        var c = new ComboBox { Name = name, AccessibleName = acc, DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill, Margin = new Padding(0), Font = new Font("Yu Gothic UI", 9.5f) };
        // Index 0 is preselected only when items are given. The car-name and fuel boxes are
        // created empty here, then filled in the constructor and left unselected.
        if (items.Length > 0) { c.Items.AddRange(items); c.SelectedIndex = 0; }
        return c;
    }

    /// <summary>
    /// The Name and AccessibleName given to each input are what UI Automation uses to locate it.
    /// </summary>
    readonly TextBox _id          = In("txtId", "ID");
    readonly TextBox _regNo       = In("txtRegNo", "登録番号");
    readonly TextBox _regDate     = In("txtRegDate", "登録年月日");
    readonly TextBox _firstReg    = In("txtFirstReg", "初度登録年月");
    readonly ComboBox _carName    = Cb("cmbCarName", "車名");
    readonly TextBox _model       = In("txtModel", "型式");
    readonly TextBox _chassisNo   = In("txtChassisNo", "車台番号");
    readonly TextBox _engineModel = In("txtEngineModel", "原動機の型式");
    readonly TextBox _displacement = In("txtDisplacement", "総排気量");
    readonly ComboBox _fuel       = Cb("cmbFuel", "燃料の種類");
    readonly TextBox _owner       = In("txtOwner", "所有者の氏名又は名称");
    readonly TextBox _expiry      = In("txtExpiry", "有効期間の満了する日");
    readonly ComboBox _type       = Cb("cmbType", "種別", "普通", "小型", "軽自動車");
    readonly ComboBox _use        = Cb("cmbUse", "用途", "乗用", "貨物", "特種");
    readonly ComboBox _ownUse     = Cb("cmbOwnUse", "自事区分", "自家用", "事業用");
    readonly ComboBox _body       = Cb("cmbBody", "車体の形状", "箱型", "セダン", "ステーションワゴン", "トラック");
    /// <summary>
    /// Several fields start with sample values. Clear does not empty them, so those values carry
    /// over into the next record.
    /// </summary>
    readonly TextBox _nickname    = In("txtNickname", "愛称名", "プリウス");
    readonly TextBox _capacity    = In("txtCapacity", "乗車定員", "5");
    readonly TextBox _maxLoad     = In("txtMaxLoad", "最大積載量");
    readonly TextBox _weight      = In("txtWeight", "車輌重量", "1350");
    readonly TextBox _gross       = In("txtGross", "車輌総重量", "1625");
    readonly TextBox _length      = In("txtLength", "長さ", "446");
    readonly TextBox _width       = In("txtWidth", "幅", "174");
    readonly TextBox _height      = In("txtHeight", "高さ", "149");
    readonly TextBox _axle1       = In("txtAxle1", "前前軸重", "830");
    readonly TextBox _axle2       = In("txtAxle2", "前後軸重");
    readonly TextBox _axle3       = In("txtAxle3", "後前軸重");
    readonly TextBox _axle4       = In("txtAxle4", "後後軸重", "520");
    readonly TextBox _typeDesig   = In("txtTypeDesig", "型式指定番号", "16294");
    readonly TextBox _category    = In("txtCategory", "類別区分番号", "0002");
    readonly TextBox _ownerAddr   = In("txtOwnerAddr", "所有者の住所");
    readonly TextBox _user        = In("txtUser", "使用者の氏名又は名称");
    readonly TextBox _userAddr    = In("txtUserAddr", "使用者の住所");
    readonly TextBox _baseLoc     = In("txtBase", "使用の本拠の位置");
    readonly TextBox _note        = In("txtNote", "備考");

    /// <summary>
    /// Set as the form's AcceptButton in the constructor, so pressing Enter in a text box also runs
    /// Save.
    /// </summary>
    readonly Button _save   = new() { Name = "btnSave",   AccessibleName = "登録",   Text = "登 録",   Width = 130, Height = 32 };
    readonly Button _clear  = new() { Name = "btnClear",  AccessibleName = "クリア",  Text = "クリア",  Width = 100, Height = 32 };
    readonly Button _search = new() { Name = "btnSearch", AccessibleName = "検索", Text = "検索", Width = 70, Height = 26 };
    readonly Label  _status = new() { Name = "lblStatus", Text = "待機中", AutoSize = true, ForeColor = HdrBg, Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold) };

    /// <summary>
    /// Read-only with single full-row selection. The columns are added in BuildListArea, and Save
    /// passes row values in that same column order.
    /// </summary>
    readonly DataGridView _dgv = new() {
        Name = "dgvList", AccessibleName = "登録一覧", Dock = DockStyle.Fill, ReadOnly = true,
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
        BackgroundColor = Color.White, Font = new Font("Yu Gothic UI", 9f),
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
    };

    // ---------------- 構築 ----------------
    public ShakenForm() {
        Text = "「くるま」車検証管理 Ver5.0  車輌情報登録 ｜ GarnoZa サンプル";
        Name = "frmShaken";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1000, 760);
        MinimumSize = new Size(900, 640);
        Font = new Font("Yu Gothic UI", 9f);
        BackColor = FormBg;

        // The list is filled here rather than through Cb, and the index is set to -1. A new form
        // therefore shows no car name, and Save rejects it until the user picks one.
        _carName.Items.AddRange(["トヨタ", "日産", "ホンダ", "マツダ", "スバル", "スズキ", "ダイハツ", "三菱"]);
        _carName.SelectedIndex = -1;
        _fuel.Items.AddRange(["ガソリン", "軽油", "LPG", "電気", "ハイブリッド"]);
        _fuel.SelectedIndex = -1;

        // WinForms docks controls from the last one added back to the first. The ID bar takes the
        // top edge first, the form area goes below it, the status bar takes the bottom, the button
        // bar sits above the status bar, and the grid fills whatever space remains. Adding these
        // in a different order would change that stacking.
        Controls.Add(BuildListArea());   // Fill
        Controls.Add(BuildButtonBar());  // Bottom
        Controls.Add(BuildStatusBar());  // Bottom
        Controls.Add(BuildFormArea());   // Top（スクロール）
        Controls.Add(BuildIdBar());      // Top

        AcceptButton = _save;
        _save.Click   += (_, _) => Save();
        _clear.Click  += (_, _) => Clear();
        _search.Click += (_, _) => SearchById();
        _dgv.CellContentClick += OnGridButton;
    }

    /// <summary>ID 呼出しバー（ID 入力 + 検索）。</summary>
    Control BuildIdBar() {
        var p = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, BackColor = FormBg, Padding = new Padding(10, 7, 10, 5) };
        p.Controls.Add(new Label { Text = "ID", AutoSize = true, Font = new Font("Yu Gothic UI", 10f, FontStyle.Bold), ForeColor = HdrBg, Margin = new Padding(0, 5, 8, 0) });
        // A flow panel ignores Fill, so the width and margins are set explicitly here.
        _id.Dock = DockStyle.None; _id.Width = 160; _id.Margin = new Padding(0, 3, 8, 0);
        p.Controls.Add(_id);
        _search.Margin = new Padding(0, 2, 0, 0);
        _search.FlatStyle = FlatStyle.Flat; _search.BackColor = Color.White; _search.ForeColor = HdrBg;
        p.Controls.Add(_search);
        p.Controls.Add(new Label { Text = "  ← ID を入力して検索すると、登録済みデータをフォームに呼び出します", AutoSize = true, ForeColor = Color.Gray, Margin = new Padding(6, 6, 0, 0) });
        return p;
    }

    /// <summary>入力フォーム領域（バンドを垂直に並べたページ、ページ縦スクロール）。</summary>
    Control BuildFormArea() {
        // The page is docked to the top at a fixed height with AutoScroll on. When the bands and
        // rows are taller than the page, they scroll inside it, and the list area below keeps its
        // space.
        var page = new Panel { Dock = DockStyle.Top, Height = 300, AutoScroll = true, Padding = new Padding(8, 2, 8, 4), BackColor = FormBg };
        // The top-down column sizes itself to its contents. Its total height is what gives the
        // page something to scroll.
        var col = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0) };

        // In each band the weights add up to 100. For example, 20+14+12+10+10+11+23 here, so each
        // value is the column's share of the band width in percent.
        col.Controls.Add(Band(940,  // 1. 登録番号・年月・種別など
            ("登録番号", 20, _regNo), ("登録年月日/交付", 14, _regDate), ("初度登録年月", 12, _firstReg),
            ("種別", 10, _type), ("用途", 10, _use), ("自事区分", 11, _ownUse), ("車体の形状", 23, _body)));
        col.Controls.Add(Band(940,  // 2. 車名・愛称・定員・重量
            ("車名", 22, _carName), ("愛称名", 30, _nickname), ("乗車定員", 12, _capacity),
            ("最大積載量", 12, _maxLoad), ("車輌重量", 12, _weight), ("車輌総重量", 12, _gross)));
        col.Controls.Add(Band(940,  // 3. 車台番号・寸法・軸重
            ("車台番号", 28, _chassisNo), ("長さ", 9, _length), ("幅", 9, _width), ("高さ", 9, _height),
            ("前前軸重", 11, _axle1), ("前後軸重", 11, _axle2), ("後前軸重", 11, _axle3), ("後後軸重", 12, _axle4)));
        col.Controls.Add(Band(940,  // 4. 型式・原動機・燃料
            ("型式", 20, _model), ("原動機の型式", 20, _engineModel), ("総排気量", 12, _displacement),
            ("燃料の種類", 18, _fuel), ("型式指定番号", 15, _typeDesig), ("類別区分番号", 15, _category)));
        // For heading cells the tuple weight is ignored, because Inline always gives them 18. Only
        // the weights on input and search-button cells are used.
        col.Controls.Add(Inline(940,  // 5. 所有者の記載区分（氏名＋検索 / 住所）
            (H0("所有者の氏名又は名称"), null, 0f), (null, _owner, 65f), (Search(), null, 15f)));
        col.Controls.Add(Inline(940,
            (H0("所有者の住所"), null, 0f), (null, _ownerAddr, 80f)));
        col.Controls.Add(Inline(940,  // 6. 使用者の記載区分（同上）
            (H0("使用者の氏名又は名称"), null, 0f), (null, _user, 65f), (Search(), null, 15f)));
        col.Controls.Add(Inline(940,
            (H0("使用者の住所"), null, 0f), (null, _userAddr, 80f)));
        col.Controls.Add(Inline(940,  // 7. 使用の本拠の位置
            (H0("使用の本拠の位置"), null, 0f), (null, _baseLoc, 80f)));
        col.Controls.Add(Inline(940,  // 8. 有効期間の満了する日 / 備考
            (H0("有効期間の満了する日"), null, 0f), (null, _expiry, 25f), (H0("備考"), null, 0f), (null, _note, 45f)));

        page.Controls.Add(col);
        page.Height = 328;
        return page;
    }
    /// <summary>見出し色付きの小さなラベルを作る（バンドの項目名・氏名・住所区分用）。</summary>
    static Label H0(string text) => new() {
        Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, AutoSize = false,
        BackColor = HdrBg, ForeColor = HdrFg, Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Bold), Margin = new Padding(0)
    };
    /// <summary>
    /// Like H0, this returns a fresh button on each call. No click handler is attached here.
    /// </summary>
    Button Search() => new() { Text = "検索", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(230, 234, 242), Font = new Font("Yu Gothic UI", 8.5f), Margin = new Padding(0) };

    /// <summary>
    /// 車検証フォーム風の 2 行式バンド: 行 0 に項目名（見出し）、行 1 に入力欄を配置し、
    /// セルを罫線で連ねて「見出し | 値」を縦に対応させる。
    /// </summary>
    TableLayoutPanel Band(int width, params (string head, float weight, Control input)[] cells) {
        // Row heights are fixed at 24 and 28, and AutoSize grows the table to fit them plus the
        // cell borders. Column widths come from the percent styles added in the loop.
        var t = new TableLayoutPanel {
            ColumnCount = cells.Length, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            CellBorderStyle = TableLayoutPanelCellBorderStyle.Single, BackColor = Color.White, Margin = new Padding(0), Width = width
        };
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));  // 見出し行
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));  // 入力行
        for (int i = 0; i < cells.Length; i++) {
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, cells[i].weight));
            t.Controls.Add(H0(cells[i].head), i, 0);
            // Fill is forced again here, so the input fills its cell even if its Dock was changed
            // after it was created.
            var ctrl = cells[i].input; ctrl.Dock = DockStyle.Fill;
            t.Controls.Add(ctrl, i, 1);
        }
        return t;
    }

    /// <summary>
    /// 1 行テーブル（見出し|値の交互配置）。見出しセルは幅 18%、値セルは指定の割合で並べる。
    /// 氏名／住所／検索 の区分や、有効期間の満了する日・備考に使う。
    /// </summary>
    TableLayoutPanel Inline(int width, params (Control head, Control input, float weight)[] cells) {
        var t = new TableLayoutPanel {
            ColumnCount = cells.Length, RowCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            CellBorderStyle = TableLayoutPanelCellBorderStyle.Single, BackColor = Color.White, Margin = new Padding(0), Width = width
        };
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        for (int i = 0; i < cells.Length; i++) {
            // Each tuple supplies either a heading control or an input. A heading takes priority,
            // and a tuple with both null would fail at the cast.
            var (h, inp, w) = cells[i];
            var ctrl = (Control)(h ?? inp!);
            ctrl.Dock = DockStyle.Fill;
            // Heading columns are fixed at 18 and inputs use their given weight. For example, the
            // owner row gives 18, 65 and 15, so the percent columns split the width in those
            // proportions.
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, h != null ? 18 : w));
            t.Controls.Add(ctrl, i, 0);
        }
        return t;
    }

    Control BuildButtonBar() {
        var p = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, BackColor = FormBg, Padding = new Padding(10, 6, 10, 6) };
        _save.FlatStyle = FlatStyle.Flat; _save.BackColor = Color.FromArgb(29, 95, 255); _save.ForeColor = Color.White;
        _save.FlatAppearance.BorderSize = 0;
        _save.Font = new Font("Yu Gothic UI", 10f, FontStyle.Bold);
        _clear.FlatStyle = FlatStyle.Flat; _clear.BackColor = Color.White; _clear.ForeColor = HdrBg;
        p.Controls.Add(_save);
        p.Controls.Add(_clear);
        return p;
    }

    Control BuildStatusBar() {
        var p = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 26, BackColor = Color.FromArgb(238, 241, 247), Padding = new Padding(10, 4, 10, 4) };
        p.Controls.Add(new Label { Text = "ステータス:", AutoSize = true, Font = new Font("Yu Gothic UI", 9f, FontStyle.Bold), Margin = new Padding(0, 2, 6, 0) });
        p.Controls.Add(_status);
        return p;
    }

    /// <summary>下部：登録一覧（Grid, Fill）。</summary>
    Control BuildListArea() {
        // The title is added after the grid, so it is docked first and takes the top 22 pixels.
        // The grid then fills the rest.
        var area = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 2, 8, 8), BackColor = FormBg };
        var title = new Label { Text = "登録一覧", Dock = DockStyle.Top, Height = 22,
            Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold), ForeColor = HdrBg };

        _dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "cId", HeaderText = "ID", FillWeight = 12 });
        _dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "cRegNo", HeaderText = "登録番号", FillWeight = 22 });
        _dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "cCar", HeaderText = "車名", FillWeight = 12 });
        _dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "cModel", HeaderText = "型式", FillWeight = 18 });
        _dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "cChassis", HeaderText = "車台番号", FillWeight = 22 });
        _dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "cFuel", HeaderText = "燃料", FillWeight = 10 });
        // With UseColumnTextForButtonValue, every row's button shows the caption set here,
        // whatever value Save puts in that cell.
        _dgv.Columns.Add(new DataGridViewButtonColumn { Name = "cDetail", HeaderText = "", Text = "詳細", UseColumnTextForButtonValue = true, FillWeight = 10 });
        _dgv.ColumnHeadersDefaultCellStyle.BackColor = HdrBg;
        _dgv.ColumnHeadersDefaultCellStyle.ForeColor = HdrFg;
        _dgv.EnableHeadersVisualStyles = false;

        area.Controls.Add(_dgv);
        area.Controls.Add(title);
        return area;
    }

    // ---------------- 入力値（テスト側が触る値はすべてスクリーン文字列） ----------------
    Rec Capture(string id) => new() {
        Id = id, RegNo = _regNo.Text.Trim(), RegDate = _regDate.Text.Trim(), FirstReg = _firstReg.Text.Trim(),
        CarName = _carName.SelectedItem as string ?? "", Model = _model.Text.Trim(), ChassisNo = _chassisNo.Text.Trim(),
        Engine = _engineModel.Text.Trim(), Displacement = _displacement.Text.Trim(),
        Fuel = _fuel.SelectedItem as string ?? "", Owner = _owner.Text.Trim(), Expiry = _expiry.Text.Trim(),
        Type = _type.Text, Use = _use.Text, OwnUse = _ownUse.Text, Body = _body.Text, Nickname = _nickname.Text,
        Capacity = _capacity.Text, MaxLoad = _maxLoad.Text, Weight = _weight.Text, Gross = _gross.Text,
        Length = _length.Text, Width = _width.Text, Height = _height.Text, Axle1 = _axle1.Text,
        Axle2 = _axle2.Text, Axle3 = _axle3.Text, Axle4 = _axle4.Text, TypeDesig = _typeDesig.Text,
        Category = _category.Text, OwnerAddr = _ownerAddr.Text, User = _user.Text, UserAddr = _userAddr.Text,
        Base = _baseLoc.Text, Note = _note.Text,
    };

    /// <summary>
    /// Loading overwrites the ID box too. A following Save with no edits therefore finds the same
    /// row and updates it instead of adding a new one.
    /// </summary>
    void Load(Rec r) {
        _id.Text = r.Id; _regNo.Text = r.RegNo; _regDate.Text = r.RegDate; _firstReg.Text = r.FirstReg;
        // Assigning a car name that is not in the list leaves the existing selection unchanged.
        // The fuel is set by index, so a record saved without a fuel clears the fuel shown on screen.
        _carName.SelectedItem = r.CarName; _model.Text = r.Model; _chassisNo.Text = r.ChassisNo;
        _engineModel.Text = r.Engine; _displacement.Text = r.Displacement; _fuel.SelectedIndex = _fuel.Items.IndexOf(r.Fuel);
        _owner.Text = r.Owner; _expiry.Text = r.Expiry;
        // SetCombo skips values that are not in the list, so a stored value the list lacks leaves
        // the current choice showing.
        SetCombo(_type, r.Type); SetCombo(_use, r.Use); SetCombo(_ownUse, r.OwnUse); SetCombo(_body, r.Body);
        _nickname.Text = r.Nickname; _capacity.Text = r.Capacity; _maxLoad.Text = r.MaxLoad; _weight.Text = r.Weight;
        _gross.Text = r.Gross; _length.Text = r.Length; _width.Text = r.Width; _height.Text = r.Height;
        _axle1.Text = r.Axle1; _axle2.Text = r.Axle2; _axle3.Text = r.Axle3; _axle4.Text = r.Axle4;
        _typeDesig.Text = r.TypeDesig; _category.Text = r.Category; _ownerAddr.Text = r.OwnerAddr;
        _user.Text = r.User; _userAddr.Text = r.UserAddr; _baseLoc.Text = r.Base; _note.Text = r.Note;
        SetStatus($"ID {r.Id} を呼び出しました");
    }

    /// <summary>
    /// IndexOf compares items with Equals, so the match must be exact, including case and
    /// surrounding spaces.
    /// </summary>
    static void SetCombo(ComboBox c, string v) { int i = c.Items.IndexOf(v); if (i >= 0) { c.SelectedIndex = i; } }

    void Save() {
        // Registration number is checked first, then car name. Only the first failing field gets
        // focus and the red status message, and nothing is saved.
        if (_regNo.Text.Trim().Length == 0) { SetStatus("入力エラー: 登録番号は必須です", true); _regNo.Focus(); return; }
        if ((_carName.SelectedItem as string ?? "").Length == 0) { SetStatus("入力エラー: 車名を選択してください", true); _carName.Focus(); return; }
        string id = _id.Text.Trim();
        if (id.Length == 0) {
            // An ID is assigned automatically only when the ID box is empty, and it is written
            // back so the user sees it. For example, after two automatic saves the next one gets
            // R0003. The counter never goes down and skips IDs already in the list, so a typed-in
            // R0003 is not overwritten by an automatic save.
            do id = $"R{++_autoId:D4}"; while (FindRow(id) != null);
            _id.Text = id;
        }
        var rec = Capture(id);
        // The lookup ignores case. A typed "r0001" matches the row for "R0001" and updates it, and
        // the ID then shown in the grid takes the newly typed casing.
        var existing = FindRow(id);
        if (existing == null) {
            // The values follow the column order cId, cRegNo, cCar, cModel, cChassis, cFuel,
            // cDetail. Rows.Add returns the new row's index, which is used to attach the record.
            int r = _dgv.Rows.Add(rec.Id, rec.RegNo, rec.CarName, rec.Model, rec.ChassisNo, rec.Fuel, "詳細");
            _dgv.Rows[r].Tag = rec;
            SetStatus($"登録完了: {rec.RegNo}（ID {id}）");
        } else {
            // Only the visible columns are rewritten. Replacing the Tag swaps in the full new
            // record, so Load afterwards returns the edited values.
            existing.SetValues(rec.Id, rec.RegNo, rec.CarName, rec.Model, rec.ChassisNo, rec.Fuel, "詳細");
            existing.Tag = rec;
            SetStatus($"更新しました: {rec.RegNo}（ID {id}）");
        }
    }

    /// <summary>
    /// A linear scan over the grid rows. Rows whose Tag is not a record are skipped, and null is
    /// returned when nothing matches.
    /// </summary>
    DataGridViewRow? FindRow(string id) {
        foreach (DataGridViewRow row in _dgv.Rows) {
            if (row.Tag is Rec r && r.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) {
                return row;
            }
        }
        return null;
    }

    /// <summary>一覧「詳細」ボタン押下時のイベント。</summary>
    void OnGridButton(object? sender, DataGridViewCellEventArgs e) {
        // Header clicks arrive with row index -1. Clicks on any column other than the detail
        // button are ignored as well.
        if (e.RowIndex < 0 || (_dgv.Columns[e.ColumnIndex].Name != "cDetail")) return;
        if (_dgv.Rows[e.RowIndex].Tag is Rec r) Load(r);
    }

    void SearchById() {
        string id = _id.Text.Trim();
        if (id.Length == 0) { SetStatus("ID を入力してください", true); return; }
        // An ID that matches no row, or a row without a record, leads to the red "not registered"
        // message, and the form is left unchanged.
        if (FindRow(id)?.Tag is Rec r) Load(r);
        else SetStatus($"ID {id} は登録されていません", true);
    }

    void Clear() {
        // Only these text boxes are emptied. The boxes that start with sample values, and the
        // type, use, own-use and body selections, keep what they show.
        foreach (var t in new[] { _id, _regNo, _regDate, _firstReg, _model, _chassisNo, _engineModel, _displacement,
            _owner, _expiry, _ownerAddr, _user, _userAddr, _baseLoc, _note }) t.Clear();
        // Setting the index to -1 leaves car name and fuel unselected, so the next Save asks for a
        // car name again.
        _carName.SelectedIndex = -1; _fuel.SelectedIndex = -1;
        SetStatus("待機中");
        _regNo.Focus();
    }

    void SetStatus(string text, bool error = false) {
        // Error messages are shown in Firebrick. Every other message uses the heading colour, so
        // the colour alone tells a test whether the last action failed.
        _status.Text = text; _status.ForeColor = error ? Color.Firebrick : HdrBg;
    }
}
