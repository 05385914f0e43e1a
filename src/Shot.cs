/*
 * When IZ_SHOT names a PNG path, this sizes a form to its design size times a scale factor and
 * saves an image of the window to that path. Without IZ_SHOT, Attach returns before doing
 * anything. Attach scales the form and subclasses its handle with BigWindow so the window can grow
 * past the usual maximum tracking size. On Shown it resizes and writes a size log next to the PNG.
 * It then waits (IZ_SHOT_DELAY seconds, 4 by default) and calls Save, which captures with
 * PrintWindow and crops to the DWM frame bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfToTxt
{
    /// <summary>
    /// 창을 파일로 저장하기 — IZ_SHOT 에 png 경로를 적으면 창이 뜬 뒤 그 경로에 창 모양을
    /// 저장한다. 경로를 안 적으면 아무 일도 없다. PrintWindow 로 창 모양 그대로 따온다.
    ///
    /// 창 크기는 디자인 크기 × 배율로 맞춘다. 모니터보다 큰 창도 만들 수 있게
    /// BigWindow 가 WM_GETMINMAXINFO 의 최대 크기를 넓힌다.
    /// </summary>
    static class Shot
    {
        public static readonly string File = Environment.GetEnvironmentVariable("IZ_SHOT");
        public static bool On => !string.IsNullOrEmpty(File);

        /// <summary>IZ_SHOT_OS 환경 변수에 적힌 값.</summary>
        public static string Os => Environment.GetEnvironmentVariable("IZ_SHOT_OS");

        /// <summary>
        /// Parses IZ_UI_SCALE with the invariant culture and accepts only 1 to 3 inclusive. "1.5"
        /// gives 1.5, while "4", "1,5" or an unset variable give 1.
        /// </summary>
        public static float ReadScale()
        {
            float s;
            return float.TryParse(Environment.GetEnvironmentVariable("IZ_UI_SCALE"),
                       System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out s) && s >= 1f && s <= 3f
                   ? s : 1f;
        }

        /// <summary>WM_GETMINMAXINFO 에서 MaxTrackSize 를 넓힌다.</summary>
        class BigWindow : NativeWindow
        {
            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                // The base handler runs first, so the defaults are already filled in before both
                // maximum track sizes are raised to 6000.
                if (m.Msg == 0x24)
                {
                    var info = (MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO));
                    info.MaxTrackX = info.MaxTrackY = 6000;
                    Marshal.StructureToPtr(info, m.LParam, false);
                }
            }
        }

        /// <summary>
        /// Keeps each BigWindow referenced so the subclass stays in place for the form's lifetime.
        /// </summary>
        static readonly List<NativeWindow> hooks = new List<NativeWindow>();

        static void Hook(Form f)
        {
            var w = new BigWindow();
            w.AssignHandle(f.Handle);
            hooks.Add(w);
        }

        /// <summary>
        /// 핸들이 생기기 전에 후킹한다.
        /// </summary>
        public static void Attach(Form f, Size design)
        {
            if (!On) return;
            // Scaling is skipped when the factor is exactly 1.
            float k = Ui.K(f);
            if (k != 1f) f.Scale(new SizeF(k, k));

            if (f.IsHandleCreated) Hook(f);
            else f.HandleCreated += (s, e) => Hook(f);  //  핸들이 이미 있으면 즉시 실행

            f.Shown += async (s, e) =>
            {
                float scale = Ui.K(f);
                var border = f.Size - f.ClientSize;
                f.StartPosition = FormStartPosition.Manual;
                // With design 800x600, scale 1.5 and a 16x39 border, the window becomes 1216x939;
                // the border is added unscaled so the client area matches the design.
                int width = (int)(design.Width * scale) + border.Width;
                int height = (int)(design.Height * scale) + border.Height;
                // 0x14 is SWP_NOZORDER | SWP_NOACTIVATE, so the null insert-after handle is
                // ignored. Without SWP_NOMOVE, the window is also moved to 0,0.
                SetWindowPos(f.Handle, IntPtr.Zero, 0, 0, width, height, 0x14);

                // Records the wanted size beside the size actually obtained and the system maximum
                // track size, to show whether the resize was clamped.
                System.IO.File.WriteAllText(File + ".log.txt",
                    $"k={scale} design={design} want={width}x{height} got={f.Size} client={f.ClientSize} track={SystemInformation.MaxWindowTrackSize}");

                double delay;
                await Task.Delay(TimeSpan.FromSeconds(
                    double.TryParse(Environment.GetEnvironmentVariable("IZ_SHOT_DELAY"),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out delay) ? delay : 4));
                // The handler is async void, so failures are written to a .err.txt file rather
                // than escaping.
                try { Save(f); }
                catch (Exception ex) { System.IO.File.WriteAllText(File + ".err.txt", ex.ToString()); }
            };
        }

        static void Save(Form f)
        {
            // The outer rectangle includes the invisible shadow border, and the bitmap is sized to
            // it.
            GetWindowRect(f.Handle, out RECT outer);
            RECT bounds = outer;
            // If the DWM call fails, bounds stays equal to outer and the crop covers the whole
            // bitmap.
            if (DwmGetWindowAttribute(f.Handle, 9, out RECT framed, Marshal.SizeOf(typeof(RECT))) == 0)   //  9 = EXTENDED_FRAME_BOUNDS
                bounds = framed;

            using (var bmp = new Bitmap(outer.R - outer.L, outer.B - outer.T, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    IntPtr dc = g.GetHdc();
                    PrintWindow(f.Handle, dc, 2);       //  PW_RENDERFULLCONTENT
                    g.ReleaseHdc(dc);
                }
                //  PrintWindow 는 그림자 자리까지 찍으므로 창 틀 안쪽만 잘라 낸다.
                var crop = new Rectangle(bounds.L - outer.L, bounds.T - outer.T, bounds.R - bounds.L, bounds.B - bounds.T);
                // If outer.L is 100 and the frame's left edge is 107, the crop starts at x = 7 in
                // the bitmap.
                using (var shot = bmp.Clone(crop, PixelFormat.Format32bppArgb))
                    shot.Save(File, ImageFormat.Png);
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")]
        static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
        [DllImport("dwmapi.dll")]
        static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);

        /// <summary>
        /// Mirrors Win32 MINMAXINFO as five point pairs: reserved, max size, max position, min
        /// track and max track.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MINMAXINFO
        {
            public int ResX, ResY, MaxSizeX, MaxSizeY, MaxPosX, MaxPosY, MinTrackX, MinTrackY, MaxTrackX, MaxTrackY;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct RECT
        {
            public int L, T, R, B;
        }
    }
}
