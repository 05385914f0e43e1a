using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PdfToTxt.Tests
{
    /// <summary>사용자가 하듯 --test 모드로 돌리는 추출 일들.</summary>
    public class ExtractTests
    {
        static string Txt(string path) => File.ReadAllText(path, Encoding.UTF8);

        [Fact]
        public void TextPdfIsSavedBesideItThenInAFixedFolderUnderAFreeName()
        {
            string dir = Run.NewDir(), fixedDir = Path.Combine(dir, "out");
            string pdf = PdfMaker.Write(Path.Combine(dir, "a.pdf"),
                new PdfPage().Text(72, 700, 14, "Hello PDF world").Text(72, 670, 14, "안녕하세요 세계"),
                new PdfPage().Text(72, 700, 14, "Second page here"),
                // 옆으로 돌린 쪽(/Rotate 90): 글은 쪽 좌표에서 위로 써서 화면에서는 바로 읽힌다
                new PdfPage { Rotate = 90 }.Text(0, 0, 14, "Turned page text", "0 1 -1 0 300 100 Tm"));

            string log = Run.Test(dir, null, out int code, "join=0", pdf);
            string ok = Run.Line(log, "OK");
            Assert.True(code == 0 && ok != null, log);
            Assert.Equal("3", Run.Field(ok, "pages"));
            string out1 = Path.Combine(dir, "a.txt");
            Assert.Equal(out1, Run.Field(ok, "out"));
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(out1).Take(3));
            string body = Txt(out1);
            Assert.Contains("Hello PDF world\r\n안녕하세요 세계", body);
            Assert.Contains("Second page here\r\n\r\nTurned page text\r\n", body);

            Run.Test(dir, "join=0", "save=fixed:" + fixedDir, pdf);
            log = Run.Test(dir, "join=0", "save=fixed:" + fixedDir, pdf);
            Assert.Equal(Path.Combine(fixedDir, "a (2).txt"), Run.Field(Run.Line(log, "OK"), "out"));
            Assert.Equal(body, Txt(Path.Combine(fixedDir, "a.txt")));
        }

        [Fact]
        public void PageRangeWithHeadersAndARangeThatPicksNone()
        {
            string dir = Run.NewDir();
            string pdf = PdfMaker.Write(Path.Combine(dir, "p.pdf"),
                new PdfPage().Text(72, 700, 12, "Page one text"),
                new PdfPage().Text(72, 700, 12, "Page two text"),
                new PdfPage().Text(72, 700, 12, "Page three text"));
            string log = Run.Test(dir, "pages=range:3, 2", "sep=1", pdf);
            Assert.Equal("--- 2쪽 ---\r\nPage two text\r\n\r\n--- 3쪽 ---\r\nPage three text\r\n", Txt(Path.Combine(dir, "p.txt")));

            log = Run.Test(dir, null, out int code, "pages=range:5-9", pdf);
            Assert.Equal("고른 쪽이 없음", Run.Field(Run.Line(log, "FAIL"), "err"));
            Assert.Equal(1, code);
        }

        [Fact]
        public void MergeWritesOneFileWithAHeaderPerPdf()
        {
            string dir = Run.NewDir();
            string a = PdfMaker.Write(Path.Combine(dir, "first.pdf"), new PdfPage().Text(72, 700, 12, "Alpha text"));
            string b = PdfMaker.Write(Path.Combine(dir, "second.pdf"), new PdfPage().Text(72, 700, 12, "Beta text"));
            string log = Run.Test(dir, "merge=1", a, b);
            string merged = Path.Combine(dir, "first_합침.txt");
            Assert.Equal("MERGED\t" + merged, Run.Line(log, "MERGED"));
            Assert.Equal("===== first.pdf =====\r\nAlpha text\r\n\r\n===== second.pdf =====\r\nBeta text\r\n", Txt(merged));
            Assert.False(File.Exists(Path.Combine(dir, "first.txt")));

            // 합친 파일을 쓸 수 없는 폴더: 멈추지 않고 실패로 센다
            log = Run.Test(dir, null, out int code, "merge=1", "save=fixed:" + Path.Combine(a, "out"), a, b);
            Assert.True(code == 1 && Run.Line(log, "MERGED FAIL") != null, log);
        }

        [Fact]
        public void InspectTellsTextScanAndMixedAndANonPdfFails()
        {
            string dir = Run.NewDir();
            var pic = PdfPage.TextImage("Scanned", 400, 100, 40);
            string text = PdfMaker.Write(Path.Combine(dir, "text=1.pdf"), new PdfPage().Text(72, 700, 12, "Plain text page"));
            string scan = PdfMaker.Write(Path.Combine(dir, "scan.pdf"), new PdfPage().Picture(pic, 72, 500, 400, 100));
            string mixed = PdfMaker.Write(Path.Combine(dir, "mixed.pdf"),
                new PdfPage().Text(72, 700, 12, "Plain text page"), new PdfPage().Picture(pic, 72, 500, 400, 100));
            string junk = Path.Combine(dir, "junk.pdf");
            File.WriteAllText(junk, "this is not a pdf at all");

            string gone = Path.Combine(dir, "gone.pdf");
            string log = Run.Test(dir, "inspect", text, scan, mixed, junk, gone);
            Assert.Equal("KIND\t" + text + "\tpages=1\tscan=0\tkind=글자 있음\terr=", Run.Line(log, "KIND\t" + text));
            Assert.Equal("KIND\t" + scan + "\tpages=1\tscan=1\tkind=스캔 → 글자 인식\terr=", Run.Line(log, "KIND\t" + scan));
            Assert.Equal("KIND\t" + mixed + "\tpages=2\tscan=1\tkind=섞임 (스캔 1쪽)\terr=", Run.Line(log, "KIND\t" + mixed));
            string err = Run.Field(Run.Line(log, "KIND\t" + junk), "err");
            Assert.False(string.IsNullOrEmpty(err));
            Assert.Equal("없는 파일", Run.Field(Run.Line(log, "KIND\t" + gone), "err"));

            log = Run.Test(dir, null, out int code, junk);
            Assert.Equal(err, Run.Field(Run.Line(log, "FAIL"), "err"));
            Assert.Equal(1, code);
        }

        [Fact]
        public void HiddenTextAndHexLinesAreLeftOut()
        {
            string dir = Run.NewDir();
            string hex = "3f9a0b7ce1d24a6b9c0f3e2d7a1b5c4e";
            string pdf = PdfMaker.Write(Path.Combine(dir, "h.pdf"), new PdfPage()
                .Text(72, 700, 12, "Visible words")
                .Text(72, 680, 12, "white secret", "1 1 1 rg")
                .Text(72, 660, 12, hex)
                .Text(72, 640, 12, "More visible words"),
                // 검색되는 스캔: 그림 위에 투명 모드(3 Tr)로 깔린 글
                new PdfPage().Picture(PdfPage.TextImage("Scanned layer", 400, 100, 40), 72, 500, 400, 100)
                    .Text(72, 540, 12, "Scanned layer", "3 Tr"));
            string log = Run.Test(dir, "hide=1", "join=0", "blank=0", pdf);
            string ok = Run.Line(log, "OK");
            Assert.Equal("Visible words\r\nMore visible words\r\n\r\nScanned layer\r\n", Txt(Path.Combine(dir, "h.txt")));
            Assert.Equal("0", Run.Field(ok, "ocr"));
            Assert.NotEqual("0", Run.Field(ok, "hidden"));
            Assert.Equal("1", Run.Field(ok, "hex"));

            log = Run.Test(dir, "hide=0", "join=0", "blank=0", pdf);
            Assert.Equal("Visible words\r\nwhite secret\r\n" + hex + "\r\nMore visible words\r\n\r\nScanned layer\r\n", Txt(Path.Combine(dir, "h (2).txt")));
        }

        [Fact]
        public void WrappedLinesJoinAndParagraphsKeepABlankLine()
        {
            string dir = Run.NewDir();
            var page = new PdfPage();
            string[] lines =
            {
                "This paragraph is long enough that each of its lines runs",
                "all the way over to the right margin of the page, so that",
                "the program joins them back into one line of plain text",
                "and ends here.",
                "A second paragraph starts after a wider gap between lines",
                "and it wraps as well."
            };
            double y = 700;
            for (int i = 0; i < lines.Length; i++)
            {
                // 긴 줄은 글자 간격(Tc)으로 오른쪽 끝을 540pt 에 맞춘다 (Courier 한 글자 7.2pt)
                string tc = (468 - 7.2 * lines[i].Length) / lines[i].Length + " Tc";
                page.Text(72, y, 12, lines[i], i == 3 || i == 5 ? "" : tc.Replace(',', '.'));
                y -= i == 3 ? 40 : 16;
            }
            string pdf = PdfMaker.Write(Path.Combine(dir, "w.pdf"), page);
            Run.Test(dir, "join=1", "blank=1", pdf);
            Assert.Equal(lines[0] + " " + lines[1] + " " + lines[2] + " " + lines[3] + "\r\n\r\n" + lines[4] + " " + lines[5] + "\r\n",
                Txt(Path.Combine(dir, "w.txt")));
            Run.Test(dir, "join=0", "blank=0", pdf);
            Assert.Equal(string.Join("\r\n", lines) + "\r\n", Txt(Path.Combine(dir, "w (2).txt")));
        }

        [Fact]
        public void AskAnswerDecidesAnAmbiguousJoinInACharWrappedText()
        {
            string dir = Run.NewDir();
            string[] lines = { "오늘 아침에 우리는 학", "교에 가서 친구를 만났다. 그 사람", "이 밥을 먹었다. 우리는 공부를 열심", "히 했다. 끝." };
            var page = new PdfPage();
            var cover = new PdfPage().Text(72, 700, 12, "Cover");
            for (int i = 0; i < lines.Length; i++)
            {
                // 글자 단위로 잘린 줄: 앞 세 줄은 너비를 210pt 에 맞춘다 (한글 12pt, 빈칸·마침표 6pt)
                double w = lines[i].Sum(c => c == ' ' || c == '.' ? 6 : 12);
                page.Text(72, 700 - 16 * i, 12, lines[i], i < 3 ? ((210 - w) / lines[i].Length).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " Tc" : "");
            }
            string pdf = PdfMaker.Write(Path.Combine(dir, "k.pdf"), cover, page);
            string joined = "오늘 아침에 우리는 학교에 가서 친구를 만났다. 그 사람{0}이 밥을 먹었다. 우리는 공부를 열심히 했다. 끝.\r\n";

            string log = Run.Test(dir, "join=1", "ask=join", "pages=range:2", pdf);
            string ok = Run.Line(log, "OK");
            Assert.True(ok != null && Run.Field(ok, "charwrap") == "True" && Run.Field(ok, "asked") == "1", log);
            Assert.Equal(string.Format(joined, ""), Txt(Path.Combine(dir, "k.txt")));
            string ask = Run.Line(log, "ASK");
            Assert.StartsWith("ASK\tk.pdf\tpage=2\tdefault=", ask);
            Assert.Contains("사람 | 이 밥을", ask);

            Run.Test(dir, "join=1", "ask=space", "pages=range:2", pdf);
            Assert.Equal(string.Format(joined, " "), Txt(Path.Combine(dir, "k (2).txt")));
        }

        [Fact]
        public void ScannedPageIsReadByOcrAndMarked()
        {
            string dir = Run.NewDir();
            string pdf = PdfMaker.Write(Path.Combine(dir, "s.pdf"),
                new PdfPage().Picture(PdfPage.TextImage("Hello OCR 2026", 900, 160, 72), 72, 560, 450, 80));
            string log = Run.Test(dir, "ocr=all", "sep=1", "mark=1", pdf);
            string ok = Run.Line(log, "OK");
            Assert.True(ok != null && Run.Field(ok, "ocr") == "1", log);
            string body = Txt(Path.Combine(dir, "s.txt"));
            Assert.StartsWith("--- 1쪽 (글자 인식) ---\r\n", body);
            Assert.Contains("Hello OCR 2026", body);

            log = Run.Test(dir, new Dictionary<string, string> { { "IZ_TEST_NO_PADDLE", "1" } }, out int code, "ocr=all", pdf);
            ok = Run.Line(log, "OK");
            Assert.True(ok != null && code == 0, log);
            Assert.Equal("0", Run.Field(ok, "ocr"));
            Assert.Equal("1", Run.Field(ok, "ocrfail"));
        }
    }
}
