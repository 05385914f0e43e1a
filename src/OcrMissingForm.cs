using System.Drawing;
using System.Windows.Forms;

namespace PdfToTxt
{
    /// <summary>
    /// 글자 인식이 한국어를 못 읽을 때 묻는다.
    /// Retry = 언어 설정 열기, OK = 한국어 없이 계속, Cancel = 그만두기.
    /// </summary>
    internal class OcrMissingForm : Form
    {
        /// <param name="ready">false: 인식기를 올리지 못함, true: 돌기는 하지만 한국어가 없음</param>
        public OcrMissingForm(bool ready)
        {
            Text = "Iz PDF to TXT";
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Ui.AutoScale(this);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;

            var root = new TableLayoutPanel();
            root.AutoSize = true;
            root.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            root.ColumnCount = 1;
            root.Padding = new Padding(18, 16, 18, 12);

            var head = new Label();
            head.AutoSize = true;
            head.Font = Ui.Bold;
            head.Margin = new Padding(0, 0, 0, 8);
            head.Text = "글자 인식이 한국어를 읽을 수 없습니다.";
            root.Controls.Add(head, 0, 0);

            var msg = new Label();
            msg.AutoSize = true;
            msg.MaximumSize = new Size(460, 0);
            msg.Margin = new Padding(0, 0, 0, 8);
            msg.Text = ready
                ? "글자 인식은 되지만 이 PC에서는 한국어를 읽지 못합니다.\n[언어 설정]에서 한국어를 추가한 뒤 다시 해 보세요."
                : "글자 인식 엔진을 불러오지 못했습니다.";
            root.Controls.Add(msg, 0, 1);

            var err = new Label();
            err.AutoSize = true;
            err.MaximumSize = new Size(460, 0);
            err.Margin = new Padding(0, 0, 0, 8);
            err.ForeColor = AppInfo.Bad;
            err.Text = Ocr.PaddleError ?? "";
            err.Visible = !ready && !string.IsNullOrEmpty(Ocr.PaddleError);
            root.Controls.Add(err, 0, 2);

            var note = new Label();
            note.AutoSize = true;
            note.MaximumSize = new Size(460, 0);
            note.Margin = new Padding(0, 0, 0, 12);
            note.ForeColor = AppInfo.Dim;
            note.Text = "그대로 계속하면 글자가 들어 있는 쪽은 뽑히지만,\n스캔한 쪽의 한국어는 빠지거나 깨져 나옵니다.";
            root.Controls.Add(note, 0, 3);

            var buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            // 오른쪽부터: 취소, 계속, 언어 설정
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Dock = DockStyle.Fill;
            buttons.Margin = new Padding(0);
            buttons.WrapContents = false;

            var cancel = MakeButton("취소", DialogResult.Cancel);
            var go = MakeButton("한국어 없이 계속", DialogResult.OK);
            var lang = MakeButton("언어 설정", DialogResult.Retry);
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(go);
            buttons.Controls.Add(lang);
            root.Controls.Add(buttons, 0, 4);

            Controls.Add(root);
            AcceptButton = go;
            CancelButton = cancel;
            Shown += (s, e) => { go.Focus(); };
        }

        private static Button MakeButton(string text, DialogResult r)
        {
            var b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.MinimumSize = new Size(96, 30);
            b.DialogResult = r;
            b.Margin = new Padding(6, 0, 0, 0);
            return b;
        }
    }
}
