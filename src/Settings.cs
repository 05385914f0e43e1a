using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PdfToTxt
{
    // 라디오 단추 순서와 같은 순서 (MainForm이 단추 번호를 그대로 값으로 쓴다)
    internal enum OcrMode { Auto, All, None }
    internal enum PageMode { All, Range }
    internal enum SaveMode { Same, Fixed }

    /// <summary>
    /// 창에서 고른 값과 창 자리. 데이터 폴더의 settings.ini 에 "이름=값" 줄로 둔다.
    /// 창과 우클릭 실행(--rc)이 같은 파일을 읽는다.
    /// </summary>
    internal class Settings
    {
        public OcrMode Ocr = OcrMode.Auto;
        public PageMode Pages = PageMode.All;
        public string Range = "";
        public SaveMode SaveTo = SaveMode.Same;
        public string FixedDir = "";
        public bool Separator;
        public bool MarkOcr = true;
        public bool Merge;
        public bool OpenNotepad = true;
        public bool Blank = true;
        public bool JoinLines = true;
        public bool AskAmbiguous;
        public bool HideJunk = true;
        // 창 자리 (WinW나 WinH가 0이면 아직 저장한 적 없음)
        public int WinX, WinY, WinW, WinH;
        public bool WinMax;

        private static string FilePath => Path.Combine(AppInfo.DataDir, "settings.ini");

        /// <summary>없거나 망가진 파일이면 기본값을 돌려준다.</summary>
        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int p = line.IndexOf('=');
                    if (p <= 0) continue;
                    var f = typeof(Settings).GetField(line.Substring(0, p));
                    if (f == null) continue;
                    string v = line.Substring(p + 1);
                    object val = f.FieldType.IsEnum ? Enum.Parse(f.FieldType, v)
                        : Convert.ChangeType(v, f.FieldType, CultureInfo.InvariantCulture);
                    if (f.FieldType.IsEnum && !Enum.IsDefined(f.FieldType, val)) throw new InvalidDataException(line);
                    f.SetValue(s, val);
                }
                return s;
            }
            catch { return new Settings(); }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var f in typeof(Settings).GetFields())
                sb.Append(f.Name).Append('=').Append(Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture)).Append("\r\n");
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
        }

        public Settings Clone() => (Settings)MemberwiseClone();
    }
}
