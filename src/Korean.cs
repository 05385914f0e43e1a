/*
 * Decides whether a run of Hangul syllables can be a Korean word. It uses a tagged word list
 * loaded once from a gzip resource, plus particle and ending sets generated from the fixed arrays
 * below. Valid and LooksPredicate first require every character to be a precomposed syllable. They
 * then try dictionary tags, a noun plus a particle, and stem plus ending splits. The splits undo
 * vowel contraction, endings fused into a final consonant, and irregular stem changes, all by
 * Unicode syllable arithmetic. The dictionary and the generated sets are built lazily on first use
 * and then shared by all callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PdfToTxt
{
    // =============================================================================
    //  단어 검증: 사전(품사 표지) + 조사·어미 목록으로 낱말이 되는지 본다.
    // =============================================================================
    static class Korean
    {
        /// <summary>
        /// Guards the one-time load of words; the getter holds it for the whole read, so concurrent
        /// first callers wait and then share one instance.
        /// </summary>
        static readonly object gate = new object();
        static Dictionary<string, string> words;

        /// <summary>
        /// Source of the gzipped list, read only on the first access to Words, so a replacement
        /// must be assigned before that; each line is a word, a tab, then a string of one-letter
        /// tags.
        /// </summary>
        public static Func<Stream> OpenWords =
            () => Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("PdfToTxt.ko_words.gz");

        /// <summary>
        /// Unicode precomposed Hangul block: syllable = SBase + (initial × 21 + medial) × 28 +
        /// final, where final 0 means no batchim.
        /// </summary>
        const int SBase = 0xAC00, SCount = 11172;
        /// <summary>
        /// Final-consonant indices in that formula: ㄴ, ㄹ, ㅁ, ㅂ, ㅅ, ㅆ, ㄷ.
        /// </summary>
        const int J_N = 4, J_L = 8, J_M = 16, J_B = 17, J_S = 19, J_SS = 20, J_D = 7;
        /// <summary>
        /// Medial-vowel indices, used by Unmerge to rebuild the vowel that existed before
        /// contraction.
        /// </summary>
        const int V_A = 0, V_AE = 1, V_EO = 4, V_E = 5, V_YEO = 6, V_O = 8, V_WA = 9,
                  V_WAE = 10, V_OE = 11, V_U = 13, V_WO = 14, V_EU = 18, V_I = 20;

        /// <summary>
        /// Particle set and ending set filled by BuildTables; a null ends means they are not built
        /// yet.
        /// </summary>
        static HashSet<string> josa, ends;

        static Dictionary<string, string> Words
        {
            get
            {
                lock (gate)
                {
                    if (words != null) return words;
                    Dictionary<string, string> d = new Dictionary<string, string>(280000);
                    try
                    {
                        using (Stream s = OpenWords())
                        using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress))
                        using (StreamReader r = new StreamReader(gz, Encoding.UTF8))
                        {
                            string line;
                            while ((line = r.ReadLine()) != null)
                            {
                                int tab = line.IndexOf('\t');
                                // A line with no tab, or with the tab first, carries no word and
                                // is skipped; a repeated word keeps the tags of its last line.
                                if (tab <= 0) continue;
                                d[line.Substring(0, tab)] = line.Substring(tab + 1);
                            }
                        }
                    }
                    catch { /* 사전이 없으면 빈 사전으로 간다 */ }
                    // Whatever was read before a failure is kept and cached, so an absent or
                    // unreadable resource is never retried and lookups simply find less.
                    return words = d;
                }
            }
        }
        /// <summary>
        /// Reading this forces the dictionary load.
        /// </summary>
        public static int WordCount { get { return Words.Count; } }

        static bool Has(string w, char code)
        {
            string t;
            // True only when the word is listed and its tag string contains the letter, e.g. tags
            // "NV" satisfy both N and V.
            return Words.TryGetValue(w, out t) && t.IndexOf(code) >= 0;
        }
        static bool IsNoun(string w) { return Has(w, 'N'); }

        public static bool IsSyllable(char c) { return c >= SBase && c < SBase + SCount; }
        /// <summary>
        /// Splits the syllable offset: 간 (U+AC04) has offset 4, giving Jong 4 (ㄴ), Jung 0 (ㅏ) and
        /// Cho 0 (ㄱ).
        /// </summary>
        static int Jong(char c) { return (c - SBase) % 28; }
        static int Jung(char c) { return ((c - SBase) / 28) % 21; }
        static int Cho(char c) { return (c - SBase) / 28 / 21; }
        /// <summary>
        /// Inverse of the three accessors; WithJong replaces only the final, so 가 with J_L gives 갈.
        /// </summary>
        static char Make(int cho, int jung, int jong) { return (char)(SBase + (cho * 21 + jung) * 28 + jong); }
        static char WithJong(char c, int jong) { return Make(Cho(c), Jung(c), jong); }
        public static bool HasBatchim(char c) { return IsSyllable(c) && Jong(c) != 0; }

        /// <summary>
        /// Finals that can carry a fused ending, mapped to the compatibility jamo that begins such
        /// endings in EndBase, such as ㄴ다, ㄹ까 and ㅂ니다.
        /// </summary>
        static readonly Dictionary<int, char> JongJamo = new Dictionary<int, char>
        {
            { J_N,'ㄴ' }, { J_L,'ㄹ' }, { J_M,'ㅁ' }, { J_B,'ㅂ' }, { J_SS,'ㅆ' }
        };
        // 조사 (기본)
        static readonly string[] JosaBase = { "이", "가", "은", "는", "을", "를", "에", "에서", "에게", "에게서", "한테", "한테서", "께", "께서", "의", "도", "만",
            "로", "으로", "와", "과", "랑", "이랑", "하고", "나", "이나", "든지", "이든지", "까지", "부터", "처럼", "보다", "마다", "조차", "마저", "밖에",
            "뿐", "대로", "같이", "요", "아", "야", "여", "이여", "로서", "으로서", "로써", "으로써", "더러", "보고", "이며", "며", "커녕", "은커녕",
            "는커녕", "치고", "라도", "이라도", "나마", "이나마", "야말로", "이야말로", "인들", "들", "씩", "께로", "에로", "으로부터", "로부터", "서",
            "에다", "에다가", "이고", "고", "하며" };
        // 서술격 조사 (받침 없는 말 뒤에서는 '이'가 빠지기도 한다)
        static readonly string[] CopulaForms = { "이다", "다", "이야", "야", "이에요", "예요", "이었다", "였다", "입니다", "이고", "고", "이며", "며", "이면", "면",
            "이라", "라", "이라고", "라고", "이라서", "라서", "인", "일", "임", "이지만", "지만", "이니까", "니까", "이든", "든", "이었고", "였고",
            "이었던", "였던", "이던", "던", "이네", "네", "이지", "지", "이죠", "죠", "이라는", "라는", "이란", "란", "이었는데", "였는데", "인데",
            "이었어", "였어", "이에요", "이었습니다", "였습니다", "인지", "일지", "이랑" };
        // 단독 어미
        static readonly string[] EndBase = { "다", "고", "게", "지", "지만", "지요", "죠", "지도", "지는", "기", "기에", "기로", "기도", "기는", "기를", "기가",
            "기까지", "기만", "도록", "는", "는데", "는지", "는가", "느냐", "네", "네요", "더라", "더라도", "더니", "던", "던데", "던지", "다가", "다가도",
            "다면", "다니", "다고", "다는", "다며", "자", "자고", "자마자", "거나", "거든", "건만", "냐", "나요", "구나", "군", "군요", "는구나",
            "잖아", "잖아요", "고서", "고는", "고도", "고요", "게요", "게끔", "든지", "든가", "길래", "습니다", "습니까", "습니다만",
            "는다", "는다고", "는다는", "는다면", "는대", "는다며", "대", "대요", "래", "래요", "더군", "던가", "겠지", "소", "오", "세", "면", "면서",
            "며", "니", "니까", "니까요", "러", "려고", "려면", "려는", "려", "세요", "셨", "셔", "셔서", "셔도", "셔요", "십시오", "시오", "마", "므로",
            "나", "냐", "라", "라고", "라는", "라며", "렴", "리라", "리", "련만", "니라", "으면", "으면서", "으며", "으니", "으니까", "으러", "으려고", "으려면",
            "으려는", "으려", "으세요", "으셨", "으셔", "으셔서", "으십시오", "으시오", "으마", "으므로", "으나", "으냐", "으라", "으라고", "으라는", "으라며",
            "으렴", "으리라", "으리", "으련만", "으니라", "시", "으시", "은", "은데", "은지", "은가", "은걸", "을", "을게", "을게요", "을까", "을까요",
            "을래", "을래요", "을지", "을수록", "을지라도", "을망정", "음", "읍시다", "ㄴ", "ㄴ다", "ㄴ다고", "ㄴ다는", "ㄴ다면", "ㄴ다며", "ㄴ대", "ㄴ데",
            "ㄴ지", "ㄴ가", "ㄴ걸", "ㄴ즉", "ㄹ", "ㄹ게", "ㄹ게요", "ㄹ까", "ㄹ까요", "ㄹ래", "ㄹ래요", "ㄹ지", "ㄹ수록", "ㄹ지라도", "ㄹ망정", "ㅁ",
            "ㅂ니다", "ㅂ니까", "ㅂ시다", "ㅂ니다만", "어", "어서", "어도", "어야", "어야지", "어요", "어라", "어야만", "어서는", "어다", "어다가",
            "아", "아서", "아도", "아야", "아야지", "아요", "아라", "아다가", "었", "았", "었었", "았었", "ㅆ" };
        /// <summary>
        /// Tense, future and honorific infixes that BuildTables places before final endings.
        /// </summary>
        static readonly string[] PreFinal = { "었", "았", "였", "었었", "았었", "겠", "었겠", "았겠", "시", "으시", "셨",
            "으셨", "셨겠", "ㅆ", "ㅆ겠" };
        // 보조용언 (지다, 버리다, 보다...)
        static readonly string[] AuxStem = { "지", "버리", "보", "주", "놓", "두", "내", "오", "가", "드리", "대", "있" };

        static void BuildTables()
        {
            if (ends != null) return;
            // Particles also include copula forms, so 이다 or 였다 after a noun passes as a particle.
            HashSet<string> j = new HashSet<string>(JosaBase.Concat(CopulaForms));
            foreach (string b in JosaBase)
                foreach (string p in new[] { "는", "은", "도", "만", "의", "를", "을", "에", "부터", "까지", "요", "야" })
                    j.Add(b + p);
            // Puts plural 들 before any particle or copula form, e.g. 들이 or 들이다.
            foreach (string b in JosaBase.Concat(CopulaForms).ToList()) j.Add("들" + b);
            HashSet<string> e = new HashSet<string>();
            // Past and past-honorific pieces are removed from the final list because they only
            // stand before another ending; they return through PreFinal.
            List<string> fin = EndBase.Where(x => x != "었" && x != "았" && x != "었었" && x != "았었" && x != "ㅆ" && x != "셨" && x != "으셨").ToList();
            foreach (string x in fin) e.Add(x);
            foreach (string pf in PreFinal)
                foreach (string x in fin)
                    if (!(pf.EndsWith("시") && (x.StartsWith("어") || x.StartsWith("아")))) e.Add(pf + x);
            // 어/아 + 보조용언 + (선어말어미) + 어미
            foreach (string av in new[] { "어", "아" })
                foreach (string a in AuxStem)
                {
                    // Connective plus auxiliary stem, e.g. 어 + 버리; the next loops add endings to
                    // it, and infix combinations use only the first 40 final endings in array
                    // order.
                    e.Add(av + a);
                    foreach (string x in fin) e.Add(av + a + x);
                    foreach (string pf in PreFinal)
                        foreach (string x in fin.Take(40)) e.Add(av + a + pf + x);
                }
            // 활용하는 보조용언 (져 · 줘 · 봐 · 와)
            var auxForm = new Dictionary<string, string[]>
            {
                { "지", new[] { "져", "졌" } }, { "보", new[] { "봐", "봤" } }, { "주", new[] { "줘", "줬" } },
                { "버리", new[] { "버려", "버렸" } }, { "오", new[] { "와", "왔" } }, { "가", new[] { "가", "갔" } },
                { "내", new[] { "내", "냈" } }, { "두", new[] { "둬", "뒀" } }, { "드리", new[] { "드려", "드렸" } },
                { "대", new[] { "대", "댔" } }
            };
            foreach (string av in new[] { "어", "아" })
                foreach (var kv in auxForm)
                {
                    // Each auxiliary has a contracted present and past form, e.g. 어 + 봤 + 다 gives
                    // 어봤다.
                    string cur = kv.Value[0], past = kv.Value[1];
                    e.Add(av + cur);
                    // Only these few suffixes follow the present form, e.g. 어져서.
                    foreach (string x in new[] { "서", "도", "야", "요", "라", "" }) e.Add(av + cur + x);
                    foreach (string x in fin) e.Add(av + past + x);
                    foreach (string x in fin)
                        if (x.StartsWith("어")) e.Add(av + past + x);
                }
            // Final endings followed by 는, 도, 요 or 만, e.g. 다는; looping over fin rather than e
            // keeps these from stacking further.
            foreach (string x in fin.ToList())
                foreach (string p in new[] { "는", "도", "요", "만" }) e.Add(x + p);
            josa = j;
            ends = e;
        }

        // =====================================================================
        //  단어가 되는지 본다
        // =====================================================================
        static readonly Dictionary<string, bool> memo = new Dictionary<string, bool>();

        /// <summary>
        /// Accepts only a non-empty all-syllable string; results are memoised per string, and the
        /// memo is emptied once it holds over 20000 entries, before the new result is stored.
        /// </summary>
        public static bool Valid(string x)
        {
            if (string.IsNullOrEmpty(x) || !x.All(IsSyllable)) return false;
            lock (memo) { bool v; if (memo.TryGetValue(x, out v)) return v; }
            // ValidCore reads josa and ends directly, so the tables must exist first.
            BuildTables();
            bool ok = ValidCore(x);
            lock (memo) { if (memo.Count > 20000) memo.Clear(); memo[x] = ok; }
            return ok;
        }

        static bool ValidCore(string x)
        {
            // 사전에 든 단어
            string de;
            if (Words.TryGetValue(x, out de) && de.IndexOfAny(new[] { 'N', 'A', 'D', 'I', 'C' }) >= 0) return true;
            if (NounPhrase(x)) return true;
            if (Predicate(x, 0)) return true;
            // 부사 + 조사
            for (int b = 1; b < x.Length; b++)
                if (Has(x.Substring(0, b), 'A') && josa.Contains(x.Substring(b))) return true;
            return false;
        }

        // 명사 + (조사 · 풀이형):  긴 명사부터 떼어 본다
        static bool NounPhrase(string x)
        {
            // Starts with the longest prefix, so rest always keeps at least one syllable; the
            // first prefix that passes any test wins.
            for (int cut = x.Length - 1; cut >= 1; cut--)
            {
                string n = x.Substring(0, cut);
                if (!NounLike(n)) continue;
                string rest = x.Substring(cut);

                string js;
                if (josa.Contains(rest))
                {
                    // The particle form must fit the noun's last syllable: 책 + 을 passes, while 책 +
                    // 를 gives false and falls through to the remaining tests; a null verdict
                    // accepts.
                    bool? ag = ParticleAgrees(n[n.Length - 1], rest);
                    if (ag != false) return true;          // 받침 규칙에 어긋나면 배제
                }
                // A rest listed with tag S also completes the phrase.
                if (Words.TryGetValue(rest, out js) && js.IndexOf('S') >= 0) return true;
                // Depth 1 lets the predicate begin with a bare derivational suffix: if 공부 is
                // N-tagged, 공부 + 하다 passes because IsStem accepts 하 alone at that depth and 다 is
                // an ending.
                if (Predicate(rest, 1)) return true;
                if (CopulaJamo(n, rest)) return true;
            }
            return false;
        }

        // 명사: 사전 단어 + 접미 파생(선생님) + 합성
        static readonly string[] NounSuffix = { "님", "들", "씨", "쯤", "짜리", "끼리", "째", "별", "용", "분", "네" };
        /// <summary>
        /// Noun by dictionary, by a listed suffix on a non-empty noun, or as two nouns of at least
        /// two syllables each; with four syllables only the 2 + 2 split is tried.
        /// </summary>
        static bool NounLike(string n)
        {
            if (IsNoun(n)) return true;
            foreach (string suf in NounSuffix)
                if (n.Length > suf.Length && n.EndsWith(suf) && IsNoun(n.Substring(0, n.Length - suf.Length))) return true;
            for (int k = 2; k <= n.Length - 2; k++)
                if (IsNoun(n.Substring(0, k)) && IsNoun(n.Substring(k))) return true;
            return false;
        }

        // 받침 없는 명사 + 였 · 여서 · 여도 (이 + 었 → 였)
        static bool CopulaJamo(string n, string rest)
        {
            if (HasBatchim(n[n.Length - 1])) return false;
            // Swaps 였 for 었 before the lookup: for 친구였지만, 구 has no final and 었지만 is in ends, so it
            // passes.
            return (rest.StartsWith("였") && ends.Contains("었" + rest.Substring(1))) || rest == "여서" || rest == "여도";
        }

        // 풀이형: 어간 + 어미
        static bool Predicate(string x, int depth)
        {
            string t;
            // Depth 0 is a whole word. Depth 1 is the part after a noun, where C entries, V stems
            // and P prefixes are not accepted and only suffix-built stems count.
            if (depth == 0 && Words.TryGetValue(x, out t) && t.IndexOf('C') >= 0) return true;
            // cut reaches x.Length, so the last pass has an empty rest and a contracted or fused
            // last syllable can carry the whole ending, as in 봐 or 간.
            for (int cut = 1; cut <= x.Length; cut++)
            {
                string pre = x.Substring(0, cut), rest = x.Substring(cut);
                // Plain split, e.g. a V-tagged stem such as 먹 followed by 었다.
                if (rest.Length > 0 && IsStem(pre, depth) && ends.Contains(rest)) return true;
                if (depth == 0 && rest.Length > 0 && Has(pre, 'P') && ends.Contains(rest)) return true;

                // 받침으로 붙은 어미:  간다 → 가 + ㄴ다
                char last = pre[pre.Length - 1];
                string head = pre.Substring(0, pre.Length - 1);
                char jamo;
                // A fusable final is read as the start of the ending: 간다 at cut 1 gives end ㄴ다,
                // then 가 is unmerged and checked as a stem.
                if (JongJamo.TryGetValue(Jong(last), out jamo))
                {
                    string end = jamo + rest;
                    if (ends.Contains(end))
                    {
                        // The unmerged ending may be empty, may be joined to the rest of end, or
                        // may stand alone as an ending.
                        foreach (Split s in Unmerge(head + WithJong(last, 0)))
                            if (IsStem(s.Stem, depth) &&
                                (s.Ending == "" || ends.Contains(s.Ending + end.Substring(1)) || ends.Contains(s.Ending)))
                                return true;
                        // ㄹ탈락: 산다 → 살 + ㄴ다
                        if (jamo != 'ㅆ' && IsStem(head + WithJong(last, J_L), depth)) return true;
                    }
                }
                // Contraction inside pre: 봐요 at cut 1 splits 봐 into 보 + 아, and 아요 must then be an
                // ending.
                foreach (Split s in Unmerge(pre))
                    if (s.Ending != "" && IsStem(s.Stem, depth) &&
                        (rest.Length == 0 ? ends.Contains(s.Ending) : ends.Contains(s.Ending + rest)))
                        return true;
                // Irregular stems are tried only when something follows pre.
                if (rest.Length > 0 && Irregular(pre, rest, depth)) return true;
            }
            return false;
        }

        /// <summary>
        /// Both build the tables on demand before the lookup.
        /// </summary>
        public static bool IsJosa(string x) { BuildTables(); return josa.Contains(x); }
        public static bool IsEnding(string x) { BuildTables(); return ends.Contains(x); }

        // 자주 쓰이는 한 글자 관형사·부사·대명사와 한 글자 명사
        const string MonoDet = "그이저한두세네새헌옛온전각몇뭐왜안못더덜잘꼭좀또늘참다곧막딱쭉푹확"
                             + "너나내제걔얘쟤누뭘";
        const string MonoNoun = "물불집밤낮돈말일날눈손발길꿈차책글땅산강몸옷밥술빵약문방창배코귀입목등팔해달별비꽃풀숲섬칼총공힘맛값빛봄번개명분초살";
        /// <summary>
        /// Single-character membership in either constant list; longer strings give false.
        /// </summary>
        public static bool IsCommonMono(string x)
        {
            return x.Length == 1 && (MonoDet.IndexOf(x[0]) >= 0 || MonoNoun.IndexOf(x[0]) >= 0);
        }
        public static bool IsMonoNoun(string x) { return x.Length == 1 && MonoNoun.IndexOf(x[0]) >= 0; }

        public static bool LooksPredicate(string x)
        {
            // Same guard as Valid, but the result is not memoised.
            if (string.IsNullOrEmpty(x) || !x.All(IsSyllable)) return false;
            BuildTables();
            string t;
            return Predicate(x, 0) || (Words.TryGetValue(x, out t) && t.IndexOf('C') >= 0);
        }

        // 앞 음절의 받침과 조사 형태가 맞는지: 맞으면 true, 틀리면 false, 모르면 null
        public static bool? ParticleAgrees(char prev, string b)
        {
            // Unknown when the previous character is not a syllable or the particle is empty.
            if (!IsSyllable(prev) || b.Length == 0) return null;
            bool batchim = Jong(prev) != 0;
            bool rlike = Jong(prev) == J_L;
            // The instrumental form is checked before the first-letter switch: after a final ㄹ the
            // short 로 is required, so 서울로 gives true and 서울으로 gives false.
            if (b.StartsWith("으로")) return batchim && !rlike;
            if (b.StartsWith("로"))   return !batchim || rlike;
            switch (b[0])
            {
                // Other pairs are decided by the first syllable alone, so 이나 or 이랑 need a final
                // consonant, while particles such as 에 or 도 give null.
                case '과': case '은': case '을': case '이': return batchim;
                case '가': case '는': case '를': case '와': return !batchim;
            }
            return null;
        }

        struct Split { public string Stem, Ending; public Split(string s, string e) { Stem = s; Ending = e; } }

        // 마지막 음절에 녹아든 어미를 떼어 본다:  봐 → 보 + 아
        static IEnumerable<Split> Unmerge(string pre)
        {
            char last = pre[pre.Length - 1];
            // A non-syllable last character yields no split at all.
            if (!IsSyllable(last)) yield break;
            string head = pre.Substring(0, pre.Length - 1);
            int L = Jong(last);
            // Only an open syllable, or one ending in ㅆ, can hide a contracted 어/아 (or 었/았 for ㅆ);
            // any other final yields the string unchanged with an empty ending.
            if (L == 0 || L == J_SS)
            {
                string tail = L == J_SS ? "었" : "어";        // 어미 첫 글자
                string tailA = L == J_SS ? "았" : "아";
                int cho = Cho(last), jung = Jung(last);
                // An open syllable may also be the stem itself with nothing fused.
                if (L == 0) yield return new Split(pre, "");
                switch (jung)
                {
                    case V_WA: yield return new Split(head + Make(cho, V_O, 0), tailA); break;   // 와 → 오 + 아
                    case V_WO: yield return new Split(head + Make(cho, V_U, 0), tail); break;    // 워 → 우 + 어
                    case V_WAE: yield return new Split(head + Make(cho, V_OE, 0), tail); break;  // 왜 → 외 + 어
                    case V_YEO: yield return new Split(head + Make(cho, V_I, 0), tail); break;   // 켜 → 키 + 어
                    case V_AE:
                        // Initial index 18 is ㅎ, so 해 and 했 also map back to 하; the ㅐ stem itself
                        // is offered as well.
                        if (cho == 18) yield return new Split(head + "하", tail);                         // 해 → 하 + 어
                        yield return new Split(head + Make(cho, V_AE, 0), tail);
                        break;
                    case V_EO:
                        yield return new Split(head + Make(cho, V_EU, 0), tail);                          // 써 → 쓰 + 어
                        yield return new Split(head + Make(cho, V_EO, 0), tail);
                        break;
                    case V_A:
                        // 하 itself yields no split here; its contracted forms arrive through the ㅐ
                        // case.
                        if (last != '하')
                        {
                            yield return new Split(head + Make(cho, V_EU, 0), tailA);                     // 따 → 뜨 + 아
                            yield return new Split(head + Make(cho, V_A, 0), tailA);
                        }
                        break;
                    case V_E: yield return new Split(head + Make(cho, V_E, 0), tail); break;
                }
            }
            else yield return new Split(pre, "");
        }

        // 어간 끝의 불규칙 활용
        // 1. ㅂ변칙: 도와 → 돕 + 아
        // 2. ㅅ변칙: 지어 → 짓 + 어
        // 3. ㄷ변칙: 걸어 → 걷 + 어
        // 4. 르변칙: 몰라 → 모르 + 아
        static bool Irregular(string pre, string rest, int depth)
        {
            char last = pre[pre.Length - 1];
            if (!IsSyllable(last)) return false;
            string head = pre.Substring(0, pre.Length - 1);

            // ㅂ변칙
            if (Jong(last) == 0 && rest.Length > 0 && IsSyllable(rest[0]) && IsStem(head + WithJong(last, J_B), depth))
            {
                // The first syllable of rest carries the changed ㅂ: 고마워요 at cut 2 gives stem 고맙
                // and rep 어요, which must be in ends.
                string tail = rest.Substring(1), rep = null;
                switch (rest[0])
                {
                    case '워': rep = "어" + tail; break;
                    case '와': rep = "아" + tail; break;
                    case '웠': rep = "었" + tail; break;
                    case '왔': rep = "았" + tail; break;
                    case '운': rep = "은" + tail; break;
                    case '울': rep = "을" + tail; break;
                    case '우': rep = "으" + tail; break;
                    case '움': rep = "음" + tail; break;
                }
                if (rep != null && ends.Contains(rep)) return true;
            }
            // ㅅ변칙: 어간 받침 없음 → 받침 ㅅ
            if (Jong(last) == 0 && rest.Length > 0 && IsSyllable(rest[0]) && IsStem(head + WithJong(last, J_S), depth))
            {
                // For ㅅ the ending is looked up as written; only its first syllable is checked
                // against this list.
                if (rest[0] == '어' || rest[0] == '아' || rest[0] == '으' || rest[0] == '은' ||
                    rest[0] == '을' || rest[0] == '었' || rest[0] == '았')
                {
                    if (ends.Contains(rest)) return true;
                }
            }
            // ㄷ변칙: 받침 ㄹ → 받침 ㄷ
            if (Jong(last) == J_L && rest.Length > 0 && "어아으은을었았".IndexOf(rest[0]) >= 0
                && IsStem(head + WithJong(last, J_D), depth) && ends.Contains(rest)) return true;

            // 르변칙
            if (Jong(last) == J_L && rest.Length > 0 && "라러랐렀".IndexOf(rest[0]) >= 0)
            {
                // The syllable before 르 loses its ㄹ final and 르 is appended, while the first
                // syllable of rest maps 라→아, 러→어, 랐→았 and 렀→었.
                string stem = head + WithJong(last, 0) + "르";
                string rep = (rest[0] == '라' ? "아" : rest[0] == '러' ? "어" : rest[0] == '랐' ? "았" : "었") + rest.Substring(1);
                if (IsStem(stem, depth) && ends.Contains(rep)) return true;
            }
            return false;
        }

        /// <summary>
        /// Any V-tagged word is a stem at depth 0; otherwise the word must end in a suffix from
        /// NounSuffixStem whose body is noun-like or tagged X or A, and at depth 1 the bare suffix
        /// is enough because NounPhrase has already removed the noun.
        /// </summary>
        static bool IsStem(string s, int depth)
        {
            if (s.Length == 0) return false;
            if (depth == 0 && Has(s, 'V')) return true;
            foreach (string suf in NounSuffixStem)                  // 명사 + 하다 · 되다 · 스럽다 …
                if (s.EndsWith(suf))
                {
                    string body = s.Substring(0, s.Length - suf.Length);
                    if (depth == 1 && body.Length == 0) return true;
                    if (body.Length > 0 && (NounLike(body) || Has(body, 'X') || Has(body, 'A'))) return true;
                }
            return false;
        }
        static readonly string[] NounSuffixStem = { "하", "되", "시키", "스럽", "답", "롭", "드리", "받", "당하", "거리", "대", "이" };

        // 용언 관형형으로 끝나는지:  흐르는 · 먹던 · 간 · 갈
        public static bool EndsAdnominal(string a)
        {
            // Empty strings and those ending in a non-syllable are rejected.
            if (a.Length == 0 || !IsSyllable(a[a.Length - 1])) return false;
            char c = a[a.Length - 1];
            // A last syllable of 던 or 는 is accepted without further checks.
            if (c == '던' || c == '는') return true;
            int L = Jong(c);
            // Otherwise the final must be ㄴ or ㄹ and the whole string must parse as a predicate,
            // e.g. 간.
            return (L == J_N || L == J_L) && LooksPredicate(a);
        }

        // 앞 낱말 + 뒷 음절로 시작하는 명사·풀이형
        public static bool SpanningWord(string at, string bt)
        {
            // Grows the tail one syllable at a time, and an empty bt gives false. A join counts
            // when the combined text has two or more syllables and is N- or V-tagged, or when
            // unmerging it gives a V-tagged stem longer than at, so the stem really reaches into
            // bt.
            for (int k = 1; k <= bt.Length; k++)
            {
                string w = at + bt.Substring(0, k);
                if (w.Length >= 2 && (IsNoun(w) || Has(w, 'V'))) return true;
                foreach (var s in Unmerge(w))
                    if (s.Stem.Length >= 2 && s.Stem.Length > at.Length && Has(s.Stem, 'V')) return true;
            }
            return false;
        }
    }
}
