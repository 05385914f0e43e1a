/*
 * Turns one PDF into plain text and writes that text to disk. Inspect only counts pages and scan
 * pages. ExtractAsync opens the file off the calling thread and reads each selected page either by
 * OCR or from its text, stripping hex data when junk hiding is on. It then hands all pages to
 * Layout.Build for blank lines and line joining, and glues the pages into ExtractResult.Body. Save
 * and SaveMerged write that Body, so they need a successful extraction first; they pick a folder
 * with OutputDir and a free name with UniquePath, and write through WriteAtomic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PdfToTxt
{
    internal class ExtractProgress { public string File; public int PageIndex, PageTotal; public bool Ocr; }

    internal class PdfInfo
    {
        public int Pages;
        public int ScanPages;
        public string Error; // 암호/손상/없는 파일
        /// <summary>
        /// A dash covers errors and empty files. Otherwise the label reports text only, the number
        /// of scan pages in a mixed file, or a fully scanned file.
        /// </summary>
        public string KindText => Error != null ? "–"
            : Pages == 0 ? "–"
            : ScanPages == 0 ? "글자 있음"
            : ScanPages < Pages ? "섞임 (스캔 " + ScanPages + "쪽)" : "스캔 → 글자 인식";
    }

    internal class ExtractResult
    {
        public bool Ok, Canceled;
        public int Pages, OcrPages, OcrFailed, Chars;
        public string Body, OutFile, Error;
        public double Sec;
        public int Hidden;     // 가림 글자 떼어낸 수
        public int HexRemoved; // 16진수 자료 떼어낸 수
        // 줄 모양 (Layout이 쌓아 두고, 끝난 뒤 알림에서 한 번에 말한다)
        public int Blanks, Joins, Asked, Ambiguous;
        public bool CharWrap;
    }

    /// <summary>
    /// 한 파일을 "읽기 + 줄 맞추기"까지 한다.
    /// 파일로 쓰는 일은 Save/SaveMerged가 따로 한다.
    /// </summary>
    internal static class Extractor
    {
        public static PdfInfo Inspect(string path)
        {
            var info = new PdfInfo();
            try
            {
                using (var pdf = Pdf.Open(path))
                {
                    info.Pages = pdf.Count;
                    for (int i = 0; i < pdf.Count; i++) if (pdf.Kind(i).IsScan) info.ScanPages++;
                }
            }
            catch (InvalidDataException e) { info.Error = e.Message; }
            catch (Exception e) { info.Error = ErrorText(e); }
            return info;
        }

        public static string ErrorText(Exception ex)
        {
            if (ex is InvalidDataException) return ex.Message; // 암호/손상 등 PDF가 한 설명
            if (ex is UnauthorizedAccessException) return "접근 권한 없음(저장할 폴더를 바꿔 보세요)";
            // FileNotFoundException and DirectoryNotFoundException derive from IOException. This
            // check must therefore stay above the IOException one, or those errors would be
            // reported as save failures.
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException) return "없는 파일";
            if (ex is OutOfMemoryException) return "메모리 부족";
            if (ex is IOException) return "저장 실패: " + ex.Message;
            return ex.Message;
        }

        public static readonly Encoding TxtEncoding = new UTF8Encoding(true); // BOM 있는 UTF-8

        private static string Head(int page, bool ocr, Settings s)
            => "--- " + page + "쪽" + (ocr && s.MarkOcr ? " (글자 인식)" : "") + " ---";

        // 한 파일을 줄 맞추기까지 해서 ExtractResult로 돌려준다.
        public static async Task<ExtractResult> ExtractAsync(string path, Settings s,
            IProgress<ExtractProgress> progress, CancellationToken ct,
            Func<AskItem, bool?> ask = null)
        {
            var r = new ExtractResult();
            var t0 = DateTime.Now;
            try
            {
                // Opening runs on the thread pool so a large file does not block the caller. The
                // using disposes the document on every exit, including the early returns.
                using (var pdf = await Task.Run(() => Pdf.Open(path)))
                {
                    var pages = PageSelector.Select(s.Pages, s.Range, pdf.Count);
                    if (pages.Count == 0)
                    {
                        r.Error = pdf.Count == 0 ? "쪽이 없는 PDF" : "고른 쪽이 없음";
                        return r;
                    }

                    var pls = new List<PageLines>();
                    var ocrFlags = new List<bool>();
                    for (int i = 0; i < pages.Count; i++)
                    {
                        if (ct.IsCancellationRequested) { r.Canceled = true; return r; }
                        // Selected page numbers are 1-based (Head prints them as they are), so
                        // subtracting 1 gives the index the Pdf calls take.
                        int idx = pages[i] - 1;
                        PageKind k = pdf.Kind(idx);
                        // All forces OCR on every page, while Auto uses it only on pages the PDF
                        // reports as scans. OCR actually runs only when Ocr.Available is also
                        // true.
                        bool wantOcr = s.Ocr == OcrMode.All || (s.Ocr == OcrMode.Auto && k.IsScan);
                        bool canOcr = wantOcr && Ocr.Available;
                        if (progress != null) progress.Report(new ExtractProgress { File = path, PageIndex = i + 1, PageTotal = pages.Count, Ocr = canOcr });
                        PageLines L;
                        if (canOcr)
                        {
                            L = await Ocr.ReadPageLinesAsync(pdf, idx);
                            r.OcrPages++;
                        }
                        else
                        {
                            L = pdf.Lines(idx, s.HideJunk);
                            if (wantOcr) r.OcrFailed++; // 글자 인식을 했어야 했는데 못 했다
                        }
                        if (s.HideJunk) // 16진수 자료 걷어 내기
                        {
                            int rm = 0;
                            // StripHex adds each removal to rm through ref. Lines left empty are
                            // then dropped, and the total replaces whatever HexRemoved value the
                            // page already had.
                            foreach (var line in L.Lines) line.Text = Layout.StripHex(line.Text, ref rm);
                            L.Lines.RemoveAll(l => l.Text.Length == 0);
                            L.HexRemoved = rm;
                        }
                        r.Hidden += L.Hidden;
                        r.HexRemoved += L.HexRemoved;
                        pls.Add(L);
                        ocrFlags.Add(canOcr);
                    }
                    if (ct.IsCancellationRequested) { r.Canceled = true; return r; }

                    // 줄 모양 — 되묻기는 켜 둔 때만
                    var lay = Layout.Build(pls, new Layout.Options
                    {
                        Blank = s.Blank, Join = s.JoinLines,
                        CrossPage = !s.Separator, // 쪽마다 머리가 붙으면 쪽을 넘겨 잇지 않는다
                        // Layout은 고른 쪽 가운데 몇째인지(1부터)를 넘기므로 PDF의 쪽 번호로 바꿔 묻는다
                        Ask = s.JoinLines && s.AskAmbiguous && ask != null
                            ? (Func<AskItem, bool?>)(it => { it.Page = pages[it.Page - 1]; return ask(it); }) : null,
                        File = path
                    });
                    r.Blanks = lay.Blanks; r.Joins = lay.Joins; r.Asked = lay.Asked;
                    r.Ambiguous = lay.Ambiguous; r.CharWrap = lay.CharWrap;

                    // 쪽들을 잇는다
                    var sb = new StringBuilder();
                    for (int i = 0; i < pages.Count; i++)
                    {
                        string pg = lay.Pages[i];
                        // Characters are counted on the laid-out page text only, so the headers
                        // added below never count toward Chars.
                        r.Chars += Pdf.CountVisible(pg);
                        // With separators, every page gets a header with its PDF page number,
                        // marked as OCR only when that page was OCR'd and MarkOcr is on, and pages
                        // sit one blank line apart. Without separators, a page follows the
                        // previous one through the previous page's JoinNext when Layout set it,
                        // and a blank line otherwise. Nothing is put before the first non-empty
                        // text.
                        if (s.Separator)
                        {
                            if (sb.Length > 0) sb.Append("\r\n\r\n");
                            sb.Append(Head(pages[i], ocrFlags[i], s)).Append("\r\n");
                        }
                        else if (sb.Length > 0)
                            // 앞 쪽과 이어지는 글이면 그 이음새로 잇는다
                            sb.Append(i > 0 && lay.JoinNext[i - 1] != null ? lay.JoinNext[i - 1] : "\r\n\r\n");
                        sb.Append(pg);
                        r.Pages++;
                    }
                    r.Body = sb.ToString() + "\r\n"; // 맨 뒤에 줄바꿈 하나
                    r.Ok = true;
                }
            }
            catch (OperationCanceledException) { r.Canceled = true; }
            catch (Exception e) { r.Error = ErrorText(e); }
            // The early returns inside the try (no pages selected, or a cancel between pages) skip
            // this line, so Sec stays 0 in those cases.
            r.Sec = (DateTime.Now - t0).TotalSeconds;
            return r;
        }

        public static string OutputDir(string pdf, Settings s)
        {
            // 저장 위치 — 기본은 이 PDF 옆, 지정 폴더가 있으면 그곳
            if (s.SaveTo == SaveMode.Fixed && !string.IsNullOrWhiteSpace(s.FixedDir))
                return s.FixedDir;
            // GetFullPath runs first so that a bare file name still resolves to the current
            // directory instead of an empty directory name.
            return Path.GetDirectoryName(Path.GetFullPath(pdf));
        }

        public static string UniquePath(string dir, string baseName)
        {
            string p = Path.Combine(dir, baseName + ".txt");
            int n = 2;
            // Example: when report.txt exists it tries report (2).txt, then report (3).txt, and so
            // on until a name is free.
            while (File.Exists(p)) { p = Path.Combine(dir, baseName + " (" + n + ").txt"); n++; }
            return p;
        }

        public static void Save(string pdf, ExtractResult r, Settings s)
        {
            string dir = OutputDir(pdf, s);
            Directory.CreateDirectory(dir);
            // The text file takes the PDF's base name. OutFile is set only after the write
            // succeeds, so an exception from WriteAtomic leaves it unset.
            string target = UniquePath(dir, Path.GetFileNameWithoutExtension(pdf));
            WriteAtomic(target, r.Body);
            r.OutFile = target;
        }

        public static string SaveMerged(IList<(string File, ExtractResult R)> items, Settings s)
        {
            // Only successful results are merged. With none, nothing is written and null is
            // returned.
            var done = items.Where(x => x.R.Ok).ToList();
            if (done.Count == 0) return null;
            var sb = new StringBuilder();
            foreach (var (file, r) in done)
            {
                // Body already ends in a line break, so this extra one leaves a blank line before
                // each later file header.
                if (sb.Length > 0) sb.Append("\r\n");
                sb.Append("===== ").Append(Path.GetFileName(file)).Append(" =====\r\n");
                sb.Append(r.Body);
            }
            // The merged file is named after the first successful file plus a suffix, and is
            // placed where that file's own output would go.
            string first = done[0].File;
            string dir = OutputDir(first, s);
            Directory.CreateDirectory(dir);
            string target = UniquePath(dir, Path.GetFileNameWithoutExtension(first) + "_합침");
            WriteAtomic(target, sb.ToString()); // 디스크 기록은 파일별이 아니라 한 번
            foreach (var (_, r) in done) r.OutFile = target;
            return target;
        }

        private static void WriteAtomic(string target, string body)
        {
            // Text goes to a .part file first and is renamed only once fully written, so the
            // target name never holds a half-written file. File.Move throws if the target already
            // exists, and the finally then removes the .part file.
            string part = target + ".part";
            try
            {
                File.WriteAllText(part, body, TxtEncoding);
                File.Move(part, target);
            }
            finally { try { if (File.Exists(part)) File.Delete(part); } catch { } }
        }
    }
}
