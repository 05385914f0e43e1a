using System.Threading.Tasks;

namespace PdfToTxt
{
    /// <summary>
    /// 글자 인식 앞단. 엔진은 Paddle(PP-OCRv5 한국어) 하나뿐이다.
    /// </summary>
    internal static class Ocr
    {
        // 처음 읽을 때 엔진을 불러온다(ocrinfo가 그 시간을 잰다).
        public static bool UsePaddle => Paddle.Available;
        public static string PaddleError => Paddle.LoadError;

        public static bool Available => Paddle.Available;
        // Paddle의 인식 모델이 한국어 모델이다.
        public static bool HasKorean => Paddle.Available;
        public static string Current => Paddle.Available ? Paddle.ModelName : "없음";
        public static string Languages => Paddle.Available ? "한국어, 영어" : "없음";

        /// <summary>인식용으로 그리는 쪽의 긴 변(픽셀). 검출은 DetLimit로 줄여 보고, 인식은 이 그림에서 그대로 읽는다.</summary>
        public const int MaxSide = 2000;

        /// <summary>엔진을 뒤에서 미리 불러 둔다(기다리지 않음).</summary>
        public static void WarmUp() => Task.Run(() => Paddle.Available);

        /// <summary>쪽을 그려 읽은 글줄. Ocr = true.</summary>
        public static Task<PageLines> ReadPageLinesAsync(Pdf pdf, int index)
            => Task.Run(() =>
            {
                int w, h;
                byte[] rgb = pdf.RenderRgb(index, MaxSide, out w, out h);
                return new PageLines { Lines = Paddle.ReadLines(rgb, w, h), Ocr = true };
            });
    }
}
