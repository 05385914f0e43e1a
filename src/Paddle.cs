/*
 * Reads text from a raw RGB pixel buffer in two stages: a detection network marks text regions,
 * connected blobs of its probability map become boxes, the boxes are grouped into lines by their
 * vertical centre, and each box is read several times by a recognition network using greedy CTC
 * decoding. Before the two sessions are built, the native engine and VC++ runtime DLLs are
 * unpacked into a versioned folder and loaded. The sessions, the character table and the
 * recognition height are static state that the first call to Available sets up. Read and ReadLines
 * use that state directly, so callers need Available to return true first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace PdfToTxt
{
    /// <summary>
    /// PaddleOCR PP-OCRv5(한국어)로 페이지 픽셀에서 글자를 읽는다.
    /// 엔진(onnxruntime.dll), VC++ 런타임, 모델(det, rec)은 모두 이 어셈블리 자원에 gzip 으로 들어 있다.
    /// 엔진 파일은 데이터 폴더 아래에 풀고, 모델은 메모리에서 바로 읽는다.
    /// 처음 쓸 때 한 번만 불러오고 같은 프로세스 안에서 계속 쓴다.
    /// </summary>
    internal static class Paddle
    {
        /// <summary>
        /// The version names the engine folder, so a different version unpacks beside the older
        /// files rather than over them.
        /// </summary>
        public const string OrtVersion = "1.22.0";
        public const string ModelName = "PaddleOCR PP-OCRv5 한국어";
        /// <summary>
        /// Longest side allowed for the detection input. A larger page is scaled down to this size
        /// before both sides are rounded to multiples of 32.
        /// </summary>
        public const int DetLimit = 1280;
        /// <summary>
        /// Upper bound on the recognition input width after a box is scaled to recH. Boxes wider
        /// than this are squeezed horizontally.
        /// </summary>
        public const int RecMaxWidth = 2400;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);
        /// <summary>
        /// With this flag, the loaded DLL's own dependencies are searched for in its folder first,
        /// which is how the VC++ runtime files unpacked beside it are found.
        /// </summary>
        private const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x8;

        private static readonly object gate = new object();
        /// <summary>
        /// Set before loading starts, so a failed load is never retried: Available keeps returning
        /// false and LoadError keeps the first failure.
        /// </summary>
        private static bool tried;
        private static InferenceSession det, rec;
        private static string[] chars;
        /// <summary>
        /// Default input height, replaced in AfterLoad only when the model declares a fixed
        /// positive height.
        /// </summary>
        private static int recH = 48;

        public static string LoadError { get; private set; }
        public static double LoadSec { get; private set; }

        public static bool Available
        {
            get
            {
                // This check runs outside the lock and leaves tried untouched, so clearing the
                // variable later lets a real load happen.
                if (Environment.GetEnvironmentVariable("IZ_TEST_NO_PADDLE") == "1") { LoadError = "시험용으로 끔"; return false; }
                // Only one thread runs Load. Any concurrent caller waits here and then sees the
                // same result.
                lock (gate)
                {
                    if (!tried)
                    {
                        tried = true;
                        var t0 = DateTime.Now;
                        // Optional delay in whole seconds, included in LoadSec.
                        int slow; if (int.TryParse(Environment.GetEnvironmentVariable("IZ_TEST_SLOW_ENGINE"), out slow)) System.Threading.Thread.Sleep(slow * 1000);
                        // Both sessions are cleared on any failure, so Available stays false even
                        // if det was created before rec failed.
                        try { Load(); } catch (Exception e) { LoadError = e.GetType().Name + ": " + e.Message; rec = null; det = null; }
                        LoadSec = (DateTime.Now - t0).TotalSeconds;
                    }
                    return det != null && rec != null;
                }
            }
        }

        private static void Load()
        {
            string dir = Path.Combine(AppInfo.DataDir, "engine", "ort-" + OrtVersion);
            Directory.CreateDirectory(dir);
            // VC++ 런타임이 없는 PC 를 위해 엔진과 같은 폴더에 푼다(이미 있으면 덮어쓰지 않는다).
            foreach (var v in new[] { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll", "msvcp140_1.dll" })
                Unpack("PdfToTxt.vcrt." + v + ".gz", Path.Combine(dir, v));
            // 버전이 고정된 전용 폴더를 쓴다.
            string ortPath = Path.Combine(dir, "onnxruntime.dll");
            // The native library is in place and loaded by full path before any InferenceSession
            // is created.
            Unpack("PdfToTxt.onnxruntime.dll.gz", ortPath);
            if (LoadLibraryExW(ortPath, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH) == IntPtr.Zero)
                throw new Exception("onnxruntime.dll을 불러오지 못했습니다 (오류 " + Marshal.GetLastWin32Error() + ")");

            using (var opts = new SessionOptions())
            {
                // Uses half the logical processors, clamped to 1..4. For example, 12 processors
                // give 4, 4 give 2, and 1 gives 0, which becomes 1.
                opts.IntraOpNumThreads = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));
                opts.InterOpNumThreads = 1;
                opts.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
                // Both models are decompressed from gzip resources into byte arrays and built from
                // memory, never written to disk.
                det = new InferenceSession(Resource("PdfToTxt.det.onnx.gz"), opts);
                rec = new InferenceSession(Resource("PdfToTxt.rec_ko.onnx.gz"), opts);
            }
            // Must run after rec exists, because it reads the model's metadata and input shape.
            AfterLoad();
        }

        private static void AfterLoad()
        {
            // 글자 목록은 모델 메타데이터 "character" 에 한 줄에 한 글자씩 들어 있다. 0번은 CTC 빈칸, 끝에 공백 글자를 붙인다.
            if (!rec.ModelMetadata.CustomMetadataMap.TryGetValue("character", out string txt))
                throw new Exception("글자 목록이 없는 모델");
            // Index 0 is the CTC blank, so metadata line i lands at index i+1, matching model
            // class numbers.
            var list = new List<string> { "" };    // 0 = 비움
            // 끝의 빈 줄 하나만 걷어 낸다 — 글자 자체가 공백일 수 있으니 전부 Trim 하면 안 된다
            var body = txt.Split('\n').Select(s => s.TrimEnd('\r')).ToList();
            // For example, "a\nb\n" splits to ["a","b",""] and only the final empty entry is
            // removed.
            if (body.Count > 0 && body[body.Count - 1].Length == 0) body.RemoveAt(body.Count - 1);
            list.AddRange(body);
            // The last class is a space.
            list.Add(" ");
            chars = list.ToArray();
            // For an input shape [N,3,H,W] with positive H, that H is used. A dynamic height keeps
            // 48.
            if (rec.InputMetadata.Values.First().Dimensions is int[] d && d.Length == 4 && d[2] > 0) recH = d[2];
        }

        /// <summary>
        /// Decompresses a whole embedded gzip resource into memory and throws if the resource name
        /// is absent.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
                        ?? throw new Exception("리소스 없음: " + name))
            using (var gz = new GZipStream(s, CompressionMode.Decompress))
            using (var m = new MemoryStream()) { gz.CopyTo(m); return m.ToArray(); }
        }

        private static void Unpack(string res, string path)
        {
            // An existing file is kept as it is and is not compared with the resource.
            if (File.Exists(path)) return;
            // Each writer uses a unique temp name, so concurrent unpackers never write into the
            // same file, and the move places only complete files at path.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, Resource(res));
            // If the move fails, for example because another process placed the file first, the
            // temp file is removed and the error is ignored.
            try { File.Move(tmp, path); } catch { try { File.Delete(tmp); } catch { } }
        }

        // ── 추출 ────────────────────────────────────────────────

        /// <summary>RGB(픽셀당 3바이트) 이미지를 읽어 줄마다 CRLF 로 이어 돌려준다.</summary>
        public static string Read(byte[] rgb, int w, int h)
            => string.Join("\r\n", ReadLines(rgb, w, h).Select(l => l.Text));

        /// <summary>OCR 줄을 위치·크기 통계와 함께 돌려준다.</summary>
        public static List<TLine> ReadLines(byte[] rgb, int w, int h)
        {
            var result = new List<TLine>();
            var boxes = Detect(rgb, w, h);
            // 세로 중심이 가까운 상자를 한 줄로 묶는다.
            boxes.Sort((a, b) => (a.Y1 + a.Y2).CompareTo(b.Y1 + b.Y2));
            var lines = new List<List<Box>>();
            float cy = 0, h0 = 0;
            foreach (var b in boxes)
            {
                float c = (b.Y1 + b.Y2) / 2;
                // A box joins the current line when its centre lies within half the line's
                // first-box height of that box's centre. For example, a first box at Y 100..120
                // (centre 110, h0 20) takes a box centred at 118, but one centred at 121 starts a
                // new line.
                if (lines.Count > 0 && Math.Abs(c - cy) < h0 * 0.5f) lines[lines.Count - 1].Add(b);
                else { lines.Add(new List<Box> { b }); cy = c; h0 = b.Y2 - b.Y1; }
            }
            foreach (var ln in lines)
            {
                // Boxes in a line are read left to right.
                ln.Sort((a, b) => a.X1.CompareTo(b.X1));
                // 상자 높이가 짧게 잡히면 글자가 잘리므로 위아래 여백을 달리해 읽고 고른다
                var parts = new List<string>(); var used = new List<Box>();
                foreach (var b in ln)
                {
                    string t = RecognizeBest(rgb, w, h, b, out float sc);
                    // Boxes with blank text or an average confidence of 0.5 or less are dropped.
                    // Only kept boxes feed the line's geometry.
                    if (t.Trim().Length > 0 && sc > 0.5f) { parts.Add(t.Trim()); used.Add(b); }
                }
                if (parts.Count == 0) continue;
                string text = string.Join(" ", parts);
                // Uses the centre of the leftmost box of the line.
                if (IsStatusBar(text, (ln[0].Y1 + ln[0].Y2) / 2f, h)) continue;   // 캡처 화면의 상태 표시줄은 버린다
                // 첫 단어 폭은 첫 상자 폭을 공백 위치 비율로 줄여 어림한다.
                var ub = used[0]; var w0 = parts[0]; int sp = w0.IndexOf(' ');
                // Example: a first box 200 wide reading "ab cdef" (7 characters, space at index 2)
                // gives 200*2/7 ≈ 57.1. Without a space, the whole box width is used.
                double w1 = (ub.X2 - ub.X1) * (sp < 0 ? 1d : (double)sp / Math.Max(1, w0.Length));
                // Size is the median kept-box height (the upper one for an even count: 4 boxes use
                // sorted index 2). MaxGap is the largest horizontal gap between neighbouring kept
                // boxes, negative if they overlap, and 0 for one box.
                result.Add(new TLine
                {
                    Text = text,
                    Left = used.Min(b => b.X1), Right = used.Max(b => b.X2),
                    Top = used.Min(b => b.Y1), Bottom = used.Max(b => b.Y2),
                    Size = used.Select(b => (double)(b.Y2 - b.Y1)).OrderBy(x => x).ElementAt(used.Count / 2),
                    FirstWordW = w1,
                    MaxGap = used.Count > 1 ? Enumerable.Range(1, used.Count - 1).Select(i => (double)(used[i].X1 - used[i - 1].X2)).DefaultIfEmpty(0).Max() : 0
                });
            }
            return result;
        }

        /// <summary>
        /// Coordinates are floats in source-image pixels.
        /// </summary>
        private struct Box { public float X1, Y1, X2, Y2; }

        /// <summary>인식할 때 상자 위아래에 더할 여백(글자 높이 비율). 모든 여백으로 읽어 가장 많이 나온 글자열을 고른다.</summary>
        public static readonly float[] PadY = new[] { 0f, 0.05f, 0.1f, 0.15f, 0.2f };

        /// <summary>
        /// Only the vertical extent is padded, clamped to 0..h.
        /// </summary>
        private static string RecognizeBest(byte[] rgb, int w, int h, Box b, out float score)
        {
            float ch = b.Y2 - b.Y1;
            var res = new (string t, float sc)[PadY.Length];
            for (int i = 0; i < PadY.Length; i++)
            {
                var q = b;
                q.Y1 = Math.Max(0, b.Y1 - ch * PadY[i]); q.Y2 = Math.Min(h, b.Y2 + ch * PadY[i]);
                res[i].t = Recognize(rgb, w, h, q, out res[i].sc);
            }
            int Votes(int k) { int n = 0; foreach (var r in res) if (r.t == res[k].t) n++; return n; }
            // Starts at the middle padding, and only strictly more votes replace it. For example,
            // results [A,A,B,B,C] keep B at index 2, because A's 2 votes do not exceed B's.
            int best = PadY.Length / 2;
            for (int i = 0; i < res.Length; i++) if (Votes(i) > Votes(best)) best = i;
            // The score comes from the chosen variant only, not from all the variants that agree.
            score = res[best].sc;               // 고른 글자열의 신뢰도
            return res[best].t;
        }

        /// <summary>화면 위쪽 12% 안의 짧은 시계 줄(한글 없음)이면 상태 표시줄로 본다.</summary>
        public static bool IsStatusBar(string t, float cy, int h)
        {
            // Requires the line's centre in the top 12% of the image and at most 40 characters.
            if (cy > h * 0.12f || t.Length > 40) return false;
            // Looks for a clock time such as "9:41" that is not part of a longer run of digits.
            if (!System.Text.RegularExpressions.Regex.IsMatch(t, @"(^|[^0-9])[0-2]?[0-9]:[0-5][0-9]([^0-9]|$)")) return false;
            foreach (char ch in t) if (Korean.IsSyllable(ch)) return false;   // 한글이 있으면 본문이다
            return true;
        }

        // ── 검출(DB) ────────────────────────────────────────────
        private static List<Box> Detect(byte[] rgb, int w, int h)
        {
            // thresh is the per-cell probability cut, box is the minimum mean probability of a
            // region, and unclip is the expansion factor.
            const float thresh = 0.3f, box = 0.5f; const float unclip = 1.6f;

            float ratio = Math.Max(w, h) > DetLimit ? (float)DetLimit / Math.Max(w, h) : 1f;
            // Example: a 2480x3508 page gives ratio ≈ 0.365 and scales to about 905x1280, which
            // rounds to a 896x1280 input.
            int W = Math.Max(32, (int)Math.Round(w * ratio / 32f) * 32), H = Math.Max(32, (int)Math.Round(h * ratio / 32f) * 32);
            var input = new DenseTensor<float>(new[] { 1, 3, H, W });
            // Normalizes RGB with ImageNet mean and std into planar channel-height-width order.
            float[] mean = { 0.485f, 0.456f, 0.406f }, std = { 0.229f, 0.224f, 0.225f };
            var d = input.Buffer.Span;
            int plane = W * H;
            // sx and sy map each tensor pixel centre back to source coordinates. Rounding to 32
            // can change the aspect ratio slightly.
            float sx = (float)w / W, sy = (float)h / H;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    Sample(rgb, w, h, (x + 0.5f) * sx - 0.5f, (y + 0.5f) * sy - 0.5f, out float r, out float g, out float b);
                    int o = y * W + x;
                    d[o] = (r / 255 - mean[0]) / std[0];
                    d[plane + o] = (g / 255 - mean[1]) / std[1];
                    d[2 * plane + o] = (b / 255 - mean[2]) / std[2];
                }

            float[] prob; int oh, ow;
            using (var r = det.Run(new[] { NamedOnnxValue.CreateFromTensor(det.InputMetadata.Keys.First(), input) }))
            {
                var t = r.First().AsTensor<float>();
                // The probability map is read as [1, 1, oh, ow].
                oh = t.Dimensions[2]; ow = t.Dimensions[3];
                prob = t.ToArray();
            }
            // 연결 영역 → 외곽 사각형을 넓이×1.6/둘레 만큼 넓힘 → 짧은 변 3 이상, 평균 확률 0.5 이상만 남긴다
            var boxes = new List<Box>();
            // A 4-connected flood fill over cells above thresh, using an explicit stack instead of
            // recursion.
            var seen = new bool[prob.Length];
            var stack = new Stack<int>();
            // Scale factors from map cells to source pixels.
            float bw = (float)w / ow, bh = (float)h / oh;
            for (int s0 = 0; s0 < prob.Length; s0++)
            {
                if (seen[s0] || prob[s0] <= thresh) continue;
                int minx = int.MaxValue, miny = int.MaxValue, maxx = -1, maxy = -1, n = 0; double sum = 0;
                seen[s0] = true; stack.Push(s0);
                void Push(int k) { if (!seen[k] && prob[k] > thresh) { seen[k] = true; stack.Push(k); } }
                while (stack.Count > 0)
                {
                    int k = stack.Pop();
                    int row = k / ow, col = k % ow;
                    sum += prob[k]; n++;
                    if (col < minx) minx = col;
                    if (col > maxx) maxx = col;
                    if (row < miny) miny = row;
                    if (row > maxy) maxy = row;
                    if (col > 0) Push(k - 1);
                    if (col < ow - 1) Push(k + 1);
                    if (row > 0) Push(k - ow);
                    if (row < oh - 1) Push(k + ow);
                }
                int bwid = maxx - minx + 1, bhei = maxy - miny + 1;
                // Regions with a shorter side under 3 cells, or a mean probability below 0.5, are
                // dropped.
                if (Math.Min(bwid, bhei) < 3 || sum / n < box) continue;
                // The margin is area*1.6/perimeter. For example, a 100x10-cell region gives
                // 1000*1.6/220 ≈ 7.3 cells added on every side.
                float m = bwid * bhei * unclip / (2 * (bwid + bhei));
                boxes.Add(new Box
                {
                    X1 = Math.Max(0, (minx - m) * bw), Y1 = Math.Max(0, (miny - m) * bh),
                    X2 = Math.Min(w, (maxx + 1 + m) * bw), Y2 = Math.Min(h, (maxy + 1 + m) * bh)
                });
            }
            return boxes;
        }

        // ── 인식(CTC) ──
        /// <summary>상자를 모델 높이에 맞추고(폭은 비율대로, 최대 RecMaxWidth) CTC 로 풀어 글자열과 평균 신뢰도를 돌려준다.</summary>
        private static string Recognize(byte[] rgb, int w, int h, Box b, out float score)
        {
            score = 0;
            float bw = b.X2 - b.X1, bh = b.Y2 - b.Y1;
            // A box narrower or shorter than 2 pixels yields empty text with score 0.
            if (bw < 2 || bh < 2) return "";
            int H = recH;
            // Width follows the aspect ratio. For example, a 300x30 box at height 48 becomes 480
            // wide, clamped to 8..RecMaxWidth.
            int W = Math.Max(8, Math.Min(RecMaxWidth, (int)Math.Round(bw * H / bh)));
            var input = new DenseTensor<float>(new[] { 1, 3, H, W });
            var d = input.Buffer.Span;
            int plane = W * H;
            float fx = bw / W, fy = bh / H;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    Sample(rgb, w, h, b.X1 + (x + 0.5f) * fx - 0.5f, b.Y1 + (y + 0.5f) * fy - 0.5f, out float r, out float g, out float bl);
                    int o = y * W + x;
                    // Maps 0..255 to -1..1.
                    d[o] = r / 127.5f - 1;
                    d[plane + o] = g / 127.5f - 1;
                    d[2 * plane + o] = bl / 127.5f - 1;
                }

            using (var r = rec.Run(new[] { NamedOnnxValue.CreateFromTensor(rec.InputMetadata.Keys.First(), input) }))
            {
                var t = r.First().AsTensor<float>();
                // Output is [1, steps, classes].
                int n = t.Dimensions[1], cls = t.Dimensions[2];
                float[] data = t.ToArray();
                var sb = new StringBuilder();
                int last = 0, count = 0; double sum = 0;
                for (int i = 0; i < n; i++)
                {
                    int best = 0; float bp = float.MinValue;
                    int row = i * cls;
                    for (int c = 0; c < cls; c++) { float v = data[row + c]; if (v > bp) { bp = v; best = c; } }
                    // Greedy CTC takes the argmax per step and skips blanks and repeats of the
                    // previous step, so "a,a,0,a" gives "aa". Class indices beyond the character
                    // table are skipped.
                    if (best != 0 && best != last && best < chars.Length)
                    {
                        sb.Append(chars[best]);     // 빈칸(0)과 반복을 뺀다
                        sum += bp; count++;         // 글자 신뢰도를 모아 평균을 낸다
                    }
                    last = best;
                }
                // Averages only over emitted characters. If none are emitted, the score is 0.
                score = count > 0 ? (float)(sum / count) : 0;
                return sb.ToString();
            }
        }

        /// <summary>
        /// Bilinear interpolation with the coordinates clamped to the image, so edge pixels reuse
        /// the last row and column.
        /// </summary>
        private static void Sample(byte[] rgb, int w, int h, float x, float y, out float r, out float g, out float b)
        {
            x = Math.Max(0, Math.Min(w - 1, x));
            y = Math.Max(0, Math.Min(h - 1, y));
            int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
            float fx = x - x0, fy = y - y0;
            // Assumes 3 bytes per pixel in rows of exactly w pixels, with no padding.
            int i00 = (y0 * w + x0) * 3, i10 = (y0 * w + x1) * 3, i01 = (y1 * w + x0) * 3, i11 = (y1 * w + x1) * 3;
            float w00 = (1 - fx) * (1 - fy), w10 = fx * (1 - fy), w01 = (1 - fx) * fy, w11 = fx * fy;
            r = rgb[i00] * w00 + rgb[i10] * w10 + rgb[i01] * w01 + rgb[i11] * w11;
            g = rgb[i00 + 1] * w00 + rgb[i10 + 1] * w10 + rgb[i01 + 1] * w01 + rgb[i11 + 1] * w11;
            b = rgb[i00 + 2] * w00 + rgb[i10 + 2] * w10 + rgb[i01 + 2] * w01 + rgb[i11 + 2] * w11;
        }
    }
}
