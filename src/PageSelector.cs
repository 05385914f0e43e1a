/*
 * Turns page lists such as "1-3, 5" into a validation message or into sorted, unique page numbers
 * inside the document. Both methods split tokens the same way, but Select silently drops tokens
 * that Validate would report. PageKind marks a page as scanned when it has an image and fewer than
 * 10 characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfToTxt
{
    internal struct PageKind
    {
        public int Chars;
        public bool HasImage;
        /// <summary>글자가 거의 없고 이미지가 있으면 스캔본으로 본다</summary>
        public bool IsScan => Chars < 10 && HasImage;
    }

    /// <summary>
    /// "1-3, 5, 9-10" 형식 파싱과 유효성 검사.
    /// </summary>
    internal static class PageSelector
    {
        /// <summary>형식이 맞지 않으면 사유를, 맞으면 null</summary>
        public static string Validate(string range)
        {
            if (string.IsNullOrWhiteSpace(range)) return "범위를 입력하세요. (예: 1-3, 5)";
            // Commas and spaces both separate tokens. For example, "1 - 3" yields a lone "-",
            // whose two empty halves fail parsing and are reported.
            foreach (var part in range.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var seg = part.Split('-');
                if (seg.Length == 1)
                {
                    // Rejects 0. A negative number such as "-2" splits into two parts and fails as
                    // a range.
                    if (!int.TryParse(seg[0], out var n) || n < 1) return "범위가 올바르지 않습니다: " + part;
                }
                else if (seg.Length == 2)
                {
                    // Reversed ranges such as "5-3" are rejected.
                    if (!int.TryParse(seg[0], out var a) || !int.TryParse(seg[1], out var b) || a < 1 || b < a)
                        return "범위가 올바르지 않습니다: " + part;
                }
                else return "범위가 올바르지 않습니다: " + part;
            }
            return null;
        }

        /// <summary>쪽 번호를 중복 없이 오름차순으로 돌려준다. 문서 밖의 쪽은 뺀다.</summary>
        public static List<int> Select(PageMode mode, string range, int pageCount)
        {
            var list = new List<int>();
            switch (mode)
            {
                case PageMode.All:
                    for (int i = 1; i <= pageCount; i++) list.Add(i);
                    break;
                case PageMode.Range:
                    // SortedSet removes duplicates and orders the pages. For example, "3, 1-3"
                    // gives 1, 2, 3.
                    var set = new SortedSet<int>();
                    foreach (var part in (range ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var seg = part.Split('-');
                        if (seg.Length == 1 && int.TryParse(seg[0], out var n))
                        { if (n >= 1 && n <= pageCount) set.Add(n); }
                        else if (seg.Length == 2 && int.TryParse(seg[0], out var a) && int.TryParse(seg[1], out var b))
                        { for (int p = Math.Max(1, a); p <= Math.Min(b, pageCount); p++) set.Add(p); }
                    }
                    list.AddRange(set);
                    break;
            }
            // A mode other than All or Range returns an empty list.
            return list;
        }
    }
}
