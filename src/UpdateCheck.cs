using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PdfToTxt
{
    /// <summary>
    /// 시작할 때마다 새 판이 있는지 본다. 버전 파일은 {"version": "1.0.2.0"} 모양.
    /// </summary>
    internal static class UpdateCheck
    {
        /// <summary>서버의 판이 지금 것보다 새로우면 그 판, 아니면(실패도) null</summary>
        public static async Task<string> NewerVersionAsync()
        {
            string v = await ReadVersionAsync(AppInfo.UpdateUrl);
            // An address given by IZ_UPDATE_URL is the only one tried.
            if (v == null && Environment.GetEnvironmentVariable("IZ_UPDATE_URL") == null)
                v = await ReadVersionAsync(AppInfo.VersionUrlFallback);
            Version got;
            return v != null && Version.TryParse(v, out got) && got > new Version(AppInfo.Version) ? v : null;
        }

        private static async Task<string> ReadVersionAsync(string url)
        {
            try
            {
                // 시작을 붙잡지 않게 짧게 기다린다.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) })
                {
                    var m = Regex.Match(await http.GetStringAsync(url), "\"version\"\\s*:\\s*\"([^\"]*)\"");
                    return m.Success ? m.Groups[1].Value.Trim() : null;
                }
            }
            catch { return null; }
        }
    }
}
