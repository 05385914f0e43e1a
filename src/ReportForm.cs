using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PdfToTxt
{
    /// <summary>
    /// 오류 신고 창: 설명, 답장 받을 메일(선택), 첨부 파일, 함께 가는 정보를 모아 신고 서버로 보낸다.
    /// </summary>
    internal class ReportForm : Form
    {
        private readonly TextBox body, mail, info;
        private readonly ListBox files;
        private readonly RoundButton send;
        private readonly Label state;

        public ReportForm(Settings settings, IEnumerable<string> failNotes)
        {
            Ui.AutoScale(this);
            Text = "오류 신고";
            Icon = AppInfo.AppIcon;
            this.Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;

            var root = new TableLayoutPanel();
            root.AutoSize = true;
            root.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            root.ColumnCount = 1;
            root.Padding = new Padding(18, 16, 18, 12);

            root.Controls.Add(Caption("무엇이 잘못되었는지 적어 주세요. (어떤 파일로 무엇을 하다가 어떻게 되었는지)"));
            body = new TextBox();
            body.Multiline = true;
            body.ScrollBars = ScrollBars.Vertical;
            body.Size = new Size(540, 110);
            body.Margin = new Padding(0, 0, 0, 10);
            root.Controls.Add(body);

            root.Controls.Add(Caption("답장 받을 메일 (적지 않아도 됩니다)"));
            mail = new TextBox();
            mail.Width = 540;
            mail.Margin = new Padding(0, 0, 0, 10);
            root.Controls.Add(mail);

            root.Controls.Add(Caption("첨부 파일 (문제가 난 PDF 등)"));
            var fileRow = new FlowLayoutPanel();
            // A fixed size: Mono's preferred width for this row came out wider than its parts.
            fileRow.Size = new Size(540, 70);
            fileRow.WrapContents = false;
            fileRow.Margin = new Padding(0, 0, 0, 10);
            files = new ListBox();
            files.Size = new Size(450, 70);
            files.SelectionMode = SelectionMode.MultiExtended;
            files.HorizontalScrollbar = true;
            files.Margin = new Padding(0, 0, 6, 0);
            fileRow.Controls.Add(files);
            var fileTools = new FlowLayoutPanel();
            fileTools.AutoSize = true;
            fileTools.FlowDirection = FlowDirection.TopDown;
            fileTools.Margin = new Padding(0);
            var add = Ui.OutlineButton("추가", 84);
            add.Margin = new Padding(0, 0, 0, 6);
            add.Click += delegate { AddFiles(); };
            fileTools.Controls.Add(add);
            var remove = Ui.OutlineButton("빼기", 84);
            remove.Margin = new Padding(0);
            remove.Click += delegate
            {
                foreach (var it in files.SelectedItems.Cast<object>().ToList()) files.Items.Remove(it);
            };
            fileTools.Controls.Add(remove);
            fileRow.Controls.Add(fileTools);
            root.Controls.Add(fileRow);

            root.Controls.Add(Caption("함께 보내는 정보"));
            info = new TextBox();
            info.Multiline = true;
            info.ReadOnly = true;
            info.ScrollBars = ScrollBars.Vertical;
            info.Size = new Size(540, 110);
            info.ForeColor = AppInfo.Dim;
            info.Margin = new Padding(0, 0, 0, 12);
            info.Text = Report.Info(settings, failNotes);
            root.Controls.Add(info);

            var tools = new FlowLayoutPanel();
            tools.AutoSize = true;
            // Right to left puts 닫기 at the far right, 보내기 beside it and the state text left of them.
            tools.FlowDirection = FlowDirection.RightToLeft;
            tools.Dock = DockStyle.Fill;
            tools.Margin = new Padding(0);

            var close = new Button();
            close.Text = "닫기";
            close.AutoSize = true;
            close.MinimumSize = new Size(90, 34);
            close.DialogResult = DialogResult.Cancel;
            close.Margin = new Padding(6, 0, 0, 0);
            tools.Controls.Add(close);

            send = Ui.AccentButton("보내기");
            send.Size = new Size(110, 34);
            send.Margin = new Padding(6, 0, 0, 0);
            send.Click += delegate { Send(); };
            tools.Controls.Add(send);

            state = new Label();
            state.AutoSize = true;
            state.ForeColor = AppInfo.Dim;
            state.Margin = new Padding(0, 9, 0, 0);
            tools.Controls.Add(state);

            root.Controls.Add(tools);

            Controls.Add(root);
            CancelButton = close;
            Shown += (s, e) => body.Focus();
        }

        private static Label Caption(string text)
        {
            var l = new Label();
            l.AutoSize = true;
            l.MaximumSize = new Size(540, 0);
            l.Margin = new Padding(0, 0, 0, 4);
            l.Text = text;
            return l;
        }

        private void AddFiles()
        {
            using (var dlg = new OpenFileDialog { Multiselect = true, Title = "첨부할 파일" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    foreach (var f in dlg.FileNames) files.Items.Add(f);
            }
        }

        private async void Send()
        {
            if (body.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "무엇이 잘못되었는지 적어 주세요.", "Iz PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Information);
                body.Focus();
                return;
            }
            send.Enabled = false;
            state.Text = "보내는 중…";
            string err = await Report.SendAsync(AppInfo.ReportUrl, body.Text, mail.Text.Trim(), info.Text,
                files.Items.Cast<string>().ToList(), CancellationToken.None);
            // The window may have been closed while sending.
            if (IsDisposed) return;
            if (err == null)
            {
                state.Text = "";
                MessageBox.Show(this, "보냈습니다. 알려 주셔서 고맙습니다.", "Iz PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Close as well: under --report-ui the form isn't modal, and DialogResult alone
                // doesn't close it.
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            state.Text = "보내지 못했습니다";
            send.Enabled = true;
            MessageBox.Show(this, "보내지 못했습니다.\n" + err, "Iz PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
