using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PdfToTxt
{
    /// <summary>
    /// 오류 신고: 이번 실행의 정보를 글로 만들고, 설명·메일·첨부 파일과 함께 신고 서버로 보낸다.
    /// </summary>
    internal static class Report
    {
        /// <summary>신고에 붙는 정보: 판, 운영체제와 런타임, 쓰던 설정, 글자 인식 상태, 실패한 파일</summary>
        public static string Info(Settings s, IEnumerable<string> errors)
        {
            var sb = new StringBuilder();
            sb.AppendLine(AppInfo.Name + " " + AppInfo.VersionText + " " + AppInfo.KindText);
            sb.AppendLine("OS: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " 64비트" : " 32비트"));
            // Mono only: Mono.Runtime's private GetDisplayName gives its version text.
            var mono = Type.GetType("Mono.Runtime");
            var monoName = mono == null ? null : mono.GetMethod("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static);
            sb.AppendLine(".NET: " + Environment.Version + (monoName != null ? " (Mono " + monoName.Invoke(null, null) + ")" : ""));
            sb.AppendLine(string.Format("설정: ocr={0} pages={1}:{2} save={3}:{4} sep={5} mark={6} merge={7} notepad={8} blank={9} join={10} askamb={11} hide={12}",
                s.Ocr, s.Pages, s.Range, s.SaveTo, s.FixedDir, s.Separator, s.MarkOcr, s.Merge, s.OpenNotepad, s.Blank, s.JoinLines, s.AskAmbiguous, s.HideJunk));
            sb.AppendLine("글자 인식: " + Ocr.Current + (Ocr.PaddleError != null ? " (오류: " + Ocr.PaddleError + ")" : ""));
            sb.AppendLine("실패한 파일:");
            int n = 0;
            foreach (var e in errors) { sb.AppendLine("  " + e); n++; }
            if (n == 0) sb.AppendLine("  없음");
            return sb.ToString();
        }

        /// <summary>
        /// multipart/form-data 로 body, mail, info 와 첨부 파일을 보낸다.
        /// 서버가 받으면 null, 아니면 그 까닭(HTTP 상태나 예외의 글).
        /// </summary>
        public static async Task<string> SendAsync(string url, string body, string mail, string info,
            IEnumerable<string> attachments, CancellationToken token)
        {
            try
            {
                using (var http = new HttpClient())
                using (var form = new MultipartFormDataContent())
                {
                    form.Add(new StringContent(body), "body");
                    form.Add(new StringContent(mail), "mail");
                    form.Add(new StringContent(info), "info");
                    // A file that can't be read throws here and ends as the error text below.
                    foreach (var f in attachments)
                        form.Add(new ByteArrayContent(File.ReadAllBytes(f)), "file", Path.GetFileName(f));
                    using (var r = await http.PostAsync(url, form, token))
                        return r.IsSuccessStatusCode ? null : "HTTP " + (int)r.StatusCode + " " + r.ReasonPhrase;
                }
            }
            // HttpRequestException wraps the real cause (e.g. connection refused), hence the base
            // exception.
            catch (Exception ex) { return ex.GetBaseException().Message; }
        }
    }
}
