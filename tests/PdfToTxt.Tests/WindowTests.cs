/*
 * Launches the real window under an X server, polls until the expected .txt files appear, then
 * kills the process if it is still running. The main-window test passes a PDF list, an autorun
 * switch and an add-log path through IZ_TEST_ environment variables. The right-click test writes
 * settings first, then checks that --rc extracts every page next to each PDF and leaves the saved
 * file as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace PdfToTxt.Tests
{
    /// <summary>창으로 하는 일: 메인 창의 자동 실행, 우클릭 실행(--rc). Xvfb 아래에서 돈다.</summary>
    public class WindowTests
    {
        /// <summary>
        /// Checks ten times a second for up to the given seconds, then once more, so a condition
        /// met right at the deadline still counts.
        /// </summary>
        static bool WaitFor(Func<bool> done, int seconds)
        {
            for (int i = 0; i < seconds * 10; i++) { if (done()) return true; Thread.Sleep(100); }
            return done();
        }

        [Fact]
        public void MainWindowAddsInspectsAndExtractsAListedPdf()
        {
            string dir = Run.NewDir();
            string pdf = PdfMaker.Write(Path.Combine(dir, "win.pdf"), new PdfPage().Text(72, 700, 12, "Window run text"));
            File.WriteAllText(Path.Combine(dir, "list.txt"), pdf + "\n");
            string addLog = Path.Combine(dir, "add.log"), txt = Path.Combine(dir, "win.txt");
            using (var p = Run.Start(dir, new Dictionary<string, string>
            {
                { "IZ_TEST_ADD_LIST", Path.Combine(dir, "list.txt") }, { "IZ_TEST_AUTORUN", "1" }, { "IZ_TEST_ADD_LOG", addLog }
            }))
            {
                try { Assert.True(WaitFor(() => File.Exists(txt), 90), "no .txt"); }
                finally { if (!p.HasExited) p.Kill(); }
            }
            Assert.Contains("Window run text", File.ReadAllText(txt, Encoding.UTF8));
            string log = File.ReadAllText(addLog);
            // The add log must show one file added and an inspection finished, besides the text
            // reaching win.txt.
            Assert.Contains(" add 1 ", log);
            Assert.Contains(" inspect done", log);
        }

        [Fact]
        public void RightClickRunExtractsEveryFileWithTheSavedOptions()
        {
            string dir = Run.NewDir();
            // This matches the data layout under the XDG_DATA_HOME that Run.Start sets for dir, so
            // the launched program loads this settings.ini.
            string data = Path.Combine(dir, "data", "TalleTo", "pdftotxt");
            Directory.CreateDirectory(data);
            // 범위·지정 폴더·합치기는 창의 선택: 우클릭 실행은 쪽 전체를 PDF 옆에 따로 쓰고, 저장된 값은 그대로 둔다.
            string ini = "Separator=True\r\nOpenNotepad=False\r\nPages=Range\r\nRange=2\r\nSaveTo=Fixed\r\nFixedDir=" + Path.Combine(dir, "out") + "\r\nMerge=True\r\n";
            File.WriteAllText(Path.Combine(data, "settings.ini"), ini);
            string a = PdfMaker.Write(Path.Combine(dir, "a.pdf"), new PdfPage().Text(72, 700, 12, "First file"), new PdfPage().Text(72, 700, 12, "Its page two"));
            string b = PdfMaker.Write(Path.Combine(dir, "b.pdf"), new PdfPage().Text(72, 700, 12, "Second file"));
            string ta = Path.Combine(dir, "a.txt"), tb = Path.Combine(dir, "b.txt");
            using (var p = Run.Start(dir, null, "--rc", a, b))
            {
                try { Assert.True(WaitFor(() => File.Exists(ta) && File.Exists(tb), 90), "no .txt"); }
                finally { if (!p.HasExited) p.Kill(); }
            }
            // Each page gets a header and pages are separated by a blank line, as Separator=True
            // asks; both pages of a.pdf appear even though Range=2 is saved.
            Assert.Equal("--- 1쪽 ---\r\nFirst file\r\n\r\n--- 2쪽 ---\r\nIts page two\r\n", File.ReadAllText(ta, Encoding.UTF8));
            Assert.Equal("--- 1쪽 ---\r\nSecond file\r\n", File.ReadAllText(tb, Encoding.UTF8));
            // Exact equality shows the run did not rewrite the settings file.
            Assert.Equal(ini, File.ReadAllText(Path.Combine(data, "settings.ini")));
        }
    }
}
