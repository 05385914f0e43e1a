/*
 * Holds fixed identity values for the app: its name, id, version text, web addresses, menu caption
 * and a colour palette, plus a few computed properties. UpdateUrl and ReportUrl use an environment
 * variable in place of the built-in address when that variable is set. AppIcon and Logo read
 * images embedded in the assembly. DataDir resolves a per-user folder keyed by Id and creates it
 * on every read.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace PdfToTxt
{
    /// <summary>
    /// 앱 식별정보.
    /// </summary>
    internal static class AppInfo
    {
        public const string Name    = "Vexa PDF to TXT";
        public const string Id      = "pdftotxt";
        public const string Version = "1.0.1.0";
        public const bool   Store   = false;

        public const string HomeUrl       = "https://apps.example";
        public const string VersionUrl    = "https://apps.example/pdftotxt/version.json";
        public const string VersionUrlFallback = "https://apps.example/pdftotxt/version.json";
        public const string ReportUrlDefault = "https://contact.example/report";
        public const string PageUrl       = "https://apps.example/apps/pdftotxt/";
        public const string HowtoUrl      = "https://apps.example/apps/pdftotxt/#howto";
        public const string QnaUrl        = "https://apps.example/qna/?cat=pdftotxt";
        public const string MenuText      = "Vexa TXT 변환";

        /// <summary>
        /// Store is a constant false, so this always yields the second label unless that constant
        /// changes.
        /// </summary>
        public static string KindText => Store ? "정식판" : "베타판";
        public static string VersionText => "V" + Version;
        /// <summary>
        /// When IZ_UPDATE_URL is set, its value replaces VersionUrl. An empty value still counts as
        /// set, because only null falls through to the default.
        /// </summary>
        public static string UpdateUrl => Environment.GetEnvironmentVariable("IZ_UPDATE_URL") ?? VersionUrl;
        /// <summary>Setting IZ_REPORT_URL replaces the report address, in the same way.</summary>
        public static string ReportUrl => Environment.GetEnvironmentVariable("IZ_REPORT_URL") ?? ReportUrlDefault;

        public static string ExePath => Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// Each read builds a new Icon, first from the embedded app.ico and then from the icon
        /// associated with the executable. It returns null when both fail, so callers never see an
        /// exception from here.
        /// </summary>
        public static System.Drawing.Icon AppIcon
        {
            get
            {
                // 삽입된 아이콘을 읽고, 없으면 실행 파일의 아이콘을 쓴다.
                try
                {
                    using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PdfToTxt.app.ico"))
                    {
                        if (s != null) return new System.Drawing.Icon(s);
                    }
                }
                catch { }
                try { return Icon.ExtractAssociatedIcon(ExePath); } catch { return null; }
            }
        }

        public static System.Drawing.Image Logo
        {
            get
            {
                // Copies the decoded image into a new Bitmap so the result stays usable after the
                // resource stream and the source image are disposed.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PdfToTxt.logo.png"))
                using (var img = System.Drawing.Image.FromStream(s))
                    return new Bitmap(img);
            }
        }

        /// <summary>로컬 데이터는 실행 폴더가 아닌 LocalAppData 아래에 둔다</summary>
        public static string DataDir
        {
            get
            {
                // Directory.CreateDirectory does nothing when the folder already exists, so every
                // read both returns the path and makes sure the folder is there.
                var d = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalleTo", Id);
                Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>본색 — 진한 주황 / 네이비</summary>
        public static readonly Color Accent = Color.FromArgb(196, 86, 18);
        public static readonly Color AccentDark = Color.FromArgb(156, 68, 14);
        public static readonly Color Navy = Color.FromArgb(31, 58, 104);
        public static readonly Color Ok = Color.FromArgb(29, 122, 51);
        public static readonly Color Bad = Color.FromArgb(179, 38, 30);
        public static readonly Color Dim = Color.FromArgb(120, 120, 120);
    }
}
