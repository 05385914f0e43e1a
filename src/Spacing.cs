using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfToTxt
{
    enum JoinKind { Join, Space }

    /// <summary>
    /// Result of Decide: join or space, whether the choice was a judgement call, and the rule that
    /// chose it.
    /// </summary>
    struct JoinDecision
    {
        public JoinKind Kind;
        public bool Ambiguous;          //  붙여도 떼어도 말이 되어 판단이 애매한 경우
        public string Why;              //  왜 그렇게 골랐는지
        public JoinDecision(JoinKind k, string why, bool amb = false)
        { Kind = k; Why = why; Ambiguous = amb; }
    }

    /// <summary>
    /// 줄바꿈을 띄울지 이을지 고른다 — 하이픈·부호·숫자·따옴표·사전·의존명사·조사·어미·
    /// 한 글자 조각 규칙.
    /// </summary>
    static class Spacing
    {
        // 따옴표는 "처럼 양쪽이 같아서 앞뒤를 알 수 없다. U+0022 를 넣지 않는다.
        const string CloseStart = ",.?!;:)]}”’」』》〉…%·";
        const string OpenEnd = "([{“‘「『《〈";
        /// <summary>
        /// Unlike CloseStart, this includes the ASCII quotes, so a line ending in " or ' is spaced.
        /// </summary>
        const string SentenceEnd = ".?!,;:…”’\"')]}」』》〉~";

        // ASCII 영문자인지.
        static bool IsLatin(char c) => c < 128 && char.IsLetter(c);

        static readonly string[] Units = { "시", "분", "초", "년", "월", "일", "개", "명", "원", "번", "층", "살",
            "권", "장", "대", "회", "차", "주", "호", "점", "등", "배", "평", "건", "마리", "그루", "켤레",
            "kg", "g", "cm", "mm", "m", "km", "%", "만", "천", "백", "억" };
        static readonly string[] DepNouns = { "것", "수", "때", "줄", "만큼", "뿐", "듯", "채", "척", "체",
            "바", "적", "리", "터", "김", "법", "턱" };

        static string LastToken(string a)
        {
            int i = a.LastIndexOf(' ');
            // Leading opening brackets and quotes are stripped, so the last word is checked
            // without them.
            return (i >= 0 ? a.Substring(i + 1) : a).TrimStart(OpenEnd.ToCharArray()).TrimStart('"', '\'');
        }

        /// <summary>앞쪽의 한글 음절만 떼어 낸다.</summary>
        static string Core(string t)
        {
            int i = 0;
            while (i < t.Length && Korean.IsSyllable(t[i])) i++;
            return t.Substring(0, i);
        }

        /// <summary>끝쪽의 한글 음절만 떼어 낸다. 끝이 한글이 아니면 그대로 둔다.</summary>
        static string HangulTail(string t)
        {
            int i = t.Length;
            while (i > 0 && Korean.IsSyllable(t[i - 1])) i--;
            return i == 0 ? t : t.Substring(i);
        }

        static string FirstToken(string b, out string next)
        {
            var t = b.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // next is set before the empty check; with no tokens both results are "".
            next = t.Length > 1 ? Core(t[1]) : "";
            if (t.Length == 0) return "";
            return Core(t[0]);
        }

        /// <summary>
        /// An empty array makes TrimEnd and TrimStart remove whitespace.
        /// </summary>
        static readonly char[] None = System.Array.Empty<char>();

        public static bool IsMidWord(string a, string b)
        {
            a = a.TrimEnd(None); b = b.TrimStart(None);
            if (a.Length == 0 || b.Length == 0) return false;
            if (!Korean.IsSyllable(a[a.Length - 1]) || !Korean.IsSyllable(b[0])) return false;

            string last = LastToken(a);
            if (last.Length == 0 || !last.All(Korean.IsSyllable)) return false;

            string next = FirstToken(b, out _);
            if (next.Length == 0) return false;

            //  붙여야 말이 되고, 각각으로는 안 되는 경우만
            bool lv = Korean.Valid(last), nv = Korean.Valid(next);
            return Korean.Valid(last + next) && !(lv && nv);
        }

        /// <summary>줄이 낱말 중간에서 잘린 문서인지 본다 — 낱말 중간 줄바꿈이 2개 이상이고 한글 줄바꿈의 10% 이상이면 그렇다.</summary>
        public static bool DetectCharWrap(IList<(string A, string B)> joins, out int midWord, out int eligible)
        {
            midWord = 0; eligible = 0;
            foreach (var (a, b) in joins)
            {
                string x = a.TrimEnd(None), y = b.TrimStart(None);
                if (x.Length == 0 || y.Length == 0) continue;
                if (!Korean.IsSyllable(x[x.Length - 1]) || !Korean.IsSyllable(y[0])) continue;
                eligible++;
                if (IsMidWord(x, y)) midWord++;
            }
            // Needs at least 2 mid-word breaks, making up 10% or more of eligible breaks. Example:
            // 3 of 25 → 30 >= 25, true; 3 of 40 → false.
            return midWord >= 2 && midWord * 10 >= eligible;
        }

        public static JoinDecision Decide(string a, string b, bool charWrap)
        {
            a = a.TrimEnd(None); b = b.TrimStart(None);
            if (a.Length == 0 || b.Length == 0) return new JoinDecision(JoinKind.Space, "빈 줄");

            char c = a[a.Length - 1];
            char d = b[0];

            // ── 하이픈(줄바꿈 하이픈 재결합)
            if (c == '-' && a.Length >= 2 && IsLatin(a[a.Length - 2]) && IsLatin(d) && char.IsLower(d))
                return new JoinDecision(JoinKind.Join, "하이픈");

            // In word-wrapped documents every break except a hyphen break becomes a space.
            if (!charWrap) return new JoinDecision(JoinKind.Space, "단어 단위 문서");

            // ── 줄이 글자 단위로 잘린 문서용 규칙
            // 1. 다음 줄 첫 글자가 닫는 부호면 붙인다
            if (CloseStart.IndexOf(d) >= 0) return new JoinDecision(JoinKind.Join, "다음 줄이 닫는 부호");

            // 2. 줄이 여는 부호로 끝나면 뒤에 붙인다
            if (OpenEnd.IndexOf(c) >= 0) return new JoinDecision(JoinKind.Join, "여는 부호 뒤");

            // 3. 숫자 이어짐·숫자+단위
            if (char.IsDigit(c))
            {
                // Digits on both sides join, so numbers split across lines are rebuilt.
                if (char.IsDigit(d)) return new JoinDecision(JoinKind.Join, "숫자 이어짐");
                // 다음 줄이 단위로 시작하고, 그 뒤가 글자가 아니거나 한글이어도 첫 낱말이 사전에 없으면 붙인다.
                // (m 으로 시작하는 many 같은 영어 낱말은 단위가 아니다)
                foreach (var u in Units)
                    if (b.StartsWith(u) && (b.Length == u.Length || !char.IsLetter(b[u.Length])
                        || (Korean.IsSyllable(b[u.Length]) && !Korean.Valid(FirstToken(b, out _)))))
                        return new JoinDecision(JoinKind.Join, "숫자+단위");
            }

            // 4. 따옴표: 앞이 문장부호일 때만 닫는 따옴표로 본다
            if (d == '"' && ".?!…~".IndexOf(c) >= 0) return new JoinDecision(JoinKind.Join, "닫는 따옴표");

            // 5. 문장부호 뒤와 영문 낱말 사이는 띄운다
            if (SentenceEnd.IndexOf(c) >= 0) return new JoinDecision(JoinKind.Space, "문장부호 뒤");
            if (IsLatin(c) && IsLatin(d)) return new JoinDecision(JoinKind.Space, "영어 낱말");

            bool bothHangul = Korean.IsSyllable(c) && Korean.IsSyllable(d);
            if (!bothHangul) return new JoinDecision(JoinKind.Space, "기본");    // 영문+한글, 기호+기호

            // ---- 여기부터 한글+한글 ----
            string lastTok = LastToken(a), nextTok = FirstToken(b, out string next2);

            // 영문 약어이거나 조각이 영어·기호로 섞인 경우 끝의 한글만 본다
            if (!lastTok.All(Korean.IsSyllable)) lastTok = HangulTail(lastTok);

            bool va = Korean.Valid(lastTok), vb = Korean.Valid(nextTok), both = Korean.Valid(lastTok + nextTok);

            // 붙여야만 말이 되면 잇는다
            if (both && !(va && vb)) return new JoinDecision(JoinKind.Join, "붙여야 말이 됨");

            if (!both)
            {
                return new JoinDecision(JoinKind.Space, (va && vb) ? "띄워야 말이 됨" : "사전에 없는 말");
            }

            // ---- 붙여도 떼어도 말이 될 때는 문맥으로 고른다 ----
            // [의존명사] 관형사형 뒤에 의존명사가 오면 띄운다
            foreach (var dn in DepNouns)
                if (nextTok.StartsWith(dn) && Korean.Valid(nextTok) && Korean.EndsAdnominal(lastTok))
                    return new JoinDecision(JoinKind.Space, "의존 명사");

            // [조사 모양] 받침 뒤에 은/을/이, 받침 없는 뒤에 는/를/가
            if (Korean.ParticleAgrees(lastTok[lastTok.Length - 1], nextTok) == false)
                return new JoinDecision(JoinKind.Space, "조사 모양이 안 맞음");

            bool mLast = Korean.IsCommonMono(lastTok), mNext = Korean.IsCommonMono(nextTok);

            // [어미·조사] 다음 줄이 어미나 조사뿐이면 잇는다
            if (Korean.IsEnding(nextTok) && !mLast && !mNext) return new JoinDecision(JoinKind.Join, "어미만 남음");
            // A common single-syllable word on either side blocks these joins, since it can stand
            // on its own.
            if (Korean.IsJosa(nextTok) && !mNext) return new JoinDecision(JoinKind.Join, "조사만 남음");

            // [한 글자 조각] 이으면 한 낱말이 되는 조각은 잇는다
            if (((lastTok.Length == 1 && (!mLast || (Korean.IsMonoNoun(lastTok) && !Korean.LooksPredicate(nextTok))))
                 || (nextTok.Length == 1 && !mNext))
                && Korean.SpanningWord(lastTok, nextTok))
                return new JoinDecision(JoinKind.Join, "이으면 한 낱말");
            // Reached only when SpanningWord failed: a lone uncommon syllable is still treated as
            // a fragment.
            if (lastTok.Length == 1 && !mLast) return new JoinDecision(JoinKind.Join, "앞 한 글자 조각");
            if (nextTok.Length == 1 && !mNext) return new JoinDecision(JoinKind.Join, "뒤 한 글자 조각");

            // [이] 다음 낱말이 용언처럼 보이면 조사 '이'로, 아니면 가리키는 말로 본다
            if (nextTok == "이" && next2.Length > 0)
            {
                // Both outcomes are flagged ambiguous.
                return Korean.LooksPredicate(next2) ? new JoinDecision(JoinKind.Join, "조사 + 용언", true)
                                                    : new JoinDecision(JoinKind.Space, "가리키는 말 + 명사", true);
            }

            // Fallback when no rule decides: space, flagged ambiguous.
            return new JoinDecision(JoinKind.Space, "둘 다 말이 됨", true);
        }
    }
}
