/*
 * Adds, reads and removes an Explorer right-click verb for PDF files in the current user's
 * registry hive. Register writes the verb key and a command line that quotes the running exe.
 * RegisteredExe parses that same quoted form back out, so IsRegistered and FixIfMoved depend on
 * the format Register writes.
 */
using System;
using Microsoft.Win32;

namespace PdfToTxt
{
    /// <summary>
    /// 탐색기 우클릭 메뉴.
    ///
    /// HKCU\Software\Classes\SystemFileAssociations\.pdf\shell\ 아래에 등록한다.
    /// 현재 사용자 영역이라 관리자 권한 없이 바꾼다.
    /// </summary>
    static class ShellMenu
    {
        const string Key = @"Software\Classes\SystemFileAssociations\.pdf\shell\IzPdfToTxt";

        public static string RegisteredExe()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Key + @"\command"))
                {
                    string cmd = k?.GetValue("") as string;
                    // Only a command that starts with a quote is parsed; anything else counts as
                    // not registered.
                    if (string.IsNullOrEmpty(cmd) || !cmd.StartsWith("\"")) return null;
                    int end = cmd.IndexOf('"', 1);
                    // For "C:\a\b.exe" --rc "%1", end is the second quote, so this yields
                    // C:\a\b.exe; end > 1 rejects an empty "" path.
                    return end > 1 ? cmd.Substring(1, end - 1) : null;
                }
            }
            catch { return null; }
        }

        public static bool IsRegistered => RegisteredExe() != null;

        public static void Register()
        {
            string exe = AppInfo.ExePath;
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue("", "Iz TXT 변환");
                k.SetValue("MUIVerb", "Iz TXT 변환");
                k.SetValue("Icon", $"\"{exe}\",0");
                // Player keeps the verb offered when several PDFs are selected at once.
                k.SetValue("MultiSelectModel", "Player");
                using (var c = k.CreateSubKey("command"))
                    c.SetValue("", $"\"{exe}\" --rc \"%1\"");
            }
        }

        /// <summary>
        /// Passing false makes a missing key a no-op instead of an exception.
        /// </summary>
        public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(Key, false);

        /// <summary>등록된 실행 파일 경로가 지금 경로와 다르면 다시 등록한다.</summary>
        public static void FixIfMoved()
        {
            try
            {
                var old = RegisteredExe();
                // When nothing is registered, nothing is added here. Paths are compared without
                // case, so a case-only difference does not trigger re-registration.
                if (old != null && !string.Equals(old, AppInfo.ExePath, StringComparison.OrdinalIgnoreCase))
                    Register();
            }
            catch { }
        }
    }
}
