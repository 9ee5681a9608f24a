/*
 * Turns raw PL/SQL source into a flat, numbered list of classified statements. Read scans the copy
 * returned by SqlScrub.Strip, while the raw text and line numbers are taken from the original
 * source at the same offsets. A piece is cut at each ';', after each '<<label>>' and right after
 * selected keywords such as THEN, LOOP, BEGIN and IS. Each piece gets its start line from a binary
 * search over line-start offsets, a whitespace-collapsed Text, and a Kind and Head from Classify,
 * which decides mainly by the first word. Scrub results and any fallback to the unmasked source
 * are reported through PlSqlReadDiagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelraFen.Core.Text;

namespace MelraFen.Core.Optimization.PlSql
{
    /// <summary>
    /// One piece cut by Read. Index equals its position in the returned list, because Emit assigns
    /// result.Count just before adding.
    /// </summary>
    public sealed class PlSqlStatement
    {
        public int Index { get; init; }            // 소스 내 0-based 순번
        public int Line { get; init; }             // 1-based 시작 줄
        public string Text { get; init; } = string.Empty; // 정규화된 한 줄
        public string Raw { get; init; } = string.Empty;  // 원본 일부(줄바꿈 보존)
        public PlSqlStatementKind Kind { get; init; } = PlSqlStatementKind.Unknown;
        /// <summary>문장을 여는 키워드(IF/LOOP/EXECUTE 등) — 블록 골격용.</summary>
        public string Head { get; init; } = string.Empty;

        /// <summary>
        /// Debug form 'Index:Line Kind raw', for example '3:12 If IF x &gt; 0 THEN'.
        /// </summary>
        public override string ToString() => $"{Index}:{Line} {Kind} {Raw.Trim()}";
    }

    /// <summary>
    /// 본문 마스킹의 폴백 사용 여부와 마스킹 진단 결과를 진단 신호로 남긴다.
    /// </summary>
    public sealed class PlSqlReadDiagnostics
    {
        /// <summary>
        /// Set when the masked copy's length differed from the source, which means the scan ran on
        /// the unmasked text.
        /// </summary>
        public bool MaskingFallbackUsed { get; set; }
        public SqlScrubDiagnostics Scrub { get; set; } = new();

        public bool HasIssue => MaskingFallbackUsed || Scrub.HasIssue;
    }

    /// <summary>
    /// 마스킹된 소스에서 ';'로 끝나는 문장을 추출한다.
    /// 문장 경계는 규칙 기반(조건식/예외처리 경계도 분할) — IF/ELSIF 조건
    /// 탐지를 위해 의도적으로 더 잘게 나눈다.
    /// </summary>
    public static class PlSqlStatementReader
    {
        public static List<PlSqlStatement> Read(string source) => Read(source, out _);

        public static List<PlSqlStatement> Read(string source, out PlSqlReadDiagnostics diagnostics)
        {
            diagnostics = new PlSqlReadDiagnostics();
            var result = new List<PlSqlStatement>();
            // A null, empty or whitespace-only source yields an empty list together with default
            // diagnostics.
            if (string.IsNullOrWhiteSpace(source)) return result;

            var masked = Text.SqlScrub.Strip(source, out var scrub);
            diagnostics.Scrub = scrub;

            // 마스킹은 글자 수를 보존한다 — 어긋나면 폴백
            if (masked.Length != source.Length)
            {
                // Offsets found in the scanned copy are used to slice the original and to look up
                // lines, so the two strings must line up character for character. If they do not,
                // the original itself is scanned.
                masked = source;
                diagnostics.MaskingFallbackUsed = true;
            }

            // Built from the original, whose offsets match the scanned copy once the length check
            // has passed.
            var lineStarts = BuildLineIndex(source);

            // Turns the half-open range [from, to) into a statement. Empty or whitespace-only
            // ranges, such as those left by two cuts in a row, are dropped without using up an
            // Index.
            void Emit(int from, int to)
            {
                if (to <= from) return;
                var segment = masked.Substring(from, to - from);
                if (string.IsNullOrWhiteSpace(segment)) return;

                // 앞쪽 공백을 건너뛴 시작 줄
                int s = from;
                while (s < to && char.IsWhiteSpace(masked[s])) s++;

                // Raw is sliced from the original at the same offsets, while Text is built from
                // the scanned segment.
                var raw = source.Substring(from, to - from);
                // For example, '  IF  x > 1\n THEN' normalizes to 'IF x > 1 THEN', with Kind If
                // and Head IF.
                var norm = Normalize(segment);
                var kind = Classify(norm, out var head);
                // Line uses s, the first non-whitespace offset, so blank lines after the previous
                // cut do not shift the reported line.
                result.Add(new PlSqlStatement
                {
                    Index = result.Count,
                    Line = LineOf(lineStarts, s),
                    Text = norm,
                    Raw = raw.Trim(),
                    Kind = kind,
                    Head = head,
                });
            }

            // start marks where the current piece begins; i is the scan position and never falls
            // behind start.
            int start = 0;
            int i = 0;
            string lastWord = string.Empty; // 현재 조각의 첫 단어 토큰
            while (i < masked.Length)
            {
                char c = masked[i];
                // The ';' stays inside the piece it ends, so 'x := 1;' is emitted together with
                // its semicolon.
                if (c == ';')
                {
                    Emit(start, i + 1);
                    i++;
                    start = i;
                    lastWord = string.Empty;
                    continue;
                }

                // A label "<<name>>" is emitted as its own piece so the keyword after it opens the next one.
                if (c == '>' && i + 1 < masked.Length && masked[i + 1] == '>'
                    && masked.Substring(start, i - start).TrimStart().StartsWith("<<", StringComparison.Ordinal))
                {
                    // The piece from '<<' through '>>' is emitted, so in '<<outer>> LOOP' the
                    // label becomes its own statement and LOOP becomes the first word of the next
                    // piece.
                    Emit(start, i + 2);
                    i += 2;
                    start = i;
                    lastWord = string.Empty;
                    continue;
                }

                // Other characters are skipped one at a time; only word tokens can trigger keyword
                // cuts.
                if (!IsWordChar(c)) { i++; continue; }

                int ws = i;
                while (i < masked.Length && IsWordChar(masked[i])) i++;
                // A token is a maximal run of word characters, so a name such as 'BEGIN_DATE' is
                // one token and does not trigger the BEGIN cut. Upper-casing makes the keyword
                // tests case-insensitive.
                var tok = masked.Substring(ws, i - ws).ToUpperInvariant();
                // Only the first token of a piece is recorded, and later tokens never change it,
                // so it serves as the piece's leading keyword.
                if (lastWord.Length == 0) lastWord = tok;

                // 조건식 경계: IF/ELSIF/WHEN ... THEN / LOOP / BEGIN / EXCEPTION
                // → 문장 경계. IN LOOP의 LOOP, 중첩 BEGIN 등 겹치는 분할은
                //   빈 조각으로 건너뛴다(Emit 내부 처리).
                bool boundary = tok switch
                {
                    "THEN" => lastWord == "IF" || lastWord == "ELSIF" || lastWord == "WHEN",
                    "LOOP" => lastWord == "LOOP" || lastWord == "WHILE" || lastWord == "FOR",
                    "BEGIN" => true,
                    "EXCEPTION" => lastWord == "EXCEPTION",
                    "ELSE" => lastWord == "ELSE",
                    "DECLARE" => lastWord == "DECLARE",
                    "IS" or "AS" => lastWord == "CREATE" || lastWord == "PROCEDURE"
                                    || lastWord == "FUNCTION" || lastWord == "PACKAGE",
                    _ => false,
                };

                // The cut falls right after the keyword, which ends the current piece. 'IF a = 1
                // THEN' and 'FOR r IN c LOOP' become pieces of their own, and BEGIN is cut
                // wherever it appears. 'END LOOP;' is not cut at LOOP because its first word is
                // END. IS and AS cut only a header such as 'PROCEDURE p(a IN NUMBER) IS'.
                if (boundary)
                {
                    Emit(start, i);
                    start = i;
                    lastWord = string.Empty;
                }
            }

            // Text after the last cut, such as a final END with no ';', is still emitted.
            if (start < masked.Length) Emit(start, masked.Length);
            return result;
        }

        /// <summary>
        /// Word characters are letters, digits, '_', '$' and '#'.
        /// </summary>
        private static bool IsWordChar(char c)
            => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';

        /// <summary>
        /// Collapses every whitespace run, including line breaks, into a single space.
        /// </summary>
        private static string Normalize(string s) => Regex.Replace(s, @"\s+", " ").Trim();

        /// <summary>
        /// Entry k is the offset where line k+1 begins. Entry 0 is always 0, so every position maps
        /// to some line.
        /// </summary>
        private static int[] BuildLineIndex(string src)
        {
            var starts = new List<int> { 0 };
            for (int i = 0; i < src.Length; i++)
                if (src[i] == '\n') starts.Add(i + 1);
            return starts.ToArray();
        }

        /// <summary>pos(0-based)가 속한 줄(1-based).</summary>
        private static int LineOf(int[] lineStarts, int pos)
        {
            int lo = 0, hi = lineStarts.Length - 1, ans = 0;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (lineStarts[mid] <= pos) { ans = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return ans + 1;
        }

        /// <summary>
        /// Identifier-shaped words only, so a bare number such as the 1 in 'x := 1' is not a word.
        /// </summary>
        private static readonly Regex RxWord = new(@"[A-Za-z_$#][A-Za-z0-9_$#]*", RegexOptions.Compiled);

        /// <summary>
        /// Works on normalized text and decides mostly by the first word. The checks after the
        /// keyword switch apply only when the head matches none of the listed keywords.
        /// </summary>
        public static PlSqlStatementKind Classify(string text, out string head)
        {
            head = string.Empty;
            if (string.IsNullOrWhiteSpace(text)) return PlSqlStatementKind.Unknown;

            // Words are upper-cased identifier tokens; 'END IF;' gives head END and second IF.
            var words = RxWord.Matches(text).Select(m => m.Value.ToUpperInvariant()).ToList();
            if (words.Count == 0) return PlSqlStatementKind.Unknown;
            head = words[0];
            var second = words.Count > 1 ? words[1] : string.Empty;
            var upper = text.ToUpperInvariant();

            // Labels are recognized before the keyword switch, and head is still set to the
            // label's name.
            if (text.TrimStart().StartsWith("<<", StringComparison.Ordinal))
                return PlSqlStatementKind.Label;

            switch (head)
            {
                // END followed by IF, LOOP or CASE closes that construct. Any other END, such as
                // 'END;' or 'END my_proc;', counts as a block end.
                case "END":
                    return second switch
                    {
                        "IF" => PlSqlStatementKind.EndIf,
                        "LOOP" => PlSqlStatementKind.EndLoop,
                        "CASE" => PlSqlStatementKind.EndCase,
                        _ => PlSqlStatementKind.EndBlock,
                    };
                case "IF": return PlSqlStatementKind.If;
                case "ELSIF": return PlSqlStatementKind.ElsIf;
                case "ELSE": return PlSqlStatementKind.Else;
                case "CASE": return PlSqlStatementKind.Case;
                case "LOOP": return PlSqlStatementKind.LoopStart;
                case "WHILE": return PlSqlStatementKind.WhileLoop;
                case "FOR": return ClassifyFor(upper);
                case "FORALL": return PlSqlStatementKind.Forall;
                // Conditional only when ' WHEN ' appears with a space on each side in the
                // normalized text, as in 'EXIT WHEN done;'.
                case "EXIT": return upper.Contains(" WHEN ") ? PlSqlStatementKind.ExitWhen : PlSqlStatementKind.Exit;
                case "CONTINUE": return PlSqlStatementKind.Continue;
                case "GOTO": return PlSqlStatementKind.Goto;
                case "DECLARE": return PlSqlStatementKind.DeclareSection;
                case "BEGIN": return PlSqlStatementKind.BeginBlock;
                case "EXCEPTION": return PlSqlStatementKind.ExceptionSection;
                case "WHEN": return PlSqlStatementKind.WhenHandler;
                case "SELECT":
                    // BULK COLLECT INTO is tested before plain INTO because it also contains INTO;
                    // a SELECT with neither is a plain query.
                    return Regex.IsMatch(upper, @"\bBULK\s+COLLECT\s+INTO\b")
                        ? PlSqlStatementKind.SelectBulkCollect
                        : Regex.IsMatch(upper, @"\bINTO\b") ? PlSqlStatementKind.SelectInto : PlSqlStatementKind.Select;
                case "INSERT": return PlSqlStatementKind.Insert;
                case "UPDATE": return PlSqlStatementKind.Update;
                case "DELETE": return PlSqlStatementKind.Delete;
                case "MERGE": return PlSqlStatementKind.Merge;
                case "COMMIT": return PlSqlStatementKind.Commit;
                case "ROLLBACK": return PlSqlStatementKind.Rollback;
                // Decided by the head word alone, without checking for IMMEDIATE.
                case "EXECUTE": return PlSqlStatementKind.ExecuteImmediate;
                case "OPEN": return PlSqlStatementKind.OpenCursor;
                case "CLOSE": return PlSqlStatementKind.CloseCursor;
                case "FETCH": return PlSqlStatementKind.Fetch;
                case "RETURN": return PlSqlStatementKind.Return;
                case "RAISE": return PlSqlStatementKind.Raise;
                case "NULL": return PlSqlStatementKind.Null;
                case "PROCEDURE": return PlSqlStatementKind.ProcedureDecl;
                case "FUNCTION": return PlSqlStatementKind.FunctionDecl;
                case "PRAGMA": return PlSqlStatementKind.Pragma;
                // Decided by whether PROCEDURE or FUNCTION appears anywhere among the words,
                // checked in that order. 'CREATE OR REPLACE PACKAGE BODY pk AS' has neither and
                // becomes Declaration.
                case "CREATE":
                    // 소스 텍스트에서 CREATE [OR REPLACE] [package]에 이어 PROCEDURE/FUNCTION이 오면 선언부
                    return words.Contains("PROCEDURE") ? PlSqlStatementKind.ProcedureDecl
                        : words.Contains("FUNCTION") ? PlSqlStatementKind.FunctionDecl
                        : PlSqlStatementKind.Declaration;
                case "CURSOR": return PlSqlStatementKind.Declaration;
                case "TYPE": return PlSqlStatementKind.Declaration;
                case "SUBTYPE": return PlSqlStatementKind.Declaration;
            }

            // 동적 SQL(DBMS_SQL.PARSE)
            if (upper.Contains("DBMS_SQL.PARSE")) return PlSqlStatementKind.ExecuteImmediate;
            // Any remaining piece that contains ':=' is an assignment, for example 'v_total :=
            // v_total + 1;'.
            if (text.Contains(":=", StringComparison.Ordinal)) return PlSqlStatementKind.Assignment;
            // A possibly dotted name followed directly by '(' or ';' is a call, such as
            // 'pkg.log(msg);' or 'do_work;'. 'v NUMBER(10);' fails here because NUMBER comes
            // between the name and '('.
            if (Regex.IsMatch(text, @"^\s*[A-Za-z_$#][A-Za-z0-9_$#]*(\s*\.\s*[A-Za-z_$#][A-Za-z0-9_$#]*)*\s*(\(|;)"))
                return PlSqlStatementKind.Call;
            // Two or more words where the text after the first name starts with a letter, '_',
            // '$', '#' or '%', such as 'v_cnt NUMBER;' or 'v_rec t%ROWTYPE;', are read as a
            // declaration.
            if (words.Count >= 2 && Regex.IsMatch(text, @"^\s*[A-Za-z_$#][A-Za-z0-9_$#]*\s+[A-Za-z_$#%]"))
                return PlSqlStatementKind.Declaration; // NAME type [:=...]
            return PlSqlStatementKind.Unknown;
        }

        /// <summary>
        /// A '..' after IN, with no parentheses in between, marks a numeric range. 'FOR i IN 1 ..
        /// 10 LOOP' and 'FOR i IN REVERSE 1..n LOOP' are ranges, while 'FOR r IN (SELECT ...) LOOP'
        /// and 'FOR r IN c_emp LOOP' are cursor loops.
        /// </summary>
        private static PlSqlStatementKind ClassifyFor(string upper)
        {
            // FOR i IN x .. y / IN REVERSE x .. y vs FOR r IN (SELECT ...) / FOR r IN cursor
            return Regex.IsMatch(upper, @"\bIN\b\s*(REVERSE\s+)?[^()]*\.\.")
                ? PlSqlStatementKind.ForRangeLoop
                : PlSqlStatementKind.ForCursorLoop;
        }
    }
}
