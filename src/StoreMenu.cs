/*
 * Decides whether the packaged right-click menu for PDFs is shown, based on whether a marker file
 * exists in the package's state folder, and can restart the Windows shell so a change takes
 * effect. Set and FirstRun write or delete marker files and then call Refresh to broadcast a shell
 * change notification. RestartExplorer records the open folder windows and their placements
 * through the Shell.Application COM object, kills every explorer process, and waits for a new one.
 * If none appears, it launches one outside the package, then falls back to a plain shell launch,
 * reopens the recorded folders and stores the count in LastReopen. AskRestart shows a small dialog
 * whose restart button runs that sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PdfToTxt
{
    internal static class StoreMenu
    {
        // Microsoft Store 패키지: 우클릭은 패키지된 DLL(COM)이 처리하고,
        // 설정은 바로가기가 아니라 버튼/파일로 처리한다.
        // 패키지 패밀리 이름 조회에 실패하면 쓰는 이 앱의 고정값.
        private const string PfnFixed = "TalleTo.JaldaTo_d873qfec6k6ft";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFamilyName(ref int length, StringBuilder name);

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Used to capture each folder window's position before the restart and to apply it to the
        /// reopened window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT p);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT p);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string c, string n);

        /// <summary>
        /// These process-creation imports are used only by StartOutsidePackage.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attr, IntPtr value, IntPtr size, IntPtr prev, IntPtr retSize);
        [DllImport("kernel32.dll")]
        private static extern void DeleteProcThreadAttributeList(IntPtr list);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessW(string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string dir, ref STARTUPINFOEX si, out PROCESS_INFORMATION pi);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// A zero return from GetCurrentPackageFamilyName means success. Any other return code, or
        /// any exception from the call, falls back to PfnFixed.
        /// </summary>
        private static string Pfn()
        {
            try
            {
                // len is passed by ref with a 256-character buffer, and no retry is made with a
                // larger buffer, so a failure for any reason ends in the fallback.
                int len = 256;
                StringBuilder sb = new StringBuilder(len);
                if (GetCurrentPackageFamilyName(ref len, sb) == 0)
                    return sb.ToString();
            }
            catch { }
            return PfnFixed;
        }

        // 설정/데이터 폴더(패키지 LocalState). 설정 프로그램과 DLL 은
        // 같은 패키지이므로 같은 폴더. LocalState 가 없으면
        // 앱 데이터 폴더로 폴백한다.
        public static string StateDir
        {
            get
            {
                // A non-empty IZ_STORE_STATE value overrides the folder and is created on demand,
                // unlike the package path below.
                string ov = Environment.GetEnvironmentVariable("IZ_STORE_STATE");
                if (!string.IsNullOrEmpty(ov))
                {
                    Directory.CreateDirectory(ov);
                    return ov;
                }
                // The result has the form LocalApplicationData\Packages\<family name>\LocalState
                // and is used only if it already exists.
                string ls = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Packages", Pfn(), "LocalState");
                if (Directory.Exists(ls)) return ls;
                return AppInfo.DataDir;
            }
        }

        /// <summary>
        /// Both marker paths are rebuilt from StateDir on every access, so each read rechecks the
        /// environment variable and the file system.
        /// </summary>
        private static string OffFile { get { return Path.Combine(StateDir, "menu_off"); } }
        private static string FirstRunFile { get { return Path.Combine(StateDir, "menu_notice_shown"); } }

        // 기본값 = 항상 보임: menu_off 파일이 없으면 메뉴가 뜬다.
        public static bool IsOn { get { return !File.Exists(OffFile); } }

        public static void Set(bool on)
        {
            if (on)
            {
                if (File.Exists(OffFile)) File.Delete(OffFile);
            }
            else
            {
                // The content is only a timestamp; IsOn looks at existence, never at contents.
                File.WriteAllText(OffFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            // Refresh runs after either branch, even when nothing changed; a failed write or
            // delete throws before reaching it.
            Refresh();
        }

        public static void Refresh()
        {
            // Broadcasts a shell-wide change event with no item pointers; any failure is
            // swallowed, so callers never see an error from it.
            try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); }
            catch { }
        }

        // 탐색기를 다시 시작할 때 되살릴 폴더 창(경로와 창 배치).
        private class FolderWin
        {
            /// <summary>
            /// Place is meaningful only when HasPlace is true, that is, when GetWindowPlacement
            /// succeeded for this window.
            /// </summary>
            public string Path;
            public WINDOWPLACEMENT Place;
            public bool HasPlace;
        }

        public static bool RestartExplorer()
        {
            // The snapshot has to be taken before the kill, while the folder windows still exist
            // to be enumerated.
            List<FolderWin> wins = OpenFolders();
            // Old IDs are kept so the wait loop counts only an explorer process that started after
            // the kill.
            HashSet<int> oldIds = new HashSet<int>();
            foreach (Process p in Process.GetProcessesByName("explorer"))
            {
                oldIds.Add(p.Id);
                // Kill failures are ignored, and each process gets up to 3 seconds to exit.
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }
            bool up = false;
            // Polls up to 50 times at 100 ms, roughly 5 seconds, for a new explorer process.
            for (int i = 0; i < 50 && !up; i++)
            {
                Thread.Sleep(100);
                up = Process.GetProcessesByName("explorer").Any(p => !oldIds.Contains(p.Id));
            }
            if (!up)
                up = StartOutsidePackage(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
            if (!up)
            {
                try { Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true }); up = true; }
                catch { }
            }
            // Folders are reopened only if an explorer is believed running. For example, three of
            // four windows restored gives LastReopen "3/4".
            int back = up ? Reopen(wins) : 0;
            LastReopen = back + "/" + wins.Count;
            return up;
        }

        private static object Shell()
        {
            // Each call creates a new Shell.Application COM object; none is cached or released
            // here.
            return Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
        }

        private static string FolderPath(dynamic w)
        {
            string fn = w.FullName;
            if (fn == null || !fn.EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase))
                return null;
            string u = w.LocationURL;
            string res = null;
            if (!string.IsNullOrEmpty(u) && u.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                res = new Uri(u).LocalPath;
            }
            else
            {
                // file: 외 셸 네임스페이스는 Folder.Self.Path 가 "::" 로
                // 시작하는 가상 위치일 때만 쓴다.
                try
                {
                    string path = (string)w.Document.Folder.Self.Path;
                    if (path != null && path.StartsWith("::"))
                        res = path;
                }
                catch { }
            }
            // 압축 폴더(.zip) 안의 창은 되살리지 않는다.
            if (res == null || res.IndexOf(".zip", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            return res;
        }

        /// <summary>
        /// Paths are de-duplicated case-insensitively, so each folder is reopened once, using the
        /// first window's placement. An error on one window skips only that window; an error while
        /// enumerating keeps what was already gathered.
        /// </summary>
        private static List<FolderWin> OpenFolders()
        {
            List<FolderWin> res = new List<FolderWin>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (dynamic w in (IEnumerable)((dynamic)Shell()).Windows())
                {
                    try
                    {
                        string path = FolderPath(w);
                        if (path == null || !seen.Add(path))
                            continue;
                        FolderWin f = new FolderWin { Path = path };
                        // length must hold the struct size before GetWindowPlacement is called.
                        f.Place.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                        // The COM HWND value is converted to long and then to IntPtr, the same
                        // form Hwnds stores.
                        f.HasPlace = GetWindowPlacement(new IntPtr((long)w.HWND), ref f.Place);
                        res.Add(f);
                    }
                    catch { }
                }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Collects handles of every current Shell window, not only folders; Reopen compares two
        /// snapshots to find the window it just opened.
        /// </summary>
        private static HashSet<long> Hwnds()
        {
            HashSet<long> h = new HashSet<long>();
            try
            {
                foreach (dynamic w in (IEnumerable)((dynamic)Shell()).Windows())
                {
                    try { h.Add((long)w.HWND); } catch { }
                }
            }
            catch { }
            return h;
        }

        // 작업 표시줄이 뜰 때까지 기다린 뒤 폴더마다 창을 다시 열고
        // 창 배치를 복원한다. 실제로 되살아난 창 수를 돌려준다.
        private static int Reopen(List<FolderWin> wins)
        {
            if (wins.Count == 0)
                return 0;
            // Waits up to 50 × 200 ms, about 10 seconds, for the taskbar window, then a fixed 1.5
            // seconds more; it proceeds even if the taskbar never appears.
            for (int t = 0; t < 50 && FindWindow("Shell_TrayWnd", null) == IntPtr.Zero; t++)
                Thread.Sleep(200);
            Thread.Sleep(1500);
            int revived = 0;
            foreach (FolderWin f in wins)
            {
                try
                {
                    // Virtual "::" locations skip the existence check, while file-system folders
                    // that no longer exist are skipped and not counted.
                    if (!f.Path.StartsWith("::") && !Directory.Exists(f.Path))
                        continue;
                    HashSet<long> before = Hwnds();
                    try
                    {
                        dynamic shell = Shell();
                        // If the COM open throws, explorer.exe is started with the quoted path
                        // instead.
                        shell.Open(f.Path);
                    }
                    catch
                    {
                        Process.Start("explorer.exe", "\"" + f.Path + "\"");
                    }
                    // Polls up to 30 × 200 ms, about 6 seconds, for a handle missing from the
                    // before snapshot; if none shows up, the folder is not counted.
                    for (int x = 0; x < 30; x++)
                    {
                        Thread.Sleep(200);
                        long newHwnd = Hwnds().FirstOrDefault(h => !before.Contains(h));
                        if (newHwnd != 0)
                        {
                            if (f.HasPlace)
                            {
                                WINDOWPLACEMENT p = f.Place;
                                if (p.showCmd == 2)
                                    p.showCmd = 7; // 최소화 상태는 활성화 없이 최소화로 복원
                                SetWindowPlacement(new IntPtr(newHwnd), ref p);
                            }
                            revived++;
                            break;
                        }
                    }
                }
                catch { }
            }
            return revived;
        }

        // 탐색기가 이 패키지 안에서 뜨지 않도록 패키지 밖 프로세스로 시작한다.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFOEX
        {
            /// <summary>
            /// cb must be set to the size of this whole struct, including lpAttributeList, for the
            /// extended startup info to be read.
            /// </summary>
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars;
            public int dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError, lpAttributeList;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        /// <summary>
        /// Builds a one-entry process attribute list, starts the executable with it, and reports
        /// only whether creation succeeded. The finally block frees the list and the value on every
        /// path, including the early false returns.
        /// </summary>
        private static bool StartOutsidePackage(string exe)
        {
            IntPtr size = IntPtr.Zero, list = IntPtr.Zero, val = IntPtr.Zero;
            try
            {
                // This first call passes a null list only to learn the required size; its false
                // result is expected and ignored.
                InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
                list = Marshal.AllocHGlobal(size);
                if (!InitializeProcThreadAttributeList(list, 1, 0, ref size)) return false;
                // The attribute value is a 4-byte integer, matching the size passed to
                // UpdateProcThreadAttribute.
                val = Marshal.AllocHGlobal(4);
                Marshal.WriteInt32(val, 4); // 데스크톱 앱 정책: breakaway override
                if (!UpdateProcThreadAttribute(list, 0, (IntPtr)0x20012, val, (IntPtr)4, IntPtr.Zero, IntPtr.Zero))
                    return false;
                STARTUPINFOEX si = new STARTUPINFOEX();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFOEX));
                si.lpAttributeList = list;
                PROCESS_INFORMATION pi;
                // The command line is just the quoted path, held in a StringBuilder because
                // CreateProcessW may write into that buffer. There is no handle inheritance, and
                // the environment and directory are the defaults.
                if (!CreateProcessW(exe, new StringBuilder("\"" + exe + "\""), IntPtr.Zero, IntPtr.Zero,
                    false, 0x00080000, IntPtr.Zero, null, ref si, out pi))
                    return false;
                // Both handles are closed at once because the caller needs only to know that the
                // process started.
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return true;
            }
            catch { return false; }
            finally
            {
                if (list != IntPtr.Zero) { DeleteProcThreadAttributeList(list); Marshal.FreeHGlobal(list); }
                if (val != IntPtr.Zero) Marshal.FreeHGlobal(val);
            }
        }

        /// <summary>
        /// The marker is written before the dialog, so the notice appears once per state folder
        /// even if the dialog is dismissed. If the marker cannot be checked or written, nothing is
        /// shown.
        /// </summary>
        public static void FirstRun(IWin32Window owner)
        {
            try
            {
                if (File.Exists(FirstRunFile)) return;
                File.WriteAllText(FirstRunFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch
            {
                return; // 쓰기 불가 → 조용히 생략
            }
            Refresh();
            AskRestart(owner, "설치를 마쳤습니다.\n탐색기에서 PDF를 우클릭하면 [Iz TXT 변환]이 나옵니다.\n\n메뉴가 안 보이면 [탐색기 다시 시작]을 누르세요.\n(열려 있던 폴더 창은 닫혔다가 다시 열립니다)");
        }

        /// <summary>
        /// Close is both the accept and the cancel button and gets focus when shown, so Enter or
        /// Esc closes without restarting. Only the restart button returns OK. Layout is in 96-DPI
        /// units, scaled by AutoScaleMode.Dpi, and RestartExplorer's result is ignored here.
        /// </summary>
        public static void AskRestart(IWin32Window owner, string text)
        {
            using (Form f = new Form())
            {
                f.Text = "Iz PDF to TXT";
                f.Font = Ui.Font;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = f.MaximizeBox = f.ShowInTaskbar = false;
                f.AutoScaleDimensions = new SizeF(96f, 96f);
                f.AutoScaleMode = AutoScaleMode.Dpi;
                f.ClientSize = new Size(400, 168);
                f.Icon = AppInfo.AppIcon;
                Label inner = new Label();
                inner.Text = text;
                inner.Location = new Point(18, 16);
                inner.Size = new Size(370, 100);
                Button restart = new Button();
                restart.Text = "탐색기 다시 시작";
                restart.Size = new Size(130, 30);
                restart.Location = new Point(154, 122);
                restart.DialogResult = DialogResult.OK;
                Button close = new Button();
                close.Text = "닫기";
                close.Size = new Size(100, 30);
                close.Location = new Point(292, 122);
                close.DialogResult = DialogResult.Cancel;
                f.Controls.AddRange(new Control[] { inner, restart, close });
                f.AcceptButton = close;
                f.CancelButton = close;
                f.Shown += delegate { close.Focus(); };
                if (f.ShowDialog(owner) == DialogResult.OK)
                    RestartExplorer();
            }
        }

        /// <summary>
        /// Written by RestartExplorer as "reopened/recorded" and stays "0/0" until the first
        /// restart.
        /// </summary>
        public static string LastReopen = "0/0";

        /// <summary>
        /// Fields are laid out sequentially in the Win32 order, so the struct can be passed by ref
        /// to Get/SetWindowPlacement.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPLACEMENT
        {
            public int length, flags, showCmd;
            public POINT min, max;
            public RECT normal;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int x, y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int l, t, r, b; }
    }
}
