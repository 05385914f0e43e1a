/*
 * Shows a modal dialog that asks, for one uncertain line join, whether to insert a space or glue
 * the two pieces. It also wraps that dialog in a callback that can be called from a worker thread.
 * The constructor lays out a message, the end of the previous line and the start of the next, two
 * buttons whose captions preview each outcome, and a button that stops further questions. Asker
 * moves each request onto the owner control's UI thread and turns the dialog result into true for
 * joining, false for spacing and null for letting the program decide the rest.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PdfToTxt
{
    /// <summary>
    /// 애매한 줄 잇기 하나마다 띄우기/붙이기 중 하나를 고른다.
    /// 두 버튼 글씨 자체가 결과가 어떻게 나타나는지의 예고편이다.
    /// </summary>
    internal class AskForm : Form
    {
        public AskForm(AskItem it)
        {
            Text = "Vexa PDF to TXT";
            Icon = AppInfo.AppIcon;
            this.Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;

            // Null ends become empty strings, so neither the label text nor Preview ever sees
            // null.
            var before = it.Before ?? "";
            var after = it.After ?? "";

            var root = new TableLayoutPanel();
            root.AutoSize = true;
            root.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            root.ColumnCount = 1;
            root.Padding = new Padding(18, 16, 18, 12);

            var msg = new Label();
            msg.AutoSize = true;
            msg.MaximumSize = new Size(520, 0);
            msg.Margin = new Padding(0, 0, 0, 10);
            msg.Text = "줄을 이을 때 띄어 쓸지 붙일지 애매한 곳입니다."
                + (it.File != null ? "\n" + Path.GetFileName(it.File) + " · " + it.Page + "쪽" : "");
            root.Controls.Add(msg, 0, 0);

            var lines = new Label();
            lines.AutoSize = true;
            lines.MaximumSize = new Size(520, 0);
            lines.Margin = new Padding(0, 0, 0, 12);
            lines.ForeColor = AppInfo.Dim;
            lines.Text = "앞 줄 끝:  " + before + "\n" + "다음 줄:  " + after;
            root.Controls.Add(lines, 0, 1);

            var choices = new FlowLayoutPanel();
            choices.AutoSize = true;
            choices.FlowDirection = FlowDirection.LeftToRight;
            choices.Dock = DockStyle.Fill;
            choices.Margin = new Padding(0, 0, 0, 8);
            choices.WrapContents = false;

            var space = new Button();
            space.Text = "띄우기:  " + Preview(before, after, " ");
            space.AutoSize = true;
            space.MinimumSize = new Size(160, 34);
            space.DialogResult = DialogResult.Yes;
            space.Margin = new Padding(0, 0, 8, 0);
            choices.Controls.Add(space);

            var join = new Button();
            join.Text = "붙이기:  " + Preview(before, after, "");
            join.AutoSize = true;
            join.MinimumSize = new Size(160, 34);
            join.DialogResult = DialogResult.No;
            join.Margin = new Padding(0, 0, 8, 0);
            choices.Controls.Add(join);

            root.Controls.Add(choices, 0, 2);

            var tools = new FlowLayoutPanel();
            tools.AutoSize = true;
            tools.FlowDirection = FlowDirection.RightToLeft;
            tools.Dock = DockStyle.Fill;
            tools.Margin = new Padding(0);

            var stop = new Button();
            stop.Text = "나머지는 알아서";
            stop.AutoSize = true;
            stop.MinimumSize = new Size(120, 30);
            stop.DialogResult = DialogResult.Ignore;
            stop.Margin = new Padding(6, 0, 0, 0);
            tools.Controls.Add(stop);

            var rec = new Label();
            rec.AutoSize = true;
            rec.ForeColor = AppInfo.Dim;
            rec.Margin = new Padding(0, 8, 0, 0);
            rec.Text = "프로그램 추천: " + (it.DefaultJoin ? "붙이기" : "띄우기");
            tools.Controls.Add(rec);

            root.Controls.Add(tools, 0, 3);

            Controls.Add(root);
            // Enter and the initial focus both go to the button the program recommends, so
            // accepting the default takes one key.
            AcceptButton = it.DefaultJoin ? join : space;
            Shown += (s, e) => { (it.DefaultJoin ? join : space).Focus(); };
        }

        /// <summary>고르면 어떻게 나오는지의 예고편</summary>
        private static string Preview(string before, string after, string sep)
        {
            // Strips the ellipsis that marks cut text, then keeps the last word of the previous
            // line and up to two words of the next. Example: before "… the quick bro" and after
            // "wn fox jumps …" give x "bro" and y "wn fox". The join button then reads "brown fox"
            // and the space button "bro wn fox".
            string a = before.TrimEnd().TrimStart('…');
            string b = after.TrimStart().TrimEnd('…');
            int sp = a.LastIndexOf(' ');
            string x = sp >= 0 ? a.Substring(sp + 1) : a;
            var toks = b.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string y = toks.Length == 0 ? "" : toks.Length == 1 ? toks[0] : toks[0] + " " + toks[1];
            // Caps keep the buttons short: x keeps only its last 12 characters and y only its
            // first 16.
            if (x.Length > 12) x = x.Substring(x.Length - 12);
            if (y.Length > 16) y = y.Substring(0, 16);
            return x + sep + y;
        }

        public static Func<AskItem, bool?> Asker(Control owner)
        {
            return it =>
            {
                // Without a live owner there is no window to show the dialog from, so the
                // recommendation is returned without asking.
                if (owner == null || owner.IsDisposed) return it.DefaultJoin;
                bool? ans = it.DefaultJoin;
                try
                {
                    // Invoke blocks the calling thread until the dialog closes, because the form
                    // must be created and shown on the thread that owns the owner's window.
                    owner.Invoke(new Action(() =>
                    {
                        using (var f = new AskForm(it))
                        {
                            var r = f.ShowDialog(owner);
                            // Closing the dialog any other way, such as with the title bar close
                            // button, keeps the recommendation.
                            ans = r == DialogResult.No ? true
                                : r == DialogResult.Yes ? false
                                : r == DialogResult.Ignore ? (bool?)null : it.DefaultJoin;
                        }
                    }));
                }
                catch { }
                // If Invoke throws, ans still holds the DefaultJoin value it was given before the
                // call.
                return ans;
            };
        }
    }
}
