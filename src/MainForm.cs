/*
 * Runs a single window that collects PDF paths, inspects each file in the background and extracts
 * the waiting ones to text, using options mirrored between the controls and a Settings object.
 * Paths come from drag and drop, an open dialog, the constructor or a test list file; AddFiles
 * checks them off the UI thread, PutInList turns new ones into Job entries with list rows and
 * queues them, and InspectLater drains that queue one file at a time. StartExtract copies the
 * controls into settings, validates them, may wait for text recognition to get ready, then
 * processes each waiting job in turn while the running flag locks the options. Each job's state
 * sets its row text and colors through UpdateItem, and a 200 ms timer folds background updates
 * into the status line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfToTxt
{
    /// <summary>
    /// PDF를 TXT로 뽑는 한 창짜리 도구.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Shared with the rest of the program; the controls are loaded from it once at startup,
        /// and it is written back before a report, before each extraction run and on close.
        /// </summary>
        private readonly Settings settings;
        private ListView list;
        private Label dropHint;
        private Label menuState, startState, progFile, progAll, example, ocrHint, sumLabel;
        private System.Windows.Forms.ProgressBar progBar;
        private TableLayoutPanel progRow;
        private Button btnAdd, btnClear, btnHelp, btnUnreg, btnStartUn, btnBrowse;
        private RoundButton btnReport, btnReg, btnStart, btnGo;
        private RadioButton[] rbPages, rbOcr, rbSave;
        private TextBox txtRange, txtDir;
        private CheckBox chkSep, chkMark, chkMerge, chkNotepad,
            chkBlank, chkJoin, chkAsk, chkHide;
        private GroupBox gPages, gOcr, gText, gSave;
        private readonly ToolTip tip = new ToolTip();

        /// <summary>
        /// Holds every job in the order it was added, which matches the row order in the list view;
        /// UpdateExample reads jobs[0] as the sample path.
        /// </summary>
        private readonly List<Job> jobs = new List<Job>();
        /// <summary>
        /// Only newly added jobs are enqueued here, so each file is inspected once; InspectLater is
        /// its single consumer.
        /// </summary>
        private readonly ConcurrentQueue<Job> inspectQ = new ConcurrentQueue<Job>();
        private ToolStripStatusLabel status;
        /// <summary>
        /// Ticks on the UI thread and refreshes the status line only when statusDirty is set, so a
        /// burst of inspection results costs one redraw per 200 ms.
        /// </summary>
        private readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer { Interval = 200 };
        /// <summary>
        /// A new source is made for each extraction run; the go button and closing the form both
        /// cancel it.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// True from SetRunning(true) until SetRunning(false); while set, adding, clearing, drag
        /// and drop and removing waiting rows are refused, and option controls stay disabled.
        /// </summary>
        private bool running;
        private bool preparing;        // 실행 전 글자 인식 준비가 끝날 때까지 — 실행 버튼 잠금
        private bool inspecting;       // 살펴보기 백그라운드 루프 상태
        private bool statusDirty;      // 상태 글자 갱신 필요 표시
        /// <summary>
        /// Counts AddFiles calls still awaiting their path check; the shared cancel link and addCts
        /// are only released when it falls back to zero.
        /// </summary>
        private int adding;            // 목록 추가 중인 개수
        /// <summary>
        /// One source shared by every AddFiles call that overlaps, so the cancel link stops all of
        /// them at once.
        /// </summary>
        private CancellationTokenSource addCts;
        private ToolStripStatusLabel addCancel;

        public MainForm(Settings s, IEnumerable<string> initial)
        {
            settings = s;

            SuspendLayout();
            Ui.AutoScale(this);
            Text = "Orbit PDF to TXT " + AppInfo.VersionText;
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = Color.FromArgb(243, 243, 243);
            ClientSize = new Size(860, 780);
            MinimumSize = new Size(720, 680);
            AllowDrop = true;
            StartPosition = FormStartPosition.CenterScreen;

            Build();
            ResumeLayout(false);
            PerformLayout();

            // A saved size of zero or less means no bounds were stored yet, so the centered
            // default is kept.
            if (s.WinW > 0 && s.WinH > 0)
            {
                var r = new Rectangle(s.WinX, s.WinY, s.WinW, s.WinH);
                // The saved rectangle is used only if it overlaps some screen's working area,
                // which keeps the window from opening off every screen after a monitor change; the
                // maximized flag is applied either way.
                if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r)))
                {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = r;
                }
                if (s.WinMax) WindowState = FormWindowState.Maximized;
            }

            // Build 안에서 K()를 부르면 핸들이 없는 컨트롤에 핸들이 만들어져
            // 자식 폼의 DPI 적용이 깨집니다(확대 배율에서 도구 모음이 절반으로 보였음).
            float k = Ui.K(this);
            // Column widths given in Build are at 100% scale; at a factor of 1.5 the 260 px name
            // column becomes 390 px.
            if (k != 1)
                foreach (ColumnHeader h in list.Columns) h.Width = (int)(h.Width * k);

            if (!Shot.On) FitToScreen();     // 화면보다 크면 줄임 — 하단 버튼이 잘리지 않게
            Shot.Attach(this, new Size(860, 720));

            // Settings are loaded only after Build, because the CheckedChanged handlers wired
            // there keep dependent controls enabled or disabled as values are set.
            LoadSettingsToUi();
            // Initial paths, if any, go through the same asynchronous check as dropped files, so
            // the constructor returns before they appear in the list.
            AddFiles(initial);
            RefreshMenuState();
        }

        private void Build()
        {
            // WinForms는 Dock=Fill을 '밑에서 나중에 얹은 순서'로 맞춥니다.
            // 상태바를 먼저 깔고 목록을 나중에 얹어야 목록이 남은 높이를 다 씁니다.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12, 12, 12, 6) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);

            // The strip is added to the form after root, so together with root.BringToFront it
            // keeps the bottom edge while the table fills the rest.
            var strip = new StatusStrip { SizingGrip = true };   // 오른쪽 아래 크기 조절 손잡이
            if (Shot.On) strip.Font = Ui.Small;
            status = new ToolStripStatusLabel("PDF 0개") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            strip.Items.Add(status);
            addCancel = new ToolStripStatusLabel("취소") { IsLink = true, Visible = false, Margin = new Padding(0, 3, 8, 2) };
            // Cancelling here only stops the path check in progress; already listed jobs are not
            // touched.
            addCancel.Click += delegate { if (addCts != null) addCts.Cancel(); };
            strip.Items.Add(addCancel);
            Controls.Add(strip);

            // 살펴보기 결과는 백그라운드에서 차례로 들어오므로 상태 갱신은 UI 틱으로 모읍니다.
            statusTimer.Tick += delegate { if (statusDirty) { statusDirty = false; UpdateStatus(); } };
            statusTimer.Start();

            // ---- 파일 목록
            var listHost = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Margin = new Padding(0, 0, 0, 8) };
            list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                BorderStyle = BorderStyle.None, AllowDrop = true, HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            list.Columns.Add("파일 이름", 260);
            list.Columns.Add("쪽수", 56, HorizontalAlignment.Center);
            list.Columns.Add("글자 종류", 130);
            list.Columns.Add("폴더", 150);
            list.Columns.Add("상태", 170);
            // This sixth column holds the remove mark; List_MouseClick relies on it being at index
            // 5 and UpdateItem blanks it while a job runs.
            list.Columns.Add("", 30, HorizontalAlignment.Center);   // ✕
            list.MouseClick += List_MouseClick;
            list.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Delete) RemoveSelected();
            };
            // Keeps the first column filling whatever width the other five leave.
            list.Resize += delegate { FitColumns(); };

            sumLabel = new Label
            {
                Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.FromArgb(85, 85, 85),
                Padding = new Padding(6, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.White
            };
            dropHint = new Label
            {
                Dock = DockStyle.Bottom, Height = 50, TextAlign = ContentAlignment.MiddleCenter,
                Text = "PDF 파일을 여기에 끌어다 놓으세요 (여러 개 가능)", ForeColor = AppInfo.Dim,
                BackColor = Color.FromArgb(252, 252, 252), AllowDrop = true
            };
            // 테두리(BorderStyle)는 DPI만큼 자랍니다. 위쪽만 직접 그려 바닥에 따로 놀던 점선을 없앰
            dropHint.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var pen = new Pen(Color.FromArgb(205, 205, 205)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    e.Graphics.DrawLine(pen, 0, 0, dropHint.Width, 0);
            };
            // Clicking the empty drop area opens the same file dialog as the add button.
            dropHint.Click += delegate { AddByDialog(); };

            listHost.Controls.Add(list);
            listHost.Controls.Add(sumLabel);
            listHost.Controls.Add(dropHint);
            // The form itself and each child of the list area take drops, because a drop on a
            // child would not reach the form.
            Control[] dropTargets = { this, list, dropHint, sumLabel };
            foreach (Control c in dropTargets)
            {
                c.DragEnter += OnDragEnter;
                c.DragDrop += OnDragDrop;
            }

            // ---- 도구 줄
            var tools = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 2, AutoSize = true,
                Margin = new Padding(0, 0, 0, 8)
            };
            // Column 4 is the only stretching column, so it acts as a spacer that pushes the two
            // right-click and start menu rows to the right edge.
            for (int i = 0; i < 8; i++)
                tools.ColumnStyles.Add(i == 4 ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.AutoSize));

            btnAdd = Btn("파일 추가", 96); btnAdd.Click += delegate { AddByDialog(); };
            btnClear = Btn("목록 지우기", 96); btnClear.Click += delegate { ClearList(); };
            // Opens the help page in the default browser; nothing in the form changes.
            btnHelp = Btn("사용법", 80); btnHelp.Click += delegate { Ui.OpenUrl("https://orbit.example/apps/pdftotxt/#howto"); };
            tip.SetToolTip(btnHelp, "홈페이지에서 사용법을 봅니다");
            btnReport = Ui.OutlineButton("오류 신고", 88); btnReport.Click += delegate { OpenReport(); };
            tip.SetToolTip(btnReport, "문제가 있으면 알려 주세요 (파일 첨부 가능)");
            menuState = new Label { AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(3, 0, 6, 0), Text = "우클릭" };
            // The same buttons switch between StoreMenu and ShellMenu depending on AppInfo.Store,
            // and RefreshMenuState reads state from the matching one.
            btnReg = RBtn("등록", 64); btnReg.Click += delegate { if (AppInfo.Store) DoStoreMenu(true); else DoRegister(true); };
            btnUnreg = Btn("해제", 64); btnUnreg.Click += delegate { if (AppInfo.Store) DoStoreMenu(false); else DoRegister(false); };
            startState = new Label { AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(3, 6, 6, 0), Text = "시작 메뉴" };
            btnStart = RBtn("등록", 64); btnStart.Click += delegate { DoStartMenu(true); };
            btnStartUn = Btn("해제", 64); btnStartUn.Click += delegate { DoStartMenu(false); };
            // The second row's buttons get a top margin so the two rows of register and remove
            // buttons do not touch.
            btnStart.Margin = btnStartUn.Margin = new Padding(0, 6, 6, 0);
            tools.Controls.Add(btnAdd, 0, 0);
            tools.Controls.Add(btnClear, 1, 0);
            tools.Controls.Add(btnHelp, 2, 0);
            tools.Controls.Add(btnReport, 3, 0);
            tools.Controls.Add(menuState, 5, 0);
            tools.Controls.Add(btnReg, 6, 0);
            tools.Controls.Add(btnUnreg, 7, 0);
            tools.Controls.Add(startState, 5, 1);
            tools.Controls.Add(btnStart, 6, 1);
            tools.Controls.Add(btnStartUn, 7, 1);

            // ---- 진행
            progRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Visible = false, Margin = new Padding(0, 0, 0, 8) };
            progRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            progRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            progFile = new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
            progAll = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Anchor = AnchorStyles.Right, Margin = new Padding(0, 0, 0, 4) };
            progBar = new System.Windows.Forms.ProgressBar { Dock = DockStyle.Fill, Height = 16 };
            progRow.Controls.Add(progFile, 0, 0);
            progRow.Controls.Add(progAll, 1, 0);
            progRow.Controls.Add(progBar, 0, 1);
            progRow.SetColumnSpan(progBar, 2);

            // ---- 쪽
            gPages = Group("쪽");
            // Radio order here must match the PageMode values, because LoadSettingsToUi and
            // UiToSettings convert between the enum and the array index; index 1 is the range
            // choice.
            rbPages = Radios(gPages, "전체", "범위");
            txtRange = new TextBox { Width = 140, Margin = new Padding(0, 3, 10, 3) };
            tip.SetToolTip(txtRange, "예: 1-3, 5");
            Flow(gPages).Controls.Add(txtRange);
            Flow(gPages).Controls.Add(Hint("예: 1-3, 5 (모든 파일에 같이 적용, 없는 쪽은 건너뜀)"));
            // The handler also checks running, so selecting the range option during a run cannot
            // re-enable the box that SetRunning disabled.
            rbPages[1].CheckedChanged += delegate { txtRange.Enabled = rbPages[1].Checked && !running; };

            // ---- 글자 인식
            gOcr = Group("글자 인식 (스캔본·사진 PDF)");
            // Index order must match OcrMode: 0 is automatic, 1 is all pages, 2 is none.
            rbOcr = Radios(gOcr, "자동 (글자 없는 쪽만)", "모든 쪽", "하지 않음");
            ocrHint = Hint("PaddleOCR 한국어 글자 인식 · 내 PC 안에서만 · 인터넷 안 씀");
            Flow(gOcr).Controls.Add(ocrHint);
            tip.SetToolTip(rbOcr[0], "글자가 들어 있는 쪽은 그대로 뽑고, 글자가 없는 쪽(스캔·사진)만 글자 인식으로 읽습니다");
            tip.SetToolTip(rbOcr[1], "글자가 들어 있는 쪽도 그림으로 보고 다시 읽습니다 (글자가 깨져 나오는 PDF에)");

            // ---- 문단
            gText = Group("글 정리");
            chkBlank = Check("빈 줄 살리기");
            chkJoin = Check("문단 안 줄바꿈 합치기");
            chkAsk = Check("애매한 곳 물어보기");
            chkHide = Check("숨은 글자·암호 줄 빼기");
            tip.SetToolTip(chkBlank, "PDF에서 문단 사이가 벌어진 곳에 빈 줄을 넣습니다");
            tip.SetToolTip(chkJoin, "자리가 모자라 다음 줄로 넘어간 줄을 한 줄로 잇습니다. 이을 때 띄어쓰기를 넣을지 낱말을 보고 정합니다");
            tip.SetToolTip(chkAsk, "켜면: 띄어 쓸지 붙일지 애매한 곳에서 멈추고 물어봅니다\n끄면: 멈추지 않고 띄어 써서 끝까지 진행합니다");
            tip.SetToolTip(chkHide, "화면에 안 보이는 글자(흰 글자·아주 작은 글자 등)와 문서 보안용 긴 암호 줄(0~9, a~f)을 뺍니다");
            foreach (CheckBox c in new[] { chkBlank, chkJoin, chkAsk, chkHide })
                Flow(gText).Controls.Add(c);
            // The ask option only makes sense when lines are joined, so it follows the join box
            // and stays off while running.
            chkJoin.CheckedChanged += delegate { chkAsk.Enabled = chkJoin.Checked && !running; };

            // ---- 저장
            gSave = Group("저장");
            // Index order must match SaveMode; index 1 is the fixed folder that enables the path
            // box and browse button.
            rbSave = Radios(gSave, "원본과 같은 위치", "지정 폴더");
            var saveRow = Flow(gSave);
            txtDir = new TextBox { Width = 340, Margin = new Padding(0, 3, 8, 3) };
            btnBrowse = Btn("찾아보기", 88); btnBrowse.Margin = new Padding(0, 1, 0, 0);
            btnBrowse.Click += delegate { BrowseDir(); };
            saveRow.Controls.Add(txtDir);
            saveRow.Controls.Add(btnBrowse);
            // Forces the check boxes that follow onto a new line below the folder path.
            saveRow.SetFlowBreak(btnBrowse, true);
            chkSep = Check("쪽마다 구분선 (--- 3쪽 ---)");
            chkMark = Check("글자 인식한 쪽 표시");
            chkMerge = Check("PDF 여러 개를 파일 하나로 합치기");
            tip.SetToolTip(chkMark, "구분선에 (글자 인식)을 붙입니다: --- 3쪽 (글자 인식) ---");
            tip.SetToolTip(chkMerge, "첫 PDF 이름_합침.txt 하나에 파일마다 ===== 이름.pdf ===== 로 나눠서 저장합니다");
            saveRow.Controls.Add(chkSep);
            saveRow.Controls.Add(chkMark);
            saveRow.Controls.Add(chkMerge);
            rbSave[1].CheckedChanged += delegate { txtDir.Enabled = btnBrowse.Enabled = rbSave[1].Checked && !running; };
            chkSep.CheckedChanged += delegate { chkMark.Enabled = chkSep.Checked && !running; };
            // Every change that affects the output path refreshes the example line under the
            // checkbox.
            foreach (RadioButton r in rbSave) r.CheckedChanged += delegate { UpdateExample(); };
            txtDir.TextChanged += delegate { UpdateExample(); };
            chkMerge.CheckedChanged += delegate { UpdateExample(); };

            // ---- 사용법 + 실행
            var foot = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
            foot.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            foot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foot.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var logo = Ui.LogoBox(tip, 50);

            // 로고 오른쪽 칸을 세로로 나눔
            var notes = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Anchor = AnchorStyles.Left, Margin = new Padding(0)
            };
            chkNotepad = new CheckBox { Text = "추출 후 메모장으로 열기", AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
            tip.SetToolTip(chkNotepad, "파일 하나면 메모장으로, 여러 개면 저장한 폴더를 엽니다");
            example = new Label { AutoSize = true, ForeColor = Color.FromArgb(85, 85, 85), Font = Ui.Small, Margin = new Padding(2, 0, 0, 0) };
            notes.Controls.Add(chkNotepad);
            notes.Controls.Add(example);
            btnGo = Ui.AccentButton("추출");
            btnGo.Click += delegate
            {
                // The same button starts a run or, while running, only requests cancellation; the
                // run loop ends by itself after the current file returns.
                if (running) { if (cts != null) cts.Cancel(); }
                else if (!preparing) StartExtract();   // 준비 중이면 같은 클릭으로 또 실행하지 않음
            };
            foot.Controls.Add(logo, 0, 0);
            foot.Controls.Add(notes, 1, 0);
            foot.Controls.Add(btnGo, 2, 0);

            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // One auto-sized row per fixed-height section follows the 100% row for the file list,
            // so the list gets whatever height is left; the loop variable only sets the count.
            foreach (Control fixedH in new Control[] { tools, progRow, gPages, gOcr, gText, gSave, foot })
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            root.Controls.Add(listHost, 0, 0);
            root.Controls.Add(tools, 0, 1);
            root.Controls.Add(progRow, 0, 2);
            root.Controls.Add(gPages, 0, 3);
            root.Controls.Add(gOcr, 0, 4);
            root.Controls.Add(gText, 0, 5);
            root.Controls.Add(gSave, 0, 6);
            root.Controls.Add(foot, 0, 7);
            root.BringToFront();
        }

        private void FitToScreen()
        {
            // A restored position is clamped on its own screen; a centered window uses the screen
            // under the cursor, the one it will open on.
            Rectangle work = StartPosition == FormStartPosition.Manual
                ? Screen.FromRectangle(Bounds).WorkingArea : Screen.FromPoint(Cursor.Position).WorkingArea;
            // The minimum size is lowered first, otherwise shrinking Bounds below it would be
            // refused.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, work.Width),
                                   Math.Min(MinimumSize.Height, work.Height));
            Rectangle r = Bounds;
            r.Width = Math.Min(r.Width, work.Width);
            r.Height = Math.Min(r.Height, work.Height);
            if (StartPosition == FormStartPosition.Manual)
            {
                // Moves the window back inside the working area without growing it: with a working
                // area from 0 to 1920 and a width of 900, an X of 1500 becomes 1020.
                r.X = Math.Max(work.Left, Math.Min(r.X, work.Right - r.Width));
                r.Y = Math.Max(work.Top, Math.Min(r.Y, work.Bottom - r.Height));
            }
            Bounds = r;
        }

        // 오류 신고에 지금 설정과 실패한 파일을 넘깁니다
        private void OpenReport()
        {
            // Copies the current controls into settings first, so the report carries values
            // changed in the window but not yet used for a run.
            UiToSettings();   // 창에서 바꿔 두기만 한 값도 보냄
            // Each failed job contributes its file name and its failure note, such as "a.pdf:
            // reason"; the query is passed unevaluated to the report form.
            IEnumerable<string> failNotes = jobs.Where(j => j.State == JobState.Failed).Select(j => Path.GetFileName(j.Path) + ": " + j.Note);
            using (var r = new ReportForm(settings, failNotes))
                r.ShowDialog(this);
        }

        /// <summary>
        /// Gives buttons a fixed 28 px height and a 6 px right gap so the tool row lines up.
        /// </summary>
        private Button Btn(string text, int w)
        {
            return new Button { Text = text, Size = new Size(w, 28), UseVisualStyleBackColor = true, Margin = new Padding(0, 0, 6, 0) };
        }

        private RoundButton RBtn(string text, int w)
        {
            return new RoundButton { Text = text, Size = new Size(w, 28), Margin = new Padding(0, 0, 6, 0) };
        }

        private static CheckBox Check(string text)
        {
            return new CheckBox { Text = text, AutoSize = true, Margin = new Padding(0, 6, 18, 3) };
        }

        /// <summary>
        /// Each group holds exactly one inner flow panel as its first control, which Flow depends
        /// on.
        /// </summary>
        private static GroupBox Group(string title)
        {
            var g = new GroupBox
            {
                Text = title, Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 6), Margin = new Padding(0, 0, 0, 8)
            };
            // Docked to the top, not filling: under Mono an auto-sized group grows without end
            // around a child that fills it, and the file list loses all its height.
            var inner = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            g.Controls.Add(inner);
            return g;
        }

        private static FlowLayoutPanel Flow(GroupBox g)
        {
            // Assumes the flow panel made in Group is still control 0; adding anything to a group
            // directly would break every later Flow call on it.
            return (FlowLayoutPanel)g.Controls[0];
        }

        private static RadioButton[] Radios(GroupBox g, params string[] texts)
        {
            // Radios in the same flow panel share one container, so checking one clears the
            // others.
            var radios = texts.Select(t => new RadioButton { Text = t, AutoSize = true, Margin = new Padding(0, 4, 16, 3) }).ToArray();
            Flow(g).Controls.AddRange(radios);
            return radios;
        }

        private static Label Hint(string text)
        {
            return new Label { Text = text, AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(4, 7, 0, 3) };
        }

        // ---- 설정 <-> 창
        private void FitColumns()
        {
            int rest = 0;
            for (int i = 1; i < list.Columns.Count; i++) rest += list.Columns[i].Width;
            // Gives the name column the width not used by the others, but never less than 150 px
            // scaled: with an 800 px list and 536 px for the rest at factor 1, it gets 262 px.
            list.Columns[0].Width = Math.Max((int)(150 * Ui.K(this)), list.ClientSize.Width - rest - 2);
        }

        private void LoadSettingsToUi()
        {
            // Indexing by the enum value assumes the saved value is inside the radio array; each
            // radio array is ordered to match its enum.
            rbPages[(int)settings.Pages].Checked = true;
            txtRange.Text = settings.Range;
            // Dependent Enabled states are set here explicitly because the CheckedChanged handlers
            // only fire when a check actually changes.
            txtRange.Enabled = settings.Pages == PageMode.Range;
            rbOcr[(int)settings.Ocr].Checked = true;
            rbSave[(int)settings.SaveTo].Checked = true;
            txtDir.Text = settings.FixedDir;
            txtDir.Enabled = btnBrowse.Enabled = settings.SaveTo == SaveMode.Fixed;
            chkSep.Checked = settings.Separator;
            chkMark.Checked = settings.MarkOcr;
            chkMark.Enabled = settings.Separator;
            chkMerge.Checked = settings.Merge;
            chkNotepad.Checked = settings.OpenNotepad;
            chkBlank.Checked = settings.Blank;
            chkJoin.Checked = settings.JoinLines;
            chkAsk.Checked = settings.AskAmbiguous;
            chkAsk.Enabled = settings.JoinLines;
            chkHide.Checked = settings.HideJunk;
            UpdateExample();
        }

        private void UiToSettings()
        {
            // FindIndex gives -1 when no radio is checked, and Math.Max turns that into the first
            // option.
            settings.Pages = (PageMode)Math.Max(0, Array.FindIndex(rbPages, r => r.Checked));
            settings.Range = txtRange.Text.Trim();
            settings.Ocr = (OcrMode)Math.Max(0, Array.FindIndex(rbOcr, r => r.Checked));
            settings.SaveTo = (SaveMode)Math.Max(0, Array.FindIndex(rbSave, r => r.Checked));
            settings.FixedDir = txtDir.Text.Trim();
            settings.Separator = chkSep.Checked;
            settings.MarkOcr = chkMark.Checked;
            settings.Merge = chkMerge.Checked;
            settings.OpenNotepad = chkNotepad.Checked;
            settings.Blank = chkBlank.Checked;
            settings.JoinLines = chkJoin.Checked;
            settings.AskAmbiguous = chkAsk.Checked;
            settings.HideJunk = chkHide.Checked;
        }

        private void UpdateExample()
        {
            // Called from control events, so it does nothing until all four controls it reads
            // exist.
            if (rbSave == null || txtDir == null || example == null || chkMerge == null) return;
            // Shows the path that the first listed PDF would get, or a sample path when the list
            // is empty.
            string src = jobs.FirstOrDefault() != null ? jobs[0].Path : @"C:\PDF예제\동호회_모임메모.pdf";
            // A throwaway Settings holding only the save mode and folder, so the example needs no
            // call to UiToSettings and leaves the shared settings untouched.
            var s = new Settings { SaveTo = (SaveMode)Math.Max(0, Array.FindIndex(rbSave, r => r.Checked)), FixedDir = txtDir.Text.Trim() };
            // A fixed folder left blank shows a placeholder instead of asking the extractor for a
            // path.
            string dir = s.SaveTo == SaveMode.Fixed && s.FixedDir.Length == 0 ? "(지정 폴더)" : Extractor.OutputDir(src, s);
            // With merge on, a first file b.pdf gives the stem b_합침, so the line reads b_합침.txt
            // and b_합침 (2).txt.
            string stem = Path.GetFileNameWithoutExtension(src) + (chkMerge.Checked ? "_합침" : "");
            example.Text = "예: " + Path.Combine(dir, stem + ".txt") + " · 같은 이름이 있으면 '" + stem + " (2).txt'";
        }

        private void BrowseDir()
        {
            using (var dlg = new FolderBrowserDialog { Description = "TXT를 저장할 폴더를 고르세요", SelectedPath = txtDir.Text })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) txtDir.Text = dlg.SelectedPath;
            }
        }

        // ---- 파일 들이기
        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Shows the copy cursor only for file drops and only when no run is active.
            e.Effect = !running && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            // Checked again here because a drag that began before a run can end after it starts.
            if (running) return;
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null) AddFiles(paths);
        }

        private void AddByDialog()
        {
            if (running) return;
            using (var dlg = new OpenFileDialog { Filter = "PDF 파일 (*.pdf)|*.pdf", Multiselect = true, Title = "PDF 파일 추가" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) AddFiles(dlg.FileNames);
            }
        }

        private async void AddFiles(IEnumerable<string> paths)
        {
            // The sequence is made into an array once, so its length is known for progress text
            // and it is read only once.
            string[] arr = paths == null ? null : paths.ToArray();
            if (arr == null || arr.Length == 0) return;
            // A call that starts while another is still checking reuses the existing source, so
            // one cancel stops both.
            if (addCts == null) addCts = new CancellationTokenSource();
            var token = addCts.Token;
            adding++;
            var t0 = DateTime.Now;
            // 추가가 0.5초 넘게 걸릴 때만 진행 글자와 취소 링크를 보임
            var prog = new Progress<int>(n =>
            {
                // The callback runs on the UI thread because Progress captures the context it was
                // created on; it stays silent during the first half second so quick additions do
                // not flash the cancel link.
                if (IsDisposed || (DateTime.Now - t0).TotalSeconds < 0.5) return;
                status.Text = string.Format("목록 읽는 중 {0}/{1}", n, arr.Length);
                addCancel.Visible = true;
            });
            List<string> found;
            // Any exception from the check is swallowed and treated as finding nothing.
            try { found = await Task.Run(() => CheckPaths(arr, prog, token)); }
            catch { found = new List<string>(); }
            adding--;
            if (IsDisposed) return;                 // 검사 도중 창을 닫았음 — 더 건드리지 않음
            // When cancelled, none of the found paths are listed, not even those checked before
            // the cancel.
            if (!token.IsCancellationRequested) PutInList(found);
            // Only the last overlapping call hides the link and drops the source, so a later add
            // starts with a fresh, uncancelled token.
            if (adding == 0) { addCancel.Visible = false; addCts = null; }
            UpdateStatus();
            UpdateExample();
            TestLog("add " + found.Count + " " + (DateTime.Now - t0).TotalSeconds.ToString("0.00") + "s canceled=" + token.IsCancellationRequested);
        }

        private static List<string> CheckPaths(string[] arr, IProgress<int> prog, CancellationToken token)
        {
            var found = new List<string>();
            for (int i = 0; i < arr.Length; i++)
            {
                if (token.IsCancellationRequested) break;       // 큰 폴더를 다 끝내지 않고 멈춤
                // Reports at items 0, 50, 100 and so on, so a folder of thousands of paths sends a
                // few dozen updates instead of one per file.
                if (i % 50 == 0) prog.Report(i);
                string full;
                try { full = Path.GetFullPath(arr[i]); } catch { continue; }  // 잘못된 문자가 섞인 경로
                if (full.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                    found.Add(full);                                          // 폴더(디렉터리 이름도 .pdf)는 건너뜀
            }
            return found;
        }

        private void PutInList(List<string> found)
        {
            // Case-insensitive like Windows paths, so C:\A.pdf and c:\a.pdf count as one job; new
            // jobs are added to this map too, which also merges duplicates inside the same batch.
            var byPath = new Dictionary<string, Job>(StringComparer.OrdinalIgnoreCase);
            foreach (var j in jobs) byPath[j.Path] = j;
            var added = new List<ListViewItem>();

            foreach (string p in found)
            {
                Job hit;
                if (byPath.TryGetValue(p, out hit))
                {
                    // 완료·멈춘 PDF를 다시 넣으면 다시 추출하도록 대기로 돌립니다.
                    // 대기·추출 중인 PDF는 그대로 둡니다.
                    if (hit.State != JobState.Done && hit.State != JobState.Stopped)
                    {
                        // Waiting and running jobs fall through to continue; only failed jobs get
                        // the further check below.
                        if (hit.State != JobState.Failed)
                            continue;
                        // 읽을 수 없음은 바꾸지 않음(다시 넣어도 소용없음). 추출 실패는 새로 합니다.
                        if (hit.Info != null && hit.Info.Error != null)
                            continue;
                    }
                    // Reached for done and stopped jobs, and for failed jobs whose inspection
                    // found no error.
                    hit.State = JobState.Wait;
                    hit.Note = "";
                    UpdateItem(hit);
                }
                else
                {
                    var j = new Job { Path = p };
                    // Six texts, one per column: name, pages, kind, folder, state and the remove
                    // mark; pages and kind stay blank until inspection.
                    j.Item = new ListViewItem(new[]
                    {
                        Path.GetFileName(p), "", "", Path.GetDirectoryName(p), "", "✕"
                    });
                    j.Item.Tag = j;
                    // Needed so UpdateItem's per-column colors and fonts are drawn instead of the
                    // row's style.
                    j.Item.UseItemStyleForSubItems = false;
                    byPath[p] = j;
                    jobs.Add(j);
                    UpdateItem(j);
                    added.Add(j.Item);
                    inspectQ.Enqueue(j);
                }
            }

            if (added.Count > 0)
            {
                // Rows are added in one batch between BeginUpdate and EndUpdate so a large drop
                // redraws the list once.
                list.BeginUpdate();
                try { list.Items.AddRange(added.ToArray()); }
                finally { list.EndUpdate(); }
                // Only called when new jobs were queued; re-added existing jobs keep their earlier
                // inspection.
                InspectLater();
            }
        }

        private async void InspectLater()
        {
            // Runs as one loop at a time on the UI thread; a second call while a loop is active
            // returns at once, and the active loop picks up the newly queued jobs because it runs
            // until the queue is empty.
            if (inspecting) return;
            inspecting = true;
            try
            {
                Job j;
                while (inspectQ.TryDequeue(out j))
                {
                    // Inspection runs on the thread pool, one file after another, and the result
                    // is stored back on the UI thread after the await.
                    j.Info = await Task.Run(() => Extractor.Inspect(j.Path));
                    if (IsDisposed) return;
                    // An unreadable file is marked failed only if it is still waiting, so a job
                    // that already started or was re-added is not overwritten.
                    if (j.Info.Error != null && j.State == JobState.Wait)
                    {
                        j.State = JobState.Failed;
                        j.Note = j.Info.Error;
                    }
                    UpdateItem(j);
                    statusDirty = true;
                }
            }
            finally { inspecting = false; }
            TestLog("inspect done");
        }

        private static void TestLog(string line)
        {
            // Logging is off unless this environment variable names a file; each line gets a
            // millisecond timestamp and write errors are ignored.
            string p = Environment.GetEnvironmentVariable("IZ_TEST_ADD_LOG");
            if (string.IsNullOrEmpty(p)) return;
            try { File.AppendAllText(p, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + "\r\n"); }
            catch { }
        }

        private void UpdateItem(Job j)
        {
            ListViewItem it = j.Item;
            // Shows an ellipsis while inspection is pending and a dash when the file could not be
            // read.
            it.SubItems[1].Text = j.Info == null ? "…" : (j.Info.Error != null ? "–" : j.Info.Pages.ToString());
            it.SubItems[2].Text = j.Info == null ? "" : j.Info.KindText;
            // The kind column is highlighted when inspection found pages that need text
            // recognition.
            it.SubItems[2].ForeColor = j.Info != null && j.Info.ScanPages > 0 ? AppInfo.AccentDark : AppInfo.Navy;

            string note; Color c;
            switch (j.State)
            {
                case JobState.Running: note = j.Note; c = AppInfo.Navy; break;
                case JobState.Done: note = "완료 · " + j.Note; c = AppInfo.Ok; break;
                case JobState.Failed: note = "실패: " + j.Note; c = AppInfo.Bad; break;
                case JobState.Stopped: note = "멈춤"; c = AppInfo.Dim; break;
                default: note = "대기"; c = AppInfo.Dim; break;
            }
            it.SubItems[4].Text = note;
            it.SubItems[4].ForeColor = c;
            it.SubItems[4].Font = j.State == JobState.Running ? Ui.Bold : Ui.Font;
            it.SubItems[3].ForeColor = AppInfo.Dim;
            it.SubItems[5].ForeColor = Color.FromArgb(150, 150, 150);
            // 실행 중에는 ✕를 그리지 않음 — 안 지워지는 X가 보이지 않게
            it.SubItems[5].Text = j.State == JobState.Running ? "" : "✕";
        }

        private void UpdateStatus()
        {
            // Totals count only files that were inspected without error, so pending and unreadable
            // files add no pages.
            List<Job> ok = jobs.Where(j => j.Info != null && j.Info.Error == null).ToList();
            int pages = ok.Sum(j => j.Info.Pages);
            int scan = ok.Sum(j => j.Info.ScanPages);
            sumLabel.Text = jobs.Count == 0 ? ""
                : string.Format("PDF {0}개 · {1}쪽", jobs.Count, pages)
                  + (scan > 0 ? string.Format(" (글자 인식할 쪽 {0}쪽)", scan) : "");
            // Leaves the status text alone while a run or a slow add is writing its own progress
            // there.
            if (!running && !addCancel.Visible)
            {
                int done = jobs.Count(j => j.State == JobState.Done);
                int fail = jobs.Count(j => j.State == JobState.Failed);
                status.Text = string.Format("PDF {0}개 · {1}쪽", jobs.Count, pages)
                              + (done > 0 ? " · 완료 " + done : "") + (fail > 0 ? " · 실패 " + fail : "");
            }
        }

        private void List_MouseClick(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo hit = list.HitTest(e.Location);
            if (hit.Item == null || hit.SubItem == null) return;
            // Only a click on the remove column, index 5, removes a row; clicks on other columns
            // just select.
            if (hit.Item.SubItems.IndexOf(hit.SubItem) != 5) return;
            Job j = (Job)hit.Item.Tag;
            if (j.State == JobState.Running) return;
            if (running && j.State == JobState.Wait) return;   // 아직 추출 안 한 파일은 안 지움
            jobs.Remove(j);
            list.Items.Remove(j.Item);
            UpdateStatus();
            UpdateExample();
        }

        private void RemoveSelected()
        {
            if (running) return;
            // The selection is copied first because removing items changes SelectedItems while it
            // is being enumerated.
            foreach (ListViewItem it in list.SelectedItems.Cast<ListViewItem>().ToList())
            {
                jobs.Remove((Job)it.Tag);
                list.Items.Remove(it);
            }
            UpdateStatus();
            UpdateExample();
        }

        private void ClearList()
        {
            if (running) return;
            jobs.Clear();
            list.Items.Clear();
            UpdateStatus();
            UpdateExample();
        }

        // ---- 탐색기 우클릭 메뉴
        private void RefreshMenuState()
        {
            // Which registration is checked depends on AppInfo.Store, the same switch used by the
            // register buttons.
            bool on = AppInfo.Store ? StoreMenu.IsOn : ShellMenu.IsRegistered;
            btnReg.Look = on ? ButtonLook.Check : ButtonLook.Normal;
            tip.SetToolTip(btnReg, (on ? "등록되어 있습니다. " : "") + "탐색기에서 PDF를 우클릭하면 [Orbit TXT 변환]이 나옵니다");
            // Remove buttons are enabled only when something is registered and no run is active,
            // which is why SetRunning calls this.
            btnUnreg.Enabled = on && !running;

            bool st = StartMenu.IsRegistered;
            btnStart.Look = st ? ButtonLook.Check : ButtonLook.Normal;
            tip.SetToolTip(btnStart, (st ? "등록되어 있습니다. " : "") + "시작 메뉴 [Orbit Tools] 폴더에 바로 가기를 만듭니다");
            btnStartUn.Enabled = st && !running;
        }

        private void DoStoreMenu(bool on)
        {
            try
            {
                // The menu state is refreshed before the restart prompt, so the button look is
                // already updated while the dialog is open.
                StoreMenu.Set(on);
                RefreshMenuState();
                StoreMenu.AskRestart(this,
                    (on ? "우클릭 메뉴 [Orbit TXT 변환]을 켰습니다." : "우클릭 메뉴 [Orbit TXT 변환]을 껐습니다.")
                    + "\n\n메뉴가 바로 바뀌지 않으면 [탐색기 다시 시작]을 누르세요."
                    + "\n(열려 있던 폴더 창은 닫혔다가 다시 열립니다)");
            }
            catch (Exception ex) { MessageBox.Show(this, "바꾸지 못했습니다.\n" + ex.Message, "Orbit PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void DoStartMenu(bool on)
        {
            try
            {
                // Any failure from registering or removing lands in the catch below and leaves the
                // button state unchanged.
                if (on) StartMenu.Register(); else StartMenu.Unregister();
                RefreshMenuState();
                MessageBox.Show(this,
                    on ? "시작 메뉴에 등록했습니다.\n시작 → [Orbit Tools] → [Orbit PDF to TXT]\n\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요."
                       : "시작 메뉴에서 해제했습니다.",
                    "Orbit PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(this, "시작 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + ex.Message, "Orbit PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void DoRegister(bool on)
        {
            try
            {
                // On failure RefreshMenuState is skipped and a warning with the exception message
                // is shown instead.
                if (on) ShellMenu.Register(); else ShellMenu.Unregister();
                RefreshMenuState();
                MessageBox.Show(this,
                    on ? "우클릭 메뉴를 등록했습니다.\n탐색기에서 PDF를 우클릭하면 [Orbit TXT 변환]가 나옵니다.\n"
                         + "PDF가 있는 폴더에 같은 이름의 .txt로 저장합니다.\n(윈도우 11은 [추가 옵션 표시] 안)\n\n"
                         + "글자 인식·구분선은 이 창에서 마지막으로 고른 값을 씁니다.\n"
                         + "이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요."
                       : "우클릭 메뉴를 해제했습니다.",
                    "Orbit PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(this, "우클릭 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + ex.Message, "Orbit PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        // ---- 추출 실행
        private async void StartExtract()
        {
            // Validation below reads settings, not the controls, so the window is copied in first.
            UiToSettings();

            if (settings.Pages == PageMode.Range)
            {
                string rngError = PageSelector.Validate(settings.Range);
                if (rngError != null)
                {
                    MessageBox.Show(this, rngError, "Orbit PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtRange.Focus();
                    return;
                }
            }
            // A fixed folder with an empty path is refused before any file is touched.
            if (settings.SaveTo == SaveMode.Fixed && settings.FixedDir.Length == 0)
            {
                MessageBox.Show(this, "저장할 지정 폴더를 고르세요.", "Orbit PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only waiting jobs run; done, failed and stopped jobs stay as they are until
            // re-added.
            List<Job> todo = jobs.Where(j => j.State == JobState.Wait).ToList();
            if (todo.Count == 0)
            {
                MessageBox.Show(this,
                    jobs.Count == 0 ? "PDF 파일을 넣어 주세요." : "추출할 파일이 없습니다. (완료된 파일은 다시 넣으면 다시 추출합니다)",
                    "Orbit PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Recognition is prepared when all pages are forced, or in automatic mode when any
            // waiting file is uninspected or has pages without text.
            if (settings.Ocr == OcrMode.All
                || (settings.Ocr == OcrMode.Auto && todo.Any(j => j.Info == null || j.Info.ScanPages > 0)))
            {
                // 준비는 몇 초 걸릴 수 있음 — 창이 멈춘 것처럼 보이므로 알림
                Task<bool[]> warm = Task.Run(() => new[] { Ocr.HasKorean, Ocr.Available });
                // If the checks finish within 150 ms nothing changes on screen; otherwise the
                // button is locked and a notice shown until they finish.
                if (await Task.WhenAny(warm, Task.Delay(150)) != warm)
                {
                    preparing = true;
                    string oldText = btnGo.Text;
                    btnGo.Text = "준비 중…";
                    btnGo.Enabled = false;
                    status.Text = "글자 인식 준비 중… (처음 한 번은 몇 초 걸립니다)";
                    TestLog("ocr preparing");
                    // A failed check is ignored here; reading Result below then throws too and
                    // both flags stay false.
                    try { await warm; }
                    catch { }
                    finally
                    {
                        preparing = false;
                        if (!IsDisposed) { btnGo.Text = oldText; btnGo.Enabled = true; }
                    }
                    if (IsDisposed) return;
                    UpdateStatus();          // 기다리는 사이 추가·삭제됐을 수 있으니
                }
                bool korean = false, ready = false;
                // A check that threw leaves korean false, which leads to the missing-recognition
                // dialog.
                try { korean = warm.Result[0]; ready = warm.Result[1]; } catch { }
                if (!korean)
                {
                    using (var miss = new OcrMissingForm(ready))
                    {
                        DialogResult r = miss.ShowDialog(this);
                        // Retry opens the system language settings and ends this attempt, so the
                        // user starts again after installing.
                        if (r == DialogResult.Retry) { Ui.OpenUrl("ms-settings:regionlanguage"); return; }
                        // Only OK continues without Korean recognition; closing the dialog any
                        // other way cancels the run.
                        if (r != DialogResult.OK) return;
                    }
                }
                // The modal dialog and the wait let rows be added or removed meanwhile, so the
                // waiting list is taken again and a run already started elsewhere wins.
                todo = jobs.Where(j => j.State == JobState.Wait).ToList();   // 기다리는 사이 바뀌었을 수 있으니
                if (todo.Count == 0 || running) return;
            }

            settings.Save();
            SetRunning(true);
            cts = new CancellationTokenSource();
            // Background extraction reads this copy, so later changes to settings cannot reach a
            // file in progress.
            Settings snap = settings.Clone();

            var outs = new List<string>();
            var results = new List<(string, ExtractResult)>();
            int done = 0, fail = 0;
            // Uninspected or unreadable files add 0 to the total, so the bar can reach its end
            // before all files finish.
            int totalPages = todo.Sum(j => j.Info != null && j.Info.Error == null ? j.Info.Pages : 0);
            int pagesDone = 0;
            // At least 1 so the bar has a valid range even when no page count is known.
            progBar.Maximum = Math.Max(1, totalPages);
            progBar.Value = 0;

            foreach (Job j in todo)
            {
                if (cts.IsCancellationRequested) break;
                j.State = JobState.Running;
                j.Note = "추출 중";
                UpdateItem(j);

                // Pages finished by earlier files, used as the base for this file's progress.
                int before = pagesDone;
                var prog = new Progress<ExtractProgress>(p =>
                {
                    j.Note = (p.Ocr ? "글자 인식 중 " : "추출 중 ") + string.Format("{0}/{1}쪽", p.PageIndex, p.PageTotal);
                    UpdateItem(j);
                    progFile.Text = string.Format("{0} · {1}{2}/{3}쪽", Path.GetFileName(p.File), p.Ocr ? "글자 인식 " : "", p.PageIndex, p.PageTotal);
                    // Counts pages before the current one: with 10 pages done before this file and
                    // page 3 reported, pagesDone becomes 12.
                    pagesDone = before + p.PageIndex - 1;
                    progAll.Text = string.Format("전체 {0}/{1}쪽", pagesDone, totalPages);
                    // Clamped because files missing from totalPages still report their own pages.
                    progBar.Value = Math.Min(progBar.Maximum, pagesDone);
                });

                CancellationToken token = cts.Token;
                // A single file runs at a time; the await returns to the UI thread before state
                // and progress are updated.
                ExtractResult r = await Task.Run(() => Extractor.ExtractAsync(j.Path, snap, prog, token, AskForm.Asker(this)));

                // 합치기는 파일을 하나씩 쓰지 않고 마지막에 한 번에 합쳐 씀
                if (r.Ok && !snap.Merge)
                {
                    try { await Task.Run(() => Extractor.Save(j.Path, r, snap)); }
                    catch (Exception ex) { r.Ok = false; r.Error = Extractor.ErrorText(ex); }
                }

                if (r.Ok)
                {
                    j.State = JobState.Done;
                    j.Note = DoneNote(r);
                    done++;
                    results.Add((j.Path, r));
                    if (r.OutFile != null) outs.Add(r.OutFile);
                }
                else if (r.Canceled) { j.State = JobState.Stopped; }
                else { j.State = JobState.Failed; j.Note = r.Error; fail++; }

                // After each file the base moves on by its full inspected page count, whether it
                // succeeded or not.
                pagesDone = before + (j.Info != null && j.Info.Error == null ? j.Info.Pages : 0);
                progBar.Value = Math.Min(progBar.Maximum, pagesDone);
                UpdateItem(j);
            }

            // '실행 중'으로 남은 것은 멈춤으로
            foreach (Job j in jobs.Where(j0 => j0.State == JobState.Running))
            {
                j.State = JobState.Stopped;
                UpdateItem(j);
            }

            bool canceled = cts.IsCancellationRequested;

            // Merging still happens after a cancel, using only the files that finished before it.
            if (snap.Merge && results.Count > 0)
            {
                try
                {
                    string merged = await Task.Run(() => Extractor.SaveMerged(results, snap));
                    if (merged != null) outs.Add(merged);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "합친 파일을 저장하지 못했습니다.\n" + Extractor.ErrorText(ex), "Orbit PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            SetRunning(false);
            UpdateStatus();
            // The output path is shown only when exactly one file was written; for example 3 of 4
            // done with one failure gives "… 3개 완료 · 실패 1".
            status.Text = string.Format("PDF {0}개 중 {1}개 완료", todo.Count, done)
                          + (fail > 0 ? " · 실패 " + fail : "")
                          + (canceled ? " · 멈춤" : "")
                          + (outs.Count == 1 ? " · " + outs[0] : "");

            // Reads the live settings, but the checkbox was locked during the run, so it matches
            // the value used at start.
            if (settings.OpenNotepad && outs.Count > 0) OpenResult(outs);
        }

        private static string DoneNote(ExtractResult r)
        {
            // A file of 12 pages with 3 recognized in 6.5 seconds gives "12쪽 (글자 인식 3) · 6.5초";
            // zero characters replaces the time with a no-text note.
            string note = string.Format("{0}쪽", r.Pages);
            if (r.OcrPages > 0) note += string.Format(" (글자 인식 {0})", r.OcrPages);
            if (r.Chars == 0) note += " · 글자 없음";
            else note += string.Format(" · {0:0.0}초", r.Sec);
            // 일부 쪽만 인식하지 못했어도 목록에서 바로 보이게
            if (r.OcrFailed > 0) note += string.Format(" · 인식 못 한 쪽 {0}", r.OcrFailed);
            return note;
        }

        // 파일 하나면 메모장으로, 여럿이면 저장한 폴더를 엽니다
        public static void OpenResult(IList<string> files)
        {
            // Duplicate paths differing only in case count once, so two entries for the same file
            // still open it in Notepad.
            var uniq = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (uniq.Count == 1)
            {
                // The path is quoted so spaces in it survive; a launch failure is ignored.
                try { System.Diagnostics.Process.Start("notepad.exe", "\"" + uniq[0] + "\""); }
                catch { }
            }
            else
            {
                // Each distinct folder is opened once, even when several outputs share it.
                Ui.OpenFolders(uniq.Select(Path.GetDirectoryName).Distinct(StringComparer.OrdinalIgnoreCase));
            }
        }

        private void SetRunning(bool on)
        {
            running = on;
            Ui.SetStopLook(btnGo, on);      // 실행 중에는 누르면 멈추는 단추로
            progRow.Visible = on;
            if (on) { progFile.Text = ""; progAll.Text = ""; }

            foreach (GroupBox g in new[] { gPages, gOcr, gText, gSave })
                g.Enabled = !on;
            // Remove buttons are not in this list; RefreshMenuState below enables them from their
            // own registration state and running.
            btnAdd.Enabled = btnClear.Enabled = btnReg.Enabled = btnStart.Enabled = !on;
            RefreshMenuState();
            chkNotepad.Enabled = !on;
            // Range and folder boxes depend on both running and their radio, the same rule the
            // CheckedChanged handlers use.
            txtRange.Enabled = !on && rbPages[1].Checked;
            txtDir.Enabled = btnBrowse.Enabled = !on && rbSave[1].Checked;
        }

        // ---- 종료
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Column fitting runs again once the window is shown and the list has its final width.
            FitColumns();
            if (AppInfo.Store) StoreMenu.FirstRun(this);   // 설치 뒤 한 번만 알림
            // 글자 인식기를 미리 올려 첫 추출의 기다림을 줄임
            if (settings.Ocr != OcrMode.None) Ocr.WarmUp();

            // 점검용: 환경 변수로 받은 경로 목록을 넣고, 켜져 있으면 추출까지 돌림
            string listFile = Environment.GetEnvironmentVariable("IZ_TEST_ADD_LIST");
            // Test-only: a list file named by the environment variable is added like dropped
            // paths.
            if (!string.IsNullOrEmpty(listFile) && File.Exists(listFile))
                AddFiles(File.ReadAllLines(listFile));

            if (Environment.GetEnvironmentVariable("IZ_TEST_AUTORUN") == "1")
            {
                int guard = 0;
                while (guard++ < 100 && (adding > 0 || jobs.Any(j => j.Info == null))) await Task.Delay(100);
                StartExtract();
                return;
            }

            // The version check runs only when the test autorun did not start; a newer version is
            // shown only if the window is still open.
            string ver = await UpdateCheck.NewerVersionAsync();
            if (ver != null && !IsDisposed) Ui.ShowNewVersion(this, ver);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (running)
            {
                // Answering no keeps the window open and the run going.
                if (MessageBox.Show(this, "추출 중입니다. 멈추고 닫을까요?", "Orbit PDF to TXT", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // Cancellation is only requested; the run loop and background work stop on their
                // own.
                if (cts != null) cts.Cancel();
            }
            if (addCts != null) addCts.Cancel();
            statusTimer.Stop();

            UiToSettings();
            // RestoreBounds is used when maximized or minimized, so the normal size is saved and
            // the maximized flag is stored apart.
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.WinX = r.X; settings.WinY = r.Y; settings.WinW = r.Width; settings.WinH = r.Height;
            settings.WinMax = WindowState == FormWindowState.Maximized;
            settings.Save();
            base.OnFormClosing(e);
        }
    }
}
