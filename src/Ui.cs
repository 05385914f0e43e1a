using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PdfToTxt
{
    /// <summary>
    /// 여러 창이 같이 쓰는 글꼴, 배율, 단추, 바깥 열기.
    /// </summary>
    internal static class Ui
    {
        // 필드 순서대로 초기화되므로 Family가 글꼴보다 먼저 와야 한다
        private static readonly string Family = FindFamily();
        public static readonly Font Font = new Font(Family, 9f);
        public static readonly Font Small = new Font(Family, 8f);
        public static readonly Font Bold = new Font(Family, 9f, FontStyle.Bold);

        private static string FindFamily()
        {
            // Mono는 없는 글꼴을 말없이 다른 글꼴로 바꾸므로, 설치된 글꼴 이름에서 찾는다.
            var names = new HashSet<string>(FontFamily.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            foreach (string n in new[] { "Malgun Gothic", "맑은 고딕", "NanumGothic", "나눔고딕" })
                if (names.Contains(n)) return n;
            return SystemFonts.MessageBoxFont.FontFamily.Name;
        }

        /// <summary>AskForm이 손으로 하는 것과 같은 DPI 배율 맞춤</summary>
        public static void AutoScale(Form f)
        {
            f.AutoScaleDimensions = new SizeF(96, 96);
            f.AutoScaleMode = AutoScaleMode.Dpi;
        }

        /// <summary>컨트롤이 있는 화면의 배율 (96 DPI에서 1). 핸들이 없으면 만든다.</summary>
        public static float K(Control c)
        {
            // 창 찍기에서는 IZ_UI_SCALE이 배율을 정한다.
            if (Shot.On) return Shot.ReadScale();
            // Mono에는 Control.DeviceDpi가 없어 그래픽의 DpiX로 잰다.
            using (Graphics g = c.CreateGraphics())
                return g.DpiX / 96f;
        }

        /// <summary>본색으로 채운 큰 단추 (추출)</summary>
        public static RoundButton AccentButton(string text)
        {
            return new RoundButton
            {
                Text = text, Size = new Size(132, 44), Margin = new Padding(10, 0, 0, 0),
                Font = new Font(Family, 12f, FontStyle.Bold),
                BackColor = AppInfo.Accent, ForeColor = Color.White, Line = AppInfo.AccentDark
            };
        }

        /// <summary>흰 바탕에 본색 테두리와 글자 (오류 신고)</summary>
        public static RoundButton OutlineButton(string text, int width)
        {
            return new RoundButton
            {
                Text = text, Size = new Size(width, 28), Margin = new Padding(0, 0, 6, 0),
                BackColor = Color.White, ForeColor = AppInfo.Accent, Line = AppInfo.Accent
            };
        }

        /// <summary>실행 중에는 추출 단추를 멈춤 단추로, 끝나면 원래대로</summary>
        public static void SetStopLook(RoundButton b, bool on)
        {
            if (on)
            {
                // 원래 글자는 Tag에 두었다가 되돌린다.
                if (!(b.Tag is string)) b.Tag = b.Text;
                b.Text = "멈춤";
                b.BackColor = AppInfo.Bad;
                b.Line = Color.FromArgb(140, 28, 22);
            }
            else
            {
                if (b.Tag is string) b.Text = (string)b.Tag;
                b.BackColor = AppInfo.Accent;
                b.Line = AppInfo.AccentDark;
            }
        }

        /// <summary>로고 그림. 누르면 홈페이지를 연다.</summary>
        public static PictureBox LogoBox(ToolTip tip, int size)
        {
            var p = new PictureBox
            {
                Image = AppInfo.Logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(size, size),
                Cursor = Cursors.Hand, Margin = new Padding(0, 0, 10, 0), Anchor = AnchorStyles.Left
            };
            tip.SetToolTip(p, "홈페이지 열기 (" + AppInfo.HomeUrl + ")");
            p.Click += delegate { OpenUrl(AppInfo.HomeUrl); };
            return p;
        }

        /// <summary>주소를 기본 브라우저로 연다. 실패는 삼킨다.</summary>
        public static void OpenUrl(string url)
        {
            Shell(url);
        }

        /// <summary>폴더마다 파일 탐색기를 연다. 실패는 삼킨다.</summary>
        public static void OpenFolders(IEnumerable<string> folders)
        {
            foreach (string d in folders) Shell(d);
        }

        private static void Shell(string what)
        {
            // Mono on Linux hands a shell-executed name to xdg-open when it is present.
            try { Process.Start(new ProcessStartInfo(what) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>새 버전 알림. 받는 곳 단추는 AppInfo.PageUrl을 연다. owner는 null이어도 된다.</summary>
        public static void ShowNewVersion(IWin32Window owner, string version)
        {
            using (var f = new Form())
            {
                f.Text = "Iz PDF to TXT";
                f.Font = Font;
                f.Icon = AppInfo.AppIcon;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                f.MinimizeBox = f.MaximizeBox = false;
                f.ShowInTaskbar = owner == null;
                AutoScale(f);
                f.ClientSize = new Size(380, 128);
                f.BackColor = Color.White;

                var head = new Label { Text = "새 버전이 나왔습니다: " + version, Font = Bold, Location = new Point(18, 16), Size = new Size(350, 22) };
                var msg = new Label
                {
                    Text = "지금 버전: " + AppInfo.VersionText + "\n받는 곳에서 새 버전을 내려받으세요.",
                    ForeColor = AppInfo.Dim, Location = new Point(18, 42), Size = new Size(350, 40)
                };
                var open = new Button { Text = "받는 곳 열기", Size = new Size(120, 30), Location = new Point(144, 88), DialogResult = DialogResult.OK };
                var close = new Button { Text = "닫기", Size = new Size(100, 30), Location = new Point(272, 88), DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { head, msg, open, close });
                f.AcceptButton = open;
                f.CancelButton = close;
                if (f.ShowDialog(owner) == DialogResult.OK) OpenUrl(AppInfo.PageUrl);
            }
        }
    }
}
