/*
 * Cuts a flat PL/SQL statement list into member units, one for each top-level procedure or
 * function, by tracking block nesting. Split walks the statements once. A PROCEDURE or FUNCTION
 * declaration ending in IS or AS opens a unit. BEGIN and the IF, CASE and loop openers raise a
 * depth counter, and their END forms lower it. The END that brings the armed body back to zero
 * closes the unit. Statements before the first member go into a leading BODY stub, and a fallback
 * unit is added when nothing was collected, so the result is never empty.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelraFen.Core.Optimization.PlSql
{
    public sealed class PlSqlMemberUnit
    {
        public string Name { get; init; } = string.Empty; // PACKAGE BODY의 멤버명, 단일은 fallback 이름
        public string Kind { get; init; } = "PROCEDURE";   // PROCEDURE/FUNCTION/BODY
        public int StartLine { get; init; }                // 1-based 원본 시작 줄
        public List<PlSqlStatement> Statements { get; } = new();
    }

    /// <summary>
    /// STANDALONE 소스(ALL_SOURCE TYPE=PROCEDURE/FUNCTION)는 파일 전체를
    /// 1개 단위로, PACKAGE BODY는 소스를 `is/as { body } [EXCEPTION] end` 쌍으로
    /// 따라가 프로시저/함수 수준 단위로 분리한다.
    /// </summary>
    public static class PlSqlSourceSplitter
    {
        /// <summary>
        /// Captures the subprogram name that follows an optional CREATE [OR REPLACE] and the
        /// PROCEDURE or FUNCTION keyword; for example, 'CREATE OR REPLACE FUNCTION f_x(' yields
        /// group 1 'f_x'.
        /// </summary>
        private static readonly Regex RxName = new(
            @"^\s*(?:CREATE\s+(?:OR\s+REPLACE\s+)?)?(?:PROCEDURE|FUNCTION)\s+([A-Za-z_$#][A-Za-z0-9_$#]*)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// 분리 불가(빈 문장열) 시 fallback 스텁명의 단일 단위를 돌려준다.
        /// 어떤 입력이든 결과가 절대 0건이 되지 않도록 한다.
        /// </summary>
        public static List<PlSqlMemberUnit> Split(
            IReadOnlyList<PlSqlStatement> statements, string fallbackName)
        {
            var units = new List<PlSqlMemberUnit>();

            PlSqlMemberUnit? current = null;
            int depth = 0;
            bool depthArmed = false; // IS/AS 이후 첫 BEGIN이 본체 시작
            // Local subprograms declared before the body's BEGIN; each one's closing END is skipped.
            int nestedDecls = 0;

            // 첫 단위 이전에 등장한 문장(선언부 등)을 담을 초기 스텁
            var initial = new PlSqlMemberUnit { Name = fallbackName, Kind = "BODY", StartLine = 1 };

            foreach (var st in statements)
            {
                // Only a declaration ending in IS or AS counts as a member start, so a forward
                // declaration such as 'PROCEDURE p;' ends in ';' and never opens a unit.
                bool startsMember = (st.Kind == PlSqlStatementKind.ProcedureDecl ||
                                     st.Kind == PlSqlStatementKind.FunctionDecl)
                                    && EndsWithIsOrAs(st.Text);

                // A new top-level member starts only while no unit is open. The three counters are
                // reset so that state left from the previous unit cannot carry over.
                if (current == null && startsMember)
                {
                    var m = ExtractName(st.Text);
                    current = new PlSqlMemberUnit
                    {
                        Name = m ?? fallbackName,
                        Kind = st.Kind == PlSqlStatementKind.FunctionDecl ? "FUNCTION" : "PROCEDURE",
                        StartLine = st.Line,
                    };
                    depth = 0;
                    depthArmed = false;
                    nestedDecls = 0;
                    current.Statements.Add(st);
                    continue;
                }

                // Outside any member, for example for package-level declarations, statements go
                // into the initial stub.
                if (current == null)
                {
                    initial.Statements.Add(st);
                    continue;
                }

                current.Statements.Add(st);

                // A member declaration inside an open unit, seen before its body's BEGIN has armed
                // depth, is a local subprogram. Counting it lets that subprogram's own closing END
                // be absorbed instead of ending the outer unit.
                if (startsMember && !depthArmed) nestedDecls++;

                switch (st.Kind)
                {
                    case PlSqlStatementKind.BeginBlock:
                        depth++;
                        depthArmed = true;
                        break;
                    case PlSqlStatementKind.If:
                    case PlSqlStatementKind.Case:
                    case PlSqlStatementKind.LoopStart:
                    case PlSqlStatementKind.WhileLoop:
                    case PlSqlStatementKind.ForRangeLoop:
                    case PlSqlStatementKind.ForCursorLoop:
                        depth++;
                        break;
                    // END IF, END CASE and END LOOP only lower depth; only a plain END, classified
                    // as EndBlock, can close a unit.
                    case PlSqlStatementKind.EndIf:
                    case PlSqlStatementKind.EndCase:
                    case PlSqlStatementKind.EndLoop:
                        depth--;
                        break;
                    case PlSqlStatementKind.EndBlock:
                        depth--;
                        // Trace: the outer header ends in IS, then local 'PROCEDURE q IS' gives
                        // nestedDecls 1, its BEGIN gives depth 1 and arms, and its END gives depth
                        // 0, which uses up the count and disarms. The outer BEGIN then arms again,
                        // and the final END closes the unit.
                        if (depthArmed && depth <= 0 && nestedDecls > 0)
                        {
                            nestedDecls--;
                            depth = 0;
                            depthArmed = false;
                        }
                        else if (depthArmed && depth <= 0)
                        {
                            units.Add(current);
                            current = null;
                        }
                        break;
                }
            }

            // A unit still open at the end, for example one whose final END never came, is kept
            // with the statements it collected.
            if (current != null) units.Add(current);

            // The stub is inserted at the front so the units stay in source order.
            if (initial.Statements.Count > 0) units.Insert(0, initial);

            // Reached only when the statement list is empty, because otherwise the first statement
            // lands either in the stub or in a unit.
            if (units.Count == 0)
            {
                // 어떤 경로에서도 1건 이상 보장
                var whole = new PlSqlMemberUnit { Name = fallbackName, Kind = "BODY", StartLine = 1 };
                whole.Statements.AddRange(statements);
                units.Add(whole);
            }

            return units;
        }

        /// <summary>
        /// Tests the trailing keyword after trimming. The leading space in ' IS' stops names such
        /// as 'THIS' from matching, and the Equals cases cover a piece that is only the keyword.
        /// </summary>
        private static bool EndsWithIsOrAs(string text)
        {
            var t = text.TrimEnd();
            return t.EndsWith(" IS", System.StringComparison.OrdinalIgnoreCase)
                || t.EndsWith(" AS", System.StringComparison.OrdinalIgnoreCase)
                || t.Equals("IS", System.StringComparison.OrdinalIgnoreCase)
                || t.Equals("AS", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the captured name in upper case, or null when the text does not begin with the
        /// expected header, which lets the caller use its fallback name.
        /// </summary>
        private static string? ExtractName(string text)
        {
            var m = RxName.Match(text);
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
        }
    }
}
