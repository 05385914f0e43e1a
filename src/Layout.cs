/*
 * Turns per-page text lines into plain text. It measures typical line spacing and right margin,
 * separately for OCR pages and text pages, and starts a new paragraph wherever spacing widens. It
 * can also join lines that ran to the right margin into one line, and decide how each page meets
 * the next. Build runs in a fixed order: measure, split into paragraphs, collect wrapped pairs so
 * Spacing.DetectCharWrap can set CharWrap, emit each page, then settle page boundaries in
 * JoinNext. A BuildState passed by ref carries the stats, the result counters and the asking flag
 * that Separator may switch off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfToTxt
{
    /// <summary>
    /// 줄 간격으로 단락을 가른다.
    /// 문서 기본 간격(Base)을 구하고, Base×1.45보다 벌어지면 단락 경계.
    /// 오른쪽 여백까지 찬 줄은 다음 줄과 이어진 문장으로 보고 합칠 수 있다.
    /// </summary>
    internal static class Layout
    {
        // 32자 이상의 16진 덩어리
        static readonly Regex HexToken = new Regex("^[0-9A-Fa-f]{32,}$", RegexOptions.Compiled);
        public static bool IsHexJunk(string tok)
        {
            // A token must be all hex and at least 32 long, then also contain both a digit and a
            // letter, so a 40-digit number with no letters is kept.
            if (!HexToken.IsMatch(tok)) return false;
            // 서명 해시 오탐 방지: 숫자와 영문이 함께 있어야 함
            return tok.Any(char.IsDigit) && tok.Any(char.IsLetter);
        }
        // 줄 안의 16진 덩어리를 떼낸다 (행번호를 보존하려면 line별이어야 함).
        public static string StripHex(string line, ref int removed)
        {
            // A line under 32 characters cannot hold a qualifying token. The count n is
            // incremented inside the Where lambda, so it is only valid after ToArray forces
            // evaluation. An unchanged line is returned as is, untrimmed, while a changed one is
            // rejoined with single spaces and trimmed.
            if (line.Length < 32) return line;
            var parts = line.Split(' ');
            int n = 0;
            var kept = parts.Where(p =>
            {
                bool j = IsHexJunk(p.Trim());
                if (j) n++;
                return !j;
            }).ToArray();
            if (n == 0) return line;
            removed += n;
            return string.Join(" ", kept).Trim();
        }

        // ── 통계 ──
        class Stats { public double Base, MarginR; public bool Ok; }
        /// <summary>
        /// Passed by ref everywhere so that Separator clearing the asking flag is seen by every
        /// later call; a copy would keep asking after the user declined.
        /// </summary>
        struct BuildState
        {
            public Stats stOcr;
            public Stats stText;
            public LayoutResult res;
            public bool asking;
            public Options o;
        }
        static double Pct(List<double> v, double p)
        {
            if (v.Count == 0) return 0;
            // Sorts the caller's list in place and takes the nearest-rank index round(p*(n-1));
            // for 9 values and p=.25 that is floor(2+.5)=2, the third smallest. An empty list
            // gives 0.
            v.Sort();
            return v[Math.Min(v.Count - 1, Math.Max(0, (int)Math.Floor(p * (v.Count - 1) + 0.5)))];
        }
        // 위치가 있는 줄 사이의 간격(글씨 크기 대비)과 줄 오른쪽 끝을 잰다.
        static Stats Measure(IEnumerable<PageLines> pages)
        {
            var gaps = new List<double>();
            var rights = new List<double>();
            foreach (var p in pages)
            {
                // Only lines with a position count. Gaps are the center distance divided by the
                // larger font size (at least 1), and gaps under half a line height, overlapping or
                // backward, are dropped.
                var w = p.Lines.Where(l => l.HasPos).ToList();
                for (int i = 0; i + 1 < w.Count; i++)
                {
                    double h = Math.Max(1, Math.Max(w[i].Size, w[i + 1].Size));
                    double g = w[i + 1].Center - w[i].Center;
                    if (g >= 0.5 * h) gaps.Add(g / h);
                }
                // Right edges come only from lines of 4 or more characters without a wide internal
                // gap, so table rows do not pull the margin in.
                foreach (var l in w)
                    if (l.Text.Length >= 4 && l.MaxGap <= 2.5 * Math.Max(1, l.Size))
                        rights.Add(l.Right);
            }
            var s = new Stats();
            // With no gaps Ok stays false and IsGap never splits. With no right edges MarginR is
            // 0, which makes IsWrapped always false.
            if (gaps.Count >= 2) { s.Base = Pct(gaps, .25); s.Ok = true; }
            else if (gaps.Count == 1) { s.Base = gaps[0]; s.Ok = true; }
            s.MarginR = Pct(rights, .9);   // 견고한 문장의 오른쪽 90% 위치
            return s;
        }

        static bool IsGap(TLine a, TLine b, Stats st)
        {
            if (!st.Ok || !a.HasPos || !b.HasPos) return false;      // 위치 없으면 간격으로 나누지 않음
            double h = Math.Max(1, Math.Max(a.Size, b.Size));
            double gap = b.Center - a.Center;
            if (gap < 0.5 * h) return false;                          // 역행
            // Both tests must hold. With Base 1.2 and h 10, a gap of 20 gives ratio 2.0 > 1.74 and
            // 20-12=8 > 5, so it is a boundary; a gap of 17 gives 1.7, which is not.
            return gap / h > st.Base * 1.45 && gap - st.Base * h > 0.5 * h;
        }
        static readonly Regex ListStart = new Regex(
            @"^([-–•·○●▪■□◆◇※*▶►]|\d{1,3}[.)]|\(\d{1,3}\)|[①-⑳]|[가나다라마바사아자차카타파하][.)]|[a-zA-Z][.)])\s+\S",
            RegexOptions.Compiled);
        static bool IsWrapped(TLine a, TLine b, Stats st)
        {
            if (!a.HasPos || !b.HasPos || st.MarginR <= 0) return false;
            if (ListStart.IsMatch(b.Text)) return false;   // 새 항목 ≠ 줄바꿈
            double h = Math.Max(1, Math.Max(a.Size, b.Size));
            if (b.Left > a.Left + 0.8 * h) return false;   // 들여쓴 줄은 문장 시작
            if (a.MaxGap > 2.5 * h || b.MaxGap > 2.5 * h) return false;   // 셀 사이로 이어질 수는 없다
            double slack = st.MarginR - a.Right;           // 안 채운 거리 (+면 아직 여유)
            double need = b.FirstWordW + .25 * h;          // 다음 줄 첫 단어가 들어가려면 필요한 거리
            // With MarginR 500, h 10 and a next first word of width 20, need is 22.5 and the limit
            // 27.5. A line ending at 480 (slack 20) counts as wrapped; one ending at 470 (slack
            // 30) does not.
            return slack <= need + .5 * h;                 // 반 줄 높이 허용
        }
        /// <summary>
        /// OCR and text pages are measured apart because their geometry differs, so each page is
        /// judged against stats from its own kind.
        /// </summary>
        static Stats StatsFor(PageLines p, ref BuildState state) => p.Ocr ? state.stOcr : state.stText;
        static string Separator(string a, string b, int page, ref string left, ref BuildState state)
        {
            // CharWrap was fixed for the whole document before any Separator call, so every
            // decision uses the same mode.
            var j = Spacing.Decide(a, b, state.res.CharWrap);
            bool join = j.Kind == JoinKind.Join;
            if (j.Ambiguous)
            {
                state.res.Ambiguous++;
                if (state.asking)
                {
                    state.res.Asked++;
                    var ans = state.o.Ask(new AskItem { Before = Tail(a), After = Head(b), DefaultJoin = join, File = state.o.File, Page = page });
                    // A null answer stops all further asking for this build, and the current pair
                    // keeps Spacing's default.
                    if (ans == null) state.asking = false; else join = ans.Value;
                }
            }
            // Counted for every pair passed here, whether joined with nothing or with a space.
            state.res.Joins++;
            // Only on a hyphen join is the trailing '-' cut from the caller's accumulated text,
            // which is why left is by ref.
            if (join && j.Why == "하이픈" && left.EndsWith("-")) left = left.Substring(0, left.Length - 1);
            return join ? "" : " ";
        }
        /// <summary>
        /// Tail and Head give up to 24 characters of context on each side of the break for the
        /// prompt, marked with an ellipsis when cut.
        /// </summary>
        static string Tail(string s) { s = s.TrimEnd(); return s.Length > 24 ? "…" + s.Substring(s.Length - 24) : s; }
        static string Head(string s) { s = s.TrimStart(); return s.Length > 24 ? s.Substring(0, 24) + "…" : s; }

        /// <summary>본문 읽기 옵션.</summary>
        public class Options
        {
            public bool Join;           // 줄바꿈을 공백/없음으로 합친다
            public bool CrossPage;      // 쪽 경계도 문장이면 잇는다
            public Func<AskItem, bool?> Ask;
            public string File;
            public bool Blank = true;   // 단락 사이 빈 줄
            public bool Hex = true;     // 16진 덩어리 제거
        }

        public static LayoutResult Build(IList<PageLines> pages, Options o)
        {
            var res = new LayoutResult();
            var stText = Measure(pages.Where(p => !p.Ocr));
            var stOcr = Measure(pages.Where(p => p.Ocr));
            var state = new BuildState { o = o, res = res, stText = stText, stOcr = stOcr };

            // 단락 나누기: 줄 간격이 벌어진 곳이 경계
            var paras = new List<List<List<TLine>>>();
            foreach (var pg in pages)
            {
                var st = StatsFor(pg, ref state);
                var list = new List<List<TLine>>();
                List<TLine> cur = null;
                TLine prev = null;
                foreach (var l in pg.Lines)
                {
                    // Each page starts a new paragraph at its first line. Gaps are tested only
                    // when Blank or Join is on; otherwise a page stays one paragraph.
                    if (prev == null || ((o.Blank || o.Join) && IsGap(prev, l, st)))
                    { cur = new List<TLine>(); list.Add(cur); }
                    cur.Add(l);
                    prev = l;
                }
                paras.Add(list);
            }

            // 줄 잇기
            var pairs = new List<(string, string)>();
            // All wrapped pairs are gathered across pages first so CharWrap is decided once,
            // globally, before any text is joined.
            if (o.Join)
                for (int pi = 0; pi < pages.Count; pi++)
                {
                    var st = StatsFor(pages[pi], ref state);
                    foreach (var p in paras[pi])
                        for (int i = 0; i + 1 < p.Count; i++)
                            if (IsWrapped(p[i], p[i + 1], st))
                                pairs.Add((p[i].Text, p[i + 1].Text));
                }
            res.CharWrap = o.Join && Spacing.DetectCharWrap(pairs, out _, out _);
            state.asking = o.Ask != null;

            for (int pi = 0; pi < pages.Count; pi++)
            {
                var sb = new StringBuilder();
                var st = StatsFor(pages[pi], ref state);
                for (int k = 0; k < paras[pi].Count; k++)
                {
                    var p = paras[pi][k];
                    // Paragraphs are separated by a blank line when Blank is set, else by one line
                    // break, and Blanks counts the blank lines.
                    if (k > 0) { sb.Append(o.Blank ? "\r\n\r\n" : "\r\n"); if (o.Blank) res.Blanks++; }
                    if (!o.Join) { for (int i = 0; i < p.Count; i++) sb.Append(i == 0 ? p[i].Text : "\r\n" + p[i].Text); continue; }

                    // cur collects a sentence: a wrapped line is appended with its leading spaces
                    // trimmed, and any other line flushes cur and starts anew.
                    string cur = p[0].Text;
                    for (int i = 1; i < p.Count; i++)
                    {
                        if (IsWrapped(p[i - 1], p[i], st))
                        {
                            var sep = Separator(p[i - 1].Text, p[i].Text, pi + 1, ref cur, ref state);
                            cur = cur + sep + p[i].Text.TrimStart();
                        }
                        else { sb.Append(cur).Append("\r\n"); cur = p[i].Text; }
                    }
                    sb.Append(cur);
                }
                res.Pages.Add(sb.ToString());
                // One JoinNext entry per page; null means an ordinary page break, and the loops
                // below may overwrite it.
                res.JoinNext.Add(null);
            }

            // 줄을 잇지 않을 때: 쪽 경계가 문장 중간이면 빈 줄 없이 줄바꿈만 둔다
            if (!o.Join && o.Blank && o.CrossPage)
                for (int pi = 0; pi + 1 < pages.Count; pi++)
                {
                    // Pages of different kinds are never linked. The next page's first line must
                    // not be indented more than 0.8×size past the leftmost of its other positioned
                    // lines, or it is taken as a paragraph start. "\r\n" here means a plain line
                    // break instead of a blank line.
                    var last = pages[pi].Lines.LastOrDefault();
                    var first = pages[pi + 1].Lines.FirstOrDefault();
                    if (last == null || first == null || pages[pi].Ocr != pages[pi + 1].Ocr) continue;
                    var st = StatsFor(pages[pi], ref state);
                    if (!IsWrapped(last, first, st)) continue;
                    var minLeft = pages[pi + 1].Lines.Skip(1).Where(l => l.HasPos).Select(l => l.Left).ToList();
                    if (minLeft.Count > 0 && first.Left > minLeft.Min() + 0.8 * Math.Max(1, first.Size)) continue;
                    res.JoinNext[pi] = "\r\n";
                }
            // 쪽 경계 잇기
            if (o.Join && o.CrossPage)
                for (int pi = 0; pi + 1 < pages.Count; pi++)
                {
                    var left = pages[pi].Lines.LastOrDefault();
                    var right = pages[pi + 1].Lines.FirstOrDefault();
                    if (left == null || right == null || pages[pi].Ocr != pages[pi + 1].Ocr) continue;
                    var st = StatsFor(pages[pi], ref state);
                    if (!IsWrapped(left, right, st)) continue;
                    // 다음 쪽 첫 줄이 나머지 줄보다 들여쓰여 있으면 문단 시작으로 보고 잇지 않는다.
                    var minLeft = pages[pi + 1].Lines.Skip(1).Where(l => l.HasPos).Select(l => l.Left).ToList();
                    if (minLeft.Count > 0 && right.Left > minLeft.Min() + 0.8 * Math.Max(1, right.Size)) continue;
                    // The page text goes in by ref so a hyphen join trims its end, and it is
                    // written back before the separator ("" or " ") is stored; the page number
                    // given is the 1-based earlier page.
                    var tail = res.Pages[pi];
                    var sep = Separator(left.Text, right.Text, pi + 1, ref tail, ref state);
                    res.Pages[pi] = tail;
                    res.JoinNext[pi] = sep;
                }
            return res;
        }

        // 위치 없는 원문으로 쪽을 만든다.
        public static PageLines FromText(string text, bool ocr)
        {
            var b = new PageLines { Ocr = ocr };
            // CRLF is normalized first, so each line becomes one TLine with only Text set, and a
            // trailing newline yields a final empty line.
            foreach (var l in text.Replace("\r\n", "\n").Split('\n'))
                b.Lines.Add(new TLine { Text = l });
            return b;
        }
    }

    internal enum JobState { Wait, Running, Done, Failed, Stopped }

    /// <summary>한 파일의 처리 상태.</summary>
    internal class Job
    {
        public string Path;
        public PdfInfo Info;
        public JobState State;
        public System.Windows.Forms.ListViewItem Item;
        public string Note = "";
    }
}
