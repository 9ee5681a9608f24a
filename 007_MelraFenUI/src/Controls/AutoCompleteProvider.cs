using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelraFen.Abstractions;
using MelraFen.Core.SqlAnalysis;
using ICSharpCode.AvalonEdit.CodeCompletion;
using UiL = MelraFen.UI.Themes.L;

namespace MelraFen.UI.Controls
{
    /// <summary>
    /// 에디터 자동완성 카탈로그. 키워드·함수·스니펫·테이블·컬럼 후보는 코어 <see cref="SqlCompletionCatalog"/>에서 받고,
    /// 여기서는 설명 문구를 현재 언어로 입혀 에디터용 항목으로 바꾼다.
    /// </summary>
    public class AutoCompleteProvider
    {
        /// <summary>
        /// The same catalog instance lives for the provider's lifetime, so dialect, table and
        /// column changes accumulate on it rather than replacing it.
        /// </summary>
        private readonly SqlCompletionCatalog _catalog;

        // 코어가 컬럼·스니펫 설명에 붙이는 한국어 접미/접두 문구.
        private const string CoreColumnSuffix = " 컬럼";
        private const string CoreSnippetPrefix = "스니펫: ";

        public AutoCompleteProvider()
        {
            _catalog = new SqlCompletionCatalog();
        }

        /// <summary>현재 연결의 방언을 주입.</summary>
        public AutoCompleteProvider(ISqlDialect dialect)
        {
            _catalog = new SqlCompletionCatalog(dialect);
        }

        public void SetDialect(ISqlDialect dialect)
        {
            _catalog.SetDialect(dialect);
        }

        public void ReplaceTables(IEnumerable<string> tables)
        {
            _catalog.ReplaceTables(tables);
        }

        public void ClearColumns()
        {
            _catalog.ClearColumns();
        }

        public void SetColumns(string table, IEnumerable<string> columns)
        {
            _catalog.SetColumns(table, columns);
        }

        /// <summary>
        /// qualifier별(테이블/별칭) 컬럼 후보. sqlText가 주어지면 코어가 그 SQL에서 별칭을 해석해 함께 제안한다.
        /// </summary>
        public IList<ICompletionData> GetColumnCompletions(string qualifier, string sqlText = null)
            => Adapt(_catalog.GetColumnCompletions(qualifier, sqlText));

        public IList<ICompletionData> GetCompletions(string word) => Adapt(_catalog.GetCompletions(word));

        /// <summary>코어 항목 → UI 항목 변환(설명은 현재 언어로 번역).</summary>
        private static IList<ICompletionData> Adapt(IReadOnlyList<SqlCompletionItem> items)
        {
            // The count is known up front, so the list is sized once; an empty catalog result
            // yields an empty list, never null.
            var list = new List<ICompletionData>(items.Count);
            foreach (var item in items)
                list.Add(new SqlCompletionData(item.Text, Localize(item), ToKind(item.Kind)));
            return list;
        }

        /// <summary>
        /// 코어 반환 설명을 현재 언어로 번역. 테이블은 "Ac_Table", 컬럼 접미(" 컬럼")와 스니펫 접두("스니펫: ")는 문구로 바꿔 번역하고,
        /// 키워드는 고정 설명("Oracle SQL 키워드")이면 "AcDesc_Default", 그 밖에는 <see cref="DescriptionKey"/> 키로 번역한다.
        /// 그 외 종류는 설명을 그대로 돌려준다.
        /// </summary>
        private static string Localize(SqlCompletionItem item)
        {
            var description = item.Description;
            switch (item.Kind)
            {
                case SqlCompletionKind.Table:
                    return UiL.T("Ac_Table", description);
                case SqlCompletionKind.Column:
                    if (description.EndsWith(CoreColumnSuffix, StringComparison.Ordinal))
                        return UiL.F("Ac_ColumnOf", description, description.Substring(
                            0, description.Length - CoreColumnSuffix.Length));
                    return description;
                case SqlCompletionKind.Snippet:
                    if (description.StartsWith(CoreSnippetPrefix, StringComparison.Ordinal))
                        return UiL.F("Ac_SnippetOf", description, description.Substring(
                            CoreSnippetPrefix.Length,
                            description.Length - CoreSnippetPrefix.Length));
                    return description;
                case SqlCompletionKind.Keyword:
                    // The fixed default description shares one key so every plain keyword does not
                    // need its own dictionary entry.
                    if (description == "Oracle SQL 키워드")
                        return UiL.T("AcDesc_Default", description);
                    // The key comes from the keyword text, not the description, so the same
                    // keyword always maps to the same entry.
                    return UiL.T(DescriptionKey(item.Text), description);
                default:
                    return description;
            }
        }

        /// <summary>키워드의 결정적 사전 키("AcDesc_" 접두). 영숫자가 아닌 문자 연속은 "_"로 접고 앞뒤 "_"는 제거한다.</summary>
        public static string DescriptionKey(string keyword)
            => "AcDesc_" + Regex.Replace(keyword, "[^A-Za-z0-9]+", "_").Trim('_');

        /// <summary>
        /// Any kind without its own editor kind, including future core kinds, is shown as a
        /// keyword.
        /// </summary>
        private static CompletionKind ToKind(SqlCompletionKind kind) => kind switch
        {
            SqlCompletionKind.Table => CompletionKind.Table,
            SqlCompletionKind.Column => CompletionKind.Column,
            SqlCompletionKind.Function => CompletionKind.Function,
            SqlCompletionKind.Snippet => CompletionKind.Snippet,
            _ => CompletionKind.Keyword,
        };
    }
}
