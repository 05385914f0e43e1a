using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfToTxt
{
    /// <summary>
    /// pdfium 으로 연 PDF 한 개. 파일 바이트는 닫을 때까지 비관리 메모리에 둔다.
    /// pdfium 은 스레드에 안전하지 않으므로 모든 호출을 한 잠금 아래에서 한다.
    /// </summary>
    internal sealed class Pdf : IDisposable
    {
        static readonly object gate = new object();
        IntPtr doc, data;

        public int Count { get; private set; }

        public static Pdf Open(string path)
        {
            Native.LoadEngine();
            byte[] bytes = File.ReadAllBytes(path);
            IntPtr mem = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            Marshal.Copy(bytes, 0, mem, bytes.Length);
            lock (gate)
            {
                IntPtr d = Native.FPDF_LoadMemDocument64(mem, (UIntPtr)(ulong)bytes.Length, null);
                if (d == IntPtr.Zero)
                {
                    uint err = Native.FPDF_GetLastError();
                    Marshal.FreeHGlobal(mem);
                    throw new InvalidDataException(err == Native.FPDF_ERR_PASSWORD ? "암호가 걸린 PDF" : "손상됐거나 PDF가 아닌 파일");
                }
                return new Pdf { doc = d, data = mem, Count = Native.FPDF_GetPageCount(d) };
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (doc != IntPtr.Zero) { Native.FPDF_CloseDocument(doc); doc = IntPtr.Zero; }
                if (data != IntPtr.Zero) { Marshal.FreeHGlobal(data); data = IntPtr.Zero; }
            }
        }

        /// <summary>글자 층의 글자 수(빈칸·만든 글자 빼고)와 이미지가 있는지.</summary>
        public PageKind Kind(int i)
        {
            var k = new PageKind();
            lock (gate)
            {
                IntPtr page = Native.FPDF_LoadPage(doc, i);
                if (page == IntPtr.Zero) return k;
                IntPtr tp = Native.FPDFText_LoadPage(page);
                if (tp != IntPtr.Zero)
                {
                    int n = Native.FPDFText_CountChars(tp);
                    for (int c = 0; c < n; c++)
                        if (Native.FPDFText_IsGenerated(tp, c) == 0 && !IsBlank(Native.FPDFText_GetUnicode(tp, c))) k.Chars++;
                    Native.FPDFText_ClosePage(tp);
                }
                int m = Native.FPDFPage_CountObjects(page);
                for (int o = 0; o < m && !k.HasImage; o++)
                    if (Native.FPDFPageObj_GetType(Native.FPDFPage_GetObject(page, o)) == Native.FPDF_PAGEOBJ_IMAGE) k.HasImage = true;
                Native.FPDF_ClosePage(page);
            }
            return k;
        }

        // 글줄을 만드는 동안 모으는 글자 하나 (위가 0, 아래로 커지는 좌표)
        struct Ch { public double L, T, R, B, Size; }

        /// <summary>
        /// 글자 순서(pdfium 읽기 순서)대로 글줄을 만든다. 줄바꿈(\r\n)이나 다른 줄 높이로 넘어가면 새 줄.
        /// hideJunk면 안 보이는 글자(흰 글자, 아주 작은 글자)를 빼고 Hidden 에 센다.
        /// </summary>
        public PageLines Lines(int i, bool hideJunk)
        {
            var pl = new PageLines();
            lock (gate)
            {
                IntPtr page = Native.FPDF_LoadPage(doc, i);
                if (page == IntPtr.Zero) return pl;
                // 글자 상자는 쪽 좌표로 오므로, 돌린 쪽(/Rotate)도 화면에 보이는 대로 놓이게 0.1pt 단위 화면 좌표로 바꾼다
                int sw = (int)(Native.FPDF_GetPageWidthF(page) * 10), sh = (int)(Native.FPDF_GetPageHeightF(page) * 10);
                IntPtr tp = Native.FPDFText_LoadPage(page);
                if (tp != IntPtr.Zero)
                {
                    int n = Native.FPDFText_CountChars(tp);
                    var text = new StringBuilder();
                    var chars = new List<Ch>();     // 보이는 글자(빈칸 아님)의 자리
                    int firstWordEnd = -1;          // 첫 단어의 마지막 글자(chars 번호)
                    bool skipped = false;           // 뺀 글자 바로 뒤면 빈칸을 겹치지 않는다
                    double top = 0, bottom = 0;     // 지금 줄의 위아래
                    for (int c = 0; c <= n; c++)
                    {
                        uint u = c < n ? Native.FPDFText_GetUnicode(tp, c) : '\n';
                        bool gen = c < n && Native.FPDFText_IsGenerated(tp, c) != 0;
                        if (u == '\r' || u == '\n') { AddLine(pl, text, chars, firstWordEnd); firstWordEnd = -1; skipped = false; continue; }
                        if (IsBlank(u))
                        {
                            if (chars.Count > 0 && firstWordEnd < 0) firstWordEnd = chars.Count - 1;
                            if (skipped && (text.Length == 0 || text[text.Length - 1] == ' ')) continue;
                            text.Append(' ');
                            continue;
                        }
                        FS_RECTF r;
                        Native.FPDFText_GetLooseCharBox(tp, c, out r);
                        int x1, y1, x2, y2;
                        Native.FPDF_PageToDevice(page, 0, 0, sw, sh, 0, r.left, r.top, out x1, out y1);
                        Native.FPDF_PageToDevice(page, 0, 0, sw, sh, 0, r.right, r.bottom, out x2, out y2);
                        var ch = new Ch { L = Math.Min(x1, x2) / 10.0, R = Math.Max(x1, x2) / 10.0, T = Math.Min(y1, y2) / 10.0, B = Math.Max(y1, y2) / 10.0 };
                        ch.Size = ch.B - ch.T;     // 글꼴 높이(행렬로 키운 크기까지 든 상자 높이)
                        if (hideJunk && !gen && Hidden(tp, c, ch)) { pl.Hidden++; skipped = true; continue; }
                        // 다른 줄 높이로 뛰면(가운데가 지금 줄 밖) 새 줄
                        if (!gen && chars.Count > 0)
                        {
                            double cy = (ch.T + ch.B) / 2;
                            if (cy < top || cy > bottom) { AddLine(pl, text, chars, firstWordEnd); firstWordEnd = -1; }
                        }
                        skipped = false;
                        AppendCode(text, u);
                        if (gen) continue;
                        if (chars.Count == 0) { top = ch.T; bottom = ch.B; }
                        else { top = Math.Min(top, ch.T); bottom = Math.Max(bottom, ch.B); }
                        chars.Add(ch);
                    }
                    Native.FPDFText_ClosePage(tp);
                }
                Native.FPDF_ClosePage(page);
            }
            return pl;
        }

        // 흰 채움, 아주 작은 글자(높이 2pt 미만)는 읽는 사람에게 안 보인다.
        // 투명 그리기 모드(3)는 빼지 않는다: 검색되는 스캔에서는 그림 위에 깔린 그 쪽의 글이다.
        static bool Hidden(IntPtr tp, int c, Ch ch)
        {
            if (ch.Size > 0 && ch.Size < 2) return true;
            uint r, g, b, a;
            return Native.FPDFText_GetFillColor(tp, c, out r, out g, out b, out a) != 0 && r >= 240 && g >= 240 && b >= 240;
        }

        static void AddLine(PageLines pl, StringBuilder text, List<Ch> chars, int firstWordEnd)
        {
            string t = text.ToString().Trim();
            text.Clear();
            if (t.Length > 0 && chars.Count > 0)
            {
                var sizes = chars.Select(x => x.Size).OrderBy(x => x).ToList();
                double gap = 0;
                for (int k = 1; k < chars.Count; k++) gap = Math.Max(gap, chars[k].L - chars[k - 1].R);
                int fw = firstWordEnd < 0 ? chars.Count - 1 : firstWordEnd;
                pl.Lines.Add(new TLine
                {
                    Text = t,
                    Top = chars.Min(x => x.T), Bottom = chars.Max(x => x.B),
                    Left = chars.Min(x => x.L), Right = chars.Max(x => x.R),
                    Size = sizes[sizes.Count / 2],
                    FirstWordW = chars[fw].R - chars[0].L,
                    MaxGap = gap
                });
            }
            chars.Clear();
        }

        static bool IsBlank(uint u) => u < 0x10000 && char.IsWhiteSpace((char)u);

        static void AppendCode(StringBuilder sb, uint u)
        {
            if (u < 0x10000) sb.Append((char)u);
            else if (u <= 0x10FFFF) sb.Append(char.ConvertFromUtf32((int)u));
        }

        /// <summary>빈칸이 아닌 글자 수.</summary>
        public static int CountVisible(string text)
        {
            int n = 0;
            foreach (char c in text) if (!char.IsWhiteSpace(c)) n++;
            return n;
        }

        /// <summary>긴 변이 maxSide 픽셀이 되게 흰 바탕에 그려 RGB(픽셀당 3바이트)로 돌려준다.</summary>
        public byte[] RenderRgb(int index, int maxSide, out int w, out int h)
        {
            byte[] bgra;
            lock (gate)
            {
                IntPtr page = Native.FPDF_LoadPage(doc, index);
                if (page == IntPtr.Zero) throw new InvalidDataException("쪽을 읽지 못함: " + (index + 1) + "쪽");
                double pw = Native.FPDF_GetPageWidthF(page), ph = Native.FPDF_GetPageHeightF(page);
                double k = maxSide / Math.Max(pw, ph);
                w = Math.Max(1, (int)Math.Round(pw * k)); h = Math.Max(1, (int)Math.Round(ph * k));
                bgra = new byte[w * h * 4];
                GCHandle pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
                try
                {
                    IntPtr bmp = Native.FPDFBitmap_CreateEx(w, h, Native.FPDFBitmap_BGRA, pin.AddrOfPinnedObject(), w * 4);
                    Native.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
                    Native.FPDF_RenderPageBitmap(bmp, page, 0, 0, w, h, 0, Native.FPDF_ANNOT);
                    Native.FPDFBitmap_Destroy(bmp);
                }
                finally { pin.Free(); Native.FPDF_ClosePage(page); }
            }
            var rgb = new byte[w * h * 3];
            for (int p = 0, q = 0; p < bgra.Length; p += 4, q += 3)
            {
                rgb[q] = bgra[p + 2]; rgb[q + 1] = bgra[p + 1]; rgb[q + 2] = bgra[p];
            }
            return rgb;
        }
    }
}
