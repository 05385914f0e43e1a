/*
 * Helpers shared by the tests. Run launches the built PdfToTxt.exe under mono with its own data
 * folder and HOME per test, and reads back the log and exit code of --test mode. PdfPage collects
 * content operators and bitmaps for one page. PdfMaker turns the pages into a small uncompressed
 * PDF that the program then reads. The assembly attribute below makes xunit run the tests one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

// 시험은 하나씩 돈다: Mono 아래에서 여러 시험이 함께 프로그램을 띄우면 가끔 X 연결이나 어셈블리 읽기가 어긋난다.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PdfToTxt.Tests
{
    /// <summary>빌드한 PdfToTxt.exe를 사용자가 하듯 mono로 돌린다. 자료 폴더와 HOME(Mono의 레지스트리)은 시험마다 따로.</summary>
    static class Run
    {
        /// <summary>
        /// Five levels up from the test output folder is taken as the repository root; Exe and the
        /// server script are found from it, so the Debug build must exist before the tests run.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/PdfToTxt.exe");

        public static string NewDir()
        {
            // A random GUID name gives each test its own empty folder under the temp path.
            string d = Path.Combine(Path.GetTempPath(), "pdftotxt-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Process Start(string dir, IDictionary<string, string> env, params string[] args)
        {
            // Each argument is wrapped in double quotes so a path with spaces reaches the program
            // as one argument.
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Data goes under dir/data and HOME is dir, so settings and the registry files Mono
            // keeps under HOME stay inside the test folder.
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
            psi.EnvironmentVariables["HOME"] = dir;
            // Sets the update URL to loopback port 9 so a launched program's update check stays on
            // this machine; entries from env are applied afterwards and can replace it.
            psi.EnvironmentVariables["IZ_UPDATE_URL"] = "http://127.0.0.1:9/version.json";
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var p = Process.Start(psi);
            // Output and error are read asynchronously and thrown away, so a full pipe cannot
            // block the child process.
            p.OutputDataReceived += delegate { };
            p.ErrorDataReceived += delegate { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>--test 모드: 로그 글과 종료 코드(실패 수).</summary>
        public static string Test(string dir, IDictionary<string, string> env, out int code, params string[] args)
        {
            string log = Path.Combine(dir, "log.txt");
            // An old log is deleted first, so a run that writes nothing returns an empty string
            // instead of the last run's text.
            if (File.Exists(log)) File.Delete(log);
            using (var p = Start(dir, env, new[] { "--test", "log=" + log }.Concat(args).ToArray()))
            {
                // Waits up to 240 seconds, then kills the process and throws with the arguments in
                // the message.
                if (!p.WaitForExit(240000)) { p.Kill(); throw new TimeoutException(string.Join(" ", args)); }
                code = p.ExitCode;
            }
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        public static string Test(string dir, params string[] args) => Test(dir, null, out _, args);

        /// <summary>결과 줄 (OK/FAIL) 하나에서 key=값.</summary>
        public static string Field(string line, string key)
            => line.Split('\t').Where(f => f.StartsWith(key + "=")).Select(f => f.Substring(key.Length + 1)).FirstOrDefault();

        /// <summary>
        /// Splits on CRLF or LF and returns the first line starting with head, or null when none
        /// does.
        /// </summary>
        public static string Line(string log, string head)
            => log.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).FirstOrDefault(l => l.StartsWith(head));
    }

    /// <summary>시험용 PDF 한 쪽: 글줄과 그림.</summary>
    class PdfPage
    {
        /// <summary>
        /// One operator string per drawn item, joined with newlines into the page's content stream.
        /// </summary>
        public readonly List<string> Ops = new List<string>();
        /// <summary>
        /// Images are named /Im1, /Im2 and so on by their one-based position in this list.
        /// </summary>
        public readonly List<Bitmap> Images = new List<Bitmap>();
        public int Rotate;   // 쪽의 /Rotate (시계 방향 도)

        /// <summary>(x, y)는 PDF 좌표(왼쪽 아래가 0). 라틴 글자는 Courier, 한글이 있으면 Type0 글꼴로 쓴다. extra는 Tj 앞에 넣을 연산(예: "1 1 1 rg").</summary>
        public PdfPage Text(double x, double y, double size, string s, string extra = "")
        {
            // Any character above 126 switches the whole string to F2, written as four hex digits
            // per UTF-16 unit; otherwise a literal string is used with backslash and parentheses
            // escaped.
            bool wide = s.Any(c => c > 126);
            string str = wide ? "<" + string.Concat(s.Select(c => ((int)c).ToString("X4"))) + ">"
                : "(" + s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";
            // q and Q save and restore the graphics state, so extra operators such as a fill
            // colour apply only to this text.
            Ops.Add(string.Format("q BT {0} /{1} {2} Tf {3} {4} Td {5} Tj ET Q", extra, wide ? "F2" : "F1", size, x, y, str));
            return this;
        }

        public PdfPage Picture(Bitmap bmp, double x, double y, double w, double h)
        {
            Images.Add(bmp);
            // The cm matrix scales the unit image square to w by h and moves it to x, y; the name
            // uses Images.Count after the add, so the first picture is Im1.
            Ops.Add(string.Format("q {0} 0 0 {1} {2} {3} cm /Im{4} Do Q", w, h, x, y, Images.Count));
            return this;
        }

        /// <summary>흰 바탕에 검은 글씨로 한 줄을 그린 그림.</summary>
        public static Bitmap TextImage(string text, int w, int h, float px)
        {
            var b = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(b))
            using (var f = new Font("DejaVu Sans", px, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Text starts half a font size from the left and is roughly centred vertically,
                // assuming a line height of 1.3 times the size.
                g.DrawString(text, f, Brushes.Black, px / 2, (h - px * 1.3f) / 2);
            }
            return b;
        }
    }

    static class PdfMaker
    {
        /// <summary>쪽들을 612×792 PDF 한 파일로 쓴다. 한글 글꼴(F2)은 ToUnicode로 글자를 알린다.</summary>
        public static string Write(string path, params PdfPage[] pages)
        {
            // Object numbers are list positions plus one, and Add and AddStream return that
            // number, so the catalog is 1 and the Pages object, filled in later, is 2.
            var objs = new List<byte[]>();
            int Add(string s) { objs.Add(Encoding.ASCII.GetBytes(s)); return objs.Count; }
            int AddStream(string dict, byte[] data)
            {
                // /Length is the exact byte count of data, which is written unchanged with no
                // filter.
                var head = Encoding.ASCII.GetBytes("<< " + dict + " /Length " + data.Length + " >>\nstream\n");
                objs.Add(head.Concat(data).Concat(Encoding.ASCII.GetBytes("\nendstream")).ToArray());
                return objs.Count;
            }
            Add("<< /Type /Catalog /Pages 2 0 R >>");
            Add("");                                    // 2: Pages, 나중에 채움
            int f1 = Add("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>");
            // Collects every distinct F2 code by reading the hex between the first < and > of each
            // operator, four digits at a time; SortedSet removes duplicates and sorts them.
            var used = new SortedSet<int>(pages.SelectMany(p => p.Ops).Where(o => o.Contains("/F2"))
                .SelectMany(o => { var h = o.Substring(o.IndexOf('<') + 1); h = h.Substring(0, h.IndexOf('>'));
                    return Enumerable.Range(0, h.Length / 4).Select(i => Convert.ToInt32(h.Substring(i * 4, 4), 16)); }));
            // The ToUnicode CMap maps each code to the same code point in bfchar blocks of at most
            // 100 entries, closing each block before the next. For example, 150 codes give a 100
            // block and a 50 block; with no codes no block is written.
            var cmap = "/CIDInit /ProcSet findresource begin 12 dict begin begincmap /CMapName /T def /CMapType 2 def\n"
                + "1 begincodespacerange <0000> <FFFF> endcodespacerange\n"
                + string.Concat(used.Select((c, i) => (i % 100 == 0 ? (i > 0 ? "endbfchar\n" : "") + Math.Min(100, used.Count - i) + " beginbfchar\n" : "")
                    + string.Format("<{0:X4}> <{0:X4}>\n", c)))
                + (used.Count > 0 ? "endbfchar\n" : "") + "endcmap CMapName currentdict /CMap defineresource pop end end";
            int tu = AddStream("", Encoding.ASCII.GetBytes(cmap));
            // Identity CID-to-GID and Identity-H make each two-byte code its own CID and glyph
            // index; no font file is embedded, so the ToUnicode map is what lets extraction
            // recover the characters.
            int cid = Add("<< /Type /Font /Subtype /CIDFontType2 /BaseFont /NanumGothic /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >>"
                + " /FontDescriptor << /Type /FontDescriptor /FontName /NanumGothic /Flags 4 /FontBBox [0 -200 1000 900] /ItalicAngle 0 /Ascent 900 /Descent -200 /CapHeight 700 /StemV 80 >>"
                + " /DW 1000 /W [32 126 500] /CIDToGIDMap /Identity >>");
            int f2 = Add("<< /Type /Font /Subtype /Type0 /BaseFont /NanumGothic /Encoding /Identity-H /DescendantFonts [" + cid + " 0 R] /ToUnicode " + tu + " 0 R >>");
            var kids = new List<int>();
            foreach (var p in pages)
            {
                var xo = new StringBuilder();
                for (int i = 0; i < p.Images.Count; i++)
                    xo.AppendFormat("/Im{0} {1} 0 R ", i + 1, AddStream(string.Format("/Type /XObject /Subtype /Image /Width {0} /Height {1} /ColorSpace /DeviceRGB /BitsPerComponent 8",
                        p.Images[i].Width, p.Images[i].Height), Rgb(p.Images[i])));
                int content = AddStream("", Encoding.ASCII.GetBytes(string.Join("\n", p.Ops)));
                // Every page shares parent 2, the 612 by 792 MediaBox and both fonts; only the
                // content, images and Rotate differ.
                kids.Add(Add(string.Format("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Rotate {4} /Contents {0} 0 R /Resources << /Font << /F1 {1} 0 R /F2 {2} 0 R >> /XObject << {3}>> >> >>",
                    content, f1, f2, xo, p.Rotate)));
            }
            // The Pages object is filled in last because the page object numbers are only known
            // now.
            objs[1] = Encoding.ASCII.GetBytes("<< /Type /Pages /Count " + kids.Count + " /Kids [" + string.Join(" ", kids.Select(k => k + " 0 R")) + "] >>");

            using (var o = new MemoryStream())
            {
                void W(string s) { var b = Encoding.ASCII.GetBytes(s); o.Write(b, 0, b.Length); }
                W("%PDF-1.7\n");
                var offs = new List<long>();
                for (int i = 0; i < objs.Count; i++)
                {
                    // Each object's byte offset is recorded before its header, so the xref entries
                    // line up with object numbers 1 upward.
                    offs.Add(o.Position);
                    W((i + 1) + " 0 obj\n"); o.Write(objs[i], 0, objs[i].Length); W("\nendobj\n");
                }
                long xref = o.Position;
                // The xref has one more entry than there are objects, for free object 0. Each
                // entry is a ten-digit offset, a five-digit generation and n, with a trailing
                // space so every line is 20 bytes.
                W("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
                foreach (var off in offs) W(off.ToString("D10") + " 00000 n \n");
                // startxref gives the byte offset where the xref keyword begins.
                W("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                File.WriteAllBytes(path, o.ToArray());
            }
            return path;
        }

        static byte[] Rgb(Bitmap b)
        {
            // The bitmap is locked as 24bpp whatever its stored format, and rows are copied one at
            // a time because Stride can include padding past width*3.
            var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var row = new byte[d.Stride];
            var rgb = new byte[b.Width * b.Height * 3];
            for (int y = 0; y < b.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(d.Scan0 + y * d.Stride, row, 0, d.Stride);
                for (int x = 0; x < b.Width; x++)
                {
                    int i = (y * b.Width + x) * 3;
                    // A 24bpp row in memory is blue, green, red, so the bytes are swapped into the
                    // RGB order the image stream declares.
                    rgb[i] = row[x * 3 + 2]; rgb[i + 1] = row[x * 3 + 1]; rgb[i + 2] = row[x * 3];
                }
            }
            b.UnlockBits(d);
            return rgb;
        }
    }
}
