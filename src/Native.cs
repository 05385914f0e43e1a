/*
 * Finds, loads and initialises the native PDF engine, and exposes its text, render, page,
 * annotation, search and save functions plus the structs they exchange. LoadEngine must run before
 * any other call into the engine. Loading uses the DLL beside the executable when one exists;
 * otherwise it unpacks a gzip-compressed embedded copy into a per-version cache folder. The full
 * path is loaded first so that every later DllImport binds to that file. LoadEngine also sets
 * EnginePath and ExtractSec, which other code can read for diagnostics.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PdfToTxt
{
    internal static class Native
    {
        /// <summary>
        /// D is both the DllImport module name and the file name used to build the side and cache
        /// paths, so the module loaded by full path has the same name that the DllImport
        /// declarations resolve.
        /// </summary>
        const string D = "pdfium.dll";
        // 엔진 캐시 폴더명 — 새 pdfium로 바꾸면 숫자를 올려 새 폴더에 풀어 둠.
        public const string EngineVersion = "158.0.8125";
        /// <summary>
        /// These are bit flags, combined with | for the flags argument of FPDF_RenderPageBitmap.
        /// </summary>
        public const int FPDF_ANNOT = 0x01, FPDF_PRINTING = 0x0800;
        public const int FPDFBitmap_BGRA = 4;
        public const int FPDF_ANNOT_SQUARE = 5, FPDF_ANNOT_HIGHLIGHT = 9, FPDF_ANNOT_INK = 15;
        public const int FPDF_ANNOT_FLAG_PRINT = 4;       // 인쇄 플래그(펜 글자도 나옴)
        /// <summary>
        /// FPDF_ERR_PASSWORD is the FPDF_GetLastError code for a missing or wrong password.
        /// FPDF_NO_INCREMENTAL is meant for the flags argument of FPDF_SaveAsCopy.
        /// </summary>
        public const uint FPDF_ERR_PASSWORD = 4, FPDF_NO_INCREMENTAL = 2;
        // 엔진 DLL 불러오기: EXE 폴더에 있으면 그대로, 없으면 데이터 폴더 캐시에 풀어서 씀.
        private static volatile bool loaded; private static readonly object loadLock = new object();
        /// <summary>
        /// SetLastError = true keeps the Windows error code, so Marshal.GetLastWin32Error in
        /// LoadEngineOnce can report why loading failed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string path);

        [DllImport(D)] public static extern void FPDF_InitLibrary();
        [DllImport(D)] public static extern uint FPDF_GetLastError();
        // 암호는 ANSI 문자열로 넘김.
        [DllImport(D, CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr size, string password);
        [DllImport(D)] public static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport(D)] public static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport(D)] public static extern int FPDF_GetPageSizeByIndex(IntPtr doc, int index, out double w, out double h);
        [DllImport(D)] public static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport(D)] public static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(D)] public static extern IntPtr FPDF_CreateNewDocument();

        /// <summary>
        /// When scan0 is IntPtr.Zero, pdfium allocates the pixel buffer itself. The bitmap must
        /// later be released with FPDFBitmap_Destroy.
        /// </summary>
        [DllImport(D)] public static extern IntPtr FPDFBitmap_CreateEx(int w, int h, int format, IntPtr scan0, int stride);
        [DllImport(D)] public static extern int FPDFBitmap_FillRect(IntPtr bmp, int l, int t, int w, int h, uint color);
        [DllImport(D)] public static extern void FPDFBitmap_Destroy(IntPtr bmp);
        [DllImport(D)] public static extern void FPDF_RenderPageBitmap(IntPtr bmp, IntPtr page, int sx, int sy, int w, int h, int rotate, int flags);

        /// <summary>
        /// Converts between page space and pixels. The sx, sy, w, h and rotate arguments must match
        /// those used for FPDF_RenderPageBitmap, or the mapped points drift from the drawn image.
        /// </summary>
        [DllImport(D)] public static extern int FPDF_DeviceToPage(IntPtr page, int sx, int sy, int w, int h, int rotate, int dx, int dy, out double px, out double py);
        [DllImport(D)] public static extern int FPDF_PageToDevice(IntPtr page, int sx, int sy, int w, int h, int rotate, double px, double py, out int dx, out int dy);

        [DllImport(D)] public static extern void FPDFPage_Delete(IntPtr doc, int index);
        [DllImport(D)] public static extern int FPDF_MovePages(IntPtr doc, int[] indices, uint len, int dest);
        [DllImport(D)] public static extern int FPDF_ImportPagesByIndex(IntPtr dest, IntPtr src, int[] indices, uint len, int index);
        [DllImport(D)] public static extern int FPDFPage_GetRotation(IntPtr page);
        [DllImport(D)] public static extern void FPDFPage_SetRotation(IntPtr page, int rotate);

        [DllImport(D)] public static extern IntPtr FPDFPage_CreateAnnot(IntPtr page, int subtype);
        [DllImport(D)] public static extern void FPDFPage_CloseAnnot(IntPtr annot);
        [DllImport(D)] public static extern int FPDFPage_GetAnnotCount(IntPtr page);
        [DllImport(D)] public static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int index);
        [DllImport(D)] public static extern int FPDFPage_RemoveAnnot(IntPtr page, int index);
        [DllImport(D)] public static extern int FPDFAnnot_GetSubtype(IntPtr annot);
        [DllImport(D)] public static extern int FPDFAnnot_SetColor(IntPtr annot, int type, uint r, uint g, uint b, uint a);
        /// <summary>
        /// Passing the struct by ref hands pdfium a pointer to one quadrilateral per call, so
        /// several highlighted areas need several calls.
        /// </summary>
        [DllImport(D)] public static extern int FPDFAnnot_AppendAttachmentPoints(IntPtr annot, ref FS_QUADPOINTSF q);
        [DllImport(D)] public static extern int FPDFAnnot_SetRect(IntPtr annot, ref FS_RECTF r);
        [DllImport(D)] public static extern int FPDFAnnot_GetRect(IntPtr annot, out FS_RECTF r);
        [DllImport(D)] public static extern int FPDFAnnot_SetFlags(IntPtr annot, int flags);
        [DllImport(D)] public static extern int FPDFAnnot_GetColor(IntPtr annot, int type, out uint r, out uint g, out uint b, out uint a);
        [DllImport(D)] public static extern int FPDFAnnot_SetAP(IntPtr annot, int mode, IntPtr value);

        /// <summary>
        /// pdfium streams the saved bytes through the WriteBlock pointer in the struct during this
        /// call, so whatever that pointer refers to must stay alive until the call returns.
        /// </summary>
        [DllImport(D)] public static extern int FPDF_SaveAsCopy(IntPtr doc, ref FPDF_FILEWRITE w, uint flags);

        // 이미지 객체(type FPDF_PAGEOBJ_IMAGE = 3)
        public const int FPDF_PAGEOBJ_IMAGE = 3;
        [DllImport(D)] public static extern int FPDFPage_CountObjects(IntPtr page);
        [DllImport(D)] public static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
        [DllImport(D)] public static extern int FPDFPageObj_GetType(IntPtr obj);
        [DllImport(D)] public static extern int FPDFImageObj_GetImagePixelSize(IntPtr obj, out uint w, out uint h);
        [DllImport(D)] public static extern int FPDFPageObj_GetBounds(IntPtr obj, out float left, out float bottom, out float right, out float top);

        [DllImport(D)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport(D)] public static extern void FPDFText_ClosePage(IntPtr tp);
        [DllImport(D)] public static extern int FPDFText_CountChars(IntPtr tp);
        /// <summary>
        /// CharSet.Unicode marshals buf as 2-byte UTF-16 units, so the returned count is in UTF-16
        /// units rather than code points.
        /// </summary>
        [DllImport(D, CharSet = CharSet.Unicode)] public static extern int FPDFText_GetText(IntPtr tp, int start, int count, [Out] char[] buf);
        [DllImport(D)] public static extern uint FPDFText_GetUnicode(IntPtr tp, int index);
        [DllImport(D)] public static extern int FPDFText_IsGenerated(IntPtr tp, int index);   // 생성된 문자(줄바꿈/열 패딩)=1, 본문=0
        [DllImport(D)] public static extern int FPDFText_GetLooseCharBox(IntPtr tp, int index, out FS_RECTF rect);
        [DllImport(D)] public static extern double FPDFText_GetFontSize(IntPtr tp, int index);
        [DllImport(D)] public static extern int FPDFText_GetFillColor(IntPtr tp, int index, out uint r, out uint g, out uint b, out uint a);
        [DllImport(D)] public static extern IntPtr FPDFText_GetTextObject(IntPtr tp, int index);
        [DllImport(D)] public static extern int FPDFTextObj_GetTextRenderMode(IntPtr textObj);
        // 페이지 크기·좌표 관련 함수들
        [DllImport(D)] public static extern int FPDF_GetPageBoundingBox(IntPtr page, out FS_RECTF rect);
        [DllImport(D)] public static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport(D)] public static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport(D)] public static extern int FPDFText_GetCharIndexAtPos(IntPtr tp, double x, double y, double xt, double yt);
        [DllImport(D)] public static extern int FPDFText_CountRects(IntPtr tp, int start, int count);
        [DllImport(D)] public static extern int FPDFText_GetRect(IntPtr tp, int i, out double l, out double t, out double r, out double b);

        /// <summary>
        /// The search string goes to pdfium as UTF-16. Each handle returned here must be released
        /// with FPDFText_FindClose.
        /// </summary>
        [DllImport(D, CharSet = CharSet.Unicode)] public static extern IntPtr FPDFText_FindStart(IntPtr tp, string what, uint flags, int start);
        [DllImport(D)] public static extern int FPDFText_FindNext(IntPtr h);
        [DllImport(D)] public static extern int FPDFText_GetSchResultIndex(IntPtr h);
        [DllImport(D)] public static extern int FPDFText_GetSchCount(IntPtr h);
        [DllImport(D)] public static extern void FPDFText_FindClose(IntPtr h);

        // 실제로 불러온 pdfium.dll의 전체 경로.
        public static string EnginePath { get; private set; }

        /// <summary>EnginePath 돌려주기(체크용, 진단).</summary>
        public static string EnginePathOrLoad()
        {
            // Failures are turned into "(message)" so a diagnostic display gets a string instead
            // of an exception.
            try { LoadEngine(); return EnginePath; }
            catch (Exception e) { return "(" + e.Message + ")"; }
        }
        /// <summary>
        /// This is the wall-clock time of one LoadEngineOnce run and stays 0 until the engine
        /// loads. It is short when the side DLL is used and longer on the first run, when
        /// decompression is included.
        /// </summary>
        public static double ExtractSec { get; private set; }   // 엔진(pdfium.dll) 준비

        /// <summary>pdfium.dll 불러오기(없을 때만 뽑기) — FPDF_InitLibrary 호출.</summary>
        public static void LoadEngine()
        {
            // This is double-checked locking. Because loaded is volatile and is set only after
            // FPDF_InitLibrary, this fast path never lets a thread through before initialisation
            // finishes.
            if (loaded) return;
            lock (loadLock) { if (loaded) return; LoadEngineOnce(); }
        }
        private static void LoadEngineOnce()
        {
            DateTime t0 = DateTime.Now;
            // ① EXE 곁에 pdfium.dll이 있으면 그걸 바로 씀(압축 풀기 없음).
            string side = Path.Combine(Path.GetDirectoryName(AppInfo.ExePath) ?? "", D);
            string dll;
            if (File.Exists(side))
            {
                dll = side;                              // 이미 온디스크 → 풀기 없이 바로 불러오기
            }
            else
            {
                // ② 폴백(최초 1회) — 내장 리소스를 캐시 폴더에 풀어 둠
                string eng = Path.Combine(AppInfo.DataDir, "engine", EngineVersion);
                dll = Path.Combine(eng, D);
                if (!File.Exists(dll))
                {
                    Directory.CreateDirectory(eng);
                    // 고유 이름으로 풀어 넣기(.tmp) → Move
                    string tmp = dll + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    // If the resource name does not match, s is null and the GZipStream
                    // constructor throws. The failure surfaces to the caller and loaded stays
                    // false.
                    using (Stream s = Assembly.GetExecutingAssembly()
                                              .GetManifestResourceStream("PdfToTxt.pdfium.dll.gz"))
                    using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress))
                    using (FileStream o = File.Create(tmp))
                        gz.CopyTo(o);
                    // If Move fails for any reason, such as another process having already placed
                    // the file, the temp copy is removed and the existing file is used. If no file
                    // exists, LoadLibraryW below fails and reports the path.
                    try { File.Move(tmp, dll); }
                    catch { try { File.Delete(tmp); } catch { } }   // 동시에 이미 만들어졌으면 한쪽을 받아들임
                }
            }
            // ③ LoadLibraryW로 '전체 경로'를 먼저 불러옴
            //    — DllImport("pdfium.dll")가 다른 곳의 pdfium을 잡지 않도록 경로를 확정.
            if (LoadLibraryW(dll) == IntPtr.Zero)
                throw new Exception("PDF 엔진을 불러오지 못했습니다: " + dll +
                                    " (오류 " + Marshal.GetLastWin32Error() + ")");
            // EnginePath is set only after a successful load, so EnginePathOrLoad never reports a
            // path that failed.
            EnginePath = dll;
            // The library must be initialised once before documents are opened. Setting loaded
            // afterwards keeps the order that LoadEngine's fast path relies on.
            FPDF_InitLibrary();                          // 여는 함수 호출 전에 한 번
            loaded = true;
            ExtractSec = (DateTime.Now - t0).TotalSeconds;
        }
    }

    // pdfium 구조체 (fpdfview.h, fpdf_save.h 와 같은 배치)
    [StructLayout(LayoutKind.Sequential)]
    internal struct FS_RECTF { public float left, top, right, bottom; }

    /// <summary>
    /// These are the four corner points of one quadrilateral. Sequential layout keeps the eight
    /// floats in declaration order, matching the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FS_QUADPOINTSF { public float x1, y1, x2, y2, x3, y3, x4, y4; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FPDF_FILEWRITE
    {
        /// <summary>
        /// pdfium reads this field as the struct version before it uses WriteBlock.
        /// </summary>
        public int version;
        /// <summary>
        /// This is a native-callable function pointer, such as one made from a delegate. pdfium
        /// calls it with pThis, a data pointer and a byte count for each block it writes.
        /// </summary>
        public IntPtr WriteBlock;   // int (*)(FPDF_FILEWRITE* pThis, const void* data, unsigned long size)
    }
}
