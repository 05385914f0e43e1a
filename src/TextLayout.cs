/*
 * Plain data holders for laid-out PDF text: single lines with their box and size, per-page line
 * lists with counters, line joins to ask the user about, and the totals and page texts of a layout
 * run.
 */
using System.Collections.Generic;


namespace PdfToTxt
{
    // 글줄 하나
    class TLine
    {
        public string Text;
        public double Top, Bottom, Left, Right;
        public double Size;
        /// <summary>
        /// A line has a position only when Bottom exceeds Top, so a line left at zero coordinates
        /// reports none.
        /// </summary>
        public bool HasPos { get { return Bottom > Top; } }
        public double Center { get { return (Top + Bottom) / 2; } }
        public double FirstWordW;
        public double MaxGap;
    }

    // 한 페이지의 글줄
    class PageLines
    {
        public List<TLine> Lines = new List<TLine>();
        public int Hidden;
        public int HexRemoved;
        public bool Ocr;
    }

    // 사용자에게 물어볼 줄 이음
    class AskItem
    {
        public string Before;
        public string After;
        public bool DefaultJoin;
        public string File;
        public int Page;
    }

    class LayoutResult
    {
        public int Blanks;
        public int Joins;
        public int Asked;
        public int Ambiguous;
        public bool CharWrap;
        public List<string> Pages = new List<string>();
        public List<string> JoinNext = new List<string>();
    }
}
