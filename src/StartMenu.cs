/*
 * Creates, reads and removes a Start menu Programs shortcut to the running exe inside a group
 * folder. It uses the WScript.Shell COM object through late-bound reflection. Shortcut gets a
 * shortcut object for a path, Set and Get read and write its properties, and Register writes the
 * file with Save. FixIfMoved removes a shortcut with the old name, or one whose target or
 * file-name case differs, and then registers again.
 */
using System;
using System.IO;
using System.Reflection;

namespace PdfToTxt
{
    /// <summary>
    /// 시작 메뉴 > 프로그램 아래 "Welvirel Works" 폴더에 바로가기를 건다.
    ///
    /// Windows 에 늘 들어 있는 WScript.Shell COM 객체로 .lnk 를 만든다.
    /// COM 객체는 dynamic 없이 Type.InvokeMember 로 부른다.
    /// </summary>
    static class StartMenu
    {
        public const string Group = "Welvirel Works";
        /// <summary>
        /// Used only to find and delete a shortcut left under this earlier name.
        /// </summary>
        const string OldName = "Welvirel PDF to TXT";

        static string Dir => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), Group);
        public static string LinkPath => Path.Combine(Dir, "Iz PDF to TXT.lnk");

        static object Shortcut(string path)
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            object s = Activator.CreateInstance(t);
            // CreateShortcut returns an object for the path, loading an existing .lnk if there is
            // one; nothing is written to disk until Save is called.
            return t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, s, new object[] { path });
        }

        static void Set(object o, string name, object v) =>
            o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new[] { v });
        static object Get(object o, string name) =>
            o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null);

        public static string RegisteredExe()
        {
            try
            {
                // Checked first because CreateShortcut on a missing file returns an empty shortcut
                // rather than failing.
                if (!File.Exists(LinkPath)) return null;
                string target = Get(Shortcut(LinkPath), "TargetPath") as string;
                return string.IsNullOrEmpty(target) ? null : target;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only checks that the .lnk exists, not which exe it points to.
        /// </summary>
        public static bool IsRegistered => File.Exists(LinkPath);

        public static void Register()
        {
            string exe = AppInfo.ExePath;
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(Dir);
            object sc = Shortcut(LinkPath);
            Set(sc, "TargetPath", exe);
            Set(sc, "WorkingDirectory", Path.GetDirectoryName(exe));
            Set(sc, "IconLocation", exe + ",0");
            Set(sc, "Description", "PDF 글자를 TXT로 뽑기");
            sc.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }

        /// <summary>폴더가 비면 폴더째 치운다.</summary>
        public static void Unregister()
        {
            // The folder is removed only when it is left empty, so other shortcuts in the group
            // survive. Errors from that removal are ignored.
            if (File.Exists(LinkPath)) File.Delete(LinkPath);
            try { if (Directory.Exists(Dir) && Directory.GetFileSystemEntries(Dir).Length == 0) Directory.Delete(Dir); }
            catch { }
        }

        /// <summary>바로가기가 다른 경로를 가리키거나 이름이 다르면 현재 경로로 다시 만든다.</summary>
        public static void FixIfMoved()
        {
            try
            {
                //  옛 이름의 바로가기가 남아 있으면 지우고 새로 만든다
                var other = Path.Combine(Dir, OldName + ".lnk");
                // Finding the old-name shortcut ends the check here, because Register has just
                // written a fresh shortcut.
                if (File.Exists(other)) { File.Delete(other); Register(); return; }
                //  대상 경로나 파일 이름(대소문자 포함)이 다르면 다시 만든다
                if (IsRegistered && (!string.Equals(RegisteredExe(), AppInfo.ExePath, StringComparison.OrdinalIgnoreCase)
                                     || !string.Equals(Path.GetFileName(ActualLinkName()), Path.GetFileName(LinkPath), StringComparison.Ordinal)))
                { File.Delete(LinkPath); Register(); }
            }
            catch { }
        }

        /// <summary>
        /// GetFiles returns names as stored on disk. If the disk holds "iz pdf to txt.lnk", this
        /// returns that spelling, and the ordinal compare in FixIfMoved sees a mismatch. If no file
        /// matches, LinkPath is returned, which always compares equal.
        /// </summary>
        static string ActualLinkName()
        {
            foreach (var f in Directory.GetFiles(Dir, "*.lnk"))
                if (string.Equals(f, LinkPath, StringComparison.OrdinalIgnoreCase)) return f;
            return LinkPath;
        }
    }
}
