/*
 * Starts the Windows Forms app and chooses a mode from the command line: a scripted test run, a
 * preview of a single dialog, a batch opened from the Explorer context menu, or the main window.
 * Before any of that, it registers a resolver that loads dependency DLLs embedded as resources and
 * installs crash handlers that write crash.log and tell the user. The Explorer path works with
 * SingleInstance: the first process to become primary owns the progress window, and later
 * processes pass their files to it. Test mode parses key=value options into a private Settings,
 * extracts each file without UI, and returns the failure count as the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text;

namespace PdfToTxt
{
    internal static class Program
    {
        /// <summary>
        /// Set at the start of Main, so ThreadInfo can show whether a log line came from the
        /// startup thread.
        /// </summary>
        private static int mainThreadId;
        /// <summary>
        /// Cache of embedded assemblies keyed by simple name, so each name is loaded from its
        /// resource at most once. It is also used as the lock for ResolveEmbedded.
        /// </summary>
        private static readonly Dictionary<string, System.Reflection.Assembly> embedded =
            new Dictionary<string, System.Reflection.Assembly>();

        /// <summary>
        /// Both steps have their own empty catch, so a failed write still shows the message box,
        /// and neither step can throw from inside an exception handler.
        /// </summary>
        private static void CrashLog(Exception ex)
        {
            try
            {
                // Created on each call because the data folder may not exist yet, for example on a
                // first run.
                Directory.CreateDirectory(AppInfo.DataDir);
                string log = Path.Combine(AppInfo.DataDir, "crash.log");
                File.AppendAllText(log,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + AppInfo.VersionText
                    + " " + ThreadInfo() + "\r\n" + Convert.ToString(ex)
                    + "\r\n[호출 경로]\r\n" + Environment.StackTrace + "\r\n\r\n",
                    new System.Text.UTF8Encoding(false));
            }
            catch { }
            try
            {
                MessageBox.Show("예상하지 못한 오류가 났습니다.\n"
                    + (ex != null ? ex.Message : null)
                    + "\n\n[오류 신고]로 알려 주시면 고치겠습니다.",
                    "Iz PDF to TXT", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }

        private static System.Reflection.Assembly ResolveEmbedded(object sender, ResolveEventArgs e)
        {
            // Culture, version and key are dropped, so every version of a name maps to one cached
            // assembly.
            var name = new System.Reflection.AssemblyName(e.Name).Name;
            lock (embedded)
            {
                System.Reflection.Assembly a;
                if (embedded.TryGetValue(name, out a)) return a;
                using (var s = typeof(Program).Assembly.GetManifestResourceStream("PdfToTxt.lib." + name + ".dll"))
                {
                    if (s == null) return null;
                    var b = new byte[s.Length];
                    s.Read(b, 0, b.Length);
                    a = System.Reflection.Assembly.Load(b);
                    embedded[name] = a;
                    return a;
                }
            }
        }

        /// <summary>
        /// Gives a short context string for log lines, for example "thread=1 main=1 apt=STA
        /// pool=False".
        /// </summary>
        private static string ThreadInfo()
        {
            var t = Thread.CurrentThread;
            return string.Format("thread={0} main={1} apt={2} pool={3}",
                t.ManagedThreadId, mainThreadId, t.GetApartmentState(), t.IsThreadPoolThread);
        }

        /// <summary>
        /// Writes to crash.log only when the current thread is not STA, and shows nothing to the
        /// user. The label tells which point of startup wrote the line.
        /// </summary>
        private static void CheckApartment(string where)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) return;
            try
            {
                Directory.CreateDirectory(AppInfo.DataDir);
                File.AppendAllText(Path.Combine(AppInfo.DataDir, "crash.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " STA 아님 @" + where + " " + ThreadInfo() + "\r\n\r\n",
                    new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Recorded before anything else so that every later log line can compare against this
            // thread.
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            // Registered before settings, forms or test mode run, so the resolver is in place
            // before they need any embedded library.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;
            CheckApartment("시작");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // WinForms needs this mode to be set before any window is created, so it must stay
            // above every form in Main.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => CrashLog(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                CrashLog(e.ExceptionObject as Exception);

            // Test mode returns before Settings.Load, so it never uses saved user settings, and
            // its failure count becomes the process exit code.
            if (args.Length >= 1 && args[0] == "--test")
                return TestMode(args.Skip(1).ToArray());

            var settings = Settings.Load();

            // Each of these switches opens one dialog with fixed sample data so the dialog can be
            // looked at alone, then exits with 0.
            if (args.Length >= 1 && args[0] == "--report-ui")
            {
                Application.Run(new ReportForm(settings,
                    new[] { "스캔_영수증모음.pdf: 열 수 없는 PDF" }));
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--ocr-missing-ui")
            {
                using (var f = new OcrMissingForm(true))
                { f.StartPosition = FormStartPosition.CenterScreen; f.ShowDialog(); }
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--ask-ui")
            {
                var it = new AskItem();
                it.Before = "…그날 처음 만난 사람";
                it.After = "이 사람은 누구일까…";
                it.DefaultJoin = false;
                it.File = "시험_원고.pdf";
                it.Page = 3;
                using (var f = new AskForm(it))
                { f.StartPosition = FormStartPosition.CenterScreen; f.ShowDialog(); }
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--newver-ui")
            {
                Ui.ShowNewVersion(null, "9.9.9.9");
                return 0;
            }

            // 탐색기 우클릭 [Iz TXT 변환] — 안내 창 없이 곧바로 이어서 작업한다.
            // 여러 파일이 거의 같은 때에 움직이므로 한 번만 잡지 않고 몇 번 시도한다.
            if (args.Length >= 2 && args[0] == "--rc")
            {
                // Each try first tries to become the primary instance. If that fails, it hands the
                // files to the current primary. If handing off fails, it waits 300 ms and tries
                // again, and after three failed tries it exits with 1.
                for (int i = 0; i < 3; i++)
                {
                    if (SingleInstance.TryBecomePrimary())
                    {
                        // The first argument after --rc starts the progress window, and any
                        // further arguments are queued behind it.
                        var f = new ProgressForm(settings, args[1]);
                        foreach (var a in args.Skip(2)) f.Add(a);
                        SingleInstance.Listen(line =>
                        {
                            // Lines sent by other instances look like "--rc\tC:\a.pdf", and only
                            // the text after the first tab is queued. A line without a tab, or
                            // with a tab at index 0, is queued whole.
                            int tab = line.IndexOf('\t');
                            f.Add(tab > 0 ? line.Substring(tab + 1) : line);
                        });
                        Application.Run(f);
                        return 0;
                    }
                    // All stops at the first send that fails, so the retry starts over with the
                    // whole list.
                    if (args.Skip(1).All(f => SingleInstance.SendToPrimary("--rc\t" + f))) return 0;
                    Thread.Sleep(300);
                }
                return 1;
            }

            ShellMenu.FixIfMoved();
            StartMenu.FixIfMoved();

            CheckApartment("메인 창 전");
            // Switch-like arguments are dropped, and whatever remains is passed in as files to
            // open.
            var mainForm = new MainForm(settings, args.Where(a => !a.StartsWith("--")));
            CheckApartment("메인 창 만든 뒤");
            Application.Run(mainForm);
            return 0;
        }

        /// <summary>
        /// Arguments are read in order. The bare words inspect, defaults and ocrinfo are flags.
        /// key=value sets an option. Anything else is taken as a file, while diagnostic results are
        /// queued in argv as "::" lines so they print in order with the file results.
        /// </summary>
        private static int TestMode(string[] args)
        {
            var s = new Settings { OpenNotepad = false };
            string log = null, reportUrl = null;
            string reportBody = "", reportMail = "";
            bool inspect = false;

            string askAnswer = null;
            var askLog = new StringBuilder();
            var attach = new List<string>();
            var argv = new List<string>();
            foreach (string a in args)
            {
                // p is 0 or below when there is no '=' or it comes first. In that case k stays
                // empty and the argument falls through to the file case, so "=x" is treated as a
                // file.
                int p = a.IndexOf('=');
                string k = p > 0 ? a.Substring(0, p).ToLowerInvariant() : "";
                string v = p > 0 ? a.Substring(p + 1) : a;
                if (p <= 0 && a == "inspect") { inspect = true; continue; }
                if (p <= 0 && a == "defaults")
                {
                    var ds = new Settings();
                    argv.Add(string.Format("::defaults ocr={0} save={1} pages={2} sep={3} mark={4} merge={5} notepad={6} blank={7} join={8} askamb={9} hide={10}",
                        ds.Ocr, ds.SaveTo, ds.Pages, ds.Separator, ds.MarkOcr, ds.Merge, ds.OpenNotepad, ds.Blank, ds.JoinLines, ds.AskAmbiguous, ds.HideJunk));
                    continue;
                }
                if (p <= 0 && a == "ocrinfo")
                {
                    // Timed around the first read of Ocr.UsePaddle, so paddleload shows how long
                    // that read took.
                    var t0 = DateTime.Now; bool paddle = Ocr.UsePaddle;
                    double paddleLoad = (DateTime.Now - t0).TotalSeconds;
                    argv.Add(string.Format("::ocr korean={0} available={1} current={2} langs={3} maxside={4} paddle={5} paddleload={6:0.0}s paddleerr={7}",
                        Ocr.HasKorean, Ocr.Available, Ocr.Current, Ocr.Languages, Ocr.MaxSide, paddle, paddleLoad, Ocr.PaddleError));
                    continue;
                }
                switch (k)
                {
                    case "log": log = v; break;
                    // Matched against the OcrMode names without regard to case, and an unknown
                    // name throws.
                    case "ocr": s.Ocr = (OcrMode)Enum.Parse(typeof(OcrMode), v, true); break;
                    case "pages":
                        // "range:1-3" selects Range with "1-3". Any other value means all pages.
                        if (v.StartsWith("range:")) { s.Pages = PageMode.Range; s.Range = v.Substring(6); }
                        else s.Pages = PageMode.All;
                        break;
                    case "save":
                        if (v.StartsWith("fixed:")) { s.SaveTo = SaveMode.Fixed; s.FixedDir = v.Substring(6); }
                        else s.SaveTo = SaveMode.Same;
                        break;
                    // Only "1" turns these flags on. Any other value, "true" included, turns them
                    // off.
                    case "sep": s.Separator = (v == "1"); break;
                    case "mark": s.MarkOcr = (v == "1"); break;
                    case "merge": s.Merge = (v == "1"); break;
                    case "blank": s.Blank = (v == "1"); break;
                    case "join": s.JoinLines = (v == "1"); break;
                    case "hide": s.HideJunk = (v == "1"); break;
                    case "ask":
                        s.AskAmbiguous = true;
                        askAnswer = v;           // "join"/"space", 그 밖엔 건너뜀
                        break;
                    case "menu":
                        if (v == "register") ShellMenu.Register();
                        else if (v == "unregister") ShellMenu.Unregister();
                        else if (v == "fix") ShellMenu.FixIfMoved();
                        argv.Add("::menu=" + (ShellMenu.RegisteredExe() ?? "(none)") + "\ttext=Iz TXT 변환");
                        break;
                    case "start":
                        if (v == "register") StartMenu.Register();
                        else if (v == "unregister") StartMenu.Unregister();
                        else if (v == "fix") StartMenu.FixIfMoved();
                        argv.Add("::start=" + (StartMenu.RegisteredExe() ?? "(none)") + "\tlink=" + StartMenu.LinkPath);
                        break;
                    case "storemenu":
                        if (v == "on") StoreMenu.Set(true);
                        else if (v == "off") StoreMenu.Set(false);
                        else if (v == "restart") { argv.Add(string.Format("::restart={0}\treopen={1}", StoreMenu.RestartExplorer(), StoreMenu.LastReopen)); break; }
                        argv.Add("::storemenu=" + (StoreMenu.IsOn ? "on" : "off") + "\tdir=" + StoreMenu.StateDir);
                        break;
                    case "report": reportUrl = v; break;
                    case "body": reportBody = v; break;
                    case "mail": reportMail = v; break;
                    case "attach": attach.Add(v); break;
                    // Anything else is a file, kept whole, so a path such as "a=b.pdf" stays as it is.
                    default: argv.Add(a); break;
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine("edition=" + AppInfo.KindText + "\texe=" + AppInfo.ExePath + "\tdata=" + AppInfo.DataDir
                + "\tpdfium=" + Native.EnginePathOrLoad());
            sb.AppendLine(string.Format("{0} {1} test ocr={2} pages={3}:{4} save={5}:{6} sep={7} mark={8} merge={9} blank={10} join={11} askamb={12} hide={13}",
                "Iz PDF to TXT", AppInfo.VersionText, s.Ocr, s.Pages, s.Range, s.SaveTo, s.FixedDir, s.Separator, s.MarkOcr, s.Merge, s.Blank, s.JoinLines, s.AskAmbiguous, s.HideJunk));

            int fail = 0;
            var errs = new List<string>();
            var merged = new List<(string, ExtractResult)>();
            foreach (var f in argv)
            {
                // 진단 줄 ("::menu=...") 은 아무 파일로도 처리하지 않고 찍는다.
                if (f.StartsWith("::")) { sb.AppendLine(f.Substring(2)); continue; }
                if (inspect)
                {
                    var pi = Extractor.Inspect(f);
                    sb.AppendLine(string.Format("KIND\t{0}\tpages={1}\tscan={2}\tkind={3}\terr={4}",
                        f, pi.Pages, pi.ScanPages, pi.KindText, pi.Error));
                    continue;
                }
                // With no ask= option, no callback is given. Otherwise each question is logged and
                // answered join (true), space (false), or skipped (null).
                Func<AskItem, bool?> ask = askAnswer == null ? null
                    : (Func<AskItem, bool?>)(it =>
                    {
                        askLog.AppendLine(string.Format("ASK\t{0}\tpage={1}\tdefault={2}\t{3} | {4}",
                            Path.GetFileName(it.File), it.Page, it.DefaultJoin ? "join" : "space", it.Before, it.After));
                        if (askAnswer == "join") return true;
                        if (askAnswer == "space") return false;
                        return null;
                    });
                // Starting on the thread pool lets this thread block on the result without the
                // extraction's continuations needing it.
                var r = Task.Run(() => Extractor.ExtractAsync(f, s, null, CancellationToken.None, ask)).GetAwaiter().GetResult();
                if (r.Ok && !s.Merge)
                {
                    // With merge on, files are not saved one by one. A save error turns the result
                    // into a failure so that it is counted below.
                    try { Extractor.Save(f, r, s); }
                    catch (Exception ex) { r.Ok = false; r.Error = Extractor.ErrorText(ex); }
                }
                // Only successful results join the merged output.
                if (r.Ok) merged.Add((f, r));
                sb.AppendLine(string.Format("{0}\t{1}\tpages={2}\tocr={3}\tocrfail={4}\tchars={5}\tsec={6:0.0}\tout={7}\terr={8}\thidden={9}\thex={10}\tblanks={11}\tjoins={12}\tasked={13}\tamb={14}\tcharwrap={15}",
                    r.Ok ? "OK" : "FAIL", f, r.Pages, r.OcrPages, r.OcrFailed, r.Chars, r.Sec, r.OutFile, r.Error,
                    r.Hidden, r.HexRemoved, r.Blanks, r.Joins, r.Asked, r.Ambiguous, r.CharWrap));
                // Questions asked for this file are printed after its result line, then cleared so
                // they don't repeat under the next file.
                if (askLog.Length > 0) { sb.Append(askLog); askLog.Clear(); }
                if (!r.Ok) { fail++; errs.Add(Path.GetFileName(f) + ": " + r.Error); }
            }

            // 하나로 모은 저장 — 쓰지 못하면 실패 하나로 센다
            if (s.Merge && merged.Count > 0)
            {
                // Runs only if at least one file succeeded. A write error adds one to the failure
                // count.
                try { sb.AppendLine("MERGED\t" + Extractor.SaveMerged(merged, s)); }
                catch (Exception ex) { sb.AppendLine("MERGED FAIL\t" + Extractor.ErrorText(ex)); fail++; }
            }

            if (reportUrl != null)
            {
                var info = Report.Info(s, errs);
                // A null return means the report was sent, and any other value is the error text.
                string rerr = Task.Run(() => Report.SendAsync(reportUrl, reportBody, reportMail, info, attach, CancellationToken.None)).GetAwaiter().GetResult();
                sb.AppendLine(rerr == null ? "REPORT OK" : "REPORT FAIL\t" + rerr);
                if (rerr != null) fail++;
            }

            // The summary is written only when log= was given, and the returned count is 0 only
            // when every step succeeded.
            if (log != null) File.WriteAllText(log, sb.ToString(), new UTF8Encoding(false));
            return fail;
        }
    }
}
