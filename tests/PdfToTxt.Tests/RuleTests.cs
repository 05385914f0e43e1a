/*
 * Calls the program's rule code directly, without launching it. The tests cover page range
 * parsing, free output names and merged saves, long hex token removal, paragraph building and line
 * joining, the Korean spacing decision, and settings round trips. A static constructor installs a
 * tiny gzipped word list before any test touches Korean, so the spacing results depend only on the
 * seven entries given here. The settings test points XDG_DATA_HOME at a fresh folder and restores
 * it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace PdfToTxt.Tests
{
    /// <summary>규칙 시험: 쪽 고르기, 저장 이름, 16진 줄, 단락·줄 잇기, 띄어쓰기, 설정.</summary>
    public class RuleTests
    {
        // 시험 자신의 작은 단어 목록 (Korean.OpenWords 로 넣는다)
        static RuleTests()
        {
            // Each entry is a word, a tab, a one-letter tag and a newline; OpenWords must yield
            // the gzip-compressed form built below.
            const string words = "학교\tN\n사람\tN\n먹\tV\n가\tV\n이\tD\n오늘\tN\n책\tN\n";
            var m = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after the gzip stream is disposed, and
            // that dispose is what writes the compressed trailer before ToArray reads it.
            using (var gz = new GZipStream(m, CompressionMode.Compress, true))
            {
                var b = Encoding.UTF8.GetBytes(words);
                gz.Write(b, 0, b.Length);
            }
            // Each call gets a fresh stream over the same bytes, so the list can be opened any
            // number of times.
            Korean.OpenWords = () => new MemoryStream(m.ToArray());
        }

        [Fact]
        public void PageRangeIsValidatedAndSelected()
        {
            Assert.Null(PageSelector.Validate("1-3, 5"));
            Assert.Null(PageSelector.Validate("4-4"));
            // Empty, reversed, zero, three-part, non-numeric and space-padded ranges each get a
            // message; null means the text is accepted.
            foreach (var bad in new[] { "", "3-1", "0", "1-2-3", "a", "1 - 3" })
                Assert.NotNull(PageSelector.Validate(bad));

            // Select sorts, removes duplicates and drops pages past the count, so "5, 1-3, 2, 9"
            // with 6 pages gives 1,2,3,5. All mode ignores the range text, and a reversed range
            // selects nothing.
            Assert.Equal(new[] { 1, 2, 3, 5 }, PageSelector.Select(PageMode.Range, "5, 1-3, 2, 9", 6));
            Assert.Equal(new[] { 1, 2, 3 }, PageSelector.Select(PageMode.All, "7", 3));
            Assert.Empty(PageSelector.Select(PageMode.Range, "4-2", 5));
        }

        [Fact]
        public void SavingPicksAFreeNameAndMergesOnlyDoneFiles()
        {
            string dir = Run.NewDir();
            // With a.txt and a (2).txt present the next free name is a (3).txt, so numbering
            // starts at 2 and skips taken names.
            Assert.Equal(Path.Combine(dir, "a.txt"), Extractor.UniquePath(dir, "a"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "");
            File.WriteAllText(Path.Combine(dir, "a (2).txt"), "");
            Assert.Equal(Path.Combine(dir, "a (3).txt"), Extractor.UniquePath(dir, "a"));

            var s = new Settings();
            var ok1 = new ExtractResult { Ok = true, Body = "one\r\n" };
            var bad = new ExtractResult { Ok = false, Body = null, Error = "x" };
            var ok2 = new ExtractResult { Ok = true, Body = "two\r\n" };
            var items = new List<(string File, ExtractResult R)>
            {
                (Path.Combine(dir, "b.pdf"), bad), (Path.Combine(dir, "a.pdf"), ok1), (Path.Combine(dir, "c.pdf"), ok2)
            };
            // The merged file is named after the first successful input, so a.pdf gives a_합침.txt.
            // Parts are headed by file name and separated by a blank line. Failed results are left
            // out and get no OutFile, and a list with no success returns null.
            string merged = Extractor.SaveMerged(items, s);
            Assert.Equal(Path.Combine(dir, "a_합침.txt"), merged);
            Assert.Equal("===== a.pdf =====\r\none\r\n\r\n===== c.pdf =====\r\ntwo\r\n", File.ReadAllText(merged, Encoding.UTF8));
            Assert.Equal(merged, ok2.OutFile);
            Assert.Null(bad.OutFile);
            Assert.Null(Extractor.SaveMerged(new List<(string, ExtractResult)> { ("x.pdf", bad) }, s));
        }

        [Fact]
        public void HexTokensAreStrippedOnlyWhenMixed()
        {
            // n is passed by ref and adds up across calls; it only grows when a token is actually
            // removed.
            int n = 0;
            string hex = "3f9a0b7c" + "e1d24a6b" + "9c0f3e2d" + "7a1b5c4e";
            // The 32-character token mixes digits and letters, so it and the space after it are
            // removed and n becomes 1. Forty 7s are all digits and stay, and short text is
            // untouched, so n is still 1.
            Assert.Equal("ID: end", Layout.StripHex("ID: " + hex + " end", ref n));
            Assert.Equal(1, n);
            string digits = new string('7', 40);
            Assert.Equal("no " + digits, Layout.StripHex("no " + digits, ref n));
            Assert.Equal("short", Layout.StripHex("short", ref n));
            Assert.Equal(1, n);
        }

        /// <summary>
        /// Bottom is top plus font size, and FirstWordW is a rough width of five units per
        /// character of the first word.
        /// </summary>
        static TLine L(double top, double left, double right, string text, double size = 10)
            => new TLine { Text = text, Top = top, Bottom = top + size, Left = left, Right = right, Size = size, FirstWordW = text.Split(' ')[0].Length * 5 };

        [Fact]
        public void LayoutSplitsParagraphsAndJoinsWrappedLines()
        {
            var page = new PageLines();
            page.Lines.AddRange(new[]
            {
                L(100, 50, 500, "The first line runs to the right"),
                L(114, 50, 498, "margin and goes on here with a well-"),
                L(128, 50, 501, "known word that wraps across the"),
                L(142, 50, 300, "end of it."),
                L(180, 50, 499, "A new paragraph after a wide gap that"),
                L(194, 50, 500, "- a list item starts its own line here"),
                L(208, 70, 500, "an indented line starts a sentence too"),
                L(222, 50, 250, "short"),
            });
            // Lines reaching the right margin join the next: "well-" loses its hyphen to give
            // "wellknown". The 38-unit step after the usual 14 starts a paragraph with one blank
            // line, so Blanks is 1. The dash item and the indented line keep their own line
            // breaks, while the short last line joins the indented one with a space.
            var r = Layout.Build(new[] { page }, new Layout.Options { Blank = true, Join = true });
            Assert.Equal("The first line runs to the right margin and goes on here with a wellknown word that wraps across the end of it."
                + "\r\n\r\nA new paragraph after a wide gap that\r\n- a list item starts its own line here\r\nan indented line starts a sentence too short",
                r.Pages[0]);
            Assert.Equal(1, r.Blanks);

            // With both options off, each input line is kept unchanged as one output line.
            var plain = Layout.Build(new[] { page }, new Layout.Options { Blank = false, Join = false });
            Assert.Equal(string.Join("\r\n", page.Lines.Select(l => l.Text)), plain.Pages[0]);

            // "요." 로 시작하는 줄은 목록 항목(가. 나. …)이 아니다
            var ko = new PageLines();
            // A line starting with "요." could pass for a list marker, but the result must hold no
            // line break, so it is joined to the line before.
            ko.Lines.AddRange(new[] { L(100, 50, 500, "우리는 학교에 가서 친구를 만났어"), L(114, 50, 300, "요. 그리고 집에 왔다.") });
            Assert.DoesNotContain("\r\n", Layout.Build(new[] { ko }, new Layout.Options { Blank = true, Join = true }).Pages[0]);
        }

        [Fact]
        public void WrappedLineAtPageEndJoinsTheNextPage()
        {
            var p1 = new PageLines(); var p2 = new PageLines();
            p1.Lines.AddRange(new[] { L(100, 50, 500, "one line that fills the whole width of"), L(114, 50, 500, "the page and then runs over into the") });
            p2.Lines.AddRange(new[] { L(100, 50, 500, "next page without a break in between"), L(114, 50, 200, "done.") });
            // When the last line of a page reaches the margin, JoinNext holds the text that joins
            // it to the next page, here one space; with CrossPage off the entry is null.
            var r = Layout.Build(new[] { p1, p2 }, new Layout.Options { Blank = true, Join = true, CrossPage = true });
            Assert.Equal(" ", r.JoinNext[0]);
            var apart = Layout.Build(new[] { p1, p2 }, new Layout.Options { Blank = true, Join = true, CrossPage = false });
            Assert.Null(apart.JoinNext[0]);
        }

        [Fact]
        public void SpacingJoinsCutWordsAndKeepsWordsApart()
        {
            Assert.True(Korean.Valid("학교에서"));
            Assert.True(Korean.Valid("먹었다"));
            Assert.False(Korean.Valid("책가"));       // 받침 뒤에 '가'는 안 맞는다
            Assert.False(Korean.Valid("학교 2"));
            Assert.False(Korean.Valid("먹으셨"));     // 선어말 어미로 끝난 말은 낱말이 아니다
            Assert.True(Korean.Valid("먹으셨다"));

            // With the third argument true, the split 학|교에 is rejoined, while with it false the
            // same split is spaced; a hyphen break joins either way. Digits split from digits or
            // from a unit such as m are joined, but an English word starting with m after a number
            // stays apart.
            Assert.Equal(JoinKind.Join, Spacing.Decide("오늘은 학", "교에 갔다", true).Kind);
            Assert.Equal(JoinKind.Space, Spacing.Decide("학교에", "갔다", true).Kind);
            Assert.Equal(JoinKind.Join, Spacing.Decide("well-", "known", false).Kind);
            Assert.Equal(JoinKind.Space, Spacing.Decide("학", "교에", false).Kind);   // 단어 단위 문서는 띄운다
            Assert.Equal(JoinKind.Join, Spacing.Decide("값은 123", "456입니다", true).Kind);
            Assert.Equal(JoinKind.Join, Spacing.Decide("길이 5", "m 정도", true).Kind);
            Assert.Equal(JoinKind.Space, Spacing.Decide("in 2019", "many people", true).Kind);   // m으로 시작하는 영어 낱말은 단위가 아니다

            // This split reads two ways, so it is marked Ambiguous while still choosing Join; the
            // clear split above is not ambiguous.
            var amb = Spacing.Decide("그 사람", "이 먹었다", true);
            Assert.True(amb.Ambiguous);
            Assert.Equal(JoinKind.Join, amb.Kind);
            Assert.False(Spacing.Decide("학교에", "갔다", true).Ambiguous);
        }

        [Fact]
        public void SettingsComeBackAndADamagedFileGivesDefaults()
        {
            string dir = Run.NewDir();
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            try
            {
                // Loading from an empty data folder gives the defaults, Ocr Auto and OpenNotepad
                // true.
                var s = Settings.Load();
                Assert.Equal(OcrMode.Auto, s.Ocr);
                Assert.True(s.OpenNotepad);
                s.Ocr = OcrMode.None; s.Pages = PageMode.Range; s.Range = "2-3"; s.FixedDir = "/tmp/x y";
                s.Merge = true; s.HideJunk = false; s.WinW = 900; s.WinMax = true;
                // Save then Load must keep every changed field, including a folder path with a
                // space.
                s.Save();
                var t = Settings.Load();
                Assert.Equal(OcrMode.None, t.Ocr);
                Assert.Equal(PageMode.Range, t.Pages);
                Assert.Equal("2-3", t.Range);
                Assert.Equal("/tmp/x y", t.FixedDir);
                Assert.True(t.Merge && t.WinMax && !t.HideJunk);
                Assert.Equal(900, t.WinW);

                // An unknown enum name, a non-boolean value and NUL bytes must not throw; each bad
                // or absent key falls back to its default.
                File.WriteAllText(Path.Combine(AppInfo.DataDir, "settings.ini"), "Ocr=Sometimes\nMerge=perhaps\n\0\0");
                var d = Settings.Load();
                Assert.Equal(OcrMode.Auto, d.Ocr);
                Assert.False(d.Merge);
                Assert.Equal("", d.Range);
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
        }
    }
}
